/*
 * Holds the app's user-facing strings, grouped into per-screen sections plus loose shared strings,
 * and can be filled from a strings.xml packaged with the app. LoadFromOldNativeTranslations parses
 * that file into the static doc, then builds a new instance in one object initializer whose values
 * come from Find for single strings or FindList for arrays, both scanning doc. Properties the
 * loader leaves out keep their English defaults. Report has no per-instance state: it reads and
 * writes ReportMaker.TranslationTable, so assigning it on any instance changes that shared table.
 */
using System.Xml;
using System.Xml.Serialization;
using LanneVia;
using ReportTranslation = LanneVia.ReportTranslation;

namespace HandHeldApp.Translations;

/// <summary>
/// The whole object, sections included, maps to one root XML element when it is serialized.
/// </summary>
[XmlRoot]
public class Translation
{
	#region Classes
	/// <summary>
	/// Each section starts as a fresh empty object, so a Translation created with new never exposes
	/// a null section. The loader replaces every one of them with a filled instance.
	/// </summary>
	public ConnectModeTranslation ConnectMode { get; set; } = new ConnectModeTranslation();

	public SelectDeviceTranslation SelectDevice { get; set; } = new SelectDeviceTranslation();
	
	public SelectNetworkTranslation SelectNetwork { get; set; } = new SelectNetworkTranslation();
	
	public PreDiscoverPageTranslation PreDiscover { get; set; } = new PreDiscoverPageTranslation();
	
	public DiscoverPageTranslation Discover { get; set; } = new DiscoverPageTranslation();
	
	public ConnectDiscoverTranslation ConnectDiscover { get; set; } = new ConnectDiscoverTranslation();
	
	public FirmwareLimitedTranslation FirmwareLimited { get; set; } = new FirmwareLimitedTranslation();

	public RegistrationTranslation Registration { get; set; } = new RegistrationTranslation();
	
	public TyreScanTranslation TyreScan { get; set; } = new TyreScanTranslation();
	
	public ShowScanTranslation ShowScan { get; set; } = new ShowScanTranslation();
	
	public VehicleDetailsTranslation VehicleDetails { get; set; } = new VehicleDetailsTranslation();
	
	public SettingsTranslation SettingsList { get; set; } = new SettingsTranslation();
	
	public LanneviaLoginTranslation LanneviaLogin { get; set; } = new LanneviaLoginTranslation();

	public ThresholdTranslation Threshold { get; set; } = new ThresholdTranslation();

	public SystemInfoTranslation SystemInfo { get; set; } = new SystemInfoTranslation();
	
	public CalibrationCheckTranslation CalibrationCheck { get; set; } = new CalibrationCheckTranslation();
	
	public GeneralSettingsTranslation GeneralSettings { get; set; } = new GeneralSettingsTranslation();
	
	public ReportSettingsTranslation ReportSettings { get; set; } = new ReportSettingsTranslation();

	public ScanSettingsTranslation ScanSettings { get; set; } = new ScanSettingsTranslation();

	public TermsTranslation Terms { get; set; } = new TermsTranslation();
	#endregion
	
	/// <summary>
	/// This holds the parsed strings.xml that Find and FindList read. It is static and replaced on
	/// every load, so those helpers see whichever file was loaded last and must only run after
	/// doc.Load has completed.
	/// </summary>
	static XmlDocument doc;

