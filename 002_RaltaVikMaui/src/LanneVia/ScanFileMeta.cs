using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RaltaVik;

namespace LanneVia
{
	public class ScanFileMeta
	{
		private const string DateFormat = "yyyyMMdd_HHmmss";

		public string FullPath { get; set; }
		public string Vrn { get; set; }
		public DateTime Date { get; set; }
		public int UploadId { get; set; }
		public int WorkshopId { get; set; }

		// "<date>_<escaped VRN><ext>": the VRN is escaped so that any plate (blank, spaces, slashes) makes a file name that FromName reads back.
		public static string MakeFileName(Scan scan, string ext)
		{
			return scan.Date.ToString(DateFormat, CultureInfo.InvariantCulture) + "_" + Uri.EscapeDataString(scan.Vehicle.VRN ?? "") + ext;
		}

		public static ScanFileMeta FromName(string fileName)
		{
			string name = Path.GetFileNameWithoutExtension(fileName);
			return new ScanFileMeta
			{
				FullPath = fileName,
				Date = DateTime.ParseExact(name.Substring(0, DateFormat.Length), DateFormat, CultureInfo.InvariantCulture),
				Vrn = Uri.UnescapeDataString(name.Substring(DateFormat.Length + 1)),
			};
		}

		// all == false lists only the scans still to upload: those without a scan id from the cloud.
		public static List<ScanFileMeta> ListScans(string folder, bool all, SearchOption searchOption, string pattern)
		{
			var scans = new List<ScanFileMeta>();
			if (!Directory.Exists(folder))
				return scans;

			foreach (string file in Directory.EnumerateFiles(folder, pattern, searchOption))
				try
				{
					ScanFileMeta meta = FromName(file);
					if (all || !int.TryParse(Scan.FromXmlFile(file).UploadResult, out _))
						scans.Add(meta);
				}
				catch (Exception ex)
				{
					Logger.AddLog("ScanFileMeta.ListScans skipped " + file, ex);
				}

			return scans.OrderByDescending(s => s.Date).ToList();
		}
	}
}
