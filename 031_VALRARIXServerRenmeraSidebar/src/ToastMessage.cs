/*
 * Shows short-lived notification panels stacked from the top of a parent control. The nested
 * factory owns the list of visible toasts and a one-second Windows Forms timer. ShowMessage adds a
 * toast below the others and starts the timer when the first appears. Each tick removes toasts
 * older than Duration milliseconds, restacks the rest through QueuePosition, and stops the timer
 * once none remain. A toast moves itself to Top = QueuePosition × 75 when its position changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using MiroTra;

namespace VALRARIX.Server.RenmeraSidebar
{
    public class ToastMessage : Panel
    {
        public class ToastMessageFactory
        {
            public int MaxMessagesDisplayed;
            public Control Parent;
            List<ToastMessage> lstMessages;
            public int Duration;
            Timer tmrToast;

            /// <summary>
            /// Parent defaults to null but must be set before ShowMessage, which reads its width
            /// and adds toasts to its controls.
            /// </summary>
            public ToastMessageFactory(Control parent = null, int duration = 3000, int maxCount = 5)
            {
                Duration = duration;
                Parent = parent;
                MaxMessagesDisplayed = maxCount;
                lstMessages = new List<ToastMessage>();
                tmrToast = new Timer();
                // Expiry is checked once a second, so with the default 3000 ms a toast shown at
                // time t goes on the first tick at or after t + 3 s, up to about a second late.
                tmrToast.Interval = 1000;
                tmrToast.Tick += TmrToast_Tick;
            }

            private void TmrToast_Tick(object sender, EventArgs e)
            {
                // Walking backwards lets RemoveAt shrink the list without skipping items not yet
                // checked.
                for (int i = lstMessages.Count - 1; i >= 0; i--)
                {
                    if (lstMessages[i].ShowDate.AddMilliseconds(Duration) <= DateTime.UtcNow)
                    {
                        lstMessages[i].Parent.Controls.Remove(lstMessages[i]);
                        // The label's font, created per toast, is kept before the panel is
                        // disposed and then disposed explicitly.
                        Font labelFont = lstMessages[i].Controls[0].Font;
                        lstMessages[i].Dispose();
                        labelFont.Dispose();
                        lstMessages.RemoveAt(i);
                    }
                }

                // Renumbering moves remaining toasts up; if index 0 expires, the toast at index 1
                // becomes 0 and moves from Top 75 to 0.
                for (int i = 0; i < lstMessages.Count; i++)
                {
                    lstMessages[i].QueuePosition = i;
                }

                if (lstMessages.Count == 0)
                {
                    tmrToast.Stop();
                }
            }
            public bool ShowMessage(string text)
            {
                // At the limit the message is dropped and false returned; nothing is queued for
                // later.
                if (lstMessages.Count >= MaxMessagesDisplayed)
                {
                    return false;
                }

                ToastMessage newMessage = new ToastMessage(Parent, text);
                lstMessages.Add(newMessage);
                for (int i = 1; i < lstMessages.Count; i++)
                {
                    lstMessages[i].QueuePosition = i;
                }
                Parent.Controls.Add(newMessage);
                newMessage.BringToFront();

                // The timer only needs starting when the list goes from empty to one toast;
                // otherwise it is already running.
                if (lstMessages.Count == 1)
                {
                    tmrToast.Start();
                }

                return true;
            }
        }

        DateTime _ShowDate = DateTime.MaxValue;
        DateTime ShowDate { get => _ShowDate; set => _ShowDate = value; }


        int _QueuePosition;
        int QueuePosition
        {
            get => _QueuePosition;
            set
            {
                // Because unchanged values are skipped, a new toast keeps its default Top of 0,
                // since QueuePosition already starts at 0.
                if (_QueuePosition == value)
                {
                    return;
                }
                _QueuePosition = value;
                Top = QueuePosition * (75);
            }
        }

        public ToastMessage(Control parent, string message)
        {
            Width = parent.Width;
            Height = 75;
            Left = 0;
            QueuePosition = 0;

            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.LightBlue;
            // A MaximumSize width of Width - 15 wraps long text, and a height of 0 leaves height
            // unlimited. The label font uses the panel's font family at size 13.
            Label lblMessage = new Label()
            {
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                MaximumSize = new Size(Width - 15, 0),
                Text = message,
                Font = new Font(Font.FontFamily, 13)
            };

            // Centres the label. A 300-pixel toast with a 200-pixel-wide label gets Left 50.
            lblMessage.Left = (Width - lblMessage.PreferredWidth) / 2;
            lblMessage.Top = (Height - lblMessage.PreferredHeight) / 2;
            Controls.Add(lblMessage);

            ShowDate = DateTime.UtcNow;

            
        }
    }
}
