namespace GDTInterface
{
    /// <summary>
    /// Extra fields a request can carry, by GDT field number: which test the program is to run.
    /// </summary>
    public enum ParameterType
    {
        /// <summary>
        /// 8410: the test to run, here a measurement.
        /// </summary>
        Measurement = 8410,
        /// <summary>
        /// 8411: the test's name, here ergospirometry.
        /// </summary>
        Ergospirometry = 8411,
    }
}
