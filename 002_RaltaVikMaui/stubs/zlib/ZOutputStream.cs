// Stand-in for ComponentAce.Compression.Libs.zlib.ZOutputStream (the zlib.net port), which no package feed serves:
// the members DeviceDriver.UpdateFirmware calls, handing on to System.IO.Compression.ZLibStream (the same RFC 1950 format).
using System.IO;
using System.IO.Compression;

namespace ComponentAce.Compression.Libs.zlib;

public class ZOutputStream
{
    private readonly ZLibStream zlib;

    // level -1 is zlib's default level
    public ZOutputStream(Stream output, int level)
    {
        zlib = new ZLibStream(output, level == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
    }

    public void Write(byte[] buffer, int offset, int count) => zlib.Write(buffer, offset, count);

    public void Close() => zlib.Dispose();
}
