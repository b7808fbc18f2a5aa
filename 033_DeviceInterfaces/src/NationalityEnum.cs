namespace DeviceInterfaces
{
    /// <summary>
    /// Stored as one byte. Plug-ins accept ranges in this order: Unknown to Caucasian, and
    /// Caucasian to Other, so new names go after Other.
    /// </summary>
    public enum NationalityEnum : byte
    {
        Unknown,
        Asian,
        Caucasian,
        Black,
        Indian,
        MiddleEast,
        Oriental,
        Other,
        African,
        Asiatic,
        WhiteCaucasian,
        Oriental_Chinese,
        Oriental_Japanese,
        Mixed_or_other,
        Mixed_Hispanic_Latino,
        AfroAmerican_Black,
        Aboriginal_And_Torres_Straight_Islander,
        WhiteNonHispanic,
    }
}
