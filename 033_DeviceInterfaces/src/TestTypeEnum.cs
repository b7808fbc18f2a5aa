namespace DeviceInterfaces
{
    /// <summary>
    /// The kinds of test a device software can perform. The names are stored and sent as text.
    /// </summary>
    public enum TestTypeEnum
    {
        ECG,
        Spirometry,
        ABPM,
        ABI,
        OAE,
        Colposcopy,
    }
}
