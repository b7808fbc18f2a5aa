using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace DeviceInterfaces
{
    public static class IOManager
    {
        /// <summary>
        /// Blocking modal prompt; callers without a UI can replace it through SendQuery.
        /// </summary>
        private static DialogResult DefaultQuery(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
        /// <remarks>
        /// Defaults to MessageBox.Show. Do not set to <see langword="null"/> (use a lambda function
        /// that always returns some dummy value, such as <see cref="DialogResult.OK"/> or
        /// <see cref="DialogResult.None"/>).
        /// </remarks>
        public static Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> SendQuery = DefaultQuery;

        private static bool? _IsDiagnostic = null;
        /// <summary>
        /// Whether DeviceInterfaces are supposed to persist data for the purpose of diagnostic analysis.
        /// </summary>
        /// <remarks>Defaults to whether the diagnostic directory is not null.</remarks>
        public static bool IsDiagnostic
        {
            // An explicit value overrides the default. Setting this to null restores the default,
            // which follows whether a diagnostic directory is set.
            get { return _IsDiagnostic ?? DiagnosticDirectory != null; }
            set { _IsDiagnostic = value; }
        }

        private static string _DiagnosticDirectory = null;
        public static string DiagnosticDirectory
        {
            get
            {
                return _DiagnosticDirectory;
            }
            set
            {
                // Only a missing directory is created; an existing folder keeps its current
                // permissions.
                if (value != null && !Directory.Exists(value))
                {
                    // World SID FullControl with ObjectInherit and InheritOnly is applied to files
                    // created inside the folder, not to the folder itself, so any account can
                    // write the diagnostic files.
                    DirectorySecurity security = new DirectorySecurity();

                    // Using this instead of the "Everyone" string.
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow));

                    // If creation throws, the previous directory value is kept.
                    Directory.CreateDirectory(value, security);
                }
                _DiagnosticDirectory = value;
            }
        }
    }
}
