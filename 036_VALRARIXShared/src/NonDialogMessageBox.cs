using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VALRARIX
{
    /// <summary>
    /// A message shown while waiting on a semaphore. It closes itself once the semaphore is
    /// obtained; Cancel (by the user or by setting DialogResult) gives up the wait.
    /// </summary>
    public class NonDialogMessageBox : Form
    {
        private const int WAITING = 0, ACQUIRED = 1, CANCELLED = 2;
        private int State = WAITING;

        private NonDialogMessageBox(string message)
        {
            Text = "VALRARIX";
            Icon = Shared.FormIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(15);

            var label = new Label
            {
                Text = message,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Location = new Point(15, 15)
            };
            var cancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                AutoSize = true
            };
            Controls.Add(label);
            Controls.Add(cancel);
            cancel.Location = new Point(label.Right - cancel.Width, label.Bottom + 15);
            CancelButton = cancel;
        }

        /// <summary>
        /// Waits on the semaphore, showing message until it is obtained. True once the caller
        /// holds the semaphore; false when the box was cancelled (the semaphore is not held).
        /// </summary>
        public static bool WaitOnSemaphore(Semaphore semaphore, string message)
        {
            if (semaphore == null) throw new ArgumentNullException(nameof(semaphore));
            if (semaphore.WaitOne(0))
                return true;

            using (var box = new NonDialogMessageBox(message))
            {
                RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(semaphore, (state, timedOut) =>
                {
                    if (Interlocked.CompareExchange(ref box.State, ACQUIRED, WAITING) == WAITING)
                        box.CloseWhenShown();
                    else
                        semaphore.Release(); // obtained after the box was cancelled
                }, null, Timeout.Infinite, true);
                try
                {
                    box.ShowDialog();
                }
                finally
                {
                    wait.Unregister(null);
                }
                return Interlocked.CompareExchange(ref box.State, CANCELLED, WAITING) == ACQUIRED;
            }
        }

        private bool IsShownYet;

        private void CloseWhenShown()
        {
            lock (this)
            {
                // A box closed at the same moment has nothing left to close; the wait's result is
                // still "obtained".
                if (IsShownYet && IsHandleCreated && !IsDisposed)
                    try
                    {
                        BeginInvoke((Action)(() => DialogResult = DialogResult.OK));
                    }
                    catch (InvalidOperationException) { }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            lock (this)
            {
                IsShownYet = true;
                if (State == ACQUIRED)
                    DialogResult = DialogResult.OK;
            }
        }
    }
}
