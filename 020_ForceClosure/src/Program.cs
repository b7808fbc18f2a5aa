/*
 * Shows a splash while waiting up to 5000 ms for the shared setup lock, then reports the result in
 * a note.
 */
using BobsMethods;
using VALRARIX;
using static VALRARIX.Shared;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace ForceClosure
{
    internal class Program
    {
        [STAThread]
        private static void Main()
        {
            MiniSplash splash = MiniSplash.Splash((Image)VALRARIX.Properties.Resources.Loading, "Closing programs");
            try
            {
                // Opens the machine-wide named semaphore, or creates it with one free slot if
                // absent.
                using (System.Threading.Semaphore semaphore = new Semaphore(1, 1, "Global\\ValrarixSetupLock", out bool isCreator, Shared.DesiredSemaphoreSecurity))
                {
                    if (!Shared.ObtainSetupLock(5000))
                    {
                        Misc.Note("Couldn't close all the programs");
                        // Returning here still runs the finally block, so the splash is removed.
                        return;
                    }
                    Misc.Note("All VALRARIX programs have been closed");
                    semaphore.Release();
                }
            }
            finally
            {
                splash.Unsplash();
            }
        }
    }
}
