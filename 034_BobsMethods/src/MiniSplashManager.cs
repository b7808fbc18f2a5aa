using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BobsMethods
{
    /// <summary>
    /// A small "please wait" window, shown on its own UI thread while the caller works, and
    /// closed when the returned object is disposed.
    /// </summary>
    public static class MiniSplashManager
    {
        /// <param name="image">Shown left of the text; null for none.</param>
        /// <param name="topMost">Whether the splash stays above other windows.</param>
        /// <param name="icon">The splash's window icon; null for none.</param>
        /// <param name="showInTaskbar">Whether the splash has a taskbar button.</param>
        /// <param name="allowClose">Whether the user may close the splash before it is disposed.</param>
        public static IDisposable Create(Image image, string text, bool topMost = true, Icon icon = null, bool showInTaskbar = false, bool allowClose = false)
        {
            return new Splash(image, text, topMost, icon, showInTaskbar, allowClose);
        }

        private sealed class Splash : IDisposable
        {
            private readonly ManualResetEventSlim Shown = new ManualResetEventSlim(false);
            private readonly Thread UIThread;
            private Form Window;
            private volatile bool Disposed;

            public Splash(Image image, string text, bool topMost, Icon icon, bool showInTaskbar, bool allowClose)
            {
                UIThread = new Thread(() =>
                {
                    Window = new Form
                    {
                        FormBorderStyle = allowClose ? FormBorderStyle.FixedToolWindow : FormBorderStyle.None,
                        StartPosition = FormStartPosition.CenterScreen,
                        TopMost = topMost,
                        ShowInTaskbar = showInTaskbar,
                        ControlBox = allowClose,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        Padding = new Padding(20),
                        BackColor = Color.White,
                    };
                    if (icon != null)
                        Window.Icon = icon;
                    FlowLayoutPanel layout = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                    if (image != null)
                        layout.Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.AutoSize });
                    layout.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f) });
                    Window.Controls.Add(layout);
                    // Disposed before the window came up: it closes as soon as it is shown.
                    Window.Shown += (s, e) => { Shown.Set(); if (Disposed) Window.Close(); };
                    Window.FormClosed += (s, e) => Shown.Set();
                    Application.Run(Window);
                })
                { IsBackground = true, Name = "MiniSplash" };
                UIThread.SetApartmentState(ApartmentState.STA);
                UIThread.Start();
                Shown.Wait(5000);
            }

            public void Dispose()
            {
                Disposed = true;
                Form window = Window;
                if (window != null && !window.IsDisposed)
                {
                    try
                    {
                        window.BeginInvoke(new Action(window.Close));
                    }
                    catch (InvalidOperationException) { } // its handle is gone: already closed
                }
                UIThread.Join(5000);
                Shown.Dispose();
            }
        }
    }
}
