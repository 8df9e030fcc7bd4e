namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// An object whose disposal runs in two steps: PreDispose detaches it at once, and Dispose
    /// waits until CanDispose is true.
    /// </summary>
    public interface IPreDisposable
    {
        void PreDispose();
        bool CanDispose { get; }
    }
}
