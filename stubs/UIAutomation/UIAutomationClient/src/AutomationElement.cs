// Stands in for Windows UI Automation's UIAutomationClient.dll (System.Windows.Automation), which
// Mono lacks. The desktop it shows is empty: the root element has no windows beneath it, so every
// search the plug-ins make finds nothing and their own wait and timeout code decides what happens.
// The element tree, the conditions and the patterns work on whatever elements exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Automation
{
    /// <summary>
    /// An element of the desktop's tree (the desktop, a window or a control), with its property
    /// values, its children and the control patterns it supports.
    /// </summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty(30005, "AutomationElementIdentifiers.NameProperty", "");
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty(30002, "AutomationElementIdentifiers.ProcessIdProperty", 0);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty", null);
        public static readonly AutomationProperty LocalizedControlTypeProperty = new AutomationProperty(30004, "AutomationElementIdentifiers.LocalizedControlTypeProperty", "");
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty", "");
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(30012, "AutomationElementIdentifiers.ClassNameProperty", "");
        public static readonly AutomationProperty IsEnabledProperty = new AutomationProperty(30010, "AutomationElementIdentifiers.IsEnabledProperty", true);
        internal static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty(30020, "AutomationElementIdentifiers.NativeWindowHandleProperty", 0);

        private readonly Dictionary<AutomationProperty, object> Properties = new Dictionary<AutomationProperty, object>();
        private readonly Dictionary<AutomationPattern, object> Patterns = new Dictionary<AutomationPattern, object>();
        private readonly List<AutomationElement> Children = new List<AutomationElement>();

        internal AutomationElement(string name, string localizedControlType)
        {
            Properties[NameProperty] = name;
            Properties[LocalizedControlTypeProperty] = localizedControlType;
        }

        /// <summary>
        /// The desktop: no program shows a window on it here.
        /// </summary>
        public static AutomationElement RootElement { get; } = new AutomationElement("Desktop", "pane");

        /// <summary>
        /// The element of a window handle; a window that is not on the desktop is an error, as
        /// with Windows.
        /// </summary>
        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                throw new ArgumentException("hwnd cannot be IntPtr.Zero", nameof(hwnd));
            AutomationElement window = RootElement.Find(TreeScope.Descendants, new PropertyCondition(NativeWindowHandleProperty, hwnd.ToInt32())).FirstOrDefault();
            return window ?? throw new ArgumentException("No element has the window handle " + hwnd, nameof(hwnd));
        }

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        public AutomationElement FindFirst(TreeScope scope, Condition condition) => Find(scope, condition).FirstOrDefault();

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new AutomationElementCollection(Find(scope, condition).ToList());

        /// <summary>
        /// The element itself (Element), its children (Children) and their descendants
        /// (Descendants) that meet the condition, in tree order.
        /// </summary>
        private IEnumerable<AutomationElement> Find(TreeScope scope, Condition condition)
        {
            if (condition == null) throw new ArgumentNullException(nameof(condition));
            if (scope.HasFlag(TreeScope.Element) && condition.Matches(this))
                yield return this;
            foreach (AutomationElement child in Children)
            {
                if ((scope.HasFlag(TreeScope.Children) || scope.HasFlag(TreeScope.Descendants)) && condition.Matches(child))
                    yield return child;
                if (scope.HasFlag(TreeScope.Descendants))
                    foreach (AutomationElement descendant in child.Find(TreeScope.Descendants, condition))
                        yield return descendant;
            }
        }

        /// <summary>
        /// The property's value, or its default when the element does not set it.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property, bool ignoreDefaultValue)
        {
            return Properties.TryGetValue(property, out object value) ? value : property.DefaultValue;
        }

        internal object GetCurrentPropertyValue(AutomationProperty property) => GetCurrentPropertyValue(property, false);

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            if (TryGetCurrentPattern(pattern, out object found)) return found;
            throw new InvalidOperationException("Unsupported Pattern.");
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            return Patterns.TryGetValue(pattern, out patternObject);
        }

        /// <summary>
        /// Keyboard focus goes to enabled elements only.
        /// </summary>
        public void SetFocus()
        {
            if (!(bool)GetCurrentPropertyValue(IsEnabledProperty))
                throw new InvalidOperationException("The element is not enabled and cannot take the focus.");
            FocusedElement = this;
        }

        internal static AutomationElement FocusedElement { get; private set; }

    }

    /// <summary>
    /// The element's current property values.
    /// </summary>
    public struct AutomationElementInformation
    {
        private readonly AutomationElement Element;

        internal AutomationElementInformation(AutomationElement element) { Element = element; }

        public string Name => (string)Element.GetCurrentPropertyValue(AutomationElement.NameProperty);
        public string AutomationId => (string)Element.GetCurrentPropertyValue(AutomationElement.AutomationIdProperty);
        public bool IsEnabled => (bool)Element.GetCurrentPropertyValue(AutomationElement.IsEnabledProperty);
        public string LocalizedControlType => (string)Element.GetCurrentPropertyValue(AutomationElement.LocalizedControlTypeProperty);
        public int NativeWindowHandle => (int)Element.GetCurrentPropertyValue(AutomationElement.NativeWindowHandleProperty);
        public int ProcessId => (int)Element.GetCurrentPropertyValue(AutomationElement.ProcessIdProperty);
    }

    public class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> Elements;

        internal AutomationElementCollection(List<AutomationElement> elements) { Elements = elements; }

        public int Count => Elements.Count;

        public AutomationElement this[int index] => Elements[index];

        public IEnumerator GetEnumerator() => Elements.GetEnumerator();
    }
}
