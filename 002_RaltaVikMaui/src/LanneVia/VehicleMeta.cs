using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanneVia
{
	public class VehicleMeta
	{
		public string VRN { get; set; }
		public string Manufacturer { get; set; }
		public string Model { get; set; }
		public int ODO { get; set; }
		public int Year { get; set; }
		public string VIN { get; set; }

		// The cloud lists scans by this field (API.GetWorkshopScanListByConstruction): the scan's file name.
		[JsonProperty("construction")]
		public string LayoutConstruction { get; set; }

		public List<string> VehiclePics { get; set; } = new List<string>();
	}
}
