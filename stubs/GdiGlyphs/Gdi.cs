// Stand-in for GDI's GetFontUnicodeRanges: the Unicode ranges that a font has glyphs for. GDI is
// the Windows host; here the font behind the handle is the GDI+ (libgdiplus) font that
// System.Drawing's Font.ToHfont hands out, and its coverage is what this machine's font system
// (fontconfig, fc-match) matches for its family.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace GdiGlyphs
{
    public static class Gdi
    {
        /// <summary>A run of code points: the first and how many.</summary>
        public struct WCRANGE
        {
            public int wcLow;
            public int cGlyphs;
        }

        [DllImport("gdiplus")]
        private static extern int GdipGetFamily(IntPtr font, out IntPtr family);

        [DllImport("gdiplus", CharSet = CharSet.Unicode)]
        private static extern int GdipGetFamilyName(IntPtr family, StringBuilder name, int language);

        /// <summary>
        /// The ranges of code points that the font behind FontHandle has glyphs for; null when
        /// the handle names no font.
        /// </summary>
        public static List<WCRANGE> GetFontUnicodeRanges(IntPtr FontHandle)
        {
            IntPtr Family;
            if (FontHandle == IntPtr.Zero || GdipGetFamily(FontHandle, out Family) != 0)
                return null;
            StringBuilder FamilyName = new StringBuilder(64);
            if (GdipGetFamilyName(Family, FamilyName, 0) != 0 || FamilyName.Length == 0)
                return null;

            ProcessStartInfo Info = new ProcessStartInfo("fc-match", "-f \"%{charset}\" \"" + FamilyName.ToString().Replace("\"", "") + "\"");
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.CreateNoWindow = true;
            string Charset;
            using (Process Match = Process.Start(Info))
            {
                Charset = Match.StandardOutput.ReadToEnd();
                Match.WaitForExit();
                if (Match.ExitCode != 0)
                    return null;
            }

            // fc-match writes the charset as hex code points and ranges: "20-7e a0-17f 2c7".
            List<WCRANGE> Ranges = new List<WCRANGE>();
            foreach (string Part in Charset.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] Ends = Part.Split('-');
                int Low = int.Parse(Ends[0], NumberStyles.HexNumber);
                int High = (Ends.Length > 1) ? int.Parse(Ends[1], NumberStyles.HexNumber) : Low;
                Ranges.Add(new WCRANGE { wcLow = Low, cGlyphs = High - Low + 1 });
            }
            return Ranges;
        }
    }
}
