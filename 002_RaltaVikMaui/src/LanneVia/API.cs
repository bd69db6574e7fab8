/*
 * Talks to a remote scan portal over HTTP. Login posts a GraphQL mutation, keeps the session
 * cookie it gets back, and caches the user profile in ApiSettings. The GraphQL helpers then send
 * that cookie with each query, and Send uploads scans as multipart form bodies. Login stores its
 * results in the shared ApiSettings.Credentials, and GraphQLPost and Credentials.Upload both read
 * from there, so queries only return useful data after a successful login. Send builds and posts
 * each scan under a static lock. On a 401 it clears the cookie, logs out and may schedule one
 * delayed retry, which logs in again because the cookie is then empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaltaVik;
using RaltaVik.Helpers;
using RaltaVik.Interfaces;
using static RaltaVik.RaltaVikHelpers;

namespace LanneVia
{
	public static class API
	{
		/// <summary>
		/// Placeholder registration that Send writes into the vehicle meta when the scan has no VRN
		/// text.
		/// </summary>
		public const string NoPlate = "NO PLATE";
		/// <summary>
		/// Serialises each Send call's body building and upload across threads, and the retry task
		/// started by Send waits on this same lock.
		/// </summary>
		private static readonly object DataUploaderLock = new object();
		private static int FollowingFullMissedScans;

		/// <summary>
		/// Runs once before any API member is used, so these transport settings are in place before
		/// the first login.
		/// </summary>
		static API()
		{
			System.Environment.SetEnvironmentVariable("MONO_TLS_PROVIDER\u200C\u200B", "legacy");
			System.Environment.SetEnvironmentVariable("XA_TLS_PROVIDER\u200C\u200B", "legacy");
			System.Environment.SetEnvironmentVariable("XA_HTTP_CLIENT_HANDLER_TYPE", "Xamarin.Android.Net.AndroidClientHandler");
			// Restricts ServicePointManager-based connections to TLS 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		}

		/// <summary>
		/// Posts the login mutation from Me.LoginQuery and returns true only when the server sets a
		/// cookie; with no argument it reuses the stored credentials. A 401 or any other web error
		/// returns false, while exceptions that are not web errors propagate.
		/// </summary>
		public static bool Login(Credentials credential = null)
		{
			Logger.AddLog("API.Login", true);
			if (credential == null)
				credential = ApiSettings.Credentials;

			try
			{
				using HttpWebResponse response = RaltaVik.Helpers.HTTP.Post(credential.LoginEndpoint,
					"application/json", null, null, Me.LoginQuery(credential.LoginUser, credential.LoginPassword));

				string body = GetBody(response);
				string cookie = response.Headers.Get("Set-Cookie");

				if (string.IsNullOrEmpty(cookie))
					return false;

				// Keeps only the name=value part of the cookie, e.g. "sid=abc; Path=/; HttpOnly"
				// becomes "sid=abc", which later requests send back as their Cookie header.
				credential.Cookie = cookie.Split(';')[0];
				ApiSettings.Credentials = credential;
				// The login reply carries the same user fields as the whoami query, so the profile
				// is cached without a second request.
				ApiSettings.Whoami = Me.FromLoginJson(body);

				return !string.IsNullOrEmpty(credential.Cookie);
			}
			catch (WebException webException)
			{
				HttpWebResponse err = (HttpWebResponse)webException.Response;
				if (err?.StatusCode == HttpStatusCode.Unauthorized)
					return false;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return false;
		}

		/// <summary>
		/// Returns the cached profile when it has an email and force is not set; otherwise it
		/// queries the server and replaces the cache. The empty catch covers a null cached profile,
		/// which then falls through to a fresh query.
		/// </summary>
		public static Me GetWhoami(bool force = false)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(ApiSettings.Whoami.Email) && !force)
					return ApiSettings.Whoami;
			}
			catch
			{
			}

			Logger.AddLog("API.GetWhoami", true);
			ApiSettings.Whoami = Me.FromWhoamiJson(GraphQL(Me.WhoamiQuery));
			return ApiSettings.Whoami;
		}

		public static Workshop GetWorkshop()
		{
			Logger.AddLog("API.GetWorkshop", true);
			// Keeps the previously cached workshop when deserialisation yields null; the query
			// variables use Whoami.GroupId, so the profile must already be loaded.
			ApiSettings.Workshop = JSON.FromJson<Workshop>(GraphQL("query getGroupAsStaff($id: ID) { group(group: $id) { id, name, status, type, groupMeta { resolved { address, email, logoUrl, misalignedThreshold, misinflatedThreshold, phone, qrUrl, treadDepthFailThresholdSummer, treadDepthFailThresholdWinter, treadDepthWarningThresholdSummer, treadDepthWarningThresholdWinter, unevenWearThreshold, website, treadDepthUnit, showStoppingDistanceGraphic, showClientMetaInReports } } } }", Workshop.VariableGetWorkshop(ApiSettings.Whoami.GroupId))) ?? ApiSettings.Workshop;
			return ApiSettings.Workshop;
		}

		/// <summary>
		/// Queries the scans of the user's group and turns each vehicle construction name into a
		/// ScanFileMeta tagged with its upload id and workshop id. Returns null if the query or the
		/// reading of the response fails as a whole.
		/// </summary>
		public static List<ScanFileMeta> GetWorkshopScanListByConstruction()
		{
			try
			{
				Logger.AddLog("API.GetWorkshopScanListByConstruction", true);
				// Loads the profile if needed, because its GroupId goes into the query variables.
				GetWhoami();
				var rows = (JArray)JSON.ToJsonDynamic(GraphQL("query ($search: String, $group: ID, $presetQuery: ScanPresetQueriesMap, $order: Order!) { scans(search: $search, group: $group, presetQuery: $presetQuery, order: $order) { scans { id, vehicleMeta{ construction } } } }",
					Workshop.VariableGetWorkshopScanListByConstruction(ApiSettings.Whoami.GroupId, 100)))["data"]["scans"]["scans"];


				List<ScanFileMeta> scanFileMetas = new List<ScanFileMeta>();
				int groupId = 0;
				// The workshop id comes from the cached workshop, not from the profile; a
				// non-numeric id leaves 0.
				int.TryParse(ApiSettings.Workshop.Id, out groupId);


				// Rows whose construction name cannot be turned into a ScanFileMeta are dropped by
				// the inner catch without stopping the loop.
				foreach (JObject row in rows)
					try
					{
						ScanFileMeta meta = ScanFileMeta.FromName(row["vehicleMeta"]["construction"].ToString());
						scanFileMetas.Add(meta);
						meta.UploadId = int.Parse(row["id"].ToString());
						meta.WorkshopId = groupId;
					}
					catch (Exception)
					{
					}

				return scanFileMetas;
			}
			catch (Exception ex)
			{
				Logger.Log(ex);
			}
			return null;
		}

		public static void Logout()
		{
			Logger.AddLog("API.Logout", true);
			GraphQL("mutation { logout }");
		}

		/// <summary>
		/// Posts an already built JSON envelope with the stored cookie and returns the response
		/// body; after logging any failure it returns an empty string, so callers cannot tell an
		/// error from an empty reply.
		/// </summary>
		private static string GraphQLPost(string envelope)
		{
			try
			{
				using HttpWebResponse response = RaltaVik.Helpers.HTTP.Post(ApiSettings.Credentials.LoginEndpoint,
					"application/json",
					new WebHeaderCollection {
						{"Cookie", ApiSettings.Credentials.Cookie}
					},
					null,
					Encoding.ASCII.GetBytes(envelope));

				return GetBody(response);
			}
			catch (Exception ex)
			{
				Logger.Log(ex);
			}

			return string.Empty;
		}

		/// <summary>
		/// Builds the envelope by plain concatenation, so the query text must not contain unescaped
		/// double quotes or backslashes.
		/// </summary>
		public static string GraphQL(string query)
		{
			var payload = "{\"query\": \"" + query + "\"}";
			return GraphQLPost(payload);
		}

		public static string GraphQL(string query, string variables)
		{
			// variables must already be serialised JSON, since it is inserted verbatim as the
			// value of "variables".
			var payload = "{\"query\": \"" + query + "\", \"variables\": " + variables + " }";
			return GraphQLPost(payload);
		}

		/// <summary>
		/// Reads the whole body as text; the caller still owns and disposes the response.
		/// </summary>
		private static string GetBody(HttpWebResponse response)
		{
			using (Stream stream = response.GetResponseStream())
			using (StreamReader reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Uploads even when ShouldUpload is false and turns off the automatic retry after a 401.
		/// </summary>
		public static string SendOnce(this Scan scan)
		{
			Logger.AddLog("API.SendOnce", true);
			return Send(scan, false, true);
		}

		/// <summary>
		/// Uploads a scan and returns the text stored in UploadResult, which is the server reply or
		/// the error text. If the scan is already marked as uploaded and force is off, nothing is
		/// sent and the previous result is returned.
		/// </summary>
		public static string Send(this Scan scan, bool retry = true, bool force = false)
		{
			Logger.AddLog("API.Send", true);
			if (!scan.ShouldUpload && !force)
				return scan.UploadResult;

			// Fills a missing layout construction name from the scan's generated XML file name
			// before the vehicle meta is serialised.
			if (string.IsNullOrWhiteSpace(scan.Vehicle.LayoutConstruction))
				scan.Vehicle.LayoutConstruction = ScanFileMeta.MakeFileName(scan, ".xml");


			byte[] contentArray;
			MultipartFormDataContent request;
			HttpWebResponse response;
			string responseAsString;
			// The multipart boundary is the tick count in hex, e.g. 305419896 gives "12345678";
			// Upload puts the same string into the Content-Type header so the server can split the
			// parts.
			string boundary = (Environment.TickCount).ToString("x");
			System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

			timer.Start();

			lock (DataUploaderLock)
			{
				// An empty cookie triggers a login first, and its return value is ignored, so
				// building the body goes ahead either way.
				try
				{
					//Setup the request
					if (string.IsNullOrEmpty(ApiSettings.Credentials.Cookie))
						Login();

					request = new MultipartFormDataContent(boundary)
					{
						{new StringContent(scan.Date.ToString("s")), "time"}
					};

					//add plate
					try
					{
						// Only plate images longer than 20000 bytes are sent. The JPEG becomes the
						// first vehicle picture, and VehiclePics[0] is set to its file name so the
						// vehicle meta serialised below refers to it.
						if (scan.PlateImage != null && scan.PlateImage.Length > 20000)
						{
							ProcessImage plateImage = new ProcessImage(scan.PlateImage, ProcessImageType.PNG);
							request.Add(new ByteArrayContent((ImageProcessing.PngToJpeg(plateImage).Load))
							{
								Headers = { { "Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg").ToString() } }
							}, "vehiclePic[]", "plate.jpg");

							if (scan.Vehicle.VehiclePics.Count > 0)
								scan.Vehicle.VehiclePics[0] = "plate.jpg";
							else
								scan.Vehicle.VehiclePics.Add("plate.jpg");
						}
					}
					catch
					{
						// A failed plate conversion is logged, and the upload continues without
						// the plate.
						Logger.AddLog("Uploader: No Plate Picture", true);
					}

					//add vrn
					if (string.IsNullOrWhiteSpace(scan.Vehicle.VRN))
						scan.Vehicle.VRN = NoPlate;

					//add vehicle meta
					try
					{
						// This runs after the plate and VRN steps, so the JSON carries the picture
						// name and the placeholder plate.
						request.Add(new StringContent(scan.Vehicle.ToJsonString()), "vehicleMeta");
					}
					catch (Exception ex)
					{
						Logger.AddLog("Uploader: No vehicle meta ex: " + ex.ToString(), true);
					}

					//add device meta
					try
					{
						request.Add(new StringContent(scan.Device.ToJsonString()), "scanMeta");
					}
					catch (Exception ex)
					{
						Logger.AddLog("Uploader: No scan meta ex: " + ex.ToString(), true);
					}

					//add tyres
					foreach (Tyre tyre in scan.Tyres)
						try
						{
							// Pics is rebuilt on every upload, so it lists only the files attached
							// to this request. A missing Meta gets an empty one, and an empty
							// depth list gets the single value 99 before the tyre is serialised.
							tyre.Pics = new List<string>();
							if (tyre.Meta == null)
								tyre.Meta = new TyreMeta();

							if (tyre.Depths.Count == 0)
								tyre.Depths.Add(99);

							try
							{
								// A raw scan takes priority over a rendered PNG, so each tyre
								// sends at most one of them, plus an optional JPEG picture, all
								// under tyrePic[].
								if (tyre.Raw != null)
								{
									// The file name joins index, axle and hub with no separators.
									var finalName = tyre.Index.ToString() + tyre.Axle.ToString() + tyre.Hub.ToString() + "tyre.raw";
									request.Add(new ByteArrayContent(tyre.FatRaw())
									{
										Headers = { { "Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-zalvedex-raw").ToString() } }
									}, "tyrePic[]", finalName);
									tyre.Pics.Add(finalName);
								}
								else
								{
									if (tyre.GetRender() != null)
									{
										var finalName = $"tyre_{tyre.Axle}_{tyre.Hub}_{tyre.Index}.png";
										request.Add(new ByteArrayContent(tyre.GetRender())
										{
											Headers = { { "Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("image/png").ToString() } }
										}, "tyrePic[]", finalName);
										tyre.Pics.Add(finalName);
									}
								}
							}
							catch (Exception exception)
							{
								Logger.AddLog("TyreLoad raw file exception: " + exception.Message, true);
							}

							try
							{
								if (tyre.Picture != null)
								{
									String pictureName = tyre.GetName();
									request.Add(new ByteArrayContent((ImageProcessing.PngToJpeg(new ProcessImage(tyre.Picture, ProcessImageType.PNG)).Load))
									{
										Headers = { { "Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg").ToString() } }
									}, "tyrePic[]", pictureName);
									tyre.Pics.Add(pictureName);
								}
							}
							catch (Exception exception2)
							{
								Logger.AddLog("TyreLoad picture exception: " + exception2.Message, true);
							}

							try
							{
								// The tyre is serialised last, so its JSON includes the Pics names
								// added above, which tie the tyre to its file parts.
								request.Add(new StringContent(JsonConvert.SerializeObject(tyre)), "tyre[]");
							}
							catch (Exception exception3)
							{
								Logger.AddLog("TyreLoad tyre exception: " + exception3.Message, true);
							}
						}
						catch (Exception ex)
						{
							Logger.AddLog("Uploader: Tyre load ex: " + ex.ToString(), true);
						}

					Logger.AddLog("API.Send content loading took " + timer.ElapsedMilliseconds + "ms", true);
					timer.Restart();
					// Loads the whole multipart body into memory, blocking on the async read,
					// because Upload posts a byte array.
					contentArray = request.ReadAsByteArrayAsync().Result;

					try
					{
						Logger.AddLog("API.Send content to bytes took " + timer.ElapsedMilliseconds + "ms", true);
						timer.Restart();

						//Send it
						responseAsString = ApiSettings.Credentials.Upload(boundary, contentArray);

						timer.Stop();

						Logger.AddLog("API.Send: " + contentArray.Length + "b sent in:" + timer.ElapsedMilliseconds + "ms, response: " + responseAsString, true);

						// Clearing ShouldUpload makes later Send calls return this reply without
						// sending again.
						scan.UploadResult = responseAsString;
						scan.ShouldUpload = false;
					}
					catch (WebException webException)
					{
						Logger.AddLog("API.Send failed with result: " + webException.Message, true);
						// With no response, such as after a connection failure, only the message
						// is stored and ShouldUpload stays true, so a later Send tries again.
						if (webException.Response == null)
						{
							scan.UploadResult = webException.Message;
						}
						else
						{
							response = (HttpWebResponse)webException.Response;
							// On 401 the session is dropped. With retry set, a background task
							// waits 3 s and calls Send again with retry off, so at most one retry
							// follows. That task blocks on DataUploaderLock until this call
							// releases it, then logs in again because the cookie is empty.
							if (response?.StatusCode == HttpStatusCode.Unauthorized)
							{
								Logger.AddLog("API.Send unauthorized", true);
								Logout();
								ApiSettings.Credentials.Cookie = string.Empty;
								if (retry)
									System.Threading.Tasks.Task.Run((() =>
									{
										Thread.Sleep(3000);
										Send(scan, false);
									}));
							}

							// The server's error body becomes the scan's result.
							scan.UploadResult = GetBody(response);
						}
					}
				}
				catch (Exception ex)
				{
					// Other failures are only logged, and UploadResult keeps its previous value.
					Logger.AddLog("API.Send failed with ex: " + ex.ToString(), true);
				}
			}

			// Touch runs on every path that gets past the ShouldUpload check, whether or not the
			// upload succeeded.
			scan.Touch();
			return scan.UploadResult;
		}
	}


	/// <summary>
	/// Holds the portal endpoints and session state; both URLs use the LANNEVIA_BASE_URL
	/// environment variable when it is set at construction.
	/// </summary>
	public class Credentials
	{
		public string Cookie { get; set; } = "";
		public string LoginEndpoint { get; set; } = (Environment.GetEnvironmentVariable("LANNEVIA_BASE_URL") ?? "https://scanportal.example") + "/api/graphql/endpoint";
		public string LoginName { get; set; } = "";
		public string LoginUser { get; set; } = "";
		public string LoginPassword { get; set; } = "";
		public string UploadEndPoint { get; set; } = (Environment.GetEnvironmentVariable("LANNEVIA_BASE_URL") ?? "https://scanportal.example") + "/api/scan/upload";

		public Credentials()
		{
		}

		public Credentials(string user, string password)
		{
			LoginUser = user;
			LoginPassword = password;
		}

		public WebHeaderCollection MakeHeader()
		{
			return new WebHeaderCollection {
				{"Cookie", Cookie}
			};
		}

		/// <summary>
		/// Posts the payload to the upload endpoint and cookie of ApiSettings.Credentials, not of
		/// this instance, and the boundary must match the one used to build the payload. Failures
		/// are logged and rethrown so Send can inspect the WebException status.
		/// </summary>
		public string Upload(string boundary, byte[] payload)
		{
			HttpWebResponse resp = null;
			string responseBody = string.Empty;

			try
			{
				resp = RaltaVik.Helpers.HTTP.Post(ApiSettings.Credentials.UploadEndPoint,
					"multipart/form-data; boundary=" + boundary, ApiSettings.Credentials.MakeHeader(),
					null, payload);
				Stream stream = resp.GetResponseStream();
				responseBody = new StreamReader(stream).ReadToEnd();
			}
			catch (Exception ex)
			{
				Logger.AddLog("httpWebResponse ex: " + ex.ToString(), true);
				throw;
			}
			finally
			{
				resp?.Close();
				resp?.Dispose();
			}

			return responseBody;
		}

		/// <summary>
		/// Sets the fields to null rather than empty; Send's IsNullOrEmpty check treats both cases
		/// the same and logs in again.
		/// </summary>
		public void Clear()
		{
			Cookie = null;
			LoginName = null;
			LoginUser = null;
			LoginPassword = null;
		}
	}
}
