// Stands in for the search conditions of Windows UI Automation (UIAutomationClient.dll).
using System;
using System.Linq;

namespace System.Windows.Automation
{
    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);

        public static readonly Condition TrueCondition = new BoolCondition();

        private sealed class BoolCondition : Condition
        {
            internal override bool Matches(AutomationElement element) => true;
        }
    }

    /// <summary>
    /// Met by an element whose property equals the value (a control type by identity).
    /// </summary>
    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty Property;
        private readonly object Value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property ?? throw new ArgumentNullException(nameof(property));
            Value = value;
        }

        internal override bool Matches(AutomationElement element) => Equals(element.GetCurrentPropertyValue(Property), Value);
    }

    public class AndCondition : Condition
    {
        private readonly Condition[] Conditions;

        public AndCondition(params Condition[] conditions) { Conditions = conditions; }

        internal override bool Matches(AutomationElement element) => Conditions.All(c => c.Matches(element));
    }

    public class OrCondition : Condition
    {
        private readonly Condition[] Conditions;

        public OrCondition(params Condition[] conditions) { Conditions = conditions; }

        internal override bool Matches(AutomationElement element) => Conditions.Any(c => c.Matches(element));
    }

    public class NotCondition : Condition
    {
        private readonly Condition Condition;

        public NotCondition(Condition condition) { Condition = condition; }

        internal override bool Matches(AutomationElement element) => !Condition.Matches(element);
    }
}
