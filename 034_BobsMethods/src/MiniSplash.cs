using System;
using System.Drawing;

namespace BobsMethods
{
    /// <summary>
    /// A "please wait" window shown from Splash until Unsplash, for programs without a message
    /// loop of their own (it is MiniSplashManager's window).
    /// </summary>
    public sealed class MiniSplash
    {
        private readonly IDisposable Window;

        private MiniSplash(IDisposable window)
        {
            Window = window;
        }

        public static MiniSplash Splash(Image image, string text) => new MiniSplash(MiniSplashManager.Create(image, text));

        public void Unsplash() => Window.Dispose();
    }
}
