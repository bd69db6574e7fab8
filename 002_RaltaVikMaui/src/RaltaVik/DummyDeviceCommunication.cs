using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using K4os.Compression.LZ4;
using RaltaVik.Events;
using RaltaVik.Interfaces;

namespace RaltaVik;

// The demo handheld TR100000, in-process: Write takes the driver's commands (legacy 4-byte commands, and enhanced "strw"
// commands whose CRC it checks), Read/ReadCurrent/DataAvailable give the handheld's replies (legacy messages, or the framed
// response documents of enhanced mode). It synthesises its scans (64 x 200 heights, LZ4, one 8-column groove per depth in
// Grooves), a calibration target image with its LUT, and keeps the firmware image it receives. stubs/HandHeld serves this
// same device over TCP.
public class DummyDeviceCommunication : IDeviceCommunication
{
    public int Serial = 100000;
    public string Firmware = "1100050.4.8";
    public float[] Grooves = { 8, 6, 4 };  // mm deep, on a 20 mm tread
    public string InvalidScan;             // an "Invalid Scan. ..." text makes the scans fail with it
    public int TargetStep = 5;             // mm between the steps of the calibration target (EAM0187Y03A: 5)
    public byte[] FirmwareImage;           // the last firmware image received, inflated when it came compressed
    public string Network;                 // the network set by SetNetworkMode

    public string Name => "TR" + Serial;

    public event EventHandler<StatusChangedEventArgs> StatusChanged;

    private static readonly byte[] OK = { 0, 160, 0, 160 };
    private readonly object sync = new();
    private readonly List<byte> input = new();
    private readonly List<(long due, byte[] data)> output = new();
    private int outputPos;
    private long lastDue;
    private bool connected;
    private byte[] lastRaw;
    // camera settings: frame length, y to/from, x to/from, pedestal, gain 32, frames and GPIOs
    private byte[] camera = Bytes(w =>
    {
        w.Write(1000u);
        foreach (ushort value in new ushort[] { 149, 0, 1279, 0, 0x123, 32 })
            w.Write(value);
        w.Write(new byte[20]);
    });
    // calibration record: factory and last field calibration dates, passed, no scans yet
    private byte[] calibration = Bytes(w =>
    {
        w.Write(Encoding.ASCII.GetBytes("0101202401012024"));
        w.Write(1);
        w.Write(0L);
    });
    private readonly Dictionary<short, byte[]> fwData = new(); // enhanced firmware frames by frame number
    private readonly List<short> fwAcks = new();
    private byte fwSeq;

    public bool Connected => connected;

    public bool IsAdaptorAvailable => true;

    public Task Connect(string ip, int retry = 5, CancellationToken? cancellationToken = null)
    {
        lock (sync)
        {
            input.Clear();
            output.Clear();
            outputPos = 0;
            connected = true;
        }
        StatusChanged?.Invoke(this, new StatusChangedEventArgs(true));
        return Task.CompletedTask;
    }

    public void Disconnect()
    {
        connected = false;
        StatusChanged?.Invoke(this, new StatusChangedEventArgs(false));
    }

    public void Write(byte[] buffer, int offset, int size)
    {
        lock (sync)
        {
            if (!connected)
                throw new IOException("The handheld is not connected");
            input.AddRange(buffer.AsSpan(offset, size).ToArray());
            int used;
            while (connected && input.Count >= 4 && (used = Command(CollectionsMarshal.AsSpan(input))) > 0)
                input.RemoveRange(0, used);
        }
    }

    public int Read(byte[] buffer, int offset, int size)
    {
        lock (sync)
        {
            int n = 0;
            for (long now = Environment.TickCount64; n < size && DataAvailableCount() > 0 && output[0].due <= now;)
            {
                byte[] data = output[0].data;
                int k = Math.Min(size - n, data.Length - outputPos);
                Array.Copy(data, outputPos, buffer, offset + n, k);
                n += k;
                outputPos += k;
                if (outputPos == data.Length)
                {
                    output.RemoveAt(0);
                    outputPos = 0;
                }
            }
            return n;
        }
    }

