using System;
using System.Threading;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Works out the space the folders of a volume use, for ProcessVolumeSizeProcessItem; made
    /// by FileVolumeLinkInfo.GetSpaceProcessor.
    /// </summary>
    public class VolumeSpaceProcessor : IDisposable
    {
        private static long s_LastID;

        /// <summary>A new processing id, larger than every one before it.</summary>
        public static ulong NextID
        {
            get { return (ulong)Interlocked.Increment(ref s_LastID); }
        }

        public bool IsActive
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
