/*
 * Groups of user-facing texts, one class per group, each text a string property preset to its
 * English wording. Every property has a public setter, so an instance can be filled with other
 * wording after it is made. The list properties in TyreScanTranslation start empty and hold only
 * what is put in them.
 */
namespace HandHeldApp.Translations;

/// <summary>
/// Each instance starts with its own copy of these defaults; changing one instance leaves other
/// instances and other classes unchanged.
/// </summary>
public class ConnectModeTranslation
{
	public string ConnectDirectlyToADevice { get; set; } = "Connect directly to a device";
	public string ConnectToANetworkToFindDevices { get; set; } = "Connect to a network to find devices";
	public string ConnectToPreviousHandheld { get; set; } = "Connect to the previous handheld";
	public string DirectMode { get; set; } = "Direct mode";
	public string LoginToLanneVia { get; set; } = "Log in to LanneVia";
	public string NetworkMode { get; set; } = "Network mode";
	public string PreviousHandheldDirect { get; set; } = "Previous handheld";
	/// <summary>
	/// Same English default as PreviousHandheldDirect, but a separate property, so a translation
	/// can word the two differently.
	/// </summary>
	public string PreviousHandheldNetwork { get; set; } = "Previous handheld";
	public string ScansToUpload { get; set; } = "Scans to upload:";
	public string Subtitle { get; set; } = "Connect";
	/// <summary>
	/// Separate from the AddHandHeldPopup in the next class; setting one does not change the other.
	/// </summary>
	public string AddHandHeldPopup { get; set; } = "Add a handheld";
}

/// <summary>
/// Texts for choosing a device, including the failure messages for a Bluetooth or a Wi-Fi
/// connection.
/// </summary>
public class SelectDeviceTranslation
{
	public string Subtitle { get; set; } = "Select device";
	public string AddHandHeldPopup { get; set; } = "Add a handheld";
	public string ConnectionFailed { get; set; } = "Connection failed";
	public string DevicesFound { get; set; } = "Devices found";
	public string HandheldList { get; set; } = "Handheld";
	public string ManualIpPopup { get; set; } = "Enter the handheld's IP address";
	public string ManualModePopup { get; set; } = "Enter IP address";
	public string QrCodePopup { get; set; } = "Scan QR code";
	public string Scanning { get; set; } = "Scanning...";
	public string SerialNumberPopup { get; set; } = "Enter serial number";
	public string BleFailedToConnect { get; set; } = "Could not connect to the handheld over Bluetooth.";
	public string WifiFailedToConnect { get; set; } = "Could not connect to the handheld over Wi-Fi.";
	public string NetworkModePopup { get; set; } = "Find on network";
	/// <summary>
	/// Unlike the other properties here, it starts as an empty string.
	/// </summary>
	public string SerialNumberInitialValuePopup { get; set; } = "";
}

/// <summary>
/// Texts for choosing a network, including the message, title and button used when no network has
/// been stored.
/// </summary>
public class SelectNetworkTranslation
{
	public string Subtitle { get; set; } = "Network";
	public string DevicesFound { get; set; } = "Devices found";
	public string EnterPasswordPrompt { get; set; } = "Password";
	public string NetworkList { get; set; } = "Networks";
	public string NoSsidHistoryBtn { get; set; } = "Cancel";
	public string NoSsidHistoryMsg { get; set; } = "No Wi-Fi network has been used yet.";
	public string NoSsidHistoryTitle { get; set; } = "No networks";
	public string WifiPrompt { get; set; } = "Choose the Wi-Fi network for the handheld";
}

/// <summary>
/// Its Subtitle has the same default as the two network-mode classes below; each class keeps its
/// own copy.
/// </summary>
public class PreDiscoverPageTranslation
{
	public string Subtitle { get; set; } = "Network mode";
	public string Instructions { get; set; } = "Put the handheld on the network, then continue to find it.";
	public string ReturnButton { get; set; } = "Continue";
}

