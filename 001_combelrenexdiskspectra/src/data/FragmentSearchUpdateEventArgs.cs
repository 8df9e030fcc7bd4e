/*
 * Event data that carries the directory a fragment search is currently scanning; the value is set
 * in the constructor and read through CurrentSearchDir.
 */
using System;
using System.IO;

namespace com.belrenex.diskspectra.data
{
    class FragmentSearchUpdateEventArgs : EventArgs
    {
        private DirectoryInfo m_CurrentSearch;

        public FragmentSearchUpdateEventArgs(DirectoryInfo CurrentSearch)
        {
            m_CurrentSearch = CurrentSearch;
        }

        public DirectoryInfo CurrentSearchDir
        {
            get
            {
                return m_CurrentSearch;
            }
        }
    }
}
