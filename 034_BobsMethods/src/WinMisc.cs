using System;
using System.Drawing;
using System.Windows.Forms;

namespace BobsMethods
{
    /// <summary>
    /// WinForms helpers.
    /// </summary>
    public static partial class WinMisc
    {
        /// <summary>
        /// The screen's scale factor: 1.0 at 96 DPI, 1.25 at 120 DPI.
        /// </summary>
        public static float GetDPI()
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                return graphics.DpiY / 96f;
        }

        /// <summary>
        /// Shows the form if hidden, restores it if minimised, and brings it to the top and
        /// activates it. May be called from any thread.
        /// </summary>
        public static void BringToFront(Form form)
        {
            if (form.InvokeRequired)
            {
                form.Invoke(new Action<Form>(BringToFront), form);
                return;
            }
            if (!form.Visible)
                form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
        }
    }
}
