/*
 * Prefixes diagnostic messages with the short class name of the first type in the executing
 * assembly that derives from DeviceSoftware. It then hands them to InnerLog, which by default
 * writes them at level 2 to that software's instance, but only while IOManager reports diagnostics
 * as on.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ECGProInterface
{
    public static class Diagnostic
    {
        static Type GetDerrivedSoftwareType()
        {
            return Assembly.GetExecutingAssembly().GetTypes().First(x => x.IsSubclassOf(typeof(DeviceInterfaces.DeviceSoftware)));
        }
        static string GetDerrivedSoftwareClassName()
        {
            string name = GetDerrivedSoftwareType().ToString();
            int lastDot = name.LastIndexOf('.');
            if (lastDot >= 0)
                return name.Substring(lastDot + 1);
            else
                return name;
        }
        static readonly Type DerrivedSoftwareType = GetDerrivedSoftwareType();
        static readonly string DerrivedSoftwareClassName = GetDerrivedSoftwareClassName();
        public static Action<string> InnerLog { get; set; } = delegate (string message)
        {
            if (DeviceInterfaces.IOManager.IsDiagnostic)
                DeviceInterfaces.DeviceSoftware.GetInstance(DerrivedSoftwareType).AddLog(2, message);
        };
        public static void Log(string log, params object[] args)
        {
            if (log == null)
                throw new ArgumentNullException("log");
            log = DerrivedSoftwareClassName + " " + log;
            // With no arguments the text skips string.Format, so braces in it stay literal. With
            // arguments, Log("port {0}", "COM3") becomes "<class name> port COM3".
            if (args.Length == 0)
                InnerLog(log);
            else
            {
                string newLog = string.Format(log, args);
                InnerLog(newLog);
            }
        }
    }
}
