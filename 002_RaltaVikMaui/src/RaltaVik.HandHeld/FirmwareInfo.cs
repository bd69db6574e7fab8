/*
 * Builds firmware details from a device reply holding three 16-byte, null-padded ASCII fields:
 * version, date and time. A null reply leaves empty strings and version 0.0; a reply shorter than
 * 52 bytes throws.
 */
using System.IO;
using System.Text;

namespace RaltaVik.HandHeld
{
    public class FirmwareInfo
    {
        public string Version = "";
        public int MajorVersion = 0;
        public int MinorVersion = 0;
        public string Date = "";
        public string Time = "";

        public FirmwareInfo() { }

        public FirmwareInfo(byte[] data)
        {
            if (data == null) return; // no reply: version 0.0
            if (data != null && data.Length < 52)
                throw new InvalidDataException("Data to small for firmware information");

            Version = Encoding.ASCII.GetString(data[0..0x10]).Trim(RaltaVikHelpers.NullChar);
            Date    = Encoding.ASCII.GetString(data[0x10..0x20]).Trim(RaltaVikHelpers.NullChar);
            Time    = Encoding.ASCII.GetString(data[0x20..0x30]).Trim(RaltaVikHelpers.NullChar);

            // Only a three-part version sets the numbers, from the second and third parts:
            // "a.3.12" gives Major 3, Minor 12; a non-numeric part makes int.Parse throw
            // FormatException.
            var parts = Version.Split('.');
            if (parts.Length == 3) 
            { 
                MajorVersion = int.Parse(parts[1]); 
                MinorVersion = int.Parse(parts[2]); 
            }
            else
            {
                MajorVersion = 0;
                MinorVersion = 0;
            }
        }
    }
}