/// <summary>
/// Instructions and button text for the discovery step.
/// </summary>
public class DiscoverPageTranslation
{
	public string Subtitle { get; set; } = "Network mode";
	public string DiscoverButton { get; set; } = "Discover";
	public string Instructions { get; set; } = "Make sure that the handheld and this phone are on the same network, then tap Discover.";
}

/// <summary>
/// Labels for the connect step; IP and Serial are field captions, not values.
/// </summary>
public class ConnectDiscoverTranslation
{
	public string Subtitle { get; set; } = "Network mode";
	public string ConnectButton { get; set; } = "Connect";
	public string Instructions { get; set; } = "Connect to this handheld:";
	public string IP { get; set; } = "IP address";
	public string Serial { get; set; } = "Serial number";
}

/// <summary>
/// OKButton defaults to "Update", so its wording differs from its property name.
/// </summary>
public class FirmwareLimitedTranslation
{
	public string Subtitle { get; set; } = "Firmware out of date";
	public string Message { get; set; } = "The handheld's firmware is out of date. Update it to use all of the app's functions.";
	public string OKButton { get; set; } = "Update";
	public string LaterButton { get; set; } = "Later";
}

/// <summary>
/// Prompts for registration and customer details; it has no Subtitle, unlike most classes here.
/// </summary>
public class RegistrationTranslation
{
	public string CustomerEmail { get; set; } = "Customer email";
	public string CustomerName { get; set; } = "Customer name";
	public string CustomerPhone { get; set; } = "Customer phone";
	public string EnterRegistration { get; set; } = "Enter registration";
}

/// <summary>
/// Prompts and messages for scanning a tyre, plus the scan failure messages from TooFastScanIssue
/// to NoDepthsFound.
/// </summary>
public class TyreScanTranslation
{
	public string CommentButton { get; set; } = "Comment";
	public string DiameterPrompt { get; set; } = "Rim diameter";
	public string DotCodePrompt { get; set; } = "DOT code";
	public string LoadIndexPrompt { get; set; } = "Load index";
	public string ManufacturerPrompt { get; set; } = "Manufacturer";
	public string PhotographButton { get; set; } = "Photograph";
	public string ProfilePrompt { get; set; } = "Profile";
	public string RescanButton { get; set; } = "Rescan";
	public string ScanMessage { get; set; } = "Hold the handheld against the tyre and press the button to scan.";
	public string SpeedRatingPrompt { get; set; } = "Speed rating";
	public string TyreCommentsPrompt { get; set; } = "Comment";
	public string TyreDetailsPrompt { get; set; } = "Tyre details";
	public string TyreInfoButton { get; set; } = "Tyre info";
	public string WidthPrompt { get; set; } = "Width";
	/// <summary>
	/// These lists start empty; each getter returns the same list, so items added to it stay, and
	/// the setter can replace the whole list.
	/// </summary>
	public List<string> Manufacturers { get; set; } = new List<string>();
	public List<string> SpeedRatings { get; set; } = new List<string>();
	public List<string> Diameters { get; set; } = new List<string>();
	public List<string> Profiles { get; set; } = new List<string>();
	public List<string> LoadIndexes { get; set; } = new List<string>();
	public List<string> Widths { get; set; } = new List<string>();
	public string TooFastScanIssue { get; set; } = "The scan was too fast. Please rescan more slowly.";
	public string TooLittleDataScanIssue { get; set; } = "Too little was scanned. Please rescan.";
	public string ScanRenderProblemRescan { get; set; } = "The scan could not be shown. Please rescan.";
	public string ScanDataProblemRescan { get; set; } = "There was a problem with the scan data. Please rescan.";
	public string ScanUnknownProblemRescan { get; set; } = "The scan failed. Please rescan.";
	public string NoDepthsFound { get; set; } = "No tread depths found";
}

