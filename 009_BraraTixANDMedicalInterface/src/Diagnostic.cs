/*
 * Adds the short class name of the first DeviceSoftware subclass found in this assembly to the
 * start of each diagnostic message, then hands the message to a replaceable sink. The default sink
 * passes the message to that software's shared instance at INTERFACE level, and only while
 * IOManager is in diagnostic mode. Both static fields are filled the first time this class is
 * used, so the assembly must contain such a subclass or that first use throws.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BraraTix
{
  public static class Diagnostic
  {
    private static Type GetDerrivedSoftwareType()
    {
      return Assembly.GetExecutingAssembly().GetTypes().First(x => x.IsSubclassOf(typeof(DeviceInterfaces.DeviceSoftware)));
    }
    private static string GetDerrivedSoftwareClassName()
    {
      string full = GetDerrivedSoftwareType().ToString();
      // A type string such as Outer.Inner.ANDSoftware gives ANDSoftware, and a name with no dot is
      // returned whole.
      int lastIndexOfDot = full.LastIndexOf('.');
      if (lastIndexOfDot >= 0)
      {
        return full.Substring(lastIndexOfDot + 1);
      }
      else
      {
        return full;
      }

    }
    private static readonly Type DerrivedSoftwareType = GetDerrivedSoftwareType();

    private static readonly string DerrivedSoftwareClassName = GetDerrivedSoftwareClassName();

    public static Action<string> InnerLog { get; set; } = (string message) =>
    {
      if (DeviceInterfaces.IOManager.IsDiagnostic)
      {
        DeviceInterfaces.DeviceSoftware.GetInstance(DerrivedSoftwareType)
          .AddLog(DeviceInterfaces.DeviceSoftware.DiagnosticLevel.INTERFACE, message);
      }
    };


    public static void Log(string log, params object[] args)
    {
      if (log == null)
        throw new ArgumentNullException(nameof(log));
      log = DerrivedSoftwareClassName + " " + log;
      if (args.Length == 0)
        InnerLog.Invoke(log);
      else
      {
        // With arguments, the prefixed text is used as the format string, so any literal braces in
        // the message must be doubled.
        var printString = string.Format(log, args);
        InnerLog.Invoke(printString);
      }
    }


  }
}
