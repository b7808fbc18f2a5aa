using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers that the client (EvlaLor) and its sleep-restarter and setup use.
    /// </summary>
    public static partial class Misc
    {
        /// <summary>
        /// Inserts item at its place in a list kept in sort order (binary search with the
        /// default comparer). Returns false, leaving the list as it was, when an equal item is
        /// already there.
        /// </summary>
        public static bool AddSorted<T>(this List<T> list, T item)
        {
            int index = list.BinarySearch(item);
            if (index >= 0)
                return false;
            list.Insert(~index, item);
            return true;
        }

        private const int WTS_CURRENT_SESSION = -1;
        private const Win32.WTS_INFO_CLASS WTSSessionInfoEx = (Win32.WTS_INFO_CLASS)25;
        private const int WTS_SESSIONSTATE_LOCK = 0, WTS_SESSIONSTATE_UNLOCK = 1;

        /// <summary>
        /// Whether this Windows session is locked, read from the session's WTSINFOEX (level 1,
        /// SessionFlags). Throws an InvalidOperationException saying the state is ambiguous when
        /// the system cannot tell.
        /// </summary>
        public static bool IsLockedOut()
        {
            IntPtr buffer = IntPtr.Zero;
            int returned = 0;
            if (!Win32.WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSSessionInfoEx, ref buffer, ref returned))
                throw new InvalidOperationException("The session's lock state is ambiguous: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            try
            {
                // WTSINFOEX: DWORD Level, then WTSINFOEX_LEVEL1: ULONG SessionId, WTS_CONNECTSTATE_CLASS SessionState, LONG SessionFlags.
                int flags = returned >= 16 ? Marshal.ReadInt32(buffer, 12) : -1;
                if (flags == WTS_SESSIONSTATE_LOCK)
                    return true;
                if (flags == WTS_SESSIONSTATE_UNLOCK)
                    return false;
                throw new InvalidOperationException("The session's lock state is ambiguous (unknown)");
            }
            finally
            {
                Win32.WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Writes (or, with a null command line, removes) the program's entry under the Run key
        /// of the current user or of the machine. Returns false when the key cannot be written,
        /// e.g. the machine's without elevation.
        /// </summary>
        public static bool SetAsStartupProgram(bool forCurrentUser, string name, string commandLine)
        {
            try
            {
                using (RegistryKey run = (forCurrentUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (commandLine == null)
                        run.DeleteValue(name, false);
                    else
                        run.SetValue(name, commandLine, RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is System.IO.IOException)
            {
                return false;
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        private const uint EWX_FORCE = 0x4;

        /// <summary>
        /// Logs off (no flags), shuts down or restarts Windows; force closes programs without
        /// asking them.
        /// </summary>
        public static void Shutdown(Win32.EWX flags, bool force)
        {
            if (!ExitWindowsEx((uint)flags | (force ? EWX_FORCE : 0), 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
