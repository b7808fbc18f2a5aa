using System;
using System.Collections.Generic;
using System.Linq;

namespace BraraTix.WaitHelperNS
{
    public interface IConditionAction
    {
        bool EvaluateCondition();
        void InvokeAction();
    }

    /// <summary>
    /// A standalone WaitProcessHelper for processes
    /// </summary>
    public class WaitHelper
    {
        /// <summary>
        /// Permanent actions last for the helper's lifetime and are always checked before temporary
        /// ones.
        /// </summary>
        protected List<IConditionAction> permanentConditionActions;
        /// <summary>
        /// Rebuilt for each wait call, so one instance must not run overlapping waits on several
        /// threads.
        /// </summary>
        protected List<IConditionAction> temporaryConditionActions;

        public WaitHelper()
        {
            permanentConditionActions = new List<IConditionAction>();
        }


        /// <summary>
        /// Waits for the result of the method
        /// </summary>
        /// <typeparam name="T">The result of the method. Can be any object, or a void turned into a bool</typeparam>
        /// <param name="method">The method to run. It can return any object, or a void turned into a bool</param>
        /// <param name="timeoutMilliSeconds">The maximum time to try and wait for the method before erroring out or returning default null</param>
        /// <param name="timeoutAction">The action to take if after the timeoutMilliSeconds</param>
        /// <param name="inTemporaryConditionActions">An provided list of conditional/condtional actions to evalaute at a delayed interval up until the method returns</param>
        /// <returns>Returns the expected result of method, if met before the timeout</returns>
        public T WaitForMethod<T>(Func<T> method,
                                  int timeoutMilliSeconds,
                                  Action<int> timeoutAction = null,
                                  List<IConditionAction> inTemporaryConditionActions = null)
        {


            // Setup must happen before the wait so the timeout stopwatch starts from this call.
            SetupTemporaryConditionActions(timeoutMilliSeconds, timeoutAction, inTemporaryConditionActions);


            var result = WaitHelperCore.WaitForMethod(
                method,
                IsStoppable);

            // Skipped if the wait throws, for example from ThrowTimeout; the next wait call
            // replaces the list anyway.
            RemoveTemporaryConditionActions();


            return result;

        }


        /// <summary>
        /// Waits for the result of the method
        /// </summary>
        /// <param name="method">The method to run. It can return any object, or a void turned into a bool</param>
        /// <param name="timeoutMilliSeconds">The maximum time to try and wait for the method before erroring out or returning default null</param>
        /// <param name="timeoutAction">An optional action, upon timeout. Defaults to no action</param>
        /// <param name="inTemporaryConditionActions">An provided list of conditional/condtional actions to evalaute at a delayed interval up until the method returns</param>
        public void WaitForMethod(Action method,
                                  int timeoutMilliSeconds,
                                  Action<int> timeoutAction = null,
                                  List<IConditionAction> inTemporaryConditionActions = null)
        {

            // Wrapping lets the void overload share the generic path; the return value is
            // discarded.
            WaitForMethod<bool>(
                () =>
                {
                    method();
                    return true;
                },
                timeoutMilliSeconds,
                timeoutAction,
                inTemporaryConditionActions);

        }

        /// <summary>
        /// Waits for a specific object to exist
        /// </summary>
        /// <typeparam name="T">The object to wait for</typeparam>
        /// <param name="getter">The method to acquire the object of interest</param>
        /// <param name="timeoutMilliSeconds">The maximum time to try and wait for the object before erroring out or returning default null</param>
        /// <param name="timeoutAction">An optional action, upon timeout. Defaults to no action</param>
        /// <param name="delayMilliSeconds">The delay between attempts to acquire the object</param>
        /// <param name="inTemporaryConditionActions">An provided list of conditional/condtional actions to evalaute at a delayed interval up until the method returns</param>
        /// <returns>The object of interest when found, or null</returns>
        public T WaitTillExists<T>(Func<T> getter,
                                   int timeoutMilliSeconds = -1,
                                   Action<int> timeoutAction = null,
                                   int delayMilliSeconds = 250,
                                   List<IConditionAction> inTemporaryConditionActions = null)
        {
            // A timeout of -1 adds no timeout action, so the wait runs until the getter returns
            // non-null or a permanent condition stops it.
            SetupTemporaryConditionActions(timeoutMilliSeconds, timeoutAction, inTemporaryConditionActions);


            var result = WaitHelperCore.WaitTillExists<T>(
                getter,
                delayMilliSeconds,
                IsStoppable);

            RemoveTemporaryConditionActions();


            return result;

        }

