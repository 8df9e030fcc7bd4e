namespace com.belrenex.diskspectra.link
{
    public enum FreeSpaceSearchMode
    {
        None = 0,
        NonZeroData,
        TextString,
        Numeric,
        /// <summary>Starting value of a search that carries on from where the last one stopped.</summary>
        Continue
    }
}
