/*
 * Holds one settable string per label of the customer tyre report. Each string has an English
 * default, so the report still has text for any label that a translation leaves unset.
 */
namespace LanneVia
{
	// The customer report's strings (ReportMaker.TranslationTable); the app's Translation fills them from its strings.xml.
	public class ReportTranslation
	{
		public string AlignmentRatingResults { get; set; } = "Alignment";
		public string CustomerName { get; set; } = "Customer name";
		public string CustomerTyreReport { get; set; } = "Customer Tyre Report";
		/// <summary>
		/// The default reads as thirty-seconds of an inch, the unit for imperial tread depths.
		/// </summary>
		public string ImperialUnit { get; set; } = "32nds";
		/// <summary>
		/// The 1.6 mm in this text is fixed. It does not follow Workshop's fail thresholds, which
		/// default to the same value but can be set differently.
		/// </summary>
		public string InfoFooter1 { get; set; } = "The legal minimum tread depth is 1.6 mm across the central three quarters of the tread.";
		public string InfoFooter2 { get; set; } = "Tread depths were measured with a handheld laser scanner.";
		public string KmUnit { get; set; } = "km";
		public string MetricUnit { get; set; } = "mm";
		public string MilesUnit { get; set; } = "miles";
		public string Odometer { get; set; } = "Mileage";
		public string Operator { get; set; } = "Operator";
		public string ReportDate { get; set; } = "Date";
		public string ResultAdvisory { get; set; } = "Advisory";
		public string ResultFail { get; set; } = "Fail";
		public string ResultPass { get; set; } = "Pass";
		public string StoppingDistanceCalc { get; set; } = "Stopping distance in the wet from 50 mph (80 km/h), by the lowest tread depth";
		/// <summary>
		/// The defaults of this string and StoppingDistanceIncreaseMsgEnd read as one sentence with
		/// the amount left out between them.
		/// </summary>
		public string StoppingDistanceIncreaseMsgStart { get; set; } = "Your car needs";
		public string StoppingDistanceIncreaseMsgEnd { get; set; } = "more to stop than on new tyres.";
		public string StoppingDistanceIdeal { get; set; } = "New tyres";
		public string StoppingDistanceYourCar { get; set; } = "Your car";
		public string StoppingDistanceComparison { get; set; } = "Stopping distance comparison";
		public string StoppingDistanceMessage { get; set; } = "Worn tyres take longer to stop on wet roads.";
		public string TyreTreadDepthResults { get; set; } = "Tyre tread depth results";
		public string VehicleMake { get; set; } = "Make";
		public string VehicleModel { get; set; } = "Model";
		public string VehicleReg { get; set; } = "Registration";
		public string VehicleYear { get; set; } = "Year";
		public string Worn { get; set; } = "Worn";
		/// <summary>
		/// Only four positions have labels: front and rear, left and right.
		/// </summary>
		public string TyreLocationFrontLeft { get; set; } = "Front left";
		public string TyreLocationFrontRight { get; set; } = "Front right";
		public string TyreLocationRearLeft { get; set; } = "Rear left";
		public string TyreLocationRearRight { get; set; } = "Rear right";
		public string TyreManufacturer { get; set; } = "Manufacturer";
		public string TyreComment { get; set; } = "Comment";
		public string TyreSize { get; set; } = "Size";
	}
}