/// <summary>
/// Texts shown once scanning is complete and while a result is being sent.
/// </summary>
public class ShowScanTranslation
{
	public string ScanComplete { get; set; } = "Scan complete";
	public string SendingPopup { get; set; } = "Sending";
	public string TapToRescanATyre { get; set; } = "Rescan";
}

/// <summary>
/// Field labels for vehicle details.
/// </summary>
public class VehicleDetailsTranslation
{
	public string Subtitle { get; set; } = "Vehicle details";
	public string Manufacturer { get; set; } = "Manufacturer";
	public string Mileage { get; set; } = "Mileage";
	public string Model { get; set; } = "Model";
	public string Photograph { get; set; } = "Photograph";
	public string Registration { get; set; } = "Registration";
	public string VinNumber { get; set; } = "VIN number";
	public string Year { get; set; } = "Year";
}

/// <summary>
/// Menu entry titles, one property per settings entry.
/// </summary>
public class SettingsTranslation
{
	public string Calibration { get; set; } = "Calibration";
	public string Connections { get; set; } = "Connections";
	public string GeneralRegional { get; set; } = "General and regional";
	public string LoginToLanneVia { get; set; } = "LanneVia";
	public string Network { get; set; } = "Network";
	public string ReadEula { get; set; } = "Read EULA";
	public string Reports { get; set; } = "Reports";
	public string ScanSettings { get; set; } = "Scan settings";
	public string SystemInfo { get; set; } = "System info";
	public string TreadDepth { get; set; } = "Tread depth";
}

/// <summary>
/// Texts for logging in and out and for uploading scans.
/// </summary>
public class LanneviaLoginTranslation
{
	public string Subtitle { get; set; } = "LanneVia";
	public string Failed { get; set; } = "Failed";
	public string LoggedAs { get; set; } = "You are logged in as";
	public string LoginAndUploadScans { get; set; } = "Log in and upload scans";
	public string LogingInPopup { get; set; } = "Log in to LanneVia";
	public string LoginOrPasswordIncorrect { get; set; } = "The login or the password is incorrect.";
	public string Logout { get; set; } = "Log out";
	public string PasswordPlaceholder { get; set; } = "Password";
	public string SignUp { get; set; } = "Sign up";
	public string UploadScans { get; set; } = "Upload scans";
	public string UserNamePlaceholder { get; set; } = "Username";
}

/// <summary>
/// LowerLimit and UpperLimit carry the fail and advisory wording in their defaults.
/// </summary>
public class ThresholdTranslation
{
	public string Subtitle { get; set; } = "Tread depth limits";
	public string LowerLimit { get; set; } = "Lower limit (fail)";
	public string Summer { get; set; } = "Summer";
	public string TreadDepth { get; set; } = "Tread depth";
	public string UpperLimit { get; set; } = "Upper limit (advisory)";
	public string Winter { get; set; } = "Winter";
}

/// <summary>
/// Version labels and firmware update texts, including BatteryLevelTooLowPopup.
/// </summary>
public class SystemInfoTranslation
{
	public string Subtitle { get; set; } = "System info";
	public string ApiVersion { get; set; } = "Library version";
	public string AppVersion { get; set; } = "App version";
	public string ButtonBoardFirmwareVersion { get; set; } = "Button board firmware version";
	public string DowngradeFirmwareButton { get; set; } = "Downgrade firmware";
	public string FirmwareVersion { get; set; } = "Firmware version";
	public string FpgaFirmwareVersion { get; set; } = "FPGA firmware version";
	public string Loading { get; set; } = "Loading...";
	public string UpdateResultPopup { get; set; } = "Update result";
	public string UpdatingPopup { get; set; } = "Updating";
	public string UpgradeFirmwareButton { get; set; } = "Upgrade firmware";
	public string VersionForFirmwareDowngrade { get; set; } = "Version for downgrade";
	public string VersionForFirmwareUpgrade { get; set; } = "Version for upgrade";
	public string WifiFirmwareVersion { get; set; } = "WiFi firmware version";
	public string WifiHardwareVersion { get; set; } = "WiFi hardware version";
	public string WritingFirmwarePopup { get; set; } = "Writing firmware...";
	public string FirmwareUpdatePopup { get; set; } = "Firmware update";
	public string BatteryLevelTooLowPopup { get; set; } = "The battery level is too low";
}

