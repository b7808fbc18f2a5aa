namespace DeviceInterfaces
{
    /// <summary>
    /// Stored as one byte. A patient whose smoking status is unknown has none (null).
    /// </summary>
    public enum SmokingEnum : byte
    {
        No,
        Quit,
        Yes,
        Current,
        CurrentEveryDay,
    }
}
