/*
 * Records which characters a named font can draw and uses that record to make text displayable.
 * The constructor asks the native link layer for a bitmap with one bit per UTF-16 code unit and
 * fixes the set of Unicode categories treated as displayable. HasGlyphFor reads the bitmap, and
 * DisplayChar and TypeDisplayChar map each character to itself, a space or a dot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Globalization;
using System.Diagnostics;
using System.Drawing;

namespace com.belrenex.diskspectra.forms
{
    [DebuggerDisplay("FontGlyphs { FontName: {FontName,nq} }")]
    internal class FontGlyphSet
    {
        private string m_FontName;
        /// <summary>
        /// One bit per UTF-16 code unit, eight per byte, filled by LoadFontGlyphData.
        /// </summary>
        private byte[] m_MappedCharsBitmap;
        /// <summary>
        /// Categories that TypeDisplayChar lets through to the glyph check; characters in other
        /// categories become a dot.
        /// </summary>
        private HashSet<UnicodeCategory> m_DisplayableTypes = new HashSet<UnicodeCategory>();

        /// <summary>
        /// Builds a 12-point GDI font from the name to get a font handle for the glyph query, and
        /// throws when the query fails.
        /// </summary>
        public FontGlyphSet(string FontName)
        {
            System.Drawing.Font CheckFont = new System.Drawing.Font(FontName, 12.0F);
            IntPtr CheckFontHandle = CheckFont.ToHfont();

            m_FontName = FontName;

            if(!com.belrenex.diskspectra.link.FileSLink.LoadFontGlyphData(CheckFontHandle, out m_MappedCharsBitmap))
            {
                throw new Exception("Error loading font character glyph mapping");
            }

            m_DisplayableTypes.Add(UnicodeCategory.UppercaseLetter);
            m_DisplayableTypes.Add(UnicodeCategory.LowercaseLetter);
            m_DisplayableTypes.Add(UnicodeCategory.TitlecaseLetter);
            m_DisplayableTypes.Add(UnicodeCategory.ModifierLetter);
            m_DisplayableTypes.Add(UnicodeCategory.EnclosingMark);
            m_DisplayableTypes.Add(UnicodeCategory.DecimalDigitNumber);
            m_DisplayableTypes.Add(UnicodeCategory.LetterNumber);
            m_DisplayableTypes.Add(UnicodeCategory.SpaceSeparator);
            m_DisplayableTypes.Add(UnicodeCategory.Control);
            m_DisplayableTypes.Add(UnicodeCategory.ConnectorPunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.DashPunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.OpenPunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.ClosePunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.InitialQuotePunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.FinalQuotePunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.OtherPunctuation);
            m_DisplayableTypes.Add(UnicodeCategory.MathSymbol);
            m_DisplayableTypes.Add(UnicodeCategory.CurrencySymbol);
            m_DisplayableTypes.Add(UnicodeCategory.OtherLetter);
            m_DisplayableTypes.Add(UnicodeCategory.OtherSymbol);

        }

        public string FontName { get { return m_FontName; } }

        /// <summary>
        /// The byte index is the code divided by 8 and the bit index is the remainder; for 'A' (65)
        /// that is byte 8, mask 2. Codes past the end of the bitmap are treated as having no glyph.
        /// </summary>
        public bool HasGlyphFor(char CheckChar)
        {
            uint CheckID = (uint)CheckChar;
            uint CharByteOffset = (CheckID >> 3);
            int CharBitOffset = (int)(CheckID & 7);
            uint CharBitVal = 1;
            CharBitVal <<= CharBitOffset;

            if(CharByteOffset >= m_MappedCharsBitmap.Length)
            {
                return false;
            }

            return ((m_MappedCharsBitmap[CharByteOffset] & CharBitVal) != 0);
        }
        
        /// <summary>
        /// Space separators become a plain space even if the font lacks that glyph, and any other
        /// character without a glyph becomes a dot.
        /// </summary>
        public char DisplayChar(char CheckChar)
        {
            UnicodeCategory CharType = CharUnicodeInfo.GetUnicodeCategory(CheckChar);
            if(CharType == UnicodeCategory.SpaceSeparator)
            {
                return ' ';
            }

            if (!HasGlyphFor(CheckChar))
            {
                return '.';
            }

            return CheckChar;
        }

        /// <summary>
        /// Stricter than DisplayChar: a character must be in a displayable category and also have a
        /// glyph. Categories outside the set, such as NonSpacingMark or Surrogate, give a dot, and
        /// control characters pass the category test but still depend on the bitmap.
        /// </summary>
        public char TypeDisplayChar(char CheckChar)
        {
            UnicodeCategory CharType = CharUnicodeInfo.GetUnicodeCategory(CheckChar);

            if(!m_DisplayableTypes.Contains(CharType))
            {
                return '.';
            }

            switch(CharType)
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.EnclosingMark:
                case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.LetterNumber:
                case UnicodeCategory.Control:
                case UnicodeCategory.ConnectorPunctuation:
                case UnicodeCategory.DashPunctuation:
                case UnicodeCategory.OpenPunctuation:
                case UnicodeCategory.ClosePunctuation:
                case UnicodeCategory.InitialQuotePunctuation:
                case UnicodeCategory.FinalQuotePunctuation:
                case UnicodeCategory.OtherPunctuation:
                case UnicodeCategory.MathSymbol:
                case UnicodeCategory.CurrencySymbol:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.OtherSymbol:
                    if (!HasGlyphFor(CheckChar))
                    {
                        return '.';
                    }
                    return CheckChar;
                case UnicodeCategory.SpaceSeparator:
                    return ' ';
            }

            return '.';
        }

    }
}
