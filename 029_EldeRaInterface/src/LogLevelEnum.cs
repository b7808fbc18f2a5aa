namespace EldeRaInterface
{
    /// <summary>
    /// The priorities this plug-in logs with (DeviceSoftware.AddLog takes 1 to 3).
    /// </summary>
    public static class LogLevelEnum
    {
        public const int Error = 1;
        public const int Warning = 2;
        public const int Diagnostic = 2;
    }
}