        /// <summary>
        /// Waits for a specific event
        /// </summary>
        /// <param name="trigger">The method that should return true</param>
        /// <param name="timeoutMilliSeconds">The maximum time to waitfor an event before erroring out or returning default null</param>
        /// <param name="timeoutAction">An optional action, upon timeout. Defaults to no action</param>
        /// <param name="delayMilliSeconds">The delay between attempts to acquire the object</param>
        /// <param name="inTemporaryConditionActions">An provided list of conditional/condtional actions to evalaute at a delayed interval up until the method returns</param>
        public void WaitForTrigger(Func<bool> trigger,
                                   int timeoutMilliSeconds = -1,
                                   Action<int> timeoutAction = null,
                                   int delayMilliSeconds = 250,
                                   List<IConditionAction> inTemporaryConditionActions = null)
        {
            SetupTemporaryConditionActions(timeoutMilliSeconds, timeoutAction, inTemporaryConditionActions);


            WaitHelperCore.WaitForTrigger(
                trigger,
                delayMilliSeconds,
                IsStoppable);

            RemoveTemporaryConditionActions();

        }

        /// <summary>
        /// Sets up temporary condition actions for the wait helper
        /// </summary>
        /// <param name="timeoutMilliSeconds">The maximum time to waitfor an event before erroring out or returning default null</param>
        /// <param name="timeoutAction">An optional action, upon timeout. Defaults to no action</param>
        /// <param name="inTemporaryConditionActions">An provided list of conditional/condtional actions to evalaute at a delayed interval up until the method returns</param>
        protected void SetupTemporaryConditionActions(int timeoutMilliSeconds,
                                                      Action<int> timeoutAction = null,
                                                      List<IConditionAction> inTemporaryConditionActions = null)
        {

            // A fresh list each call means actions from an earlier wait are never carried over.
            this.temporaryConditionActions = new List<IConditionAction>();

            // Only -1 means no timeout; 0 or any other negative value trips on the first poll.
            if (timeoutMilliSeconds != -1)
                temporaryConditionActions.Add(
                    GetTimeoutConditionAction(
                        timeoutMilliSeconds,
                        timeoutAction));


            // Caller-supplied actions come after the timeout, so on a tie the timeout action is
            // the one invoked.
            if (inTemporaryConditionActions != null)
                inTemporaryConditionActions.ForEach(inCA =>
                {
                    temporaryConditionActions.Add(inCA);


                });
        }

        /// <summary>
        /// Removes the temporary condition actions
        /// </summary>
        protected void RemoveTemporaryConditionActions() { temporaryConditionActions = new List<IConditionAction>(); }


        /// <summary>
        /// Checks if the WaitProcessHelper should stop waiting, for any reasons from subscribed condition actions, and invokes their appropriate actions
        /// </summary>
        public bool IsStoppable()
        {

            // Check permanent conditions and invoke upon such events, exiting is implicity denoted.
            var checkPermanentCA = permanentConditionActions.FirstOrDefault(conditionAction => conditionAction.EvaluateCondition());
            // Only the first matching action runs; later matches are not invoked on this poll.
            if (checkPermanentCA != null)
            {
                // If the action throws, the exception leaves IsStoppable and propagates out of the
                // wait method.
                checkPermanentCA.InvokeAction();
                return true;
            }

            // Check for temporary conditions and invoke upon such events, exiting is implicity denoted
            var checkTempCA = temporaryConditionActions.FirstOrDefault(conditionAction => conditionAction.EvaluateCondition());
            if (checkTempCA != null)
            {
                checkTempCA.InvokeAction();
                return true;
            }

            // We default to saying we should keep waiting, as we have not exited.
            return false;

        }

        /// <summary>
        /// Used to setup a timeout condition action if there is a timeout, or no actions
        /// </summary>
        /// <param name="timeoutMilliSeconds">The maximum time to try and wait for the object before erroring out or returning default null</param>
        /// <param name="timeoutAction">An optional action, upon timeout. Defaults to no action</param>
        protected IConditionAction GetTimeoutConditionAction(int timeoutMilliSeconds,
                                                             Action<int> timeoutAction)
        {
            // A no-op default lets a timeout end the wait quietly, returning default instead of
            // throwing.
            if (timeoutAction == null)
                timeoutAction = ms => { return; };

            return new ConditionActionTimeout(timeoutMilliSeconds, timeoutAction);
        }

        /// <summary>
        /// Creates a generic wait methods action
        /// </summary>
        /// <param name="actionMessage">The description for the action, to explain the AIT given the method being tested</param>
        public static Action<int> ThrowTimeout(string actionMessage = "A required action")
        {

            // The message is built only when the timeout fires, using the timeout value the
            // condition passes in.
            return timeoutMilliSeconds =>
            {
                throw new WaitHelperTimeoutException($"{actionMessage} timed out after {WaitHelperCore.ToMinsSecs(timeoutMilliSeconds)}. \nPlease run the test again to continue.");
            };
        }
    }
}
