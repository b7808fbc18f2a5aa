namespace VALRARIX
{
    // Log levels that files name without Shared in front. LoggingNote maps every level enum onto
    // one scale: 1 error, 2 important (program start and end, warnings), 3 normal, 4 debug.

    /// <summary>
    /// Used by 010/Settings.cs and 023/Test.cs.
    /// </summary>
    public enum LoggingLevel : byte
    {
        Serious = 1,
        Important = 2,
        Noteworthy = 3,
        DEBUG = 4
    }

    /// <summary>
    /// Used by 024 VALRARIXSleepRestarter.
    /// </summary>
    public enum ELogLevel : byte
    {
        WARN = 2,
        INFO = 3,
        DEBUG = 4
    }
}
