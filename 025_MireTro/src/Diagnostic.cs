/*
 * Sends diagnostic messages through a replaceable sink; by default they reach Veldano's log only
 * while IOManager.IsDiagnostic is true.
 */
using DeviceInterfaces;
using System;

namespace MireTro
{
    public static class Diagnostic
    {
        public static Action<string> InnerLog { get; set; } = (message) =>
        {
            if (IOManager.IsDiagnostic)
                Veldano.Instance.AddLog(DeviceSoftware.DiagnosticLevel.INTERFACE, message);
        };
        public static void Log(string log, params object[] args)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            // With no args the text skips string.Format, so literal braces need no escaping.
            if (args.Length == 0)
                InnerLog(log);
            else
            {
                var temp = string.Format(log, args);
                InnerLog(temp);
            }
        }
    }
}
