using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace LanneVia
{
	public partial class Tyre
	{
		public int Axle { get; set; }
		public int Hub { get; set; }
		public int Index { get; set; }
		public string Placement { get; set; }
		public TyreMeta Meta { get; set; } = new TyreMeta();
		public List<double> Depths { get; set; } = new List<double>();
		public List<int> TopGroovePositions { get; set; } = new List<int>();
		public List<int> BottomGroovePositions { get; set; } = new List<int>();
		public double Misalignment { get; set; }
		public double Inflation { get; set; }
		public ScanIssue ScanningIssue { get; set; }
		public List<string> Pics { get; set; } = new List<string>();
		public DateTime Modified { get; set; }

		[JsonIgnore]
		public byte[] Raw { get; set; }

		[JsonIgnore]
		public byte[] Picture { get; set; }

		[JsonIgnore]
		public byte[] Render { get; set; }

		private byte[] fatRaw;

		public void ClearScan(bool clearIssue = false)
		{
			Raw = null;
			Render = null;
			FatRawReset();
			ClearDefects();
			Depths.Clear();
			TopGroovePositions.Clear();
			BottomGroovePositions.Clear();
			if (clearIssue)
				ScanningIssue = ScanIssue.None;
		}

		public void FatRawReset()
		{
			fatRaw = null;
		}

		public void ClearDefects()
		{
			Misalignment = 0;
			Inflation = 0;
		}

		public string GetName()
		{
			return $"tyre_{Axle}_{Hub}_{Index}.jpg";
		}

		public void Touch()
		{
			Modified = DateTime.Now;
		}
	}
}
