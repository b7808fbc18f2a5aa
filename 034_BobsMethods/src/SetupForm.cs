using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BobsMethods
{
    /// <summary>
    /// The window of a setup: its image, the steps with an image for each one's state, the
    /// questions, and the notes. It runs on a UI thread of its own (SplashAsync), so the setup
    /// works on its own thread; every ISetup call is carried over to the window's thread.
    /// </summary>
    public class SetupForm : Form, ISetup
    {
        public static Image CurrentItemImage { get; set; }
        public static Image FailureImage { get; set; }
        public static Image SuccessImage { get; set; }
        public static Image UnfinishedItemImage { get; set; }

        private readonly SetupProgress Progress;
        private readonly FlowLayoutPanel StepsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top };
        private readonly FlowLayoutPanel InclusionsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, Visible = false };
        private readonly TextBox NotesBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Button CloseButton = new Button { Text = "Close", Dock = DockStyle.Bottom, Enabled = false };
        private readonly TaskCompletionSource<bool> Closed = new TaskCompletionSource<bool>();
        private Thread UIThread;

        private SetupForm(string title, string logFile, Image image, Icon icon)
        {
            Progress = new SetupProgress(logFile);
            Text = title;
            if (icon != null)
                Icon = icon;
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            right.Controls.Add(NotesBox);
            right.Controls.Add(InclusionsPanel);
            right.Controls.Add(StepsPanel);
            right.Controls.Add(CloseButton);
            Controls.Add(right);
            if (image != null)
                Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = image.Width + 16 });
            CloseButton.Click += (s, e) => Close();
            FormClosed += (s, e) => Closed.TrySetResult(true);
        }

        /// <summary>
        /// Shows the window on a new UI thread and returns it once it is shown.
        /// </summary>
        public static ISetup SplashAsync(string title, string logFile, Image image, Icon icon)
        {
            SetupForm form = null;
            using (var shown = new ManualResetEventSlim(false))
            {
                var thread = new Thread(() =>
                {
                    form = new SetupForm(title, logFile, image, icon);
                    // Once shown, all its controls exist: calls from other threads come after.
                    form.Shown += (s, e) => shown.Set();
                    Application.Run(form);
                    shown.Set();
                })
                { IsBackground = true, Name = "SetupForm" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                shown.Wait();
                form.UIThread = thread;
            }
            return form;
        }

        private void OnUI(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                if (InvokeRequired)
                    Invoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException) { } // closed by the user meanwhile
        }

        private Label StepLabel(int index) => index < StepsPanel.Controls.Count ? (Label)StepsPanel.Controls[index] : null;

        private void ShowStep(int index, string text, Image image)
        {
            Label label = StepLabel(index);
            if (label == null)
            {
                label = NewStepLabel(text);
                StepsPanel.Controls.Add(label);
            }
            label.Text = text;
            label.Image = image;
        }

        private static Label NewStepLabel(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            Image = UnfinishedItemImage,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding((UnfinishedItemImage?.Width ?? 0) + 6, 4, 0, 4)
        };

        public void SetSteps(string[] steps)
        {
            Progress.SetSteps(steps);
            OnUI(() =>
            {
                StepsPanel.Controls.Clear();
                foreach (string step in steps)
                    StepsPanel.Controls.Add(NewStepLabel(step));
                if (steps.Length > 0)
                    StepLabel(0).Image = CurrentItemImage;
            });
        }

        public void UpdateStep(string text, bool? state = null)
        {
            Progress.Update(text, state);
            int index = Progress.Current;
            OnUI(() => ShowStep(index, text, state == null ? CurrentItemImage : state.Value ? SuccessImage : FailureImage));
        }

        public void FinishStep(string text, bool success)
        {
            int index = Progress.Current;
            Progress.Finish(text, success);
            OnUI(() =>
            {
                ShowStep(index, text, success ? SuccessImage : FailureImage);
                // After a failure the following steps stay unfinished.
                if (success && StepLabel(index + 1) != null)
                    StepLabel(index + 1).Image = CurrentItemImage;
            });
        }

        public void AddNote(string format, params object[] args)
        {
            string note = string.Format(format, args);
            Progress.Log(note);
            OnUI(() => NotesBox.AppendText(note.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine));
        }

        public void SetInclusions(string question, params SetupInclusion[] inclusions)
        {
            Progress.Log(question);
            using (var chosen = new ManualResetEventSlim(false))
            {
                FormClosedEventHandler onClosed = (s, e) => chosen.Set();
                OnUI(() =>
                {
                    InclusionsPanel.Controls.Clear();
                    InclusionsPanel.Controls.Add(new Label { Text = question, AutoSize = true });
                    var boxes = new CheckBox[inclusions.Length];
                    for (int i = 0; i < inclusions.Length; i++)
                    {
                        boxes[i] = new CheckBox { Text = inclusions[i].Name, Checked = inclusions[i].IsIncluded, Enabled = inclusions[i].CanChange, AutoSize = true };
                        InclusionsPanel.Controls.Add(boxes[i]);
                    }
                    var ok = new Button { Text = "OK", AutoSize = true };
                    ok.Click += (s, e) =>
                    {
                        for (int i = 0; i < inclusions.Length; i++)
                            inclusions[i].IsIncluded = boxes[i].Checked;
                        InclusionsPanel.Visible = false;
                        chosen.Set();
                    };
                    InclusionsPanel.Controls.Add(ok);
                    InclusionsPanel.Visible = true;
                    AcceptButton = ok;
                    FormClosed += onClosed;
                });
                if (!IsDisposed)
                    chosen.Wait();
                OnUI(() => FormClosed -= onClosed);
            }
            Progress.Log(SetupProgress.Describe(inclusions));
        }

        public void ShowMessage(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Progress.Log(message);
            OnUI(() => MessageBox.Show(this, message, Text));
        }

        public Task ConcludeAsync()
        {
            Progress.Log("Concluded");
            OnUI(() =>
            {
                CloseButton.Enabled = true;
                AcceptButton = CloseButton;
            });
            if (IsDisposed)
                Closed.TrySetResult(true);
            return Closed.Task;
        }

        /// <summary>
        /// Closes the window (on its own thread) and waits for its thread to end.
        /// </summary>
        public new void Dispose()
        {
            OnUI(Close);
            if (UIThread != null && Thread.CurrentThread != UIThread)
                UIThread.Join();
        }
    }
}
