/*
 * Holds one vehicle inspection (vehicle, client, device data, plate image and tyres) and stores it
 * as an XML file. SaveToXmlFile names the file from the scan's date and VRN inside the given
 * folder, creating the folder if needed, and writes it. Save rewrites the same path. FromXmlFile
 * reads a file back and remembers its path, which is not itself serialised.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RaltaVik.Helpers;

namespace LanneVia
{
	public class Scan
	{
		public DateTime Date { get; set; } = DateTime.Now;
		public DateTime Modified { get; set; }
		public bool ShouldUpload { get; set; } = true;
		public string UploadResult { get; set; }
		public byte[] PlateImage { get; set; }
		public VehicleMeta Vehicle { get; set; } = new VehicleMeta();
		public DeviceMeta Device { get; set; } = new DeviceMeta();
		public ClientMeta Client { get; set; } = new ClientMeta();
		public ObservableCollection<Tyre> Tyres { get; set; } = new ObservableCollection<Tyre>();

		// The file this scan was saved to or read from; Save() writes it again.
		[XmlIgnore]
		public string FilePath { get; set; }

		public void AddTyre(int axle, int hub, int index, string placement)
		{
			Tyres.Add(new Tyre { Axle = axle, Hub = hub, Index = index, Placement = placement });
		}

		public Tyre GetTyre(TyreAxle axle, TyreHub hub, TyreIndex index)
		{
			// Compares the stored ints with the enum values. Returns null when no tyre has that
			// position, and the first one when several do.
			return Tyres.FirstOrDefault(t => t.Axle == (int)axle && t.Hub == (int)hub && t.Index == (int)index);
		}

		public void Touch()
		{
			Modified = DateTime.Now;
		}

		public void SaveToXmlFile(string folder)
		{
			Directory.CreateDirectory(folder);
			FilePath = Path.Combine(folder, ScanFileMeta.MakeFileName(this, ".xml"));
			Save();
		}

		public void Save()
		{
			XML.ToXmlFile(this, FilePath, true);
		}

		public static Scan FromXmlFile(string path)
		{
			Scan scan = XML.FromXmlFile<Scan>(path);
			scan.FilePath = path;
			return scan;
		}
	}
}
