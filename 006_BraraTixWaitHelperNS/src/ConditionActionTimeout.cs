#region

using System;

#endregion

namespace BraraTix.WaitHelperNS
{
    /// <summary>
    /// A generic action condition specifically for timeout actions
    /// </summary>
    public class ConditionActionTimeout : IConditionAction, IDisposable
    {
        /// <summary>
        /// Compared with a strict greater-than, so a timeout of 1000 trips only once more than 1000
        /// ms have elapsed.
        /// </summary>
        private readonly int timeoutMilliSeconds;
        private readonly Action<int> action;
        /// <summary>
        /// Public so callers can read the elapsed time; restarting or stopping it from outside
        /// changes when the timeout fires.
        /// </summary>
        public readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Generic action setup for timeout actions on Wait Helpers
        /// </summary>
        /// <param name="timeoutMilliSeconds">A duration of time after which the condition is met and the action is undertaken</param>
        /// <param name="action">The action that should be performed when the condition is met</param>
        public ConditionActionTimeout(int timeoutMilliSeconds, Action<int> action)
        {
            this.timeoutMilliSeconds = timeoutMilliSeconds;
            this.action = action;
            // The clock starts in the constructor, so the timeout counts from creation, not from
            // the first poll.
            timer.Start();

        }

        /// <summary>
        /// =A function that when performed the output of the condition evaluated
        /// </summary>
        /// <returns>True for a successful evaluation/met condition, false for an unsuccessful evaluation/unmet condition</returns>
        public bool EvaluateCondition() { return timer.ElapsedMilliseconds > timeoutMilliSeconds; }


        /// <summary>
        /// A function that performs the desired action that is paired with the condition function
        /// when the condition is met
        /// </summary>
        public void InvokeAction() { this.action.Invoke(this.timeoutMilliSeconds); }

        #region IDisposable Support

        private bool disposed = false; // To detect redundant calls

        /// <summary>
        /// Stops the timer only on the first call; the flag is then set from the argument, so
        /// Dispose(false) leaves later calls able to stop it again.
        /// </summary>
        protected virtual void Dispose(bool _disposed)
        {
            if (!disposed)
                timer.Stop();

            disposed = _disposed;

        }

        public void Dispose()
        {
            Dispose(true);
            // There is no finalizer here, but suppressing it keeps derived types that add one from
            // running it after Dispose.
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
