using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    // The members setup uses of the Windows Script Host Object Model (wshom.ocx), declared as
    // its type library's import declares them; called through IDispatch.

    /// <summary>
    /// IWshShell3 of the WshShell object (CLSID 72C24DD5-D70A-438B-8A42-98424B88AFB8).
    /// </summary>
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>
        /// A shortcut (IWshShortcut) for the .lnk file, written by its Save.
        /// </summary>
        [DispId(1002)]
        object CreateShortcut(string PathLink);
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1005)]
        string TargetPath { get; set; }

        [DispId(2001)]
        void Save();
    }
}
