/*
 * Maps the 36-byte camera settings block to named fields and back: one UInt32, six UInt16 and five
 * UInt32 values, read and written in sequence in the little-endian form BinaryReader and
 * BinaryWriter use. The reader keeps the source array in RawData, while the writer serializes only
 * the named fields.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RaltaVik.HandHeld
{
    public class CameraSettings
    {
#pragma warning disable IDE0032 
        public byte[] RawData;
        public UInt32 coarse_int_time_fr_len;
        public UInt16 y_addr_to;
        public UInt16 y_addr_from;
        public UInt16 x_addr_to;
        public UInt16 x_addr_from;
        public UInt16 Gain;
        public UInt16 Pedestal;
        public UInt32 n_frames_y_incr;
        public UInt32 gpio_ctrl_1;
        public UInt32 gpio_ctrl_2;
        public UInt32 gpio_ctrl_3;
        public UInt32 gpio_ctrl_4;
#pragma warning restore IDE0032

        public CameraSettings()
        {
        }

        public static explicit operator CameraSettings(byte[] data)
        {
            // A null reply yields null and a block under 36 bytes throws, while a read failure
            // inside the try returns null.
            if (data == null) return null; // no reply
            if (data.Length < 36) throw new InvalidDataException("Data to small for CameraSettings");
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(data));
                // On the wire, Pedestal comes before Gain, unlike the field declarations; the
                // reader and the writer both use this order and must stay in step.
                return new CameraSettings
                {
                    RawData = data,
                    coarse_int_time_fr_len = reader.ReadUInt32(),
                    y_addr_to = reader.ReadUInt16(),
                    y_addr_from = reader.ReadUInt16(),
                    x_addr_to = reader.ReadUInt16(),
                    x_addr_from = reader.ReadUInt16(),
                    Pedestal = reader.ReadUInt16(),
                    Gain = reader.ReadUInt16(),
                    n_frames_y_incr = reader.ReadUInt32(),
                    gpio_ctrl_1 = reader.ReadUInt32(),
                    gpio_ctrl_2 = reader.ReadUInt32(),
                    gpio_ctrl_3 = reader.ReadUInt32(),
                    gpio_ctrl_4 = reader.ReadUInt32()
                };
            }
            catch
            {
                return null;
            }
        }

        public static explicit operator byte[](CameraSettings data)
        {
            using MemoryStream output = new MemoryStream();
            
            BinaryWriter bw = new(output);

            // Writes in the order the reader consumes: 4 + 6×2 + 5×4 = 36 bytes.
            bw.Write(data.coarse_int_time_fr_len);
            bw.Write(data.y_addr_to);
            bw.Write(data.y_addr_from);
            bw.Write(data.x_addr_to);
            bw.Write(data.x_addr_from);
            bw.Write(data.Pedestal);
            bw.Write(data.Gain);
            bw.Write(data.n_frames_y_incr);
            bw.Write(data.gpio_ctrl_1);
            bw.Write(data.gpio_ctrl_2);
            bw.Write(data.gpio_ctrl_3);
            bw.Write(data.gpio_ctrl_4);

            return output.ToArray();
        }
    }
}
