namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// The priority this plug-in's diagnostic notes are logged with (DeviceSoftware.AddLog).
    /// </summary>
    public static class LogType
    {
        public const int Diagnostic = DeviceInterfaces.DeviceSoftware.DiagnosticLevel.INTERFACE;
    }
}