    public int ReadCurrent(byte[] buffer, int offset, int size) => Read(buffer, offset, size);

    public bool DataAvailable() => DataAvailableCount() > 0;

    public int DataAvailableCount()
    {
        lock (sync)
        {
            AckFirmwareFrames();
            long now = Environment.TickCount64;
            return output.TakeWhile(o => o.due <= now).Sum(o => o.data.Length) - outputPos;
        }
    }

    public void ReadTimeout(int timeout) { }

    public void ResetTx() { }

    public void PressButton(bool power) => Send(Message(Ascii(power ? "PowerButtonPress" : "BatteryButtonPress")));

    // one command from the start of the input: the bytes it took, or 0 while it is incomplete
    private int Command(Span<byte> c)
    {
        uint code = BinaryPrimitives.ReadUInt32LittleEndian(c);
        switch (code)
        {
            case 0xAA00AA00: Send(Message(Concat(BitConverter.GetBytes(87), OK))); return 4;         // battery 87 %
            case 0xAA44AA44: Send(Message(Version())); return 4;
            case 0xAA33AA33: Send(Bytes(w => { for (int i = 1; i < 9; i++) w.Write(1000 + i); w.Write(Serial); })); Send(Message(OK)); return 4;
            case 0x4A4A4A4A: Send(ButtonBoard()); Send(Message(OK)); return 4;
            case 0x66FF66FF: Send(camera); return 4;
            case 0x66006600: if (c.Length < 40) return 0; camera = c[4..40].ToArray(); Send(Message(OK)); return 40;
            case 0x88118811: Send(Lutz()); return 4;
            case 0x55115522: Send(Image()); return 4;
            case 0xAA55AA55: Send(calibration); Send(Message(OK)); return 4;
            case 0xAA66AA66: if (c.Length < 32) return 0; calibration = c[4..32].ToArray(); Send(Message(OK)); return 32;
            case 0xDEAD0001: Send(Message(OK)); return 4;                                           // buzz
            case 0xDEADBEEF: case 0xDEADBEE0: Drop(); return 4;                                     // reboot, shutdown
            case 0xAB22AB22: Send(Message(Ascii("Workshop\0Guest\0"))); return 4;
            case 0xAA11AA11:                                                                        // wifi settings v1 or v2
                if (c.Length < 92) return 0;
                int wifiSize = BinaryPrimitives.ReadInt32LittleEndian(c[88..]) == 2 ? 152 : 88;
                if (c.Length < 4 + wifiSize) return 0;
                Network = Encoding.UTF8.GetString(c.Slice(8, 32)).TrimEnd('\0');
                Send(Message(OK));
                return 4 + wifiSize;
            case 0x74727473: case 0x75727473: case 0x76727473:                                      // strt, stru, strv
                Scan(code == 0x74727473, code == 0x76727473, null); return 4;
            case 0x4E5E17DD:                                                                        // retry scan data
                if (c.Length < 8) return 0;
                Send(Message(Ascii("RscvFile=tmp.raw," + (lastRaw?.Length ?? 0))));
                if (lastRaw != null) Send(lastRaw);
                return 8;
            case 0xE012E123: case 0xE012E124:                                                       // firmware, plain or zlib
                if (c.Length < 8 || c.Length < 8 + BinaryPrimitives.ReadInt32LittleEndian(c[4..])) return 0;
                byte[] image = c.Slice(8, BinaryPrimitives.ReadInt32LittleEndian(c[4..])).ToArray();
                FirmwareImage = code == 0xE012E124 ? Inflate(image) : image;
                Send(Message(OK));
                return 8 + image.Length;
            case 0x77727473:                                                                        // "strw" extended command
                if (c.Length < 16 || c.Length < 16 + BinaryPrimitives.ReadInt32LittleEndian(c[4..])) return 0;
                int size = 16 + BinaryPrimitives.ReadInt32LittleEndian(c[4..]);
                if (new HandHeld.DeviceDriver.CRC().Check(c[..size].ToArray(), size))
                    Extended(c[16..size].ToArray());
                return size;
            default: return 4;                                                                      // stop and unknown commands
        }
    }

