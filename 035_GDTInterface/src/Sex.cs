namespace GDTInterface
{
    /// <summary>
    /// The patient's sex as GDT field 3110 codes it.
    /// </summary>
    public enum Sex
    {
        unknown = 0,
        male = 1,
        female = 2,
    }
}
