// Stands in for Windows UI Automation's UIAutomationTypes.dll (System.Windows.Automation), which
// Mono lacks: the identifiers of properties and control patterns, the control types, the search
// scopes and the pattern states that the device plug-ins name.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation
{
    /// <summary>
    /// A property or pattern, known by its UI Automation id and programmatic name.
    /// </summary>
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }
        public string ProgrammaticName { get; }

        public override string ToString() => ProgrammaticName;
    }

    /// <summary>
    /// An element property, with the value an element that does not set it reports.
    /// </summary>
    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string programmaticName, object defaultValue) : base(id, programmaticName)
        {
            DefaultValue = defaultValue;
        }

        internal object DefaultValue { get; }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string programmaticName) : base(id, programmaticName) { }
    }

    /// <summary>
    /// The kind of a control, with its localized (here English) name.
    /// </summary>
    public class ControlType : AutomationIdentifier
    {
        private ControlType(int id, string programmaticName, string localizedControlType) : base(id, programmaticName)
        {
            LocalizedControlType = localizedControlType;
        }

        public string LocalizedControlType { get; }

        public static readonly ControlType Button = new ControlType(50000, "ControlType.Button", "button");
        public static readonly ControlType Edit = new ControlType(50004, "ControlType.Edit", "edit");
        public static readonly ControlType List = new ControlType(50008, "ControlType.List", "list");
    }

    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2,
    }

    public enum WindowVisualState
    {
        Normal = 0,
        Maximized = 1,
        Minimized = 2,
    }

    public static class SelectionItemPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010, "SelectionItemPatternIdentifiers.Pattern");
    }
}
