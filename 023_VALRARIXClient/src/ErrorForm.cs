/*
 * Shows a borderless, topmost error dialog that starts with a short warning and can switch once to
 * a view showing the full error text. The constructor builds every control but attaches only the
 * Close button, the icon and the title; the State setter lays out and attaches the rest for the
 * chosen view. Each state change sizes the form from the title's preferred width and centres it on
 * the primary screen. It also pins the buttons to the bottom-right corner. The Details button
 * moves to the detailed view, and nothing switches back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BobsMethods;
using Shared;
using Settings = VALRARIX.Client.Settings;

namespace VALRARIX.Client
{
    public class ErrorForm : Form
    {
        /// <summary>
        /// Gap in pixels kept between the form edges and the buttons, the icon and the details box.
        /// </summary>
        const Int32 margin = 20;

        TextButton btnDetails;
        TextButton btnClose;
        TextButton btnCopyToClipboard;
        
        Label lblTitle;
        Label lblSupport;
        TextBox lblDetails;
        PictureBox imgImage;
        Panel pnlBorder;
        /// <summary>
        /// Starts as Undesignated, the enum default, so the setter's equality check never skips the
        /// constructor's first assignment of Normal.
        /// </summary>
        private StateEnum _State;
        private System.ComponentModel.IContainer components = null;
        private enum StateEnum : byte
        {
            Undesignated = 0,
            Normal = 1,
            Detailed = 2
        }

        private StateEnum State
        {
            get
            {
                return _State;
            }
            set
            {
                // Setting the same state again does nothing. Otherwise the four view-specific
                // controls are detached first, while Close, the icon and the title stay attached
                // in every state.
                if (_State == value)
                    return;

                // Current State
                pnlBorder.Controls.Remove(lblDetails);
                pnlBorder.Controls.Remove(btnCopyToClipboard);

                pnlBorder.Controls.Remove(btnDetails);
                pnlBorder.Controls.Remove(lblSupport);

                // New State
                if (value == StateEnum.Normal)
                {
                    // Icon
                    this.imgImage.Size = Properties.Resources.YellowWarning.Size;
                    this.imgImage.Image = Properties.Resources.YellowWarning;
                    this.imgImage.Top = 50;

                    // Text
                    this.lblTitle.Text = "An error has occurred :(";
                    this.lblTitle.Font = Client.Settings.FONT_PROMINENT;
                    this.lblTitle.Top = 50;
                    // The title starts 50 pixels right of the icon. The width set below adds 90 to
                    // the title and icon widths, covering the 20-pixel margin before the icon,
                    // this 50-pixel gap and a 20-pixel right margin. For example, a 300-wide title
                    // and a 64-wide icon give a 454-wide form.
                    this.lblTitle.Left = this.imgImage.Right + 50;

                    // Size
                    this.Width = 90 + lblTitle.PreferredWidth + imgImage.Width;
                    // The border panel is then sized to the whole form, so its single-line border
                    // serves as the window frame for a form that has no border of its own.
                    this.Height = 300;

                    // Border Size
                    this.pnlBorder.Size = this.Size;

                    // Location
                    this.Left = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
                    // Together with Left just above, this centres the form on the primary screen:
                    // a 454-wide form on a 1920-wide screen gets Left (1920 - 454) / 2 = 733.
                    this.Top = (Screen.PrimaryScreen.Bounds.Height - this.Height) / 2;

                    // Buttons
                    this.btnClose.Left = this.Width - margin - btnClose.Width;
                    this.btnClose.Top = this.Height - margin - btnClose.Height;

                    this.btnDetails.Left = this.btnClose.Left - margin - btnDetails.Width;
                    this.btnDetails.Top = this.Height - margin - btnDetails.Height;

                    // Support
                    this.lblSupport.MaximumSize = new Size(lblTitle.PreferredWidth, 0);
                    // The maximum size set just above has height 0, meaning no height limit, so
                    // the support text wraps at the title's width. Left then centres it in the
                    // space to the right of the icon.
                    this.lblSupport.Left = imgImage.Right + (Width - imgImage.Right - lblSupport.PreferredWidth) / 2;
                    this.lblSupport.Top = lblTitle.Top + lblTitle.PreferredHeight + margin;

                    // Now show relevant ones
                    pnlBorder.Controls.Add(btnDetails);
                    pnlBorder.Controls.Add(lblSupport);
                }
                else if (value == StateEnum.Detailed)
                {
                    // Support
                    pnlBorder.Controls.Remove(lblSupport);
                    // Icon
                    this.imgImage.Size = new Size(100, 100);
                    // A 100 by 100 thumbnail matches the PictureBox size set just above.
                    this.imgImage.Image = Properties.Resources.YellowWarning.GetThumbnailImage(100, 100, null, new IntPtr());
                    this.imgImage.Top = margin;

                    // Text
                    this.lblTitle.Text = "The specific error details are as follows:";
                    this.lblTitle.Font = Client.Settings.FONT_PROMINENT;
                    // Centres the title vertically on the icon: with the icon at top 20, a
                    // 24-pixel-high title goes at 20 + (100 - 24) / 2 = 58.
                    this.lblTitle.Top = imgImage.Top + (imgImage.Height - lblTitle.PreferredHeight) / 2;
                    this.lblTitle.Left = imgImage.Right + 50;

                    // Size
                    this.Width = 90 + lblTitle.PreferredWidth + imgImage.Width;
                    this.Height = 500;

                    // Border Size
                    this.pnlBorder.Size = this.Size;

                    // Location
                    this.Left = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
                    this.Top = (Screen.PrimaryScreen.Bounds.Height - this.Height) / 2;

                    // Buttons
                    this.btnClose.Left = this.Width - margin - btnClose.Width;
                    this.btnClose.Top = this.Height - margin - btnClose.Height;

                    this.btnCopyToClipboard.Left = this.btnClose.Left - margin - btnCopyToClipboard.Width;
                    this.btnCopyToClipboard.Top = this.Height - margin - btnCopyToClipboard.Height;

                    // Details
                    this.lblDetails.Top = imgImage.Bottom + 50;
                    this.lblDetails.Left = margin;
                    // Width minus 40 leaves the 20-pixel margin on both sides.
                    this.lblDetails.Width = this.Width - 40;
                    // The box runs from 50 pixels below the icon to 50 pixels above the buttons.
                    // With the icon bottom at 120 and Close at top 450, it spans 170 to 400, a
                    // height of 230.
                    this.lblDetails.Height = this.btnClose.Top - 50 - this.lblDetails.Top;

                    // Now show relevant ones
                    pnlBorder.Controls.Add(lblDetails);
                    pnlBorder.Controls.Add(btnCopyToClipboard);
                }

                _State = value;
            }
        }

        public ErrorForm(String details)
        {
            // Init
            this.InitializeComponent();
            pnlBorder = new Panel()
            {
                BorderStyle = BorderStyle.FixedSingle
            };
            imgImage = new PictureBox()
            {
                Left = margin
            };
            lblTitle = new Label()
            {
                AutoSize = true
            };
            btnClose = new TextButton("Close", Color.FromArgb(0x00, 0x41, 0xD6), Client.Settings.FONT_CLEAR, BtnClose_Click);
            btnDetails = new TextButton("Details", Color.FromArgb(0xFF, 0x00, 0x00), Client.Settings.FONT_CLEAR, BtnDetails_Click);
            btnCopyToClipboard = new TextButton("Copy to clipboard", Color.FromArgb(0xFD, 0x8B, 0x04), Client.Settings.FONT_CLEAR, BtnCopyToClipboard_Click);

            lblSupport = new Label()
            {
                AutoSize = true,
                Text = "Please contact VALRARIX support on 1300 555 010",
                Font = Client.Settings.FONT_CLEAR,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            lblDetails = new TextBox()
            {
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Multiline = true,
                Text = details
            };

            // Build
            pnlBorder.Controls.Add(btnClose);
            pnlBorder.Controls.Add(imgImage);
            pnlBorder.Controls.Add(lblTitle);
            Controls.Add(pnlBorder);
            // Must come last, because the setter positions and attaches controls created above.
            State = StateEnum.Normal;
        }

        void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        void BtnDetails_Click(object sender, EventArgs e)
        {
            this.State = StateEnum.Detailed;
        }
        void BtnCopyToClipboard_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(lblDetails.Text);
            // Turns the button text green to show that the copy ran.
            btnCopyToClipboard.ForeColor = Color.FromArgb(0x00, 0xFF, 0x00);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A manual start position lets the State setter's centring decide where the form appears.
        /// The 284 by 261 client size set here is replaced by the setter's layout.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(284, 261);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = Shared.FormIcon;
            this.Name = "ErrorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "ErrorForm";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
