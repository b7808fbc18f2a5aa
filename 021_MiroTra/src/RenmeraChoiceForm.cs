/*
 * Shows a fixed-size dialog that lists installation names. It writes the selected list position
 * into a caller-supplied MutableInt, and the list's selection handler keeps that value current
 * until Confirm closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiroTra
{
    internal class RenmeraChoiceForm : Form
    {      
        MutableInt installationIndex;

        private IContainer components;
        private PictureBox pictureBox1;
        private ListBox lstRenmera;
        private Label lblRenmera;
        private Button btnRenmera;

        public RenmeraChoiceForm(List<string> installations, MutableInt installationIndex)
        {
            InitializeComponent();

            for (int i=0; i < installations.Count; ++i)
            {
                lstRenmera.Items.Add(installations[i]);
            }

            this.installationIndex = installationIndex;
            // The installations list must hold at least one entry, because selecting index 0 in an
            // empty list box throws.
            installationIndex.Value = 0;
            lstRenmera.SelectedIndex = 0;
        }

        private void lstRenmera_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The caller shares this object and reads the position from it after the dialog
            // closes.
            installationIndex.Value = lstRenmera.SelectedIndex;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pictureBox1 = new PictureBox();
            this.lstRenmera = new ListBox();
            this.lblRenmera = new Label();
            this.btnRenmera = new Button();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::MiroTra.Properties.Resources.BraraTix_Logo;
            this.pictureBox1.Location = new Point(19, 44);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(40, 40);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // lstRenmera
            // 
            this.lstRenmera.FormattingEnabled = true;
            this.lstRenmera.Location = new Point(74, 36);
            this.lstRenmera.Name = "lstRenmera";
            this.lstRenmera.Size = new Size(179, 56);
            this.lstRenmera.TabIndex = 1;
            this.lstRenmera.SelectedIndexChanged += new EventHandler(this.lstRenmera_SelectedIndexChanged);
            // 
            // lblRenmera
            // 
            this.lblRenmera.AutoSize = true;
            this.lblRenmera.Location = new Point(12, 9);
            this.lblRenmera.Name = "lblRenmera";
            this.lblRenmera.Size = new Size(180, 13);
            this.lblRenmera.TabIndex = 0;
            this.lblRenmera.Text = "Please choose a Renmera installation";
            // 
            // btnRenmera
            // 
            this.btnRenmera.DialogResult = DialogResult.OK;
            this.btnRenmera.Location = new Point(176, 98);
            this.btnRenmera.Name = "btnRenmera";
            this.btnRenmera.Size = new Size(75, 23);
            this.btnRenmera.TabIndex = 2;
            this.btnRenmera.Text = "Confirm";
            this.btnRenmera.UseVisualStyleBackColor = true;
            // 
            // RenmeraChoiceForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(263, 128);
            this.Controls.Add(this.btnRenmera);
            this.Controls.Add(this.lblRenmera);
            this.Controls.Add(this.lstRenmera);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RenmeraChoiceForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Select Renmera Installation";
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
