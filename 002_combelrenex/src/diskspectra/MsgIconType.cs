using System.Windows;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines supported message types for status bar
    /// </summary>
    public enum MsgIconType
    {
        /// <summary>
        /// Values are explicit so stored or cast numbers keep their meaning if members are
        /// reordered. None is 0, the default for an unset field.
        /// </summary>
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Question = 4,
        BlueCheck = 5,
        GreenCheck = 6,
        Pending = 7,
        Undo = 8,
        BlueFlag = 9,
        GreenFlag = 10,
        PurpleFlag = 11,
        RedFlag = 12,
        YellowFlag = 13
    }
}
