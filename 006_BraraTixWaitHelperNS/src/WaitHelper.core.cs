using System;
using System.Diagnostics;
using System.Threading;

namespace BraraTix.WaitHelperNS
{
    public static class WaitHelperCore
    {


        /// <summary>
        /// The core wait methods. These are designed to be overloaded, effectively split between timeout conditional and process exited conditional methods
        /// </summary>
        public static T WaitForMethod<T>(Func<T> method,
                                         Func<bool> IsStoppable)
        {

            // Checked only once before the call; the method itself is never interrupted, so a
            // long-running method can run past the timeout.
            if (IsStoppable())
                return default;

            return method();

        }


        /// <summary>
        /// A wait for existance core method. These methods will be overriden, but they will always call this method
        /// </summary>
        /// <typeparam name="T">The object to get</typeparam>
        /// <param name="getter">A method to grab the object</param>
        /// <param name="delayMilliSeconds">The delay between attempts to grab the object</param>
        /// <param name="IsStoppable">A method, usually either User/Timeout/Process.Exited to determine if the task is complete or should exit</param>
        /// <returns>The grabbed object</returns>
        public static T WaitTillExists<T>(Func<T> getter,
                                          int delayMilliSeconds,
                                          Func<bool> IsStoppable)
        {
            // Stop conditions are checked before the first getter call, so a process that has
            // already exited stops the wait before any attempt.
            while (!IsStoppable())
            {

                //Try and grab the object
                var _obj = getter.Invoke();

                //If it's something return it
                if (_obj != null)
                    return _obj;


                //If we should be stopping, return the ""
                if (IsStoppable())
                    return default;

                // The real interval is the delay plus the getter's run time, so a 250 ms delay
                // with a 100 ms getter gives about 350 ms per attempt.
                Thread.Sleep(delayMilliSeconds);

            }

            // Only value types can reach here with a non-null default; for reference types the
            // caller gets null on stop or timeout.
            return default;
        }

        /// <summary>
        /// A wait for ___ core method. These methods will be overriden, but they will always call this method
        /// </summary>
        /// <param name="trigger">A boolean method, that should be satisfied before exiting</param>
        /// <param name="delayMilliSeconds">The delay between attempts to run the boolean method</param>
        /// <param name="IsStoppable">A method, usually either User/Timeout/Process.Exited to determine if the task is complete or should exit</param>
        public static void WaitForTrigger(Func<bool> trigger,
                                          int delayMilliSeconds,
                                          Func<bool> IsStoppable)
        {
            // A trigger that is already true still needs one IsStoppable pass first, which may
            // raise a timeout or process exception.
            while (!IsStoppable())
            {
                //If the trigger is true, exit
                if (trigger())
                    break;

                //If we should be stopping, return the ""
                if (IsStoppable())
                    return;

                // Without this sleep the loop would spin and use a full core while it waits.
                Thread.Sleep(delayMilliSeconds);

            }
        }

        /// <summary>
        /// Creates a easy to read string that satisfies the minute gramer. E.G. 1 minute, 4 minutes, 1 second
        /// </summary>
        /// <param name="milliSeconds">Time to parse</param>
        /// <returns>The time in minutes:seconds as a string</returns>
        public static string ToMinsSecs(int milliSeconds)
        {
            // Example: 125500 gives ms 500, secs 125, s 5 and m 2, so the result is "2 minutes and
            // 5.500s".
            var ms = milliSeconds % 1000;

            var secs = (milliSeconds - ms) / 1000;

            var s = secs % 60;
            var m = (secs - s) / 60;

            var result = "";

            if (m == 1)
                result = "1 minute";

            else if (m > 1)
                result = string.Format("{0} minutes", m);

            var ss = "";
            // Seconds are shown only when there is a remainder under a minute, so 60000 gives "1
            // minute" and 0 gives an empty string.
            if (s > 0 || ms > 0)
            {
                ss = string.Format("{0}", s);

                if (ms > 0)
                    ss += string.Format(".{0:D3}", ms);

                ss += "s";

            }

            if (string.IsNullOrEmpty(ss))
                return result ?? "";

            if (string.IsNullOrEmpty(result))
                return ss ?? "";

            return result + " and " + ss;
        }
    }
}