    // payload [code][seq][args]; each reply is a framed document carrying the command's sequence number
    private void Extended(byte[] p)
    {
        byte seq = p[1];
        switch (p[0])
        {
            case 25: Send(Message(Concat(p[2..6], OK), seq, 1, 1)); break;                      // SetFeatures: echo them
            case 4: Send(Message(Concat(BitConverter.GetBytes(87), OK), seq, 1, 1)); break;
            case 9: Send(Message(Version(), seq, 1, 1)); break;
            case 20: Send(Message(ButtonBoard(), seq, 1, 1)); break;
            case 5: case 6: Drop(); break;
            case 3: case 30: case 33: Scan(p[0] == 3, p[0] == 33, seq); break;
            case 32:                                                                                // firmware frame
                if (seq != fwSeq)
                    fwData.Clear();
                fwSeq = seq;
                short frame = BitConverter.ToInt16(p, 2);
                fwData[frame] = p;
                fwAcks.Add(frame);
                break;
            case 23: break;                                                                         // NAK: no frame goes missing here
            default: Send(Message(OK, seq, 1, 1)); break;
        }
    }

    // acks the firmware frames received since the last read in one reply, and 0.5 s after the last one the result
    private void AckFirmwareFrames()
    {
        if (fwAcks.Count == 0)
            return;
        Send(Message(Bytes(w => { w.Write(OK); w.Write((short)fwAcks.Count); fwAcks.ForEach(w.Write); }), fwSeq, 1, 1));
        fwAcks.Clear();
        if (fwData.Count == BitConverter.ToInt16(fwData.Values.First(), 4))                        // all frames in
        {
            FirmwareImage = Inflate(fwData.Values.OrderBy(f => BitConverter.ToInt32(f, 6)).SelectMany(f => f[10..]).ToArray());
            fwData.Clear();
            Send(Message(OK, fwSeq, 1, 1), 500);
        }
    }

    // the scan sequence: Yes!, [Processing], Valid Scan or the invalid text, [Results], RscvFile=tmp.raw,N and N raw bytes
    private void Scan(bool analysis, bool speed, byte? seq)
    {
        var messages = new List<byte[]> { Ascii("Yes!") };
        if (analysis)
            messages.Add(Ascii("Processing\n"));
        messages.Add(Ascii(InvalidScan ?? "Valid Scan\n\0"));
        byte[] raw = InvalidScan == null ? RawScan(speed) : seq == null ? null : new byte[analysis ? 14436 : 12];
        if (InvalidScan != null && raw != null)
            BinaryPrimitives.WriteUInt32LittleEndian(raw, analysis ? 0xFFEEFFDD : 0xFFEEFFDE);
        if (raw != null)
        {
            if (analysis)
                messages.Add(Ascii("Results=" + string.Join(",", Grooves.Select(g => g.ToString(CultureInfo.InvariantCulture)))));
            messages.Add(Ascii("RscvFile=tmp.raw," + raw.Length));
        }
        lastRaw = InvalidScan == null ? raw : null;

        int offset = 0, frame = 0, total = messages.Count + (raw == null ? 0 : (raw.Length + 1399) / 1400);
        for (int i = 0; i < messages.Count; i++)
        {
            Send(seq == null ? Message(messages[i]) : Message(messages[i], seq.Value, ++frame, total, offset), i == 0 ? 0 : i == 1 ? 300 : 150);
            offset += 16 + messages[i].Length;
        }
        for (int i = 0; raw != null && i < raw.Length; i += 1400)
        {
            byte[] part = raw[i..Math.Min(raw.Length, i + 1400)];
            Send(seq == null ? part : Message(part, seq.Value, ++frame, total, offset + i, true));
        }
    }

