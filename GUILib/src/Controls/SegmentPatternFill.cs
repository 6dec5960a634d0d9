using System;

namespace GUILib.Controls
{
	/// <summary>
	/// A fill pattern typed as hex text, e.g. "DE AD BE EF".
	/// </summary>
	public static class SegmentPatternFill
	{
		/// <summary>
		/// returns true if the pattern holds only hex digits and spaces.
		/// </summary>
		public static bool ValidatePattern(string pattern)
		{
			foreach (char c in pattern)
				if (!Uri.IsHexDigit(c) && c != ' ')
					return false;
			return true;
		}
	}
}
