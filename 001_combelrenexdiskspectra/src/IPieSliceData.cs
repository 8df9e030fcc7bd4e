/*
 * Describes one pie slice to its consumer: two label strings with their styles, a fill brush, an
 * unknown-type flag and a size value, plus two change events.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    internal interface IPieSliceData
    {
        event EventHandler DataValueChanged;

        event EventHandler LabelChanged;

        string LabelText
        {
            get;
            set;
        }

        string LabelSizeText
        {
            get;
            set;
        }

        Style LabelTextStyle
        {
            get;
        }

        Style LabelSizeTextStyle
        {
            get;
        }

        Brush DataColorBrush
        {
            get;
        }

        bool IsUnknownType
        {
            get;
        }

        /// <summary>
        /// Unsigned 64-bit, so a slice size can never be negative; zero is representable.
        /// </summary>
        ulong DataValue
        {
            get;
            set;
        }
    }
}
