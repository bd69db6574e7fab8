/*
 * Parses a lookup table reply: a header followed by three float coefficients for each of IMG_WIDTH
 * positions, which Frame uses to turn centres into millimetres.
 */
using System.IO;
using System.Text;

namespace RaltaVik.HandHeld
{
    public class Lutz
    {
        /// <summary>
        /// 1280*4*3 = 15360 bytes of coefficients plus 84 header bytes, 15444 in all.
        /// </summary>
        public const int Size = Frame.IMG_WIDTH * 4 * 3 + SV_LUT_HDR_TS_LEN + 4 + 5 * 4 + SV_LUT_HDR_VER_LEN + 4;

        public const int SV_LUT_HDR_TS_LEN           = 40; /*!< length of timestamp field within header */
        public const int SV_LUT_HDR_VER_LEN          = 16; /*!< length of version string within header */

        public string time_stamp;
        public int time_stamp_sz;
        public float[][] LookupTables = new float[Frame.IMG_WIDTH][];
        public int roi_x;
        public int roi_y;
        public int roi_w;
        public int roi_h;
        public int serial;
        public string version;
        public int version_sz;

        public Lutz() { }

        /// <summary>
        /// Fields are read in order with BinaryReader, so integers and floats are little-endian;
        /// the string fields keep their full fixed width including any padding, and the _sz values
        /// are read but not used here to cut them.
        /// </summary>
        public static explicit operator Lutz(byte[] data)
        {
            if (data == null) return null; // no reply
            if (data.Length < Size)
                throw new InvalidDataException("Data to small for Lutz");
            
            var result = new Lutz();
            
            try
            {
                var br = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
                result.time_stamp = Encoding.UTF8.GetString(br.ReadBytes(SV_LUT_HDR_TS_LEN));
                result.time_stamp_sz = br.ReadInt32();
                result.roi_x = br.ReadInt32();
                result.roi_y = br.ReadInt32();
                result.roi_w = br.ReadInt32();
                result.roi_h = br.ReadInt32();
                result.serial = br.ReadInt32();
                result.version = Encoding.UTF8.GetString(br.ReadBytes(SV_LUT_HDR_VER_LEN));
                result.version_sz = br.ReadInt32();

                for (int i = 0; i < Frame.IMG_WIDTH; i++)
                {
                    result.LookupTables[i] = new float[] { 
                        br.ReadSingle(), 
                        br.ReadSingle(), 
                        br.ReadSingle() };
                }
            }
            catch(Exception e)
            {
                Logger.Log(e);
            }

            return result;
        }
    }
}
