namespace WinSpiroPROInterface {
    /// <summary>
    /// Tells WinSpiro.Run whether a new test is performed or an earlier one reviewed.
    /// </summary>
    public enum CommandTypeEnum {
        Perform,
        Review
    }
}
