/*
 * Splits a scan's tyres into pages of two rows each and returns the page asked for as a standalone
 * HTML document. Each page has the workshop header, a vehicle table and one cell per tyre,
 * coloured by the workshop's thresholds. The last page also carries the stopping-distance
 * comparison and the voucher. MakeHTMLCar stores the page split in reportPages, so a caller can
 * get the page count with pageIndex -1 before asking for pages 0 to Count - 1. All text comes from
 * TranslationTable, and every value is HTML-encoded before it is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using RaltaVik;

namespace LanneVia
{
	// The customer report of a scan as HTML, page by page: the app shows each page in a WebView and prints it to PDF.
	public static class ReportMaker
	{
		// Wet stopping distance from 50 mph on new tread (8 mm) and at the legal limit (1.6 mm), in metres,
		// as the UK tyre industry publishes them; linear in between.
		private const double NewTread = 8.0, NewTreadStop = 25.9, LegalTread = 1.6, LegalTreadStop = 39.5;

		public static ReportTranslation TranslationTable { get; set; } = new ReportTranslation();

		// The tyres of each page; every MakeHTMLCar call makes them anew, and pageIndex -1 makes only these.
		public static List<List<Tyre>> reportPages = new List<List<Tyre>>();

		/// <summary>
		/// pageIndex must be -1 or below the page count that this same call computes. Within a
		/// page, each row holds perRow tyres, kept in the order of scan.Tyres.
		/// </summary>
		public static string MakeHTMLCar(Scan scan, bool fourTyresPerRow, int pageIndex)
		{
			int perRow = fourTyresPerRow ? 4 : 2;
			// Two rows make a page. Six tyres at 2 per row give pages of 4 and 2, so Count is 2.
			// With no tyres, DefaultIfEmpty still leaves one empty page, so page 0 always exists.
			reportPages = scan.Tyres.Chunk(perRow * 2).Select(page => page.ToList()).DefaultIfEmpty(new List<Tyre>()).ToList();
			if (pageIndex < 0)
				return string.Empty;

			ReportTranslation t = TranslationTable;
			// Without a workshop, the defaults of a new Workshop decide the units, the thresholds
			// and which optional parts are shown.
			Workshop workshop = ApiSettings.Workshop ?? new Workshop();
			bool inches = workshop.TreadDepthUnit == MeasurementUnits.Inches;
			var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>"
				+ "body{font-family:sans-serif;margin:24px}table{border-collapse:collapse;width:100%}td{border:1px solid #ccc;padding:6px;vertical-align:top}"
				+ ".pass{color:#7AC943}.advisory{color:orange}.fail{color:red}.result{font-weight:bold}.bar{height:18px}footer{font-size:smaller;margin-top:16px}"
				+ "</style></head><body><header>");

			// An uploaded logo image takes precedence over the workshop's logo URL; with neither,
			// no image is written.
			if (ApiSettings.LogoImage?.Length > 0)
				html.Append("<img style=\"max-height:60px\" src=\"").Append(DataUri(ApiSettings.LogoImage)).Append("\">");
			else if (!string.IsNullOrWhiteSpace(workshop.LogoUrl))
				html.Append("<img style=\"max-height:60px\" src=\"").Append(E(workshop.LogoUrl)).Append("\">");
			// Blank contact fields are dropped, so no stray separators appear between the fields
			// that remain.
			html.Append("<h2>").Append(E(workshop.Name)).Append("</h2><div>")
				.Append(string.Join(" &middot; ", new[] { workshop.Address, workshop.Phone, workshop.Email, workshop.Website }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(E)))
				.Append("</div></header><h1>").Append(E(t.CustomerTyreReport)).Append("</h1><table>");

			Row(html, t.VehicleReg, scan.Vehicle.VRN);
			Row(html, t.VehicleMake, scan.Vehicle.Manufacturer);
			Row(html, t.VehicleModel, scan.Vehicle.Model);
			// A year or odometer of 0 means the value was not entered; passing null makes Row
			// leave the line out.
			Row(html, t.VehicleYear, scan.Vehicle.Year > 0 ? scan.Vehicle.Year.ToString() : null);
			string distanceUnit = ApiSettings.Whoami?.DistanceUnits == MeasurementUnits.Kilometres ? t.KmUnit : t.MilesUnit;
			Row(html, t.Odometer, scan.Vehicle.ODO > 0 ? scan.Vehicle.ODO + " " + distanceUnit : null);
			Row(html, t.ReportDate, scan.Date.ToString("g"));
			Row(html, t.Operator, ApiSettings.Whoami?.Name);
			if (workshop.ShowClientMetaInReports)
				Row(html, t.CustomerName, scan.Client.Name);

			html.Append("</table><h2>").Append(E(t.TyreTreadDepthResults)).Append(" (").Append(E(inches ? t.ImperialUnit : t.MetricUnit)).Append(")</h2><table>");
			// Chunk(perRow) builds the rows: a page of 3 tyres at 2 per row gives one full row and
			// one row with a single cell.
			foreach (Tyre[] row in reportPages[pageIndex].Chunk(perRow))
			{
				html.Append("<tr>");
				foreach (Tyre tyre in row)
					TyreCell(html, scan, tyre, workshop);
				html.Append("</tr>");
			}
			html.Append("</table>");

			// The lowest depth is taken from every measured tyre of the scan, not only from this
			// page, and the graphic appears on the last page only.
			var measured = scan.Tyres.Where(tyre => tyre.Depths.Count > 0).ToList();
			if (workshop.ShowStoppingDistanceGraphic && pageIndex == reportPages.Count - 1 && measured.Count > 0)
			{
				double lowest = Math.Clamp(measured.Min(tyre => tyre.Depths.Min()), 0, NewTread);
				// The distance is linear in the lowest depth, which is first clamped to 0–8 mm.
				// For example, 4.8 mm gives 25.9 + 3.2 / 6.4 × 13.6 = 32.7 m, and 0 mm gives 42.9
				// m, beyond the legal-limit figure.
				double yours = NewTreadStop + (NewTread - lowest) / (NewTread - LegalTread) * (LegalTreadStop - NewTreadStop);
				double factor = inches ? 3.28084 : 1;
				string unit = inches ? " ft" : " m";
				html.Append("<h2>").Append(E(t.StoppingDistanceComparison)).Append("</h2><p>").Append(E(t.StoppingDistanceCalc)).Append("</p><table>");
				// The ideal bar is drawn as a share of the vehicle's bar: for 32.7 m, 25.9 / 32.7
				// draws it at 79 % of the cell, while the vehicle's bar fills the cell.
				Bar(html, t.StoppingDistanceIdeal, (NewTreadStop * factor).ToString("0.0") + unit, NewTreadStop / yours, "pass");
				// The vehicle's bar is rated with summer thresholds, whatever season the tyres
				// are.
				Bar(html, t.StoppingDistanceYourCar, (yours * factor).ToString("0.0") + unit, 1, Rating(lowest, TyreSeason.Summer, workshop));
				// For 32.7 m the text reads 6.8 m (26 %). In feet both distances are scaled by
				// 3.28084, but the percentage stays the same.
				html.Append("</table><p>").Append(E(t.StoppingDistanceIncreaseMsgStart)).Append(' ')
					.Append(((yours - NewTreadStop) * factor).ToString("0.0")).Append(unit)
					.Append(" (").Append(((yours / NewTreadStop - 1) * 100).ToString("0")).Append(" %) ")
					.Append(E(t.StoppingDistanceIncreaseMsgEnd)).Append("</p><p>").Append(E(t.StoppingDistanceMessage)).Append("</p>");
			}

			if (ApiSettings.VoucherImage?.Length > 0 && pageIndex == reportPages.Count - 1)
				html.Append("<p><img style=\"max-width:100%\" src=\"").Append(DataUri(ApiSettings.VoucherImage)).Append("\"></p>");

			// Pages are numbered from 1 in the footer: pageIndex 1 of 3 pages prints 2/3.
			html.Append("<footer><p>").Append(E(t.InfoFooter1)).Append("</p><p>").Append(E(t.InfoFooter2)).Append("</p><p>")
				.Append(pageIndex + 1).Append('/').Append(reportPages.Count).Append("</p></footer></body></html>");
			return html.ToString();
		}

		private static void TyreCell(StringBuilder html, Scan scan, Tyre tyre, Workshop workshop)
		{
			ReportTranslation t = TranslationTable;
			TyreMeta meta = tyre.Meta ?? new TyreMeta();
			html.Append("<td><h3>").Append(E(Location(scan, tyre))).Append("</h3><div>");
			// Each depth is coloured by its own rating for the tyre's season, while the result
			// line below rates only the lowest depth.
			foreach (double depth in tyre.Depths)
				html.Append("<span class=\"").Append(Rating(depth, meta.Season, workshop)).Append("\">").Append(E(depth.TreadDepthUnit(1, false))).Append("</span> ");
			html.Append("</div>");

			if (tyre.Depths.Count > 0)
			{
				double lowest = tyre.Depths.Min();
				string rating = Rating(lowest, meta.Season, workshop);
				html.Append("<div class=\"result ").Append(rating).Append("\">")
					.Append(E(rating == "pass" ? t.ResultPass : rating == "advisory" ? t.ResultAdvisory : t.ResultFail)).Append("</div>");
				// The worn share runs between new and legal-limit tread: 4.8 mm gives 3.2 / 6.4 =
				// 50 %. Depths outside that span are clamped to 0 or 100 %.
				if (ApiSettings.Whoami?.ShowPercentageWorn == true)
					Line(html, t.Worn, Math.Clamp((NewTread - lowest) / (NewTread - LegalTread) * 100, 0, 100).ToString("0") + " %");
			}

			// Any misalignment above zero shows as advisory. FindDefect sets it only when the side
			// wear exceeds the workshop threshold.
			Line(html, t.AlignmentRatingResults, tyre.Misalignment > 0 ? t.ResultAdvisory : t.ResultPass);
			Line(html, t.TyreManufacturer, meta.Manufacturer);
			Line(html, t.TyreSize, meta.Width != null ? meta.GetProfileString("/") : null);
			Line(html, t.TyreComment, meta.Comments);
			html.Append("</td>");
		}

		// As the app colours a depth: pass from the warning threshold up, advisory from the fail threshold up, else fail.
		private static string Rating(double depth, TyreSeason season, Workshop workshop)
		{
			bool winter = season == TyreSeason.Winter;
			if (depth >= (winter ? workshop.TreadDepthWarningThresholdWinter : workshop.TreadDepthWarningThresholdSummer))
				return "pass";
			if (depth >= (winter ? workshop.TreadDepthFailThresholdWinter : workshop.TreadDepthFailThresholdSummer))
				return "advisory";
			return "fail";
		}

		private static string Location(Scan scan, Tyre tyre)
		{
			ReportTranslation t = TranslationTable;
			// Corner names are used only in a four-tyre scan, and only for the outer tyre on axle
			// 1 or 2 that is not on the centre hub. Every other tyre keeps its stored placement
			// text.
			if (scan.Tyres.Count != 4 || tyre.Index != (int)TyreIndex.Outter || tyre.Axle > (int)TyreAxle.Axle2 || tyre.Hub == (int)TyreHub.Center)
				return tyre.Placement;
			if (tyre.Axle == (int)TyreAxle.Axle1)
				return tyre.Hub == (int)TyreHub.Left ? t.TyreLocationFrontLeft : t.TyreLocationFrontRight;
			return tyre.Hub == (int)TyreHub.Left ? t.TyreLocationRearLeft : t.TyreLocationRearRight;
		}

		private static void Row(StringBuilder html, string name, string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
				html.Append("<tr><td>").Append(E(name)).Append("</td><td>").Append(E(value)).Append("</td></tr>");
		}

		private static void Line(StringBuilder html, string name, string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
				html.Append("<div>").Append(E(name)).Append(": ").Append(E(value)).Append("</div>");
		}

		private static void Bar(StringBuilder html, string name, string value, double share, string rating)
		{
			html.Append("<tr><td>").Append(E(name)).Append("</td><td>").Append(E(value)).Append("</td><td style=\"width:60%\"><div class=\"bar\" style=\"width:")
				.Append((int)(share * 100)).Append("%;background:").Append(rating == "pass" ? "#7AC943" : rating == "advisory" ? "orange" : "red").Append("\"></div></td></tr>");
		}

		private static string E(string text) => WebUtility.HtmlEncode(text);

		// App.ChoosePicture hands the pictures on as PNG
		private static string DataUri(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);
	}
}