	/// <summary>
	/// The language argument names a folder under Translations in the app package. Besides
	/// returning a populated instance, the method replaces ReportMaker's shared report table
	/// through the Report setter inside the initializer.
	/// </summary>
	public static async Task<Translation> LoadFromOldNativeTranslations(string language)
	{
		doc = new XmlDocument();
		
		// For example, language "de" opens Translations/de/strings.xml. The stream is disposed
		// when the method returns, after Load has already read it fully.
		using var stream = await FileSystem.OpenAppPackageFileAsync("Translations/" + language + "/strings.xml");
		// Load parses the whole file into memory before any lookup. Malformed XML throws here, and
		// no Translation is returned.
		doc.Load(stream);
		// Each Find rescans the root's children, so every lookup is linear in file size. Several
		// properties share one key: bb_settings feeds both Settings and FooterRightButton, and
		// scan_comment_btn feeds CommentButton, TyreCommentsPrompt and the report's TyreComment.
		// Editing such an entry changes every place that uses it.
		return new Translation()
		{
			CancelPopup = Find("btn_cancel"),
			CannotPrintPopup = Find("CannotPrintPopup"),
			ClearButton = Find("ClearButton"),
			ConnectingPopup = Find("ConnectingPopup"),
			FailedPopup = Find("FailedPopup"),
			FooterCenterButton = Find("bb_history"),
			FooterLeftButton = Find("bb_vehicle"),
			FooterRightButton = Find("bb_settings"),
			FooterHelpButton = Find("Help"),
			FrontLeft = Find("scan_tyre_fl"),
			FrontRight = Find("scan_tyre_fr"),
			RearRight = Find("scan_tyre_rr"),
			RearLeft = Find("scan_tyre_rl"),
			Axle = Find("Axle"),
			Inner = Find("Inner"),
			Outer = Find("Outer"),
			Center = Find("Center"),
			Left = Find("Left"),
			Right = Find("Right"),
			LinkingPopup = Find("LinkingPopup"),
			NoScanFoundPopup = Find("NoScanFoundPopup"),
			OkPopup = Find("OkPopup"),
			ProcessingPopup = Find("processing_dislog"),
			SucessPopup = Find("SucessPopup"),
			ScanningPopup = Find("ScanningPopup"),
			PleaseChargeBattery = Find("PleaseChargeBattery"),
			Settings = Find("bb_settings"),
			PermissionPopup = Find("PermissionPopup"),
			ConnectMode = new ConnectModeTranslation()
			{
				ConnectDirectlyToADevice = Find("connection_direct_txt"),
				ConnectToANetworkToFindDevices = Find("connection_network_txt"),
				ConnectToPreviousHandheld = Find("checkbox_connect"),
				DirectMode = Find("connection_direct_mode"),
				LoginToLanneVia = Find("login_to_lannevia"),
				NetworkMode = Find("connection_mode_network"),
				PreviousHandheldDirect = Find("connection_mode_previous_handheld"),
				PreviousHandheldNetwork = Find("connection_mode_previous_handheld"),
				ScansToUpload = Find("scans_to_upload_colon"),
				Subtitle = Find("toolbar_connect")
			},
			CalibrationCheck = new CalibrationCheckTranslation()
			{
				CalibrationInProcessPopup = Find("calibration_factory_calib"),
				Fail = Find("fail"),
				LastCalibrationCheck = Find("calibration_last_date"),
				Loading = Find("loading"),
				Outcome = Find("calibration_outcome"),
				Pass = Find("pass"),
				StartCalibrationCheckButton = Find("btn_start_check"),
				Subtitle = Find("calibration_factory_calib"),
			},
			ConnectDiscover = new ConnectDiscoverTranslation()
			{
				Subtitle = Find("connection_mode_network"),
				ConnectButton = Find("toolbar_connect"),
				Instructions = Find("connect_txt"),
				IP = Find("IP"),
				Serial = Find("Serial")
			},
			Discover = new DiscoverPageTranslation()
			{
				Subtitle = Find("connection_mode_network"),
				DiscoverButton = Find("discover_btn"),
				Instructions = Find("discover_txt")
			},
			GeneralSettings = new GeneralSettingsTranslation()
			{
				Subtitle = Find("general"),
				CityTownPlaceholder = Find("city_town"),
				ConnectionStatus = Find("connection_status_colon"),
				DeleteAfterUpload = Find("general_delete"),
				Depths = Find("tread_depth"),
				InchButton = Find("ImperialUnit"),
				IntegrationUrl = Find("integration_url"),
				KmButton = Find("km"),
				Location = Find("general_location"),
				Mileage = Find("details_milage"),
				MilesButton = Find("miles"),
				MmButton = Find("general_measurement_mm"),
				NoButton = Find("general_no"),
				OptionalPlaceholder = Find("optional"),
				SetButton = Find("SetButton"),
				ShowCustomerInfoFields = Find("ShowCustomerInfoFields"),
				ShowPercentageWornInPdfReport = Find("ShowPercentageWornInPdfReport"),
				UnknownResult = Find("UnknownResult"),
				YesButton = Find("general_yes"),
			},
			PreDiscover = new PreDiscoverPageTranslation()
			{
				Subtitle = Find("connection_mode_network"),
				Instructions = Find("new_network_txt"),
				ReturnButton = Find("ReturnButton")
			},
			Registration = new RegistrationTranslation()
			{
				CustomerEmail = Find("client_email"),
				CustomerName = Find("client_name"),
				CustomerPhone = Find("client_phone"),
				EnterRegistration = Find("registration")
			},
			Report = new ReportTranslation()
			{
				AlignmentRatingResults = Find("misalignment"),
				CustomerName = Find("client_name"),
				CustomerTyreReport = Find("CustomerTyreReport"),
				ImperialUnit = Find("ImperialUnit"),
				InfoFooter1 = Find("legal_1"),
				InfoFooter2 = Find("legal_2"),
				KmUnit = Find("km"),
				MetricUnit = Find("mm"),
				MilesUnit = Find("miles"),
				Odometer = Find("details_milage"),
				Operator = Find("report_operator"),
				ReportDate = Find("ReportDate"),
				ResultAdvisory = Find("advisory"),
				ResultFail = Find("fail"),
				ResultPass = Find("pass"),
				StoppingDistanceCalc = Find("stopping_distance_calc"),
				StoppingDistanceIncreaseMsgStart = Find("stopping_distance_increase"),
				StoppingDistanceIncreaseMsgEnd = Find("stopping_distance_increase_end"),
				StoppingDistanceIdeal = Find("stopping_distance_ideal"),
				StoppingDistanceYourCar = Find("stopping_distance_your_car"),
				StoppingDistanceComparison = Find("stopping_distance_comparison"),
				StoppingDistanceMessage = Find("stopping_distance_message"),
				TyreTreadDepthResults = Find("TyreTreadDepthResults"),
				VehicleMake = Find("details_manufacturer"),
				VehicleModel = Find("details_model"),
				VehicleReg = Find("details_registration"),
				VehicleYear = Find("details_year"),
				Worn = Find("worn"),
				TyreLocationFrontLeft = Find("scan_tyre_fl"),
				TyreLocationFrontRight = Find("scan_tyre_fr"),
				TyreLocationRearLeft = Find("scan_tyre_rl"),
				TyreLocationRearRight = Find("scan_tyre_rr"),
				TyreManufacturer = Find("details_manufacturer"),
				TyreComment = Find("scan_comment_btn"),
				TyreSize = Find("scan_tyre_info"),
			},
			ReportSettings = new ReportSettingsTranslation()
			{
				Subtitle = Find("SubtitleReport"),
				AddLogo = Find("report_add_logo"),
				AddOptionalDiscountVoucher = Find("report_add_voucher"),
				ClearButton = Find("ClearButton"),
				Email = Find("report_email"),
				OperatorName = Find("report_operator"),
				PhoneNo = Find("report_phone"),
				Website = Find("report_website"),
				WorkshopAddress = Find("WorkshopAddress"),
				WorkshopName = Find("WorkshopName"),
				ShowStoppingDistance = Find("show_stopping_distance")
			},
			ScanSettings = new ScanSettingsTranslation()
			{
				Subtitle = Find("scan_settings"),
				FirstTyre = Find("newscandetails_string_tyreLoc"),
				NextTyreDirection = Find("newscandetails_string_tyredirect"),
				CopyTyreInfoOncePerAxle = Find("scan_copy_tyre_info_once_per_axle")
			},
			SelectDevice = new SelectDeviceTranslation()
			{
				Subtitle = Find("toolbar_select_device"),
				AddHandHeldPopup = Find("AddHandHeldPopup"),
				ConnectionFailed = Find("connection_failed"),
				DevicesFound = Find("DevicesFound"),
				HandheldList = Find("HandheldList"),
				ManualIpPopup = Find("ManualIpPopup"),
				ManualModePopup = Find("ManualModePopup"),
				QrCodePopup = Find("QrCodePopup"),
				Scanning = Find("Scanning"),
				SerialNumberPopup = Find("SerialNumberPopup")
			},
			SelectNetwork = new SelectNetworkTranslation()
			{
				Subtitle = Find("SubtitleNetwork"),
				DevicesFound = Find("DevicesFound"),
				EnterPasswordPrompt = Find("password"),
				NetworkList = Find("NetworkList"),
				NoSsidHistoryBtn = Find("cancel"),
				NoSsidHistoryMsg = Find("NoSsidHistoryMsg"),
				NoSsidHistoryTitle = Find("NoSsidHistoryTitle"),
				WifiPrompt = Find("WifiPrompt")
			},
			SettingsList = new SettingsTranslation()
			{
				Calibration = Find("calibration"),
				Connections = Find("connections"),
				GeneralRegional = Find("general"),
				LoginToLanneVia = Find("lannevia"),
				Network = Find("network"),
				ReadEula = Find("ReadEula"),
				Reports = Find("Reports"),
				ScanSettings = Find("scan_settings"),
				SystemInfo = Find("system_info"),
				TreadDepth = Find("treads_depth")
			},
			ShowScan = new ShowScanTranslation()
			{
				ScanComplete = Find("ScanComplete"),
				SendingPopup = Find("SendingPopup"),
				TapToRescanATyre = Find("scan_rescan_btn")
			},
			SystemInfo = new SystemInfoTranslation()
			{
				Subtitle = Find("system_info"),
				ApiVersion = Find("apiNo"),
				AppVersion = Find("appNo"),
				ButtonBoardFirmwareVersion = Find("nxp_version"),
				DowngradeFirmwareButton = Find("DowngradeFirmwareButton"),
				FirmwareVersion = Find("firmwareNo"),
				FpgaFirmwareVersion = Find("fpga_version"),
				Loading = Find("loading"),
				UpdateResultPopup = Find("UpdateResultPopup"),
				UpdatingPopup = Find("UpdatingPopup"),
				UpgradeFirmwareButton = Find("button_update"),
				VersionForFirmwareDowngrade = Find("VersionForFirmwareDowngrade"),
				VersionForFirmwareUpgrade = Find("VersionForFirmwareUpgrade"),
				WifiFirmwareVersion = Find("wifi_version"),
				WifiHardwareVersion = Find("wifi_hw_version"),
				WritingFirmwarePopup = Find("progress_update"),
				FirmwareUpdatePopup = Find("FirmwareUpdatePopup"),
				BatteryLevelTooLowPopup= Find("BatteryLevelTooLowPopup")
			},
			Terms = new TermsTranslation()
			{
				Subtitle = Find("SubtitleTerms"),
				AcceptButton = Find("AcceptButton"),
				EulaInstructions = Find("EulaInstructions"),
				ReadEulaButton = Find("ReadEulaButton"),
				Title = Find("Title")
			},
			Threshold = new ThresholdTranslation()
			{
				Subtitle = Find("SubtitleThreshold"),
				LowerLimit = Find("treads_lower"),
				Summer = Find("treads_summer"),
				TreadDepth = Find("treads_depth"),
				UpperLimit = Find("treads_upper"),
				Winter = Find("treads_winter"),
			},
			LanneviaLogin = new LanneviaLoginTranslation()
			{
				Subtitle = Find("SubtitleLanneVia"),
				Failed = Find("Failed"),
				LoggedAs = Find("you_are_logged_in_as"),
				LoginAndUploadScans = Find("login_and_upload_scans"),
				LogingInPopup = Find("login_to_lannevia"),
				LoginOrPasswordIncorrect = Find("LoginOrPasswordIncorrect"),
				Logout = Find("logout"),
				PasswordPlaceholder = Find("password"),
				SignUp = Find("SignUp"),
				UploadScans = Find("upload_scans"),
				UserNamePlaceholder = Find("username")
			},
			TyreScan = new TyreScanTranslation()
			{
				CommentButton = Find("scan_comment_btn"),
				DiameterPrompt = Find("DiameterPrompt"),
				DotCodePrompt = Find("dot_code"),
				LoadIndexPrompt = Find("LoadIndexPrompt"),
				ManufacturerPrompt = Find("details_manufacturer"),
				PhotographButton = Find("scan_photo_btn"),
				ProfilePrompt = Find("ProfilePrompt"),
				RescanButton = Find("scan_rescan_btn"),
				ScanMessage = Find("scan_screen"),
				SpeedRatingPrompt = Find("SpeedRatingPrompt"),
				TyreCommentsPrompt = Find("scan_comment_btn"),
				TyreDetailsPrompt = Find("tyre_details"),
				TyreInfoButton = Find("scan_tyre_info"),
				WidthPrompt = Find("WidthPrompt"),
				Manufacturers = FindList("manufacturer_array"),
				SpeedRatings = FindList("speedrating_array"),
				Diameters = FindList("diameter_array"),
				Profiles = FindList("profile_array"),
				LoadIndexes = FindList("load_index"),
				Widths = FindList("width_array"),
				TooFastScanIssue = Find("scan_too_fast"),
				TooLittleDataScanIssue = Find("scan_too_short"),
				ScanRenderProblemRescan = Find("scan_render_problem_rescan"),
				ScanDataProblemRescan = Find("scan_data_problem_rescan"),
				ScanUnknownProblemRescan = Find("scan_unknown_problem_rescan"),
				NoDepthsFound = Find("scan_no_depths_found"),
			},
			VehicleDetails = new VehicleDetailsTranslation()
			{
				Subtitle = Find("SubtitleVehicleDetails"),
				Manufacturer = Find("details_manufacturer"),
				Mileage = Find("details_milage"),
				Model = Find("details_model"),
				Photograph = Find("scan_photo_btn"),
				Registration = Find("details_registration"),
				VinNumber = Find("details_vin"),
				Year = Find("details_year")
			},
			FirmwareLimited = new FirmwareLimitedTranslation()
			{
				Subtitle = Find("FirmwareLimitedSubtitle"),
				Message = Find("FirmwareLimitedMessage"),
				OKButton = Find("FirmwareLimitedOKButton"),
				LaterButton = Find("FirmwareLimitedLaterButton"),
			}
		};
	}

