/*
 * Describes one tyre's markings, size and season.
 */
namespace LanneVia
{
	public class TyreMeta
	{
		public string Comments { get; set; }
		public TyreSeason Season { get; set; }
		public string DotCode { get; set; }
		public string Manufacturer { get; set; }
		public string Speed { get; set; }
		public double? Width { get; set; }
		public double? Profile { get; set; }
		public double? Rim { get; set; }
		public double? LoadRating { get; set; }

		public string GetProfileString(string separator)
		{
			// Null sizes become empty parts. For example, Width 205, Profile null and Rim 16 with
			// "/" give "205//16".
			return string.Join(separator, Width, Profile, Rim);
		}
	}
}
