namespace Sql
{
    /// <summary>
    /// The log levels 023/TestExtensionInfo.cs names, the one file that imports Sql. Their scale
    /// is VALRARIX.Shared.LoggingNote's (1 error ... 4 debug), read from the names.
    /// </summary>
    public enum Logging : byte
    {
        Severe = 1,
        TestSeriousWarning = 2,
        QuickReceiving = 3,
        TestStuff = 4,
        Simplify = 4
    }
}