    // 0xFFAAFFBC (or 0xFFAAFFBF with speed 50 mm/s): an LZ4 block of 0xFFAAFFBD, rows, cols, heights in mm x 100
    private byte[] RawScan(bool speed)
    {
        const int rows = 64, cols = 200, margin = 10;
        byte[] heights = Bytes(w =>
        {
            w.Write(0xFFAAFFBD);
            w.Write(rows);
            w.Write(cols);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    float mm = c < margin || c >= cols - margin ? 0 : 20;
                    for (int g = 0; g < Grooves.Length; g++)
                        if (Math.Abs(c - cols * (g + 1) / (Grooves.Length + 1) + 0.5) < 4)
                            mm = 20 - Grooves[g];
                    w.Write((short)Math.Round(mm * 100));
                }
        });
        byte[] block = new byte[LZ4Codec.MaximumOutputSize(heights.Length)];
        int length = LZ4Codec.Encode(heights, 0, heights.Length, block, 0, block.Length);
        return Bytes(w =>
        {
            w.Write(speed ? 0xFFAAFFBF : 0xFFAAFFBC);
            w.Write(length);
            if (speed)
            {
                w.Write(50u);
                w.Write(100u);
            }
            w.Write(block, 0, length);
        });
    }

    // 150 x 1280 pixels: per column an 11-pixel laser line, centred on the row that the LUT maps to the target's height
    private byte[] Image()
    {
        var image = new byte[150 * 1280];
        for (int x = 0; x < 1280; x++)
            for (int row = 45 + x / 427 * TargetStep, i = 0; i < 11; i++)
                image[(row + i) * 1280 + x] = 255;
        return image;
    }

    // header, then per column mm = a0 + a1 * row + a2 * row^2 with a0 = 150, a1 = 1, a2 = 0 (a target of 200, 205, 210 mm)
    private byte[] Lutz() => Bytes(w =>
    {
        w.Write(Encoding.ASCII.GetBytes("2024-01-01 12:00:00".PadRight(40, '\0')));
        foreach (int value in new[] { 19, 0, 0, 1280, 150, Serial })
            w.Write(value);
        w.Write(Encoding.ASCII.GetBytes("1.0".PadRight(16, '\0')));
        w.Write(3);
        for (int x = 0; x < 1280; x++)
        {
            w.Write(150f);
            w.Write(1f);
            w.Write(0f);
        }
    });

    private byte[] Version() => Concat(Ascii((Firmware.PadRight(16, '\0') + "01/01/2024".PadRight(16, '\0') + "12:00:00").PadRight(48, '\0')), OK);

    private static byte[] ButtonBoard() => Ascii("1100056.1.5".PadRight(32, '\0') + "1.2".PadRight(16, '\0') + "2.0".PadRight(16, '\0') + "1.0".PadRight(16, '\0'));

    // the handheld reboots or shuts down: the link is gone
    private void Drop()
    {
        connected = false;
        output.Clear();
        outputPos = 0;
        StatusChanged?.Invoke(this, new StatusChangedEventArgs(false));
    }

    // queues bytes for the phone, delayMs after the previous ones
    private void Send(byte[] data, int delayMs = 0)
    {
        lock (sync)
        {
            lastDue = Math.Max(Environment.TickCount64, lastDue) + delayMs;
            output.Add((lastDue, data));
        }
    }

    // "_sv_", payload length, u32 of the frame's offset in the document (bits 0-17) and its flags (0x04 enhanced mode
    // supported, 0x08 header discarded), sequence number, frame number, total frames, CRC-16 (bytes 14-15 left out)
    private static byte[] Message(byte[] payload, byte seq = 0, int frame = 0, int total = 0, int offset = 0, bool discardHeader = false)
    {
        var m = new byte[16 + payload.Length];
        Ascii("_sv_").CopyTo(m, 0);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(4), payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(8), offset | (discardHeader ? 0x0C : 0x04) << 16);
        m[11] = seq;
        m[12] = (byte)frame;
        m[13] = (byte)total;
        payload.CopyTo(m, 16);
        new HandHeld.DeviceDriver.CRC().Set(m, m.Length);
        return m;
    }

    private static byte[] Inflate(byte[] data)
    {
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            zlib.CopyTo(inflated);
        return inflated.ToArray();
    }

    private static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
            write(writer);
        return stream.ToArray();
    }

    private static byte[] Concat(byte[] a, byte[] b) => a.Concat(b).ToArray();

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
}
