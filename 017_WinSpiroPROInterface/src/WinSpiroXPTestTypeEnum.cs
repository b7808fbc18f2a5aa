namespace WinSpiroPROInterface {
    /// <summary>
    /// Kind of .wsp file: a pre-bronchodilator result, the post-bronchodilator result, or the
    /// session summary (SpiroResults.wsp).
    /// </summary>
    public enum WinSpiroXPTestTypeEnum {
        Pre,
        Post,
        Results
    }
}