/// <summary>
/// Loading is a separate property from the one in SystemInfoTranslation, though both default to
/// "Loading...".
/// </summary>
public class CalibrationCheckTranslation
{
	public string CalibrationInProcessPopup { get; set; } = "Calibration check";
	public string Fail { get; set; } = "Fail";
	public string LastCalibrationCheck { get; set; } = "Last calibration check";
	public string Loading { get; set; } = "Loading...";
	public string Outcome { get; set; } = "Outcome";
	public string Pass { get; set; } = "Pass";
	public string StartCalibrationCheckButton { get; set; } = "Start calibration check";
	public string Subtitle { get; set; } = "Calibration check";
}

/// <summary>
/// Labels and the unit and yes/no button texts for general and regional settings.
/// </summary>
public class GeneralSettingsTranslation
{
	public string Subtitle { get; set; } = "General and regional";
	public string CityTownPlaceholder { get; set; } = "City or town";
	public string ConnectionStatus { get; set; } = "Connection status:";
	public string DeleteAfterUpload { get; set; } = "Delete after upload";
	public string Depths { get; set; } = "Tread depth";
	public string InchButton { get; set; } = "Inch";
	public string IntegrationUrl { get; set; } = "Integration URL";
	public string KmButton { get; set; } = "km";
	public string Location { get; set; } = "Location";
	public string Mileage { get; set; } = "Mileage";
	public string MilesButton { get; set; } = "miles";
	public string MmButton { get; set; } = "mm";
	public string NoButton { get; set; } = "No";
	public string OptionalPlaceholder { get; set; } = "Optional";
	public string SetButton { get; set; } = "Set";
	public string ShowCustomerInfoFields { get; set; } = "Show customer info fields";
	public string ShowPercentageWornInPdfReport { get; set; } = "Show percentage worn in the PDF report";
	public string UnknownResult { get; set; } = "Unknown";
	public string YesButton { get; set; } = "Yes";
}

/// <summary>
/// Report settings labels; ClearButton is a separate property from any other clear text.
/// </summary>
public class ReportSettingsTranslation
{
	public string Subtitle { get; set; } = "Reports";
	public string AddLogo { get; set; } = "Add logo";
	public string AddOptionalDiscountVoucher { get; set; } = "Add optional discount voucher";
	public string ClearButton { get; set; } = "Clear";
	public string Email { get; set; } = "Email";
	public string OperatorName { get; set; } = "Operator";
	public string PhoneNo { get; set; } = "Phone number";
	public string Website { get; set; } = "Website";
	public string WorkshopAddress { get; set; } = "Workshop address";
	public string WorkshopName { get; set; } = "Workshop name";
	public string ShowStoppingDistance { get; set; } = "Show stopping distance";
}

/// <summary>
/// Scan settings labels.
/// </summary>
public class ScanSettingsTranslation
{
	public string Subtitle { get; set; } = "Scan settings";
	public string FirstTyre { get; set; } = "First tyre";
	public string NextTyreDirection { get; set; } = "Next tyre direction";
	public string CopyTyreInfoOncePerAxle { get; set; } = "Copy tyre info once per axle";
}

/// <summary>
/// Texts for the licence agreement, with both a Subtitle and a Title.
/// </summary>
public class TermsTranslation
{
	public string Subtitle { get; set; } = "Terms";
	public string AcceptButton { get; set; } = "Accept";
	public string EulaInstructions { get; set; } = "Please read the End User Licence Agreement and accept it to use the handheld.";
	public string ReadEulaButton { get; set; } = "Read EULA";
	public string Title { get; set; } = "End User Licence Agreement";
}
