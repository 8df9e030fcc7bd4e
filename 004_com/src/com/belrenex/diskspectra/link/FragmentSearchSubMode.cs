namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Filter of a folder read: fragment index at or above a threshold, size or quota ratio
    /// above or below one, or at least a number of data streams or extra hard links.
    /// </summary>
    public enum FragmentSearchSubMode
    {
        Disable = 0,
        FragmentIndex,
        MinSizeRatio,
        MaxSizeRatio,
        MinQuotaRatio,
        MaxQuotaRatio,
        HasDataStreams,
        HasHardLinks
    }
}
