/*
 * Holds the app and firmware versions that a scan records.
 */
namespace LanneVia
{
	public class DeviceMeta
	{
		public string appVersion { get; set; }
		public string firmwareVersion { get; set; }
	}
}
