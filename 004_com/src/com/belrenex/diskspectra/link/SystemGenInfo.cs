/*
 * A fixed snapshot: the internal constructor sets both values and the properties only read them,
 * so code outside the assembly can read one but not create one.
 */
namespace com.belrenex.diskspectra.link
{
    /// <summary>General facts about the computer the program runs on.</summary>
    public class SystemGenInfo
    {
        private bool m_Is64Bit;
        private string m_ComputerName;

        internal SystemGenInfo(bool Is64Bit, string ComputerName)
        {
            m_Is64Bit = Is64Bit;
            m_ComputerName = ComputerName;
        }

        public bool Is64Bit { get { return m_Is64Bit; } }
        public string ComputerName { get { return m_ComputerName; } }
    }
}
