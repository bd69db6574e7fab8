/*
 * Holds a workshop's details and the thresholds that grade tread depth and uneven wear, read from
 * the cloud's JSON. A response fills it in one of two ways: flat fields map through their
 * JsonProperty names, or a whole GraphQL answer passes through the private Data setter. That
 * setter copies the group's fields and then its resolved settings onto the same object. The static
 * helpers build the variables JSON for the two queries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanneVia
{
	public class Workshop
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("address")]
		public string Address { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("phone")]
		public string Phone { get; set; }

		[JsonProperty("website")]
		public string Website { get; set; }

		[JsonProperty("logoUrl")]
		public string LogoUrl { get; set; }

		[JsonProperty("qrUrl")]
		public string QrUrl { get; set; }

		/// <summary>
		/// Tyre.FindDefect compares wear against this threshold and MisinflatedThreshold. Both
		/// default to 0 when the JSON lacks them, so any non-zero wear then counts.
		/// </summary>
		[JsonProperty("misalignedThreshold")]
		public double MisalignedThreshold { get; set; }

		[JsonProperty("misinflatedThreshold")]
		public double MisinflatedThreshold { get; set; }

		[JsonProperty("unevenWearThreshold")]
		public double UnevenWearThreshold { get; set; }

		/// <summary>
		/// The four tread thresholds keep their defaults (1.6 fail, 3.0 warning) when the JSON does
		/// not set them.
		/// </summary>
		[JsonProperty("treadDepthFailThresholdSummer")]
		public double TreadDepthFailThresholdSummer { get; set; } = 1.6;

		[JsonProperty("treadDepthFailThresholdWinter")]
		public double TreadDepthFailThresholdWinter { get; set; } = 1.6;

		[JsonProperty("treadDepthWarningThresholdSummer")]
		public double TreadDepthWarningThresholdSummer { get; set; } = 3.0;

		[JsonProperty("treadDepthWarningThresholdWinter")]
		public double TreadDepthWarningThresholdWinter { get; set; } = 3.0;

		[JsonProperty("treadDepthUnit")]
		public MeasurementUnits TreadDepthUnit { get; set; }

		[JsonProperty("showStoppingDistanceGraphic")]
		public bool ShowStoppingDistanceGraphic { get; set; }

		[JsonProperty("showClientMetaInReports")]
		public bool ShowClientMetaInReports { get; set; }

		// API.GetWorkshop reads the whole GraphQL answer {"data":{"group":{..., "groupMeta":{"resolved":{...}}}}}:
		// the group's own fields and its resolved settings land on this object.
		[JsonProperty("data")]
		private JObject Data
		{
			set
			{
				// A value without a group object leaves this object unchanged.
				if (value?["group"] is not JObject group)
					return;
				// The group is applied first and its resolved settings second, so a field present
				// in both ends up with the resolved value.
				JsonConvert.PopulateObject(group.ToString(), this);
				if (group["groupMeta"]?["resolved"] is JObject resolved)
					JsonConvert.PopulateObject(resolved.ToString(), this);
			}
		}

		public static string VariableGetWorkshop(int groupId)
		{
			// The id is sent as a string: 12 becomes {"id":"12"}.
			return JsonConvert.SerializeObject(new { id = groupId.ToString() });
		}

		public static string VariableGetWorkshopScanListByConstruction(int groupId, int count)
		{
			return JsonConvert.SerializeObject(new { group = groupId.ToString(), order = new { by = "id", direction = "desc", limit = count } });
		}
	}
}
