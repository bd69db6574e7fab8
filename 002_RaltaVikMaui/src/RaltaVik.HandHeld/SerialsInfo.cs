/*
 * Parses nine consecutive little-endian 32-bit serial numbers, 36 bytes, in field order; a null
 * reply leaves all zero, a shorter one throws, and bytes past 36 are ignored.
 */
using System.IO;
using System.Text;

namespace RaltaVik.HandHeld
{
    public class SerialsInfo
    {
        public int MainBoardSerial = 0;
        public int LaserBlockSerial = 0;
        public int WifiBoardSerial = 0;
        public int BaseSerial = 0;
        public int SkeletonSerial = 0;
        public int LidSerial = 0;
        public int EncBlockSerial = 0;
        public int WheelAssemblySerial = 0;
        public int ExternalSerial = 0;

        public SerialsInfo() { }

        public SerialsInfo(byte[] data)
        {
            if (data == null) return; // no reply: serials 0
            if (data != null && data.Length < 36)
                throw new InvalidDataException("Data to small for serials information");

            var br = new BinaryReader(new MemoryStream(data), Encoding.UTF8);

            MainBoardSerial     = br.ReadInt32();
            LaserBlockSerial    = br.ReadInt32();
            WifiBoardSerial     = br.ReadInt32();
            BaseSerial          = br.ReadInt32();
            SkeletonSerial      = br.ReadInt32();
            LidSerial           = br.ReadInt32();
            EncBlockSerial      = br.ReadInt32();
            WheelAssemblySerial = br.ReadInt32();
            ExternalSerial      = br.ReadInt32();
        }
    }
}
