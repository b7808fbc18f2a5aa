using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BobsMethods
{
    /// <summary>
    /// What an installer or updater shows while it works: a list of steps, the state of the
    /// current step, notes, questions to the user, and an end the user sees before it closes.
    /// Every implementation also writes it all to a log file. It is a window owner for message
    /// boxes (without a window of its own, the desktop).
    /// </summary>
    public interface ISetup : IWin32Window, IDisposable
    {
        void SetSteps(string[] steps);

        /// <summary>
        /// Shows text for the current step: under way (null), done (true) or failed (false).
        /// </summary>
        void UpdateStep(string text, bool? state = null);

        /// <summary>
        /// Ends the current step with text and its result, and moves to the next step.
        /// </summary>
        void FinishStep(string text, bool success);

        /// <param name="format">A format string, also without args (braces doubled).</param>
        void AddNote(string format, params object[] args);

        /// <summary>
        /// Asks the user which of the items to include, and returns once they have chosen (their
        /// IsIncluded then holds the answer; items that cannot change keep theirs).
        /// </summary>
        void SetInclusions(string question, params SetupInclusion[] inclusions);

        /// <param name="format">A format string, also without args (braces doubled).</param>
        void ShowMessage(string format, params object[] args);

        /// <summary>
        /// Shows that the work is over; completes once the user has seen it (closed the window).
        /// </summary>
        Task ConcludeAsync();
    }

    /// <summary>
    /// One item the user may include or leave out (see ISetup.SetInclusions).
    /// </summary>
    public class SetupInclusion
    {
        public string Name { get; }
        public bool IsIncluded { get; set; }
        public bool CanChange { get; }

        public SetupInclusion(string name, bool isIncluded, bool canChange)
        {
            Name = name;
            IsIncluded = isIncluded;
            CanChange = canChange;
        }
    }

    /// <summary>
    /// The steps of a setup and its log file, kept the same way by every ISetup.
    /// </summary>
    internal sealed class SetupProgress
    {
        private readonly object LogLock = new object();
        private readonly string LogFile;
        private string[] Steps = new string[0];

        /// <summary>
        /// The index of the current step; Steps.Length once every step is finished.
        /// </summary>
        public int Current { get; private set; }

        public SetupProgress(string logFile)
        {
            LogFile = logFile;
        }

        public void SetSteps(string[] steps)
        {
            Steps = steps ?? new string[0];
            Current = 0;
            Log("Steps: " + string.Join(", ", Steps));
        }

        private string StepName => Current < Steps.Length ? Steps[Current] : "After the last step";

        public void Update(string text, bool? state) =>
            Log(string.Format("[{0}] {1}{2}", StepName, text, state == null ? string.Empty : state.Value ? " (done)" : " (failed)"));

        public void Finish(string text, bool success)
        {
            Log(string.Format("[{0}] {1} ({2})", StepName, text, success ? "finished" : "failed"));
            Current++;
        }

        public void Log(string text)
        {
            if (string.IsNullOrEmpty(LogFile))
                return;
            lock (LogLock)
            {
                string folder = Path.GetDirectoryName(LogFile);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }

        public static string Describe(SetupInclusion[] inclusions) =>
            string.Join(", ", inclusions.Select(i => string.Format("{0}: {1}", i.Name, i.IsIncluded ? "included" : "left out")));
    }

    /// <summary>
    /// A setup without a window (run silently, or by the system): everything goes to the log,
    /// questions keep their current answers and messages are only logged.
    /// </summary>
    public class SilentSetup : ISetup
    {
        private readonly SetupProgress Progress;

        public SilentSetup(string logFile)
        {
            Progress = new SetupProgress(logFile);
        }

        public IntPtr Handle => IntPtr.Zero;

        public void SetSteps(string[] steps) => Progress.SetSteps(steps);

        public void UpdateStep(string text, bool? state = null) => Progress.Update(text, state);

        public void FinishStep(string text, bool success) => Progress.Finish(text, success);

        public void AddNote(string format, params object[] args) => Progress.Log(string.Format(format, args));

        public void SetInclusions(string question, params SetupInclusion[] inclusions) =>
            Progress.Log(string.Format("{0} (not asked) {1}", question, SetupProgress.Describe(inclusions)));

        public void ShowMessage(string format, params object[] args) => Progress.Log(string.Format(format, args));

        public Task ConcludeAsync()
        {
            Progress.Log("Concluded");
            return Task.FromResult(true);
        }

        public void Dispose() { }
    }
}
