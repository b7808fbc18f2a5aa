using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Automation;
using BraraTix.WaitHelperNS;
using DeviceInterfaces;

namespace BraraTix.ANDMedicalInterface
{
  /// <summary>
  /// Drives ABPM Data Manager's windows through UI Automation. Lookups start at the desktop root
  /// and take the program's top-level window by its process ID; dialogs are found by title either
  /// under that window or, when top level, on the desktop.
  /// </summary>
  public static class UIAutomation
  {
    private static AutomationElement GetMainWindow(Process process)
    {
      return AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
    }

    public static bool IsMainWindowOpen(Process process)
    {
      Diagnostic.Log("IsMainWindowOpen");
      return GetMainWindow(process) != null;
    }

    /// <summary>
    /// "init" while the program shows its recorder settings ("244 Setting": a recorder to
    /// program), "read" while it shows "Patient Info" (a recording to read), else null.
    /// </summary>
    public static string GetActionInitOrRead(Process process)
    {
      Diagnostic.Log("GetActionInitOrRead");
      AutomationElement mainWindow = GetMainWindow(process);
      if (mainWindow == null)
      {
        return null;
      }
      if (mainWindow.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "244 Setting")) != null)
      {
        return "init";
      }
      return GetReadImportWindow(process) != null ? "read" : null;
    }

    /// <summary>The "Patient Info" window in which a recording is read, or null.</summary>
    public static AutomationElement GetReadImportWindow(Process process)
    {
      return GetMainWindow(process)?.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "Patient Info"));
    }

    /// <summary>
    /// Types the patient's name, ID and age into the Patient Info window and starts the download
    /// of the recording ("Get File"), which ends with the "Get File Success" dialog.
    /// </summary>
    public static void StartEnterPatientDetails(AutomationElement readImportWindow, TestABPM test)
    {
      Diagnostic.Log("StartEnterPatientDetails");
      GetControl(readImportWindow, "Patient Name", ControlType.Edit).SetText(test.FirstName + " " + test.LastName);
      GetControl(readImportWindow, "Patient ID", ControlType.Edit).SetText(test.Software.PatientIDToMedicalSoftware(test.ID));
      GetControl(readImportWindow, "Age", ControlType.Edit).SetText(test.GetAge().ToString(CultureInfo.InvariantCulture));
      // The download shows a modal dialog, so the click must not wait for it.
      GetControl(readImportWindow, "Get File", ControlType.Button).ClickAsync();
    }

    /// <summary>
    /// A dialog by its title: a top-level window on the desktop, or a child of the program's
    /// main window; null when it is not shown.
    /// </summary>
    public static AutomationElement GetDialog(Process process, bool isTopLevel, string title)
    {
      AutomationElement parent = isTopLevel ? AutomationElement.RootElement : GetMainWindow(process);
      return parent?.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, title));
    }

    /// <summary>Waits, as long as the program runs, for the dialog, then clicks its button.</summary>
    public static void WaitForDialogAndClick(WaitProcessHelper wph, bool isTopLevel, string title, string button)
    {
      Diagnostic.Log("WaitForDialogAndClick " + title + " " + button);
      AutomationElement dialog = wph.WaitTillExists(() => GetDialog(wph.WaitProcess, isTopLevel, title));
      wph.WaitTillExists(() => dialog.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, button))).Click();
    }

    /// <summary>Saves the report as report.pdf and its readings as report.csv in the folder.</summary>
    public static void SavePDFAndCSV(WaitProcessHelper wph, string folder)
    {
      Diagnostic.Log("SavePDFAndCSV");
      SaveReport(wph, "Save PDF", Path.Combine(folder, "report.pdf"));
      SaveReport(wph, "Save CSV", Path.Combine(folder, "report.csv"));
    }

    /// <summary>Clicks the program's button, then saves under the path in its Save As dialog.</summary>
    private static void SaveReport(WaitProcessHelper wph, string buttonName, string path)
    {
      AutomationElement mainWindow = wph.WaitTillExists(() => GetMainWindow(wph.WaitProcess));
      // The Save As dialog is modal, so the click must not wait for it.
      GetControl(mainWindow, buttonName, ControlType.Button).ClickAsync();
      AutomationElement saveAsDialog = wph.WaitTillExists(() => GetMainWindow(wph.WaitProcess)?.FindFirst(TreeScope.Children, new AndCondition(
        new PropertyCondition(AutomationElement.NameProperty, "Save As"),
        new PropertyCondition(AutomationElement.ClassNameProperty, "#32770"))));
      wph.WaitTillExists(() => saveAsDialog.FindFirst(TreeScope.Descendants, new AndCondition(
        new PropertyCondition(AutomationElement.NameProperty, "File name:"),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)))).SetText(path);
      wph.WaitTillExists(() => saveAsDialog.FindFirst(TreeScope.Children, new AndCondition(
        new PropertyCondition(AutomationElement.NameProperty, "Save"),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))).Click();
      Diagnostic.Log("  saved " + path);
    }

    /// <summary>Acknowledges the program's "Save Success" dialog.</summary>
    public static void WaitForFileSaveSuccess(WaitProcessHelper wph)
    {
      WaitForDialogAndClick(wph, false, "Save Success", "OK");
    }

    /// <summary>Clicks the program's own Exit button.</summary>
    public static void ClickExitSoftware(WaitProcessHelper wph)
    {
      Diagnostic.Log("ClickExitSoftware");
      AutomationElement mainWindow = wph.WaitTillExists(() => GetMainWindow(wph.WaitProcess));
      GetControl(mainWindow, "Exit", ControlType.Button).Click();
    }

    private static AutomationElement GetControl(AutomationElement parent, string name, ControlType type)
    {
      return parent.FindFirst(TreeScope.Descendants, new AndCondition(
          new PropertyCondition(AutomationElement.NameProperty, name),
          new PropertyCondition(AutomationElement.ControlTypeProperty, type)))
        ?? throw new DeviceException("ABPM Data Manager shows no " + name);
    }
  }
}
