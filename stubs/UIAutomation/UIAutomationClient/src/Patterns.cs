// Stands in for the control patterns of Windows UI Automation (UIAutomationClient.dll): what an
// element can be made to do. Each works on the state of the element that supports it.
using System;

namespace System.Windows.Automation
{
    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern");

        private readonly Action OnInvoke;

        internal InvokePattern(Action onInvoke) { OnInvoke = onInvoke; }

        public void Invoke() => OnInvoke();
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");

        internal string Value = "";

        public ValuePatternInformation Current => new ValuePatternInformation(Value);

        public void SetValue(string value) => Value = value ?? throw new ArgumentNullException(nameof(value));

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value) { Value = value; }

            public string Value { get; }
        }
    }

    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10015, "TogglePatternIdentifiers.Pattern");

        internal ToggleState State;

        public TogglePatternInformation Current => new TogglePatternInformation(State);

        /// <summary>
        /// Off, On, Indeterminate in turn.
        /// </summary>
        public void Toggle() => State = State == ToggleState.Off ? ToggleState.On : State == ToggleState.On ? ToggleState.Indeterminate : ToggleState.Off;

        public struct TogglePatternInformation
        {
            internal TogglePatternInformation(ToggleState state) { ToggleState = state; }

            public ToggleState ToggleState { get; }
        }
    }

    public class SelectionItemPattern
    {
        internal bool IsSelected;

        public void Select() => IsSelected = true;
    }

    public class WindowPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10009, "WindowPatternIdentifiers.Pattern");

        internal WindowVisualState VisualState;

        public void SetWindowVisualState(WindowVisualState state) => VisualState = state;
    }
}
