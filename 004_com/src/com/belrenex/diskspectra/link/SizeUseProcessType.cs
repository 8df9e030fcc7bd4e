namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// What the folder-use sizes count: allocated volume use, file sizes (with or without the
    /// volume use of small files, with or without counting a file shared by hard links once
    /// for each name), or a quota user's charge.
    /// </summary>
    public enum SizeUseProcessType
    {
        None = 0,
        VolumeUse,
        FileUse,
        SizeUseWithVolume,
        FileUseWithoutSharedLink,
        SizeUseWithVolumeWithoutSharedLink,
        QuotaUse,
        QuotaUseWithVolumeUse
    }
}
