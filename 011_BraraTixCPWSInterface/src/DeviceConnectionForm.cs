/*
 * Shows a topmost dialog with instructions and warnings for plugging in the ABPM. The OK button
 * starts disabled, ticking the acknowledgement checkbox enables it, and clicking it sets the
 * dialog result to OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BraraTix.CPWSInterface
{
    public class DeviceConnectionForm : Form
    {
        private IContainer components;
        private Label title;
        private Label subtitle;
        private Panel warn;
        private Panel panel1;
        private Panel panel2;
        private Label warningLabel;
        private Label warningContent;
        private Label infoMessage1;
        private Label infoMessage2;
        private PictureBox infoPicture1;
        private PictureBox infoPicture2;
        private PictureBox warningPicture;
        private Panel warn2;
        private Label warningLabel2;
        private Label warningContent2;
        private PictureBox warningPicture2;
        private Button okButton;
        private CheckBox checkBox1;

        public DeviceConnectionForm()
        {
            this.InitializeComponent();
            this.DialogResult = DialogResult.Cancel;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a form shown with ShowDialog closes it and returns this
            // value to the caller.
            this.DialogResult = DialogResult.OK;
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Follows the checkbox both ways, so unticking it disables OK again.
            this.okButton.Enabled = this.checkBox1.Checked;
        }

        /// <summary>
        /// Keeps the device connection dialog box on top, so a mouse click doesn't go through to the CPWS
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 8; // WS_EX_TOPMOST
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout from top to bottom: title, subtitle, warning panel, two instruction
        /// panels, a second warning panel, then the checkbox and the OK button. Layout is suspended
        /// until every control has been configured.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DeviceConnectionForm));
            this.title = new Label();
            this.subtitle = new Label();
            this.warn = new Panel();
            this.warningPicture = new PictureBox();
            this.warningContent = new Label();
            this.warningLabel = new Label();
            this.panel1 = new Panel();
            this.infoPicture1 = new PictureBox();
            this.infoMessage1 = new Label();
            this.panel2 = new Panel();
            this.infoPicture2 = new PictureBox();
            this.infoMessage2 = new Label();
            this.warn2 = new Panel();
            this.warningPicture2 = new PictureBox();
            this.warningContent2 = new Label();
            this.warningLabel2 = new Label();
            this.okButton = new Button();
            this.checkBox1 = new CheckBox();
            this.warn.SuspendLayout();
            ((ISupportInitialize)this.warningPicture).BeginInit();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)this.infoPicture1).BeginInit();
            this.panel2.SuspendLayout();
            ((ISupportInitialize)this.infoPicture2).BeginInit();
            this.warn2.SuspendLayout();
            ((ISupportInitialize)this.warningPicture2).BeginInit();
            this.SuspendLayout();
            // 
            // title
            // 
            this.title.AutoSize = true;
            this.title.Font = new Font("Arial", 24F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.title.Location = new Point(35, 40);
            this.title.Name = "title";
            this.title.Size = new Size(360, 36);
            this.title.TabIndex = 0;
            this.title.Text = "Connecting to the ABPM";
            // 
            // subtitle
            // 
            this.subtitle.AutoSize = true;
            this.subtitle.ForeColor = Color.Gray;
            this.subtitle.Location = new Point(38, 105);
            this.subtitle.Margin = new Padding(4, 0, 4, 0);
            this.subtitle.MaximumSize = new Size(419, 0);
            this.subtitle.Name = "subtitle";
            this.subtitle.Size = new Size(224, 13);
            this.subtitle.TabIndex = 1;
            this.subtitle.Text = "Please plug the ABPM into the computer now.";
            this.subtitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // warn
            // 
            this.warn.BackColor = Color.FromArgb(247, 206, 204);
            this.warn.CausesValidation = false;
            this.warn.Controls.Add(this.warningPicture);
            this.warn.Controls.Add(this.warningContent);
            this.warn.Controls.Add(this.warningLabel);
            this.warn.Location = new Point(41, 140);
            this.warn.Name = "warn";
            this.warn.Size = new Size(486, 86);
            this.warn.TabIndex = 2;
            // 
            // warningPicture
            // 
            this.warningPicture.Image = Properties.Resources.abpm_plug;
            this.warningPicture.Location = new Point(398, 3);
            this.warningPicture.Name = "warningPicture";
            this.warningPicture.Size = new Size(85, 80);
            this.warningPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            this.warningPicture.TabIndex = 2;
            this.warningPicture.TabStop = false;
            // 
            // warningContent
            // 
            this.warningContent.AutoSize = true;
            this.warningContent.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.warningContent.ForeColor = SystemColors.ControlDarkDark;
            this.warningContent.Location = new Point(19, 40);
            this.warningContent.MaximumSize = new Size(320, 0);
            this.warningContent.Name = "warningContent";
            this.warningContent.Size = new Size(319, 30);
            this.warningContent.TabIndex = 1;
            this.warningContent.Text = "The data connector is fragile. Ensure the pins are straight before connecting. Do not connect if the pins are bent.";
            // 
            // warningLabel
            // 
            this.warningLabel.AutoSize = true;
            this.warningLabel.Font = new Font("Arial", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.warningLabel.ForeColor = SystemColors.ControlDarkDark;
            this.warningLabel.Location = new Point(19, 13);
            this.warningLabel.Name = "warningLabel";
            this.warningLabel.Size = new Size(65, 18);
            this.warningLabel.TabIndex = 0;
            this.warningLabel.Text = "Warning";
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.White;
            this.panel1.Controls.Add(this.infoPicture1);
            this.panel1.Controls.Add(this.infoMessage1);
            this.panel1.Location = new Point(41, 247);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(486, 100);
            this.panel1.TabIndex = 3;
            // 
            // infoPicture1
            // 
            this.infoPicture1.Image = Properties.Resources.abpm_connection;
            this.infoPicture1.Location = new Point(264, 0);
            this.infoPicture1.Name = "infoPicture1";
            this.infoPicture1.Size = new Size(222, 100);
            this.infoPicture1.SizeMode = PictureBoxSizeMode.Zoom;
            this.infoPicture1.TabIndex = 2;
            this.infoPicture1.TabStop = false;
            // 
            // infoMessage1
            // 
            this.infoMessage1.AutoSize = true;
            this.infoMessage1.ForeColor = SystemColors.ControlDarkDark;
            this.infoMessage1.Location = new Point(19, 12);
            this.infoMessage1.MaximumSize = new Size(200, 0);
            this.infoMessage1.Name = "infoMessage1";
            this.infoMessage1.Size = new Size(193, 78);
            this.infoMessage1.TabIndex = 0;
            this.infoMessage1.Text = "Line up the red dots and carefuly plug the data connector straight into the ABPM. Do not twist. \r\n\r\nPlug the USB side of the cable into the computer.";
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.White;
            this.panel2.Controls.Add(this.infoPicture2);
            this.panel2.Controls.Add(this.infoMessage2);
            this.panel2.Location = new Point(38, 368);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(486, 100);
            this.panel2.TabIndex = 4;
            // 
            // infoPicture2
            // 
            this.infoPicture2.Image = Properties.Resources.abpm_status;
            this.infoPicture2.Location = new Point(264, 0);
            this.infoPicture2.Name = "infoPicture2";
            this.infoPicture2.Size = new Size(222, 100);
            this.infoPicture2.SizeMode = PictureBoxSizeMode.Zoom;
            this.infoPicture2.TabIndex = 1;
            this.infoPicture2.TabStop = false;
            // 
            // infoMessage2
            // 
            this.infoMessage2.AutoSize = true;
            this.infoMessage2.ForeColor = SystemColors.ControlDarkDark;
            this.infoMessage2.Location = new Point(22, 18);
            this.infoMessage2.MaximumSize = new Size(200, 0);
            this.infoMessage2.Name = "infoMessage2";
            this.infoMessage2.Size = new Size(193, 65);
            this.infoMessage2.TabIndex = 0;
            this.infoMessage2.Text = "Press the blue power button to turn on the ABPM.\r\n\r\nThe screen will display \"co\" to indicate that it is connected.";
            // 
            // warn2
            // 
            this.warn2.BackColor = Color.FromArgb(247, 206, 204);
            this.warn2.CausesValidation = false;
            this.warn2.Controls.Add(this.warningPicture2);
            this.warn2.Controls.Add(this.warningContent2);
            this.warn2.Controls.Add(this.warningLabel2);
            this.warn2.Location = new Point(38, 490);
            this.warn2.Name = "warn2";
            this.warn2.Size = new Size(486, 86);
            this.warn2.TabIndex = 2;
            // 
            // warningPicture2
            // 
            this.warningPicture2.BackColor = Color.Transparent;
            this.warningPicture2.Image = Properties.Resources.battery_aa;
            this.warningPicture2.Location = new Point(403, 3);
            this.warningPicture2.Name = "warningPicture2";
            this.warningPicture2.Size = new Size(80, 80);
            this.warningPicture2.SizeMode = PictureBoxSizeMode.Zoom;
            this.warningPicture2.TabIndex = 2;
            this.warningPicture2.TabStop = false;
            // 
            // warningContent2
            // 
            this.warningContent2.AutoSize = true;
            this.warningContent2.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.warningContent2.ForeColor = SystemColors.ControlDarkDark;
            this.warningContent2.Location = new Point(19, 31);
            this.warningContent2.MaximumSize = new Size(380, 0);
            this.warningContent2.Name = "warningContent2";
            this.warningContent2.Size = new Size(375, 45);
            this.warningContent2.TabIndex = 1;
            this.warningContent2.Text = resources.GetString("warningContent2.Text");
            // 
            // warningLabel2
            // 
            this.warningLabel2.AutoSize = true;
            this.warningLabel2.Font = new Font("Arial", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.warningLabel2.ForeColor = SystemColors.ControlDarkDark;
            this.warningLabel2.Location = new Point(19, 8);
            this.warningLabel2.Name = "warningLabel2";
            this.warningLabel2.Size = new Size(65, 18);
            this.warningLabel2.TabIndex = 0;
            this.warningLabel2.Text = "Warning";
            // 
            // okButton
            // 
            this.okButton.Enabled = false;
            this.okButton.Location = new Point(451, 627);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(76, 25);
            this.okButton.TabIndex = 8;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.CheckAlign = ContentAlignment.MiddleRight;
            this.checkBox1.Location = new Point(187, 595);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(337, 17);
            this.checkBox1.TabIndex = 9;
            this.checkBox1.Text = "I have read the above warnings and the device is now connected";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            // 
            // DeviceConnectionForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(574, 676);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.warn);
            this.Controls.Add(this.subtitle);
            this.Controls.Add(this.title);
            this.Controls.Add(this.warn2);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.okButton);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "DeviceConnectionForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Connecting to the ABPM";
            this.warn.ResumeLayout(false);
            this.warn.PerformLayout();
            ((ISupportInitialize)this.warningPicture).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize)this.infoPicture1).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((ISupportInitialize)this.infoPicture2).EndInit();
            this.warn2.ResumeLayout(false);
            this.warn2.PerformLayout();
            ((ISupportInitialize)this.warningPicture2).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
