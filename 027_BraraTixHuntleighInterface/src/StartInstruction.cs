/*
 * Shows an instruction window while a caller's function runs on a background worker, then hands
 * back that function's result. Open hooks the function into DoWork, starts the worker and blocks
 * in Application.Run on this form. On completion, WorkerCompleted sends the outcome to the cancel,
 * error or done handler, and WorkerDone stores the value in Result and closes the form, ending
 * Application.Run so Open can return it. Closing the form asks the worker to cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace BraraTix.HuntleighInterface
{
    public partial class StartInstruction : Form
    {
        /// <summary>
        /// Set only by WorkerDone; Open returns it only when it is a T.
        /// </summary>
        public object Result = null;
        /// <summary>
        /// DoWork arguments captured when the function starts; null until then.
        /// </summary>
        public DoWorkEventArgs EventArgs = null;

        public BackgroundWorker Worker
        {
            get
            {
                return this.backgroundWorker;
            }
        }

        /// <summary>
        /// With no printer, the warning panel is added and five controls move down 140 pixels
        /// (panel2 goes from y 337 to 477), and the form grows by the same amount.
        /// </summary>
        public StartInstruction(bool printerExists)
        {
            InitializeComponent();
            if (!printerExists)
            {
                this.Controls.Add(this.warn);
                ShiftControlLocationDown(this.panel1);
                ShiftControlLocationDown(this.panel2);
                ShiftControlLocationDown(this.skipLabel);
                ShiftControlLocationDown(this.waitingMessage);
                ShiftControlLocationDown(this.statusPictureBox);
                this.Size = new Size(this.Size.Width, this.Size.Height + warningExtra);
            }
        }
        
        /// <summary>
        /// Only this constructor subscribes WorkerCompleted, so forms made with the other
        /// constructor get no completion handling from this class.
        /// </summary>
        public StartInstruction():this(CheckPrinter("docuPrinter"))
        {
            this.Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerCompleted);
        }

        public void RunForm()
        {
            Application.Run(this);
        }

        public T Open<T>(Func<T> method)
        {
            if (Worker == null)
            {
                throw new NotImplementedException("BackgroundWorkerForm must implement Worker");
            }

            this.SetDoWorkEvent(method);

            // The worker must start before RunForm, because Application.Run does not return until
            // the form closes.
            Worker.RunWorkerAsync();
            RunForm();

            if (Result is T)
            {
                return (T)Result;
            }

            return default(T);
        }

        public void SetDoWorkEvent<T>(Func<T> method)
        {
            Worker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) =>
            {
                EventArgs = e;
                try
                {
                    // Other exceptions escape the handler and reach WorkerCompleted as e.Error.
                    e.Result = method();
                }
                catch (OperationCanceledException)
                {
                    //if the caller throws this exception as the result of calling CancelWorker
                    //set the result to null
                    e.Result = null;
                }
            });

        }

        public bool IsWorkerToCancel
        {
            get { return Worker.CancellationPending; }
        }

        /// <summary>
        /// Needs DoWork to have started, since EventArgs is captured there; the completion then
        /// reports Cancelled.
        /// </summary>
        public void CancelWorker()
        {
            EventArgs.Cancel = true;
        }

        private const int warningExtra = 140;

        private void SkipLabel_Click(object sender, EventArgs e)
        {
            Diagnostic.Log("StartInstruction skipped");
            // Hiding keeps the message loop and the worker running; the form closes later, when
            // WorkerDone runs.
            Hide();
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            Diagnostic.Log("OnClosed called");
            if (Worker.WorkerSupportsCancellation)
            {
                // The designer enables cancellation, so this runs; the function can poll
                // IsWorkerToCancel to stop.
                Worker.CancelAsync();
            }
        }
        
        private void ShiftControlLocationDown(Control control) 
        {
            control.Location = new Point(control.Location.X, control.Location.Y + warningExtra);
        }
        protected static bool CheckPrinter(string printerName)
        {
            // Names must match exactly, including case.
            foreach (string strPrinter in PrinterSettings.InstalledPrinters)
                 if (strPrinter.Equals(printerName))
                    return true;
            return false;
        }
        public void WorkerCancelled()
        {
            Diagnostic.Log("WorkerCancelled");
        }

        public void WorkerError(Exception e)
        {
            Diagnostic.Log("WorkerError");
            Close();
            // The form is closed first, then the worker's exception is rethrown.
            throw e;
        }
 
        protected virtual object WorkerDone(object obj)
        {
            Diagnostic.Log("WorkerDone");
            Result = obj;
            Close();
            return obj;
        }

        public void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Diagnostic.Log("_WorkerCompleted");

            if (e.Cancelled)
            {
                WorkerCancelled();
            }
            else if (!(e.Error == null))
            {
                WorkerError(e.Error);
            }
            else
            {
                WorkerDone(e?.Result);
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds bit 0x8 to the extended style the base form builds.
                cp.ExStyle = cp.ExStyle | 0x8;
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
     }
}
