/*
 * Holds the result of applying one security edit: its ID, update kind, updated count, item name
 * and an optional status list, all fixed by internal constructors and read through getters.
 */
using System;
using System.Collections.Generic;

namespace com.belrenex.diskspectra.link
{
    public class ApplyEditSecResults
    {
        private ulong m_SecEditID;
        private ulong m_UpdateCount;
        private ApplySecUpdateType m_UpdateType;
        private string m_ItemName;
        private List<String> m_StatusList;

        internal ApplyEditSecResults(ulong SecEditID, ApplySecUpdateType UpdateType, ulong UpdatedCount, string ItemName, List<String> StatusList)
        {
            m_SecEditID = SecEditID;
            m_UpdateCount = UpdatedCount;
            m_UpdateType = UpdateType;
            m_ItemName = ItemName;
            m_StatusList = StatusList;
        }

        /// <summary>
        /// Leaves the status list null, so StatusList readers must handle null as well as an empty
        /// list.
        /// </summary>
        internal ApplyEditSecResults(ulong SecEditID, ApplySecUpdateType UpdateType, ulong UpdatedCount, string ItemName)
        {
            m_SecEditID = SecEditID;
            m_UpdateCount = UpdatedCount;
            m_UpdateType = UpdateType;
            m_ItemName = ItemName;
            m_StatusList = null;
        }

        public UInt64 SecEditID { get { return m_SecEditID; } }
        public UInt64 UpdateCount  { get { return m_UpdateCount; } }
        public ApplySecUpdateType UpdateType { get { return m_UpdateType; } }
        public string UpdateItem { get { return m_ItemName; } }
        /// <summary>
        /// Returns the list instance given to the constructor, so changes made through either
        /// reference are shared.
        /// </summary>
        public List<String> StatusList { get { return m_StatusList; } }
    }
}
