namespace BraraTix.HuntleighInterface
{
    partial class StartInstruction
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StartInstruction));
            this.title = new System.Windows.Forms.Label();
            this.subtitle = new System.Windows.Forms.Label();
            this.warn = new System.Windows.Forms.Panel();
            this.warningPicture = new System.Windows.Forms.PictureBox();
            this.warningContent = new System.Windows.Forms.Label();
            this.warningLabel = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.infoPicture1 = new System.Windows.Forms.PictureBox();
            this.infoMessage1 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.infoPicture2 = new System.Windows.Forms.PictureBox();
            this.infoMessage2 = new System.Windows.Forms.Label();
            this.waitingMessage = new System.Windows.Forms.Label();
            this.skipLabel = new System.Windows.Forms.Label();
            this.statusPictureBox = new System.Windows.Forms.PictureBox();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.warn.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.warningPicture)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoPicture1)).BeginInit();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoPicture2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // title
            // 
            this.title.AutoSize = true;
            this.title.Font = new System.Drawing.Font("Arial", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.title.Location = new System.Drawing.Point(35, 40);
            this.title.Name = "title";
            this.title.Size = new System.Drawing.Size(286, 36);
            this.title.TabIndex = 0;
            this.title.Text = "Starting an ABI test";
            // 
            // subtitle
            // 
            this.subtitle.AutoSize = true;
            this.subtitle.ForeColor = System.Drawing.Color.Gray;
            this.subtitle.Location = new System.Drawing.Point(38, 105);
            this.subtitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.subtitle.MaximumSize = new System.Drawing.Size(419, 0);
            this.subtitle.Name = "subtitle";
            this.subtitle.Size = new System.Drawing.Size(169, 13);
            this.subtitle.TabIndex = 1;
            this.subtitle.Text = "Please plug in the ABI device now";
            this.subtitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // warn
            // 
            this.warn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(206)))), ((int)(((byte)(204)))));
            this.warn.CausesValidation = false;
            this.warn.Controls.Add(this.warningPicture);
            this.warn.Controls.Add(this.warningContent);
            this.warn.Controls.Add(this.warningLabel);
            this.warn.Location = new System.Drawing.Point(41, 130);
            this.warn.Name = "warn";
            this.warn.Size = new System.Drawing.Size(486, 120);
            this.warn.TabIndex = 2;
            // 
            // warningPicture
            // 
            this.warningPicture.Image = global::BraraTix.HuntleighInterface.Properties.Resources.printer_warning;
            this.warningPicture.Location = new System.Drawing.Point(368, 2);
            this.warningPicture.Name = "warningPicture";
            this.warningPicture.Size = new System.Drawing.Size(116, 116);
            this.warningPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.warningPicture.TabIndex = 2;
            this.warningPicture.TabStop = false;
            // 
            // warningContent
            // 
            this.warningContent.AutoSize = true;
            this.warningContent.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.warningContent.Location = new System.Drawing.Point(19, 35);
            this.warningContent.MaximumSize = new System.Drawing.Size(350, 0);
            this.warningContent.Name = "warningContent";
            this.warningContent.Size = new System.Drawing.Size(343, 78);
            this.warningContent.TabIndex = 1;
            this.warningContent.Text = resources.GetString("warningContent.Text");
            // 
            // warningLabel
            // 
            this.warningLabel.AutoSize = true;
            this.warningLabel.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.warningLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.warningLabel.Location = new System.Drawing.Point(19, 13);
            this.warningLabel.Name = "warningLabel";
            this.warningLabel.Size = new System.Drawing.Size(65, 18);
            this.warningLabel.TabIndex = 0;
            this.warningLabel.Text = "Warning";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.infoPicture1);
            this.panel1.Controls.Add(this.infoMessage1);
            this.panel1.Location = new System.Drawing.Point(41, 130);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(486, 182);
            this.panel1.TabIndex = 3;
            // 
            // infoPicture1
            // 
            this.infoPicture1.Image = global::BraraTix.HuntleighInterface.Properties.Resources.HuntleighScn1;
            this.infoPicture1.Location = new System.Drawing.Point(255, 0);
            this.infoPicture1.Name = "infoPicture1";
            this.infoPicture1.Size = new System.Drawing.Size(231, 182);
            this.infoPicture1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.infoPicture1.TabIndex = 2;
            this.infoPicture1.TabStop = false;
            // 
            // infoMessage1
            // 
            this.infoMessage1.AutoSize = true;
            this.infoMessage1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.infoMessage1.Location = new System.Drawing.Point(19, 17);
            this.infoMessage1.MaximumSize = new System.Drawing.Size(200, 0);
            this.infoMessage1.Name = "infoMessage1";
            this.infoMessage1.Size = new System.Drawing.Size(200, 26);
            this.infoMessage1.TabIndex = 0;
            this.infoMessage1.Text = "Turn the device on then press the middle play button once";
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.Controls.Add(this.infoPicture2);
            this.panel2.Controls.Add(this.infoMessage2);
            this.panel2.Location = new System.Drawing.Point(41, 337);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(486, 182);
            this.panel2.TabIndex = 4;
            // 
            // infoPicture2
            // 
            this.infoPicture2.Image = global::BraraTix.HuntleighInterface.Properties.Resources.HuntleighScn2;
            this.infoPicture2.Location = new System.Drawing.Point(255, 0);
            this.infoPicture2.Name = "infoPicture2";
            this.infoPicture2.Size = new System.Drawing.Size(231, 182);
            this.infoPicture2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.infoPicture2.TabIndex = 1;
            this.infoPicture2.TabStop = false;
            // 
            // infoMessage2
            // 
            this.infoMessage2.AutoSize = true;
            this.infoMessage2.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.infoMessage2.Location = new System.Drawing.Point(22, 18);
            this.infoMessage2.MaximumSize = new System.Drawing.Size(200, 0);
            this.infoMessage2.Name = "infoMessage2";
            this.infoMessage2.Size = new System.Drawing.Size(198, 65);
            this.infoMessage2.TabIndex = 0;
            this.infoMessage2.Text = "Place the cuffs on the patient then press the middle play button again\r\n\r\nThe tes" +
    "t window will automatically pop up on the screen and record the results";
            // 
            // waitingMessage
            // 
            this.waitingMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.waitingMessage.ForeColor = System.Drawing.SystemColors.ControlText;
            this.waitingMessage.Location = new System.Drawing.Point(131, 570);
            this.waitingMessage.Name = "waitingMessage";
            this.waitingMessage.Size = new System.Drawing.Size(200, 80);
            this.waitingMessage.TabIndex = 0;
            this.waitingMessage.Text = "Waiting for play button...";
            this.waitingMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // skipLabel
            // 
            this.skipLabel.BackColor = System.Drawing.SystemColors.Control;
            this.skipLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.skipLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.skipLabel.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.skipLabel.Location = new System.Drawing.Point(441, 570);
            this.skipLabel.Name = "skipLabel";
            this.skipLabel.Size = new System.Drawing.Size(80, 80);
            this.skipLabel.TabIndex = 7;
            this.skipLabel.Text = "Skip >";
            this.skipLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.skipLabel.Click += new System.EventHandler(this.SkipLabel_Click);
            // 
            // statusPictureBox
            // 
            this.statusPictureBox.Image = global::BraraTix.HuntleighInterface.Properties.Resources.loading;
            this.statusPictureBox.Location = new System.Drawing.Point(41, 570);
            this.statusPictureBox.Name = "statusPictureBox";
            this.statusPictureBox.Size = new System.Drawing.Size(80, 80);
            this.statusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.statusPictureBox.TabIndex = 5;
            this.statusPictureBox.TabStop = false;
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            // 
            // StartInstruction
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(574, 682);
            this.Controls.Add(this.skipLabel);
            this.Controls.Add(this.waitingMessage);
            this.Controls.Add(this.statusPictureBox);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.subtitle);
            this.Controls.Add(this.title);
            this.Icon = global::BraraTix.HuntleighInterface.Properties.Resources.VALRARIXIcon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartInstruction";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Starting an ABI test";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClosed);
            this.warn.ResumeLayout(false);
            this.warn.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.warningPicture)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoPicture1)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoPicture2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label title;
        private System.Windows.Forms.Label subtitle;
        private System.Windows.Forms.Panel warn;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox statusPictureBox;
        private System.Windows.Forms.Label warningLabel;
        private System.Windows.Forms.Label warningContent;
        private System.Windows.Forms.Label waitingMessage;
        private System.Windows.Forms.Label infoMessage1;
        private System.Windows.Forms.Label infoMessage2;
        private System.Windows.Forms.PictureBox infoPicture1;
        private System.Windows.Forms.PictureBox infoPicture2;
        private System.Windows.Forms.PictureBox warningPicture;
        private System.Windows.Forms.Label skipLabel;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
    }
}
