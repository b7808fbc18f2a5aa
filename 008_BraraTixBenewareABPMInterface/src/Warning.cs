using DeviceInterfaces;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BraraTix.BenewareABPMInterface
{
    public class Warning : Form
    {
        /// <summary>
        /// Holds the form from the latest Show call; each call replaces it.
        /// </summary>
        private static BraraTix.BenewareABPMInterface.Warning warning;

        private System.Windows.Forms.Label WarningMessage;
        private System.Windows.Forms.CheckBox UnderstoodCheckbox;
        private System.Windows.Forms.Panel WarningPanel;
        private Button YesButton;
        private Button NoButton;

        public Warning()
        {
            // TopMost is set here, again in InitializeComponent, and through the extended style in
            // CreateParams, so the dialog stays above the other application's windows.
            TopMost = true;
            InitializeComponent();
        }

        public static DialogResult Show(Test patient)
        {
            warning = new Warning();
            // Manual start position is needed for the Location below to take effect.
            warning.StartPosition = FormStartPosition.Manual;
            // Centres on the primary screen. For example, a 1920-pixel-wide screen and a form 466
            // pixels wide give X = (1920 - 466) / 2 = 727.
            warning.Location = new System.Drawing.Point((Screen.PrimaryScreen.Bounds.Width - warning.Width) / 2, (Screen.PrimaryScreen.Bounds.Height - warning.Height) / 2);
            // Replaces the label text loaded from resources in InitializeComponent. The birth date
            // is shown as day-month-year, for example 05-03-1970.
            warning.WarningMessage.Text =
                $"The patient ID shown in the Read Monitor window does not match the ID expected " +
                $"\nfor the patient from VALRARIX Client.\n\nVALRARIX Client expected the ABPM patient to be:" +
                $"\nName: {patient.FirstName + " " + patient.LastName}\nDOB: {patient.BirthDate:dd-MM-yyyy}\nID: {patient.ID}\n\n" +
                $"This could mean that the test data stored in the Beneware ABPM device is for a " +
                $"\ndifferent patient than the one you have opened in VALRARIX Client. Would you like to " +
                $"\nupdate the Beneware Read Monitor window with the patient information" +
                $"\nfrom VALRARIX Client as shown above? This could result in the wrong patient data being " +
                $"\nimported into VALRARIX Client.";
            // Blocks until a button sets DialogResult; setting it on a modal form closes the form.
            DialogResult result = warning.ShowDialog();
            warning.Dispose();
            return result;
        }

        void YesButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Yes;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle = cp.ExStyle | 0x08;  // Turn on WS_EX_TOPMOST
                return cp;
            }
        }

        void NoButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.No;
        }

        private void UnderstoodCheckbox_Checked(object sender, EventArgs e)
        {
            // CheckedChanged fires on every change, so the first tick enables both buttons, and
            // nothing in this class disables them again.
            this.YesButton.Enabled = true;
            this.NoButton.Enabled = true;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Warning));
            this.WarningMessage = new System.Windows.Forms.Label();
            this.UnderstoodCheckbox = new System.Windows.Forms.CheckBox();
            this.WarningPanel = new System.Windows.Forms.Panel();
            this.YesButton = new System.Windows.Forms.Button();
            this.NoButton = new System.Windows.Forms.Button();
            this.WarningPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // WarningMessage
            // 
            this.WarningMessage.AutoSize = true;
            this.WarningMessage.Location = new System.Drawing.Point(13, 9);
            this.WarningMessage.Name = "WarningMessage";
            this.WarningMessage.Size = new System.Drawing.Size(411, 169);
            this.WarningMessage.TabIndex = 0;
            this.WarningMessage.Text = resources.GetString("WarningMessage.Text");
            // 
            // UnderstoodCheckbox
            // 
            this.UnderstoodCheckbox.AutoSize = true;
            this.UnderstoodCheckbox.Location = new System.Drawing.Point(15, 210);
            this.UnderstoodCheckbox.Name = "UnderstoodCheckbox";
            this.UnderstoodCheckbox.Size = new System.Drawing.Size(139, 17);
            this.UnderstoodCheckbox.TabIndex = 1;
            this.UnderstoodCheckbox.Text = "I have read this warning";
            this.UnderstoodCheckbox.UseVisualStyleBackColor = true;
            this.UnderstoodCheckbox.CheckedChanged += new System.EventHandler(this.UnderstoodCheckbox_Checked);
            // 
            // WarningPanel
            // 
            this.WarningPanel.BackColor = System.Drawing.Color.White;
            this.WarningPanel.Controls.Add(this.WarningMessage);
            this.WarningPanel.Location = new System.Drawing.Point(-1, 0);
            this.WarningPanel.Name = "WarningPanel";
            this.WarningPanel.Size = new System.Drawing.Size(453, 198);
            this.WarningPanel.TabIndex = 2;
            // 
            // YesButton
            // 
            this.YesButton.Enabled = false;
            this.YesButton.Location = new System.Drawing.Point(282, 204);
            this.YesButton.Name = "YesButton";
            this.YesButton.Size = new System.Drawing.Size(75, 23);
            this.YesButton.TabIndex = 3;
            this.YesButton.Text = "Yes";
            this.YesButton.UseVisualStyleBackColor = true;
            this.YesButton.Click += new System.EventHandler(this.YesButton_Click);
            // 
            // NoButton
            // 
            this.NoButton.Enabled = false;
            this.NoButton.Location = new System.Drawing.Point(363, 204);
            this.NoButton.Name = "NoButton";
            this.NoButton.Size = new System.Drawing.Size(75, 23);
            this.NoButton.TabIndex = 4;
            this.NoButton.Text = "No";
            this.NoButton.UseVisualStyleBackColor = true;
            this.NoButton.Click += new System.EventHandler(this.NoButton_Click);
            // 
            // Warning
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 239);
            this.ControlBox = false;
            this.Controls.Add(this.NoButton);
            this.Controls.Add(this.YesButton);
            this.Controls.Add(this.WarningPanel);
            this.Controls.Add(this.UnderstoodCheckbox);
            this.Name = "Warning";
        this.ShowIcon = false;
            this.Text = "VALRARIX";
            this.TopMost = true;
            this.WarningPanel.ResumeLayout(false);
            this.WarningPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
