namespace secRMMSafeCopy
{
    /// <summary>
    /// Whether a node is on a portable (WPD) device; Unknown reads it from the node's tag.
    /// </summary>
    public enum WPDState
    {
        Unknown,
        IsWPD,
        NotWPD
    }
}
