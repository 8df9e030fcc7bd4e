using System;
using System.Windows;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
	/// <summary>
	/// Useful functions for VZSUI windows.
	/// </summary>
	class WndCommon
	{
		/// <summary>
		/// Convert a string to a grid length value or return false.
		/// </summary>
	   public static bool GetStringGridLen(string ConvertString, out GridLength RetLen)
	   {
	       // Set first because an out parameter must be assigned on every return path, including
	       // failure.
	       RetLen = new GridLength();
	       if (string.IsNullOrEmpty(ConvertString))
	           return false;
	
	       try
	       {
	           GridLengthConverter gc = new GridLengthConverter();
	           GridLength GridLenVal = (GridLength)gc.ConvertFromString(ConvertString);
	           RetLen = GridLenVal;
	           return true;
	       } // try
	       catch { }
	       return false;
	   } // public static bool GetStringGridLen(string ConvertString, out GridLength RetLen)

	   /// <summary>
	   /// Turns a section length into a star length that is its share of GridSize. Example: 150 of
	   /// 600 gives "0.25*".
	   /// </summary>
	   public static string GetGridLengthString(double SectionLength, double GridSize)
	   {
	       // Rounding to 3 decimals keeps the resulting string short; a GridSize of 0 gives
	       // Infinity or NaN.
	       GridLength TestSizeLen = new GridLength(Math.Round(System.Convert.ToDouble(SectionLength) / GridSize, 3), GridUnitType.Star);
	       GridLengthConverter gc = new GridLengthConverter();
	       string StarSizeVal = gc.ConvertToString(TestSizeLen);
	       return StarSizeVal;
	   } // public static string GetGridLengthString(double SectionLength, double GridSize)
	} // class WndCommon
} // namespace com.belrenex.diskspectra
