/*
 * Prefixes diagnostic messages, optionally formats them with arguments, and hands them to a
 * replaceable sink, which by default forwards to the owning software's log only while diagnostics
 * are enabled.
 */
using System;
using DeviceInterfaces;
using GDTInterface;

namespace BraraTix.NoravInterface
{
    public class DiagnosticLogger
    {

        public string Prefix { get; set; }
        public Action<string> InnerLog { get; set; }


        public DiagnosticLogger(DeviceSoftware software, Action<string> innerLog = null, string prefix = "")
        {
            Prefix = prefix;
            if (innerLog != null)
            {
                InnerLog = innerLog;
            }
            else
            {
                // Default sink: drops the message unless IOManager.IsDiagnostic, and doubles each
                // brace, so "{x}" arrives as "{{x}}".
                InnerLog = (message) =>
                {
                    if (IOManager.IsDiagnostic)
                    {
                        message = message.Replace("{", "{{");
                        message = message.Replace("}", "}}");

                        software.AddLog(2, message);
                    }
                };
            }
        }

        public void Log(string log, params object[] args)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log = Prefix + " " + log;
            // Without arguments the text is passed on unformatted, so braces in it need no
            // escaping.
            if (args.Length == 0)
            {
                InnerLog(log);
            }
            else
            {
                var msg = string.Format(log, args);
                InnerLog(msg);
            }
        }
    }
}
