using System;
using System.Windows.Forms;
using System.Drawing;

using static VALRARIX.Server.Cloud;

namespace VALRARIX.Server
{
    /// <summary>
    /// Clickable tile for one client device, or an error message when built through
    /// CreateErrorStateButton; clicks on any child control are raised as clicks on the tile itself.
    /// </summary>
    public class DeviceButton : UserControl
    {
        public readonly EvlaLorDevice Device;

        private bool _IsErrorState;

        public bool IsErrorState
        {
            get => _IsErrorState;
            set
            {
                // Returning early keeps repeated sets from reassigning the image and colour.
                if (value == this._IsErrorState)
                    return;

                else if (value)
                {
                    this.BackColor = Color.FromArgb(247, 206, 204);
                    this.imgComputer.Image = Properties.Resources.ComputerDisabled;
                }
                else
                {
                    this.BackColor = Color.White;
                    this.imgComputer.Image = Properties.Resources.Computer;
                    // Only clearing the error state forces the last-used label back on; setting it
                    // leaves visibility as the caller chose.
                    this.lblLastUsed.Visible = true;
                }
                _IsErrorState = value;
            }
        }

        private void _ResizeLastUsed()
        {
            // Right-aligns the label so it ends 10 pixels left of the chevron, whatever the text
            // width.
            lblLastUsed.Left = imgChevron.Left - 10 - lblLastUsed.GetPreferredSize(new Size(0, 0)).Width;
        }
        private string _LastUsedField
        {
            set
            {
                lblLastUsed.Text = value;
                // AutoSize changes the width with the text, so the label must be repositioned
                // after every change.
                _ResizeLastUsed();
            }
        }

        private DateTime? _LastUsed;
        public DateTime? LastUsed
        {
            get => _LastUsed;
            private set
            {
                // DateTime.MinValue shows "Latest" rather than a formatted date; null shows an
                // empty label.
                if (value == DateTime.MinValue)
                    _LastUsedField = "Latest";
                else if (value.HasValue)
                    _LastUsedField = Shared.GetFormmatedLastUsedString(value.Value, true);
                else
                    _LastUsedField = string.Empty;
                _LastUsed = value;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The chevron's position is fixed, so the label is realigned whenever the tile is
            // resized.
            _ResizeLastUsed();
        }

        private void PerformMasterClick(object sender, EventArgs e) => this.OnClick(e);
        private DeviceButton()
        {
            this.InitializeComponent();

            // Only the child controls that exist after InitializeComponent get forwarding
            // handlers; controls added later do not.
            for (int i = 0; i < Controls.Count; i++)
                this.Controls[i].Click += this.PerformMasterClick;

        }

        internal DeviceButton(EvlaLorDevice device) : this()
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            lblName.Text = device.NickName;
            lblUserID.Text = device.FormattedUserID;
            LastUsed = device.LastUsed;

            this.Device = device;
        }
        internal static DeviceButton CreateErrorStateButton(string heading, string instruction, bool offerMoreInformation = true)
        {
            // IsErrorState is set first so that its setter runs before the label visibility chosen
            // here takes effect.
            return new DeviceButton { IsErrorState = true, lblName = { Text = heading }, lblUserID = { Text = instruction }, _LastUsedField = "More information", lblLastUsed = { Visible = offerMoreInformation } };
        }

        private System.ComponentModel.IContainer components = null;
        private Label lblName;
        private Label lblUserID;
        private Label lblLastUsed;
        private PictureBox imgChevron;
        private PictureBox imgComputer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblName = new Label();
            this.lblUserID = new Label();
            this.lblLastUsed = new Label();
            this.imgChevron = new PictureBox();
            this.imgComputer = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.imgChevron)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgComputer)).BeginInit();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new Font("Arial", 15F);
            this.lblName.Location = new Point(57, 19);
            this.lblName.Margin = new Padding(4, 0, 4, 0);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(249, 23);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Pre-Employment Screening";
            // 
            // lblUserID
            // 
            this.lblUserID.AutoSize = true;
            this.lblUserID.ForeColor = Color.Gray;
            this.lblUserID.Location = new Point(57, 44);
            this.lblUserID.Margin = new Padding(4, 0, 4, 0);
            this.lblUserID.Name = "lblUserID";
            this.lblUserID.Size = new Size(80, 18);
            this.lblUserID.TabIndex = 1;
            this.lblUserID.Text = "dfa0-d182";
            // 
            // lblLastUsed
            // 
            this.lblLastUsed.AutoSize = true;
            this.lblLastUsed.ForeColor = Color.FromArgb(4, 163, 218);
            this.lblLastUsed.Location = new Point(316, 31);
            this.lblLastUsed.Margin = new Padding(4, 0, 4, 0);
            this.lblLastUsed.Name = "lblLastUsed";
            this.lblLastUsed.Size = new Size(189, 18);
            this.lblLastUsed.TabIndex = 2;
            this.lblLastUsed.Text = "Last used today 10:37 AM";
            // 
            // imgChevron
            // 
            this.imgChevron.Image = Properties.Resources.Chevron;
            this.imgChevron.Location = new Point(510, 22);
            this.imgChevron.Name = "imgChevron";
            this.imgChevron.Size = new Size(32, 32);
            this.imgChevron.SizeMode = PictureBoxSizeMode.CenterImage;
            this.imgChevron.TabIndex = 3;
            this.imgChevron.TabStop = false;
            // 
            // imgComputer
            // 
            this.imgComputer.Image = Properties.Resources.Computer;
            this.imgComputer.Location = new Point(15, 23);
            this.imgComputer.Name = "imgComputer";
            this.imgComputer.Size = new Size(32, 32);
            this.imgComputer.SizeMode = PictureBoxSizeMode.CenterImage;
            this.imgComputer.TabIndex = 4;
            this.imgComputer.TabStop = false;
            // 
            // DeviceButton
            // 
            this.AutoScaleDimensions = new SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(this.imgComputer);
            this.Controls.Add(this.imgChevron);
            this.Controls.Add(this.lblLastUsed);
            this.Controls.Add(this.lblUserID);
            this.Controls.Add(this.lblName);
            this.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Margin = new Padding(4);
            this.Name = "DeviceButton";
            this.Size = new Size(555, 77);
            ((System.ComponentModel.ISupportInitialize)(this.imgChevron)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgComputer)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
