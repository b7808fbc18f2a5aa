using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// Windows API declarations and the few helpers built on them.
    /// </summary>
    public static class Win32
    {
        #region Message box

        /// <summary>
        /// MessageBox uType flags.
        /// </summary>
        [Flags]
        public enum MessageBoxType : uint
        {
            Ok = 0x0,
            YesNoCancel = 0x3,
            YesNo = 0x4,
            InformationIcon = 0x40,
            SetForeground = 0x10000,
            Topmost = 0x40000,
            TopMost = Topmost,
        }

        /// <summary>
        /// Returns the button pressed (IDOK 1, IDCANCEL 2, IDYES 6, IDNO 7), or 0 when the box could
        /// not be shown.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, MessageBoxType type);

        #endregion

        #region Windows

        [Flags]
        public enum MF : uint
        {
            ENABLED = 0x0,
            GRAYED = 0x1,
            BYPOSITION = 0x400,
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, MF uEnable);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DrawMenuBar(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref IntPtr lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string lclassName, string windowTitle);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// The window's title, empty when it has none.
        /// </summary>
        public static string GetWindowText(IntPtr hWnd)
        {
            int length = GetWindowTextLength(hWnd);
            if (length <= 0)
                return string.Empty;
            var text = new StringBuilder(length + 1);
            GetWindowText(hWnd, text, text.Capacity);
            return text.ToString();
        }

        /// <summary>
        /// Restores a minimized window and makes it the foreground window. False when Windows
        /// refuses; the reason is in the last Win32 error.
        /// </summary>
        public static bool BringToFront(IntPtr hWnd)
        {
            if (IsIconic(hWnd))
                ShowWindow(hWnd, 9); // SW_RESTORE (9)
            return SetForegroundWindow(hWnd);
        }

        #endregion

        #region Threads and power

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS lpSystemPowerStatus);

        [Flags]
        public enum ExecutionStateEnum : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000,
        }

        [DllImport("kernel32.dll")]
        public static extern ExecutionStateEnum SetThreadExecutionState(ExecutionStateEnum esFlags);

        #endregion

        #region Operating system

        public enum ProductType : byte
        {
            Workstation = 1,
            DomainController = 2,
            Server = 3,
        }

        /// <summary>
        /// OSVERSIONINFOEXW, as RtlGetVersion fills it (GetVersionEx reports 6.2 to programs
        /// without a compatibility manifest, whatever the Windows version).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVersionInfoEx
        {
            public int osVersionInfoSize;
            public int majorVersion;
            public int minorVersion;
            public int buildNumber;
            public int platformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string csdVersion;
            public ushort servicePackMajor;
            public ushort servicePackMinor;
            public ushort suiteMask;
            public ProductType productType;
            public byte reserved;

            [DllImport("ntdll.dll")]
            private static extern int RtlGetVersion(ref OSVersionInfoEx versionInfo);

            /// <summary>
            /// The running Windows version.
            /// </summary>
            public static OSVersionInfoEx CurrentOS
            {
                get
                {
                    var info = new OSVersionInfoEx { osVersionInfoSize = Marshal.SizeOf(typeof(OSVersionInfoEx)) };
                    int status = RtlGetVersion(ref info);
                    if (status != 0)
                        throw new InvalidOperationException($"RtlGetVersion failed (NTSTATUS 0x{status:X8})");
                    return info;
                }
            }

            public override string ToString()
            {
                return $"{majorVersion}.{minorVersion}.{buildNumber} {productType} {csdVersion}".TrimEnd();
            }
        }

        /// <summary>
        /// ExitWindowsEx flags.
        /// </summary>
        [Flags]
        public enum EWX : uint
        {
            Shutdown = 0x1,
            Reboot = 0x2,
        }

        /// <summary>
        /// Whether candidateFile carries an Authenticode signature by the same certificate as
        /// referenceFile. False when either file is unsigned.
        /// </summary>
        public static bool IsSignedWithSignature(string referenceFile, string candidateFile)
        {
            try
            {
                var reference = X509Certificate.CreateFromSignedFile(referenceFile);
                var candidate = X509Certificate.CreateFromSignedFile(candidateFile);
                return reference.GetCertHashString() == candidate.GetCertHashString();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        #endregion

        #region Terminal services

        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
        }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationA", SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, ref IntPtr ppBuffer, ref int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        #endregion
    }
}
