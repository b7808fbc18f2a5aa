/*
 * Prefixes diagnostic messages with the short class name of the first DeviceSoftware subclass in
 * this assembly, then hands them to a replaceable sink. Reflection fills both static fields once,
 * on first use of the class. The default sink logs through that type's DeviceSoftware instance,
 * and only while IOManager.IsDiagnostic is true.
 */
using DeviceInterfaces;
using System;
using System.Linq;
using System.Reflection;

namespace BraraTix.MIRSpiroInterface
{
    public static class Diagnostic
    {
        /// <summary>
        /// Can be replaced, for example in tests. The default checks the flag on every call and
        /// passes level 2 with the already prefixed message.
        /// </summary>
        public static Action<string> InnerLog { get; set; } = (message) =>
        {
            if (IOManager.IsDiagnostic)
            {
                DeviceSoftware.GetInstance(DerrivedSoftwareType).AddLog(2, message);
            }
        };

        private static readonly Type DerrivedSoftwareType = GetDerrivedSoftwareType();

        private static readonly string DerrivedSoftwareClassName = GetDerrivedSoftwareClassName();
        
        /// <summary>
        /// just to look like DeviceSoftware.Type
        /// </summary>
        /// <returns></returns>
        private static Type GetDerrivedSoftwareType()
        {
            // First throws when no subclass exists, which makes the type initializer fail. With
            // several subclasses, whichever the reflection order yields first is used.
            return Assembly.GetExecutingAssembly().GetTypes().First(x => x.IsSubclassOf(typeof(DeviceSoftware)));
        }

        /// <summary>
        /// just to look like DeviceSoftware.GetType().ToString();
        /// </summary>
        /// <returns></returns>
        private static string GetDerrivedSoftwareClassName()
        {
            string name = GetDerrivedSoftwareType().ToString();
            // Keeps only the text after the last dot, so "A.B.Spiro" gives "Spiro".
            var index = name.LastIndexOf('.');
            if (index >= 0)
            {
                return name.Substring(index + 1);
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Writes a log to the current DeviceSoftware's log file.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="args"></param>
        public static void Log(string log, params Object[] args)
        {
            if (log == null) throw new ArgumentNullException("log");
            log = DerrivedSoftwareClassName + " " + log;
            // Without args the text skips String.Format, so any braces in it are written
            // literally.
            if (args.Length == 0)
            {
                InnerLog(log);
                return;
            }
            string str = String.Format(log, args);
            InnerLog(str);
        }
    }
}
