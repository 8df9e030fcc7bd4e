/*
 * Holds a defragment's outcome: result flags, error and stop state, and the fragment counts before
 * and after, taken from the item's detail.
 */
using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>The outcome of a defragment so far, or in the end.</summary>
    public class DefragResults : IDisposable
    {
        /// <summary>
        /// Each result is its own bit, so outcomes combine, such as ErrorRead | SomeMoved = 0x12.
        /// </summary>
        [Flags]
        public enum ResultType
        {
            None = 0,
            /// <summary>The defragment was scheduled, not run now.</summary>
            SchedDefrag = 0x1,
            ErrorRead = 0x2,
            LockAlreadyExists = 0x4,
            NotMoved = 0x8,
            SomeMoved = 0x10,
            NotRequired = 0x20,
            /// <summary>Every fragment was eliminated.</summary>
            Complete = 0x40
        }

        internal DefragResults(string FileName, FileObjDetail FileObj)
        {
            this.FileName = FileName;
            this.FileObj = FileObj;
            // An item with no detail starts at zero fragments, and the new count starts equal so
            // it reads as unchanged until set.
            this.OriginalFragmentCount = (FileObj == null) ? 0 : FileObj.FragmentCount;
            this.NewFragmentCount = this.OriginalFragmentCount;
        }

        public ResultType Results { get; internal set; }
        public string FileName { get; private set; }
        public bool HasError { get; internal set; }
        public bool WasStopped { get; internal set; }
        public uint OriginalFragmentCount { get; internal set; }
        public uint NewFragmentCount { get; internal set; }
        public FileObjDetail FileObj { get; internal set; }

        public void Dispose()
        {
            // Only the detail reference is dropped; the name and counts stay readable.
            FileObj = null;
        }
    }
}