	/// <summary>
	/// Returns the inner text of the first root child whose name attribute equals the requested
	/// name under an ordinal, case-sensitive comparison.
	/// </summary>
	static string Find(string name)
	{
		// Only the root's direct children are walked, so an entry nested deeper counts as missing.
		foreach (XmlNode node in doc.DocumentElement.ChildNodes)
		{
			try
			{
				// Text and comment nodes have no attribute collection, so they are skipped here
				// before the name lookup.
				if (node.Attributes == null)
					continue;
				// For an element without a name attribute, the indexer returns null and .Value
				// throws. The empty catch swallows that and the loop moves on to the next node.
				if (node.Attributes["name"].Value.Equals(name))
					return node.InnerText;
			}
			catch
			{
			}
		}

		// A missing key comes back wrapped in markers. For example, Find("Axle") with no Axle
		// entry yields "!!Axle!!", so the gap shows on screen instead of as blank text.
		return "!!" + name + "!!";
	}
	/// <summary>
	/// Builds a string list from array-style entries. Unlike Find, it does not stop at the first
	/// match and has no marker for missing keys.
	/// </summary>
	static List<string> FindList(string name)
	{
		List<string> list = new();
		
		// Uses the same root-level walk and skip rules as Find, including swallowing errors from
		// elements that lack a name attribute.
		foreach (XmlNode node in doc.DocumentElement.ChildNodes)
		{
			try
			{
				if (node.Attributes == null)
					continue;
				// Every matching element contributes, so two entries with the same name are
				// appended one after the other in document order.
				if (node.Attributes["name"].Value.Equals(name))
				{
					// Each child node's inner text becomes one list item, in document order.
					foreach (XmlNode child in node.ChildNodes)
						list.Add(child.InnerText);
				}
			}
			catch
			{
			}
		}
		// The list is empty when nothing matches. For example, a missing width_array leaves Widths
		// empty rather than null.
		return list;
	}
	
