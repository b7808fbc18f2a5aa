#region

using System;
using System.Diagnostics;

#endregion

namespace BraraTix.WaitHelperNS
{
    /// <summary>
    /// Adds additional conditions of Process proceedures for WaitHelperNS WaitHelper and extension methods for WaitHelper and WaitProcessHelper
    /// </summary>
    public class WaitProcessHelper : WaitHelper
    {

        /// <summary>
        /// Returns the Process of interest passed in to the constructor
        /// </summary>
        public Process WaitProcess { get; private set; }

        /// <summary>
        /// Creates a WaitHelper for processes with additional process procedures
        /// </summary>
        /// <param name="process">The process to maintain checks on</param>
        public WaitProcessHelper(Process process)
        {

            WaitProcess = process;

            // The closure holds the constructor argument, and the condition is checked before
            // every poll of every wait on this helper.
            var exitedCondition = new ConditionAction(
                () => (process == null || IsDisposed() || process.HasExited),
                () =>
                {
                    throw new WaitHelperProcessException("WaitProcessHelper found a null or exited process within a waiting method");
                });

            // Permanent, so every wait on this helper throws once the process is gone, even with
            // no timeout set.
            permanentConditionActions.Add(exitedCondition);
        }


        /// <summary>
        /// Sets up a wait method for a bool method while maintaing the process is open
        /// If the process closes while this method runs, it will exit with false
        /// </summary>
        /// <param name="method">The event to wait for</param>
        public bool WhenProcessOpen(Func<bool> method)
        {
            try
            {
                return method();
            }
            catch
            {
                // An exception is swallowed only when the process is gone; otherwise it is
                // rethrown with its original stack.
                if ((WaitProcess == null || IsDisposed() || WaitProcess.HasExited)) 
                    return false;
                else throw;
                
            }
        }

        /// <summary>
        /// Sets up a wait method for a void method while maintaing the process is open
        /// If the process closes while this method runs, it will exit with false
        /// </summary>
        /// <param name="method">The event to wait for</param>
        public bool WhenProcessOpen(Action method)
        {
            // Wrapped as a bool so a void method returns true on completion and false when the
            // process is gone.
            return WhenProcessOpen(() =>
            {
                method();
                return true;
            });
        }

        /// <summary>
        /// Used to check if the process is disposed, which occurs when a process exits, but the the program is not fully disposed yet
        /// </summary>
        protected bool IsDisposed()
        {
            try
            {
                // Reading Id throws InvalidOperationException once the Process has no associated
                // process, which is used here as the disposed signal.
                var _idCheck = WaitProcess.Id;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            return false;
        }
    }
}
