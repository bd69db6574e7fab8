/*
 * Converts calibration check data between a 28-byte block and fields. The block holds two ddMMyyyy
 * dates in bytes 0–7 and 8–15, a result byte at 16, three padding bytes, then two Int32 counters
 * at 20 and 24. The two cast operators use the same layout in opposite directions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace RaltaVik.HandHeld
{
    public class CalibrationInfo
    {
        public const string DateFormat = "ddMMyyyy";

        public CalibrationInfo()
        {}

        public DateTime FactoryCalibrationDate;
        public DateTime LastFieldCalibrationDate;
        public bool Result;
        public int TotalScans;
        public int TotalScansSinceLastCalibration;
        public int TotalScans2;
        public int TotalScansSinceLastCalibration2;

        public static explicit operator CalibrationInfo(byte[] data)
        {            
            if (data == null) return null; // no reply
            CalibrationInfo info = new CalibrationInfo();

            if (data.Length < 28)
            {
				throw new InvalidDataException("Data to small for calibration check information");
			}

            try
            {
                try
                {
                    // NUL padding is trimmed before parsing, and a date that does not parse
                    // becomes DateTime.MinValue instead of failing the whole block.
                    info.FactoryCalibrationDate = DateTime.ParseExact(Encoding.UTF8.GetString(data, 0, 8).Trim(RaltaVikHelpers.NullChar), DateFormat, CultureInfo.InvariantCulture);
                }
                catch
                {
                    info.FactoryCalibrationDate = DateTime.MinValue;
                }

                try
                {
                    info.LastFieldCalibrationDate = DateTime.ParseExact(Encoding.UTF8.GetString(data, 8, 8).Trim(RaltaVikHelpers.NullChar), DateFormat, CultureInfo.InvariantCulture);
                }
                catch
                {
                    info.LastFieldCalibrationDate = DateTime.MinValue;
                }

                // Any exception here is logged, and the partly filled object is still returned, so
                // fields not yet reached keep their defaults.
                info.Result = BitConverter.ToBoolean(data, 16);
                info.TotalScans = BitConverter.ToInt32(data, 20);
                info.TotalScansSinceLastCalibration = BitConverter.ToInt32(data, 24);
            }
            catch (Exception e)
            {
                Logger.AddLog(null, e, true);
            }
            return info;
        }

        public static explicit operator byte[](CalibrationInfo data)
		{
			using MemoryStream output = new MemoryStream();
            
            BinaryWriter bw = new(output);

			// DateTime.MinValue formats as 01010001, so an unparsed date written here still fills
			// its 8 bytes and parses back as MinValue.
			bw.Write(Encoding.UTF8.GetBytes(data.FactoryCalibrationDate.ToString(DateFormat, CultureInfo.InvariantCulture)));
			bw.Write(Encoding.UTF8.GetBytes(data.LastFieldCalibrationDate.ToString(DateFormat, CultureInfo.InvariantCulture)));
            bw.Write(data.Result);
			// Three padding bytes keep TotalScans at offset 20, where the reader expects it.
			bw.Write(false);
			bw.Write(false);
			bw.Write(false);
			bw.Write(data.TotalScans);
			bw.Write(data.TotalScansSinceLastCalibration);
			return output.ToArray();
		}
    }
}
