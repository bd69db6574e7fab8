/*
 * Turns a board reply into four version strings. The ASCII text is split at line feeds and NULs,
 * empty pieces are dropped, and the first four pieces are assigned in order. A null reply leaves
 * all four empty, and a reply under 64 bytes throws. With fewer than four pieces, the catch
 * swallows the index error, so the remaining strings stay empty.
 */
using System;
using System.IO;
using System.Text;

namespace RaltaVik.HandHeld
{
    public class ButtonBoardInfo
    {
        public ButtonBoardInfo()
        { }

		public ButtonBoardInfo(byte[] data)
        {
            if (data == null) return; // no reply: no versions
            if (data.Length < 64)
			{
				throw new InvalidDataException("Data to small for button board information");
			}

            char[] delimiters = new char[] { (char)0x0a, '\0' };
            var versions = Encoding.ASCII.GetString(data).Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                NxpVersion = versions[0];
                FpgaVersion = versions[1];
                WifiFirmwareVersion = versions[2];
                WifiHardwareVersion = versions[3];
            }
            catch { }
        }

        public string NxpVersion = "";
        public string FpgaVersion = "";
        public string WifiFirmwareVersion = "";
        public string WifiHardwareVersion = "";

    }	
}
