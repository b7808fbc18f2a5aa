namespace DeviceInterfaces
{
    /// <summary>
    /// Stored as one byte. A patient whose sex is unknown has none (null).
    /// </summary>
    public enum SexEnum : byte
    {
        Male,
        Female,
    }
}