	/// <summary>
	/// Writes this instance through the RaltaVik XML helper. Anything taken from Report reflects
	/// ReportMaker.TranslationTable at the moment of the call, because Report is not stored on the
	/// instance.
	/// </summary>
	public void SaveToFile(string path)
	{
		RaltaVik.Helpers.XML.ToXmlFile(this, path, true);
	}
	
	#region Strings
	/// <summary>
	/// There is no backing field: get and set go straight to ReportMaker.TranslationTable. Every
	/// Translation instance therefore shares one report table, and the last assignment wins,
	/// whether it comes from the loader or from any other caller.
	/// </summary>
	public ReportTranslation Report
	{
		get => ReportMaker.TranslationTable;
		set => ReportMaker.TranslationTable = value;
	}
	
	/// <summary>
	/// These are English fallbacks for an instance created with new. The loader overwrites most of
	/// them from strings.xml, and both Settings and FooterRightButton take the bb_settings entry.
	/// </summary>
	public string Settings { get; set; } = "Settings";
	public string Center { get; set; } = "Center";
	public string Left { get; set; } = "Left";
	public string Right { get; set; } = "Right";
	public string FrontLeft { get; set; } = "Front Left";
	public string FrontRight { get; set; } = "Front Right";
	public string RearLeft { get; set; } = "Rear Left";
	public string RearRight { get; set; } = "Rear Right";
	public string Axle { get; set; } = "Axle";
	public string Inner { get; set; } = "Inner";
	public string Outer { get; set; } = "Outer";
	public string FooterLeftButton { get; set; } = "Vehicle Scan";
	public string FooterCenterButton { get; set; } = "History";
	public string FooterRightButton { get; set; } = "Settings";
	public string FooterHelpButton { get; set; } = "Help";
	public string OkPopup { get; set; } = "Ok";
	public string CancelPopup { get; set; } = "Cancel";
	public string PermissionPopup { get; set; } = "Permission";

	/// <summary>
	/// The loader never assigns this property or BluetoothSwitchPopup, so both stay in English
	/// whatever language is loaded.
	/// </summary>
	public string PermissionFailedPopup { get; set; } =
		"Please check if app permissions and location services are allowed.";

	public string FailedPopup { get; set; } = "Failed";
	public string SucessPopup { get; set; } = "Sucess";
	public string NoScanFoundPopup { get; set; } = "No Scan Found";
	public string CannotPrintPopup { get; set; } = "Can not print";
	public string ScanningPopup { get; set; } = "Scanning...";
	public string ConnectingPopup { get; set; } = "Connecting...";
	public string LinkingPopup { get; set; } = "Linking...";
	public string BluetoothSwitchPopup { get; set; } = "Switch on Bluetooth";
	public string ProcessingPopup { get; set; } = "Processing...";
	public string PleaseChargeBattery { get; set; } = "Please charge the handheld to above";

	/// <summary>
	/// Both this property and ReportSettings.ClearButton are filled from the same ClearButton key
	/// when loading.
	/// </summary>
	public string ClearButton { get; set; } = "Clear";
	#endregion
}
