namespace DeviceInterfaces
{
    /// <summary>
    /// When a spirometry manoeuvre was blown: before (Pre) or after (Post) the bronchodilator.
    /// Stored as one byte.
    /// </summary>
    public enum SpirometryTestPositionEnum : byte
    {
        Pre,
        Post,
        STANDING,

        // The plug-ins' names for the same positions.
        PreBronchodilation = Pre, PrePhase = Pre, Before = Pre,
        PostBronchodilation = Post, PostPhase = Post, After = Post,
    }
}
