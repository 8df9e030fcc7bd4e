namespace com.belrenex.web.service.link
{
    /// <summary>The client's exchange format: the licence service's or the files service's.</summary>
    public enum SvcClientFormatType
    {
        WSol = 1,
        WSolFile = 2
    }
}
