#region

using System;

#endregion

namespace BraraTix.WaitHelperNS
{
    /// <summary>
    /// A generic condition action that can be used in continuous and single conditions of process/wait methods
    /// </summary>
    public class ConditionAction : IConditionAction
    {
        /// <summary>
        /// Both delegates are stored as given and invoked directly, so a null condition or action
        /// only fails on first use, inside the wait loop.
        /// </summary>
        private readonly Func<bool> condition;
        private readonly Action action;

        /// <summary>
        /// Generic contdition action for wait helpers
        /// </summary>
        /// <param name="condition">An evaluation that determines if a condition is met/not met, to invoke the required action</param>
        /// <param name="action">The action that should be performed when the condition is met</param>
        public ConditionAction(Func<bool> condition, Action action)
        {
            // The condition is evaluated on every IsStoppable poll, so it should be cheap and free
            // of side effects beyond what the caller expects to repeat.
            this.condition = condition;
            this.action = action;
        }

        /// <summary>
        /// =A function that when performed the output of the condition evaluated
        /// </summary>
        /// <returns>True for a successful evaluation/met condition, false for an unsuccessful evaluation/unmet condition</returns>
        public bool EvaluateCondition() { return condition.Invoke(); }

        /// <summary>
        /// A function that performs the desired action that is paired with the condition function
        /// when the condition is met
        /// </summary>
        public void InvokeAction() { action.Invoke(); }
    }
}
