/*
 * Converts between booleans and text: one method parses several spellings, and the others format
 * YES/NO, TRUE/FALSE, T/F, Y/N or 1/0.
 */
using System;

namespace AutoMate.Tasks
{
	public static class AmlUtilities
	{
		public static bool BooleanFromStringValue(string BooleanString, bool Default)
		{
			bool retVal = Default;

			try
			{
				// Case is ignored but spaces are not, so " yes" or "maybe" leave Default. A null
				// string throws inside the try, and that also returns Default.
				var upperCase = BooleanString.ToUpper();
				if (upperCase == "YES" || upperCase == "TRUE" || upperCase == "1")
					retVal = true;
				else if (upperCase == "NO" || upperCase == "FALSE" || upperCase == "0")
					retVal = false;
			}
			catch { }

			return retVal;
		}

		public static string NumericStringFromBoolean(bool BooleanValue)
		{
			return BooleanValue ? "1" : "0";
		}

		public static string TrueFalseStringFromBoolean(bool BooleanValue, bool ShortForm = false)
		{
			if (ShortForm)
				return BooleanValue ? "T" : "F";
			return BooleanValue ? "TRUE" : "FALSE";
		}

		public static string YesNoStringFromBoolean(bool BooleanValue, bool ShortForm = false)
		{
			if (ShortForm)
				return BooleanValue ? "Y" : "N";
			return BooleanValue ? "YES" : "NO";
		}

		public static string StringFromBoolean(bool BooleanValue)
		{
			return YesNoStringFromBoolean(BooleanValue);
		}
	}
}
