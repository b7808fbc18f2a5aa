/*
 * Prefixes diagnostic messages with the short name of this assembly's DeviceSoftware subclass and
 * passes them to a replaceable sink. The subclass is found once by reflection, when the class is
 * first used. The default sink writes to that subclass's instance only while
 * IOManager.IsDiagnostic is set.
 */
using System;
using System.Linq;
using System.Reflection;
using DeviceInterfaces;
using SCPInterface;

namespace EldeRaInterface
{
    public static class Diagnostic
    {
        /// <summary>
        /// Assigning a different delegate redirects every Log call. The default drops messages
        /// unless diagnostic mode is on.
        /// </summary>
        public static System.Action<string> InnerLog { get; set; } = delegate (string message)
        {
            if (IOManager.IsDiagnostic)
            {
                DeviceSoftware.GetInstance(DerrivedSoftwareType).AddLog(LogLevelEnum.Diagnostic, message);
            }
        };

        private static readonly Type DerrivedSoftwareType = GetDerrivedSoftwareType();

        private static readonly string DerrivedSoftwareClassName = GetDerrivedSoftwareClassName();

        //Try and have no other public methods.
        private static Type GetDerrivedSoftwareType()
        {
        // Takes the first type in the executing assembly that derives from DeviceSoftware. If
        // there is none, First throws and the class's static initialisation fails.
        return System.Reflection.Assembly.GetExecutingAssembly().GetTypes().First(x => x.IsSubclassOf(typeof(DeviceSoftware)));
        }
        private static string GetDerrivedSoftwareClassName()
        {
            string type_string = GetDerrivedSoftwareType().ToString();
            // Strips the namespace, e.g. "EldeRaInterface.EldeRa" becomes "EldeRa";
            // a type with no dot is returned unchanged.
            int type_index = type_string.LastIndexOf('.');
            if (type_index >= 0)
            {
                return type_string.Substring(type_index + 1);
            }
            return type_string;
        }
        public static void Log(string log, params object[] args)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }
            log = DerrivedSoftwareClassName + " " + log;
            // With no args the text skips string.Format, so any braces in it are logged as
            // written.
            if (args.Length == 0)
            {
                InnerLog(log);
            }
            else
            {
                string message = string.Format(log, args);
                InnerLog(message);
            }
        }
    }
}
