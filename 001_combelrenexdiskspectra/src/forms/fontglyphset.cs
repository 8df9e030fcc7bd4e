/*
 * Answers, for one named font, whether a UTF-16 char has a glyph and what char to show in its
 * place. It works from a bit table that FileSLink.LoadFontGlyphData fills once from a 12-point
 * instance of the font, and HasGlyphFor reads that table. DisplayChar and TypeDisplayChar build on
 * it, turning space separators into ' ' and chars without a glyph into '.'. TypeDisplayChar first
 * turns into '.' any char whose Unicode category is missing from the set the constructor builds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.forms
{
    class FontGlyphSet
    {
        public FontGlyphSet(string FontName)
        {
            Font tmpFont;
            IntPtr tmpHFont;
            tmpFont = new Font(FontName, 12);
            tmpHFont = tmpFont.ToHfont();
            m_FontName = FontName;
            // A failed load throws, so no instance exists without a glyph table.
            if (!FileSLink.LoadFontGlyphData(tmpHFont, out m_MappedCharsBitmap))
            {
                throw new Exception("Error loading font character glyph mapping");
            }
			
            // Categories such as NonSpacingMark, SpacingCombiningMark, Format, Surrogate,
            // PrivateUse and OtherNotAssigned are left out, so TypeDisplayChar shows them as '.'
            // whatever glyphs the font has.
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

        public string FontName
        {
            get
            {
                return m_FontName;
            }
        }

        public bool HasGlyphFor(char CheckChar)
        {
            uint CheckCode = CheckChar;
            // One bit per char code, eight codes per byte, low bit first: 'A' (65) is byte 8, bit
            // 1, mask 0x02.
            uint ByteIndex = CheckCode >> 3;
            int BitIndex = (int)(CheckCode & 0x00000007);
            uint BitMask = ((uint)1UL) << BitIndex;
            // A code past the end of the table counts as having no glyph rather than indexing out
            // of range.
            if (ByteIndex >= m_MappedCharsBitmap.Length)
                return false;
            else
                return (m_MappedCharsBitmap[ByteIndex] & BitMask) != 0;
        }

        public char DisplayChar(char CheckChar)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(CheckChar);
            // Any space separator, such as a no-break space, shows as an ASCII space without
            // consulting the table.
            if (category == UnicodeCategory.SpaceSeparator)
                return ' ';
            if (!HasGlyphFor(CheckChar))
                return '.';
            return CheckChar;
        }

        public char TypeDisplayChar(char CheckChar)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(CheckChar);
            // The category test comes first, so a char the font can draw still shows as '.' when
            // its category is excluded.
            if (!m_DisplayableTypes.Contains(category))
                return '.';
            if (category == UnicodeCategory.SpaceSeparator)
                return ' ';
            if (!HasGlyphFor(CheckChar))
                return '.';
            return CheckChar;
        }
		
        byte[] m_MappedCharsBitmap;
        HashSet<UnicodeCategory> m_DisplayableTypes = new HashSet<UnicodeCategory>();
        string m_FontName;
    }
}
