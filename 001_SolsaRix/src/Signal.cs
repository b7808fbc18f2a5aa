using System;
using System.Windows.Forms;

namespace SolsaRix
{
    /// <summary>
    /// This is the signaling form which floats in the center of the screen for the millisecond or so that its lifespan occurs. Its method is to OS-synchronously create a window with the appropriate window class and name to appease to BPtoOMproxy into thinking the invisible BestPractice Form in the process is valid.
    /// </summary>
    class Signal:Form
    {
        /// <summary>
        /// Closes the form after a single tick of the timer.
        /// </summary>
        readonly Timer TmrClosure;

        /// <summary>
        /// Main constructor
        /// </summary>
        public Signal()
        {
            // Name and Text both equal the NAME constant that Integrate writes to the registry,
            // which is how BPtoOMproxy finds this window.
            Name="Signal";
            Text="Signal";
            StartPosition=FormStartPosition.Manual;
            // Like BestPracticeForm, the window is placed beyond the primary screen so it can be
            // shown without being seen.
            this.Left=Screen.PrimaryScreen.Bounds.Width*2;
            this.Top=Screen.PrimaryScreen.Bounds.Height*2;
            ShowInTaskbar=false;
            TmrClosure=new Timer()
            {
                Interval=300
            };
            TmrClosure.Tick+=new EventHandler(TmrClosure_Tick);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The timer starts only once the window is shown, so the window exists for at least
            // one interval.
            TmrClosure.Enabled=true;
        }
        private void TmrClosure_Tick(object sender, EventArgs e)
        {
            // Unsubscribing first ensures Close runs once even if another tick is already queued.
            TmrClosure.Tick-=new EventHandler(TmrClosure_Tick);
            TmrClosure.Stop();
            TmrClosure.Dispose();
            Close();
        }
    }
}
