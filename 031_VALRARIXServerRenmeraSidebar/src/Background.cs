using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiroTra;
using OldShared = global::VALRARIX.Shared;

namespace VALRARIX.Server.RenmeraSidebar
{
    /// <summary>
    /// The sidebar that Renmera starts beside itself: it names the patient open in Renmera and
    /// starts a VALRARIX ECG, spirometry or ABPM test for that patient (Program.Integration).
    /// Each result file comes back into the patient's images in Renmera; notices stack at its
    /// foot (ToastMessage). It stays where the user left it while the screen keeps its
    /// resolution (the settings RenmeraIconTop/Left, ResolutionWidth/Height).
    /// </summary>
    public class Background : Form
    {
        private Label lblPatient;
        private FlowLayoutPanel pnlButtons;
        private Panel pnlNotices;
        private Timer tmrPatient;
        private ToastMessage.ToastMessageFactory Notices;

        public Background()
        {
            InitializeComponent();
            Notices = new ToastMessage.ToastMessageFactory(pnlNotices);
            foreach (ScheduledTest.TypeEnum type in new[] { ScheduledTest.TypeEnum.ECG, ScheduledTest.TypeEnum.Spirometry, ScheduledTest.TypeEnum.ABPM })
            {
                Button button = new Button { Text = type.ToString(), Tag = type, Size = new Size(150, 40) };
                button.Click += BtnTest_Click;
                pnlButtons.Controls.Add(button);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Size screen = Screen.PrimaryScreen.Bounds.Size;
            if (Settings.GetSetting(Settings.SettingsEnum.RenmeraIconTop) is int top && Settings.GetSetting(Settings.SettingsEnum.RenmeraIconLeft) is int left
                && Equals(Settings.GetSetting(Settings.SettingsEnum.ResolutionWidth), screen.Width) && Equals(Settings.GetSetting(Settings.SettingsEnum.ResolutionHeight), screen.Height))
                Location = new Point(left, top);
            else
                Location = new Point(screen.Width - Width, 0);
            ShowPatient();
            tmrPatient.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            tmrPatient.Stop();
            Size screen = Screen.PrimaryScreen.Bounds.Size;
            Settings.SetSetting(Settings.SettingsEnum.RenmeraIconTop, Top);
            Settings.SetSetting(Settings.SettingsEnum.RenmeraIconLeft, Left);
            Settings.SetSetting(Settings.SettingsEnum.ResolutionWidth, screen.Width);
            Settings.SetSetting(Settings.SettingsEnum.ResolutionHeight, screen.Height);
            Settings.SaveSettings();
            base.OnFormClosed(e);
        }

        private Renmera.Patient ShowPatient()
        {
            Renmera.Patient patient = Renmera.GetCurrentPatient();
            lblPatient.Text = patient == null ? "No patient is open in Renmera" : patient.FirstName + " " + patient.Surname;
            pnlButtons.Enabled = patient != null;
            return patient;
        }

        private void BtnTest_Click(object sender, EventArgs e)
        {
            Renmera.Patient patient = ShowPatient();
            if (patient == null)
                return;
            tmrPatient.Stop();
            try
            {
                ScheduledTest test;
                try
                {
                    test = Program.Integration.ConvertToScheduledTest(patient);
                }
                catch (ArgumentException ex)
                {
                    Notices.ShowMessage("Renmera has no " + (ex.ParamName == null ? "details" : "date of birth") + " for " + patient.FirstName + " " + patient.Surname);
                    return;
                }
                test.Type = (ScheduledTest.TypeEnum)((Button)sender).Tag;
                List<ScheduledTest> tests = Program.Integration.HandleTest(test);
                if (tests == null)
                {
                    Notices.ShowMessage("No " + test.Type + " test was brought into Renmera");
                    return;
                }
                int filed = 0;
                foreach (ScheduledTest result in tests)
                    foreach (string file in result.Files)
                        if (Renmera.AddPatientImage(patient, file, string.Format("VALRARIX {0} {1:yyyy-MM-dd HH:mm}", result.Type, result.LocalDateComplete)) > 0)
                            filed++;
                Program.Integration.ConcludeTest(tests);
                OldShared.LoggingNote(OldShared.LogLevelEnum.Info, "Background: {0} file(s) filed in Renmera for patient {1}", filed, patient.ID);
                Notices.ShowMessage(string.Format("{0} {1} file(s) filed in Renmera for {2} {3}", filed, test.Type, patient.FirstName, patient.Surname));
            }
            finally
            {
                tmrPatient.Start();
            }
        }

        private void InitializeComponent()
        {
            this.lblPatient = new Label();
            this.pnlButtons = new FlowLayoutPanel();
            this.pnlNotices = new Panel();
            this.tmrPatient = new Timer();
            this.SuspendLayout();
            this.lblPatient.Dock = DockStyle.Top;
            this.lblPatient.Font = new Font("Arial", 12f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.lblPatient.Height = 50;
            this.lblPatient.Name = "lblPatient";
            this.lblPatient.TextAlign = ContentAlignment.MiddleCenter;
            this.pnlButtons.Dock = DockStyle.Top;
            this.pnlButtons.FlowDirection = FlowDirection.TopDown;
            this.pnlButtons.Height = 150;
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Padding = new Padding(10, 0, 10, 0);
            this.pnlNotices.Dock = DockStyle.Fill;
            this.pnlNotices.Name = "pnlNotices";
            this.tmrPatient.Interval = 1000;
            this.tmrPatient.Tick += (s, e) => ShowPatient();
            this.ClientSize = new Size(190, 600);
            this.Controls.Add(this.pnlNotices);
            this.Controls.Add(this.pnlButtons);
            this.Controls.Add(this.lblPatient);
            this.Font = new Font("Arial", 11f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = Shared.FormIcon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(Background);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "VALRARIX";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
