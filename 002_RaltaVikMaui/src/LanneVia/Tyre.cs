using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RaltaVik;
using RaltaVik.TyreAnalysis;

namespace LanneVia
{
	public class Tyre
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

		/// <summary>
		/// The depths that the render shows: made with it from Raw when there is no render yet
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public IEnumerable<double> RenderBasedDepths
		{
			get
			{
				GetRender();
				return Depths;
			}
		}

		/// <summary>
		/// The raw analysed and converted to the processed ("fat") raw, kept until FatRawReset
		/// </summary>
		public byte[] FatRaw()
		{
			if (fatRaw == null && Raw != null)
				fatRaw = BaseFile.ConvertRawToFatRaw(Raw);
			return fatRaw;
		}

		/// <summary>
		/// The PNG render of the scan. Made from Raw with the analysis of the tyre's season,
		/// which also sets Depths, the groove positions and the defects; remove discards the one kept.
		/// </summary>
		public byte[] GetRender(bool remove = false)
		{
			if (remove)
				Render = null;
			if (Render != null || Raw == null)
				return Render;

			try
			{
				BaseFile baseFile = BaseFile.LoadRawFile(Raw);
				if (Meta.Season == TyreSeason.Winter)
				{
					baseFile.WinterAnalysis();
					baseFile.GetDepths(this);
					baseFile.ToVBOWinter();
				}
				else
				{
					baseFile.SummerAnalysis();
					baseFile.GetDepths(this);
					baseFile.ToVBOSummer();
				}
				Render = RaltaVikHelpers.Render?.Render(baseFile.Vbo);
			}
			catch (Exception ex)
			{
				Logger.AddLog(ex, true);
			}
			return Render;
		}

		/// <summary>
		/// Uneven wear from the depths across the groove positions, in mm beyond the workshop's thresholds:
		/// Misalignment when one side is worn more than the other, Inflation when the centre is worn
		/// more (over-inflated, > 0) or the shoulders are (under-inflated, < 0).
		/// </summary>
		public void FindDefect()
		{
			ClearDefects();
			int n = Depths.Count;
			if (n < 2)
				return;

			bool hasPositions = TopGroovePositions.Count == n && BottomGroovePositions.Count == n;
			double[] x = new double[n];
			for (int i = 0; i < n; i++)
				x[i] = hasPositions ? (TopGroovePositions[i] + BottomGroovePositions[i]) / 2.0 : i;

			double meanX = x.Average(), meanD = Depths.Average(), sxx = 0, sxd = 0;
			for (int i = 0; i < n; i++)
			{
				sxx += (x[i] - meanX) * (x[i] - meanX);
				sxd += (x[i] - meanX) * (Depths[i] - meanD);
			}
			double sideWear = sxx > 0 ? Math.Abs(sxd / sxx * (x[n - 1] - x[0])) : 0;
			if (sideWear > ApiSettings.Workshop.MisalignedThreshold)
				Misalignment = sideWear;

			if (n < 3)
				return;
			double centreWear = (Depths[0] + Depths[n - 1]) / 2 - Depths.Skip(1).Take(n - 2).Average();
			if (Math.Abs(centreWear) > ApiSettings.Workshop.MisinflatedThreshold)
				Inflation = centreWear;
		}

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
