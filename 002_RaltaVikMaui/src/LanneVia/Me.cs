/*
 * Describes the signed-in user returned by the portal's GraphQL API and builds the queries that
 * fetch it. StructFields is shared by the whoami query and the login mutation, so both replies map
 * to the same properties. FromWhoamiJson and FromLoginJson differ only in whether they read
 * data.me or data.login.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaltaVik.Helpers;

namespace LanneVia
{
	public class Me
	{
		public const string StructFields =
							   @"id, name, email, groupId, role, showPercentageWorn, locale, treadDepthUnits, distanceUnits, speedUnits, mileageUnits, state, status";

		public const string WhoamiQuery =
			@"{ me {" + StructFields
					  + @"} }";

		/// <summary>
		/// JsonConvert.ToString quotes and escapes the email and password, so either may contain
		/// quotes. The result is a complete request envelope that Login posts as it is, unlike
		/// WhoamiQuery, which API.GraphQL wraps.
		/// </summary>
		public static string LoginQuery(string login, string password)
		{
			return @"{""query"": ""mutation login($email: String!, $password: String!) { login(email: $email, password: $password) { " +
				   StructFields +
				   @" } } "", ""variables"": { ""email"": " + JsonConvert.ToString(login) + @", ""password"": " + JsonConvert.ToString(password) + @" } }";
		}

		public static Me FromWhoamiJson(string json)
		{
			return JSON.ToJsonDynamic(json)["data"]["me"].ToObject<Me>();
		}

		public static Me FromLoginJson(string json)
		{
			return JSON.ToJsonDynamic(json)["data"]["login"].ToObject<Me>();
		}

		public static Me FromJson(string json)
		{
			return JSON.FromJson<Me>(json);
		}

		public static Me FromJson(JObject json)
		{
			return json.ToObject<Me>();
		}

		public static Me FromJson(JToken json)
		{
			return json.ToObject<Me>();
		}


		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("groupId")]
		public int GroupId { get; set; }

		[JsonProperty("role")]
		public string Role { get; set; }

		[JsonProperty("showPercentageWorn")]
		public bool ShowPercentageWorn { get; set; }

		[JsonProperty("locale")]
		public string Locale { get; set; }

		[JsonProperty("state")]
		public State State { get; set; }

		[JsonProperty("status")]
		public bool Status { get; set; }
		
		[JsonProperty("treadDepthUnits")]
		public MeasurementUnits TreadDepthUnits { get; set; }

		[JsonProperty("distanceUnits")]
		public MeasurementUnits DistanceUnits { get; set; }

		[JsonProperty("speedUnits")]
		public MeasurementUnits SpeedUnits { get; set; }

		[JsonProperty("mileageUnits")]
		public MeasurementUnits MileageUnits { get; set; }
	}
}
