/*
 * A serial is accepted only when it is eight digits starting with 6, 7 or 8. For example, 61234567
 * passes, 51234567 fails and null is rejected.
 */
using System.Text.RegularExpressions;

namespace HandHeldApp.Helpers
{
	
	public class SerialValidationHelper
	{
		private static Regex SerialRegex = new(@"^[678]\d{7}$");

		public static bool IsValidSerial(string serial)
		{
			if (serial == null)
				return false;
			if (!SerialRegex.IsMatch(serial)) return false;
			return true;
		}
	}
}
