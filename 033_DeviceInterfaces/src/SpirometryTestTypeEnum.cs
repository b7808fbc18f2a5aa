namespace DeviceInterfaces
{
    /// <summary>
    /// The manoeuvre of a spirometry test. Stored as one byte.
    /// </summary>
    public enum SpirometryTestTypeEnum : byte
    {
        /// <summary>
        /// Forced vital capacity (FVC).
        /// </summary>
        Forced,
        /// <summary>
        /// Maximal voluntary ventilation.
        /// </summary>
        MVV,
        /// <summary>
        /// Slow vital capacity.
        /// </summary>
        SlowVC,
        BEST,

        // The plug-ins' names for the forced manoeuvre.
        PreBD = Forced, Standard = Forced, Traditional = Forced,
    }
}
