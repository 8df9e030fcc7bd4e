/*
 * Empty class whose private constructor keeps other code from creating instances.
 */
using System.Windows.Forms;


namespace com.belrenex.diskspectra.link
{
    internal class FileLinkUtil
    {
        #region Constructors, Destructors
        private FileLinkUtil()
        {
        }
        #endregion
    }
}
