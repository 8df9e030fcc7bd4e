/*
 * Builds WPF Label controls that show one named detail value of an item. ItemDataDetailItem holds
 * a name, a value, an optional style and an optional generator. Its GetDetailElement picks a style
 * and then either builds a plain Label from the value's ToString or passes the value and style to
 * the generator. Both generators format with a composite format string: one formats the value
 * directly, and the other first tries FSUtil.GetLargeByteString on it as a byte count.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    public abstract class ItemDetailUIGenerator
    {
        /// <summary>
        /// Implementations receive the owning item, the raw value and a style that may be null, and
        /// return the control to display.
        /// </summary>
        public abstract Control GenerateDetailElement(ItemListData DataInstance, Object DetailData, Style ApplyStyle);
    }

    public class ItemDetailStrFormatLabelUIGenerator : ItemDetailUIGenerator
    {
        /// <summary>
        /// Composite format string in which the detail value is argument {0}.
        /// </summary>
        String m_FormatString;

        public ItemDetailStrFormatLabelUIGenerator(String FormatString)
        {
            m_FormatString = FormatString;
        }

        public override Control GenerateDetailElement(ItemListData DataInstance, Object DetailData, Style ApplyStyle)
        {
            Label DetailElement = new Label();
            // The application resource style is set first and replaced when a style is passed, so
            // a null ApplyStyle still yields the default; FindResource throws if that key is
            // absent.
            DetailElement.Style = (Style)App.Current.FindResource("ItemDetailDataLabelStyle");

            if (null != ApplyStyle)
            {
                DetailElement.Style = ApplyStyle;
            }
            // DetailData is the single format argument, so with "{0} files" and 12 the label reads
            // "12 files"; a null value formats as empty text.
            DetailElement.Content = String.Format(m_FormatString, DetailData);
            return DetailElement;
        }
    }


    public class ItemDetailByteSizeFormatLabelUIGenerator : ItemDetailUIGenerator
    {
        /// <summary>
        /// Passed to FSUtil as the base format, and reused as the fallback when FSUtil returns
        /// nothing.
        /// </summary>
        String m_FormatString;

        private String GetLargeByteString(Int64 ByteSize)
        {
            // Convert.ToUInt64 throws OverflowException for a negative size, so negative values
            // fail here before any formatting.
            return FSUtil.GetLargeByteString(Convert.ToUInt64(ByteSize), m_FormatString, true);
        }

        public ItemDetailByteSizeFormatLabelUIGenerator(String BaseFormatString)
        {
            m_FormatString = BaseFormatString;
        }

        public override Control GenerateDetailElement(ItemListData DataInstance, Object DetailData, Style ApplyStyle)
        {
            Label DetailElement = new Label();
            // Convert.ToInt64 accepts numeric types and numeric strings; a null value becomes 0.
            Int64 NumBytes = Convert.ToInt64(DetailData);

            String ByteStr = GetLargeByteString(NumBytes);

            if (null == ApplyStyle)
            {
                DetailElement.Style = (Style)App.Current.FindResource("ItemDetailDataLabelStyle");
            }
            else
            {
                DetailElement.Style = ApplyStyle;
            }

            // If FSUtil gives null or empty text, the raw count is formatted instead: "{0} bytes"
            // with 512 gives "512 bytes".
            if (false == String.IsNullOrEmpty(ByteStr))
            {
                DetailElement.Content = ByteStr;
            }
            else
            {
                DetailElement.Content = String.Format(m_FormatString, NumBytes);
            }
            return DetailElement;
        }
    }

    /// <summary>
    /// One named detail entry; any field that a constructor does not set stays null, and
    /// GetDetailElement handles each null case.
    /// </summary>
    public class ItemDataDetailItem
    {
        String m_DetailName;
        Object m_DetailData;
        Style  m_ApplyStyle;
        ItemDetailUIGenerator m_UIProcessor;

        public ItemDataDetailItem(String Name, Object Data)
        {
            m_DetailName = Name;
            m_DetailData = Data;
        }

        public ItemDataDetailItem(String Name, Object Data, Style ApplyStyle)
        {
            m_DetailName = Name;
            m_DetailData = Data;
            m_ApplyStyle = ApplyStyle;
        }

        public ItemDataDetailItem(String Name, Object Data, ItemDetailUIGenerator UIProcessor)
        {
            m_DetailName = Name;
            m_DetailData = Data;
            m_UIProcessor = UIProcessor;
        }

        public ItemDataDetailItem(String Name, Object Data, ItemDetailUIGenerator UIProcessor, Style ApplyStyle)
        {
            m_DetailName = Name;
            m_DetailData = Data;
            m_ApplyStyle = ApplyStyle;
            m_UIProcessor = UIProcessor;
        }

        public Control GetDetailElement(ItemListData DataInstance, Style ApplyStyle)
        {
            // Style priority is the caller's style, then the stored style, then the application
            // resource; e.g. a null argument with a stored style uses the stored one.
            Style DetailStyle = (null == ApplyStyle) ? ((null == m_ApplyStyle) ? (Style)App.Current.FindResource("ItemDetailDataLabelStyle") : m_ApplyStyle) : ApplyStyle;

            // A null value skips the generator even when one is set, so generators never receive
            // null from here, and the returned label stays empty.
            if ((null == m_UIProcessor) || (null == m_DetailData))
            {
                Label DetailLabel = new Label();
                DetailLabel.Style = DetailStyle;

                if (null != m_DetailData)
                {
                    DetailLabel.Content = m_DetailData.ToString();
                }

                return DetailLabel;
            }
            else
            {
                return m_UIProcessor.GenerateDetailElement(DataInstance, m_DetailData, DetailStyle);
            }
        }

        public String DetailName
        {
            get { return m_DetailName; }
        }

        public Object DetailObj
        {
            get { return m_DetailData; }
        }

        /// <summary>
        /// This can be true while GetDetailElement still returns a plain label, namely when the
        /// value is null.
        /// </summary>
        public bool HasCustomDetailElement
        {
            get { return (null != m_UIProcessor); }
        }
    }
}
