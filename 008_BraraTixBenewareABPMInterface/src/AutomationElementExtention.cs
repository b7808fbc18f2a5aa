/*
 * Wraps UI Automation control patterns in short extension calls used by the window-driving code.
 * Click, ClickAsync, GetText, SetText and Toggle cast the result of GetCurrentPattern, which
 * throws when the element lacks that pattern. IsToggledOn and SelectComboboxItem use
 * TryGetCurrentPattern and return false instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Automation;


namespace BraraTix
{

	public static class AutomationElementExtention
	{
		/// <summary>Invoke the element</summary>
		public static void Click(this AutomationElement clickable)
		{
			((InvokePattern)clickable.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
		}

		/// <summary>Invoke the element on a background task</summary>
		public static void ClickAsync(this AutomationElement clickable)
		{
			// The pattern is fetched and cast on the calling thread when the delegate is built.
			// Only Invoke runs on the thread pool, so an element without InvokePattern throws
			// here, before any task starts.
			Task.Run(new Action(((InvokePattern)clickable.GetCurrentPattern(InvokePattern.Pattern)).Invoke));
		}

		/// <summary>Get the value text of the element</summary>
		public static string GetText(this AutomationElement e)
		{
			return ((ValuePattern)e.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
		}

		/// <summary>Set the value text of the element</summary>
		public static void SetText(this AutomationElement e, string val)
		{
			((ValuePattern)e.GetCurrentPattern(ValuePattern.Pattern)).SetValue(val);
		}

		/// <summary>Toggle a checkbox</summary>
		public static void Toggle(this AutomationElement checkBox)
		{
			((TogglePattern)checkBox.GetCurrentPattern(TogglePattern.Pattern)).Toggle();
		}

		/// <summary>Check whether the element is toggled on</summary>
		/// <returns>True if toggled on, false otherwise or if the element can't be toggled</returns>
		public static bool IsToggledOn(this AutomationElement element)
		{
			object pattern;
			if (element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern))
			{
				// Compares against On only, so Off and Indeterminate both give false.
				return (pattern as TogglePattern).Current.ToggleState == ToggleState.On;
			}
			return false;
		}

		/// <summary>Select an item of a combobox by name</summary>
		/// <returns>True if the item was selected, false otherwise</returns>
		public static bool SelectComboboxItem(this AutomationElement comboBox, string item)
		{
			// A null combobox gives false, so the result of a failed FindFirst can be passed
			// straight in.
			if (comboBox == null)
			{
				return false;
			}
			// The item is looked up in the first direct List child, matched by its exact Name.
			var list = comboBox.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
			if (list == null)
			{
				return false;
			}
			var listItem = list.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, item));
			if (listItem == null)
			{
				return false;
			}
			object pattern;
			// Returns true once Select has been called, not after checking that the selection
			// changed.
			if (listItem.TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out pattern))
			{
				(pattern as SelectionItemPattern).Select();
				return true;
			}
			return false;
		}

		/// <summary>Log the name and type of every child element</summary>
		public static void PrintChildrenNameAndType(this AutomationElement parent)
		{
			foreach (AutomationElement child in parent.FindAll(TreeScope.Children, Condition.TrueCondition))
			{
				// Writes one line per child, for example "  Start Read~button", to help find names
				// for the searches.
				Diagnostic.Log("  " + child.Current.Name + "~" + child.Current.LocalizedControlType);
			}
		}
	}
}
