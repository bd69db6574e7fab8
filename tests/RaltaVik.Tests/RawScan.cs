using K4os.Compression.LZ4;

namespace RaltaVik.Tests;

/// <summary>
/// Test helper: a compressed device raw scan (outer 0xFFAAFFBF with speed, inner 0xFFAAFFBD) of a synthetic tread:
/// surface 20mm, 10 empty columns each side, 8-column grooves of the given depths spread evenly.
/// </summary>
static class RawScan
{
    public static float[][] HeightMap(int rows, int cols, params double[] depths)
    {
        var map = new float[rows][];
        for (int r = 0; r < rows; r++)
        {
            map[r] = new float[cols];
            for (int c = 10; c < cols - 10; c++)
                map[r][c] = 20f;
            for (int g = 0; g < depths.Length; g++)
            {
                // Centres are spread evenly across the width: for 200 columns and two depths they
                // fall at 66 and 133, and each groove spans centre−4 to centre+3.
                int centre = cols * (g + 1) / (depths.Length + 1);
                for (int c = centre - 4; c < centre + 4; c++)
                    map[r][c] = (float)(20 - depths[g]);
            }
        }
        return map;
    }

    public static byte[] Pack(float[][] map, uint speedNumerator = 50, uint speedDenominator = 100)
    {
        // All rows must share the first row's length, because only one column count is written.
        int rows = map.Length, cols = map[0].Length;
        var inner = new MemoryStream();
        var w = new BinaryWriter(inner);
        w.Write(0xFFAAFFBDu);
        w.Write(rows);
        w.Write(cols);
        foreach (var row in map)
            foreach (var v in row)
                w.Write((short)Math.Round(v * 100));
        byte[] plain = inner.ToArray();
        // The buffer is sized for the worst case; only the first n bytes are written out.
        byte[] packed = new byte[LZ4Codec.MaximumOutputSize(plain.Length)];
        int n = LZ4Codec.Encode(plain, packed, LZ4Level.L00_FAST);

        var outer = new MemoryStream();
        var o = new BinaryWriter(outer);
        o.Write(0xFFAAFFBFu);
        // The packed length goes in the header so a reader knows how many compressed bytes follow.
        o.Write(n);
        o.Write(speedNumerator);
        o.Write(speedDenominator);
        o.Write(packed, 0, n);
        return outer.ToArray();
    }

    public static byte[] Scan(params double[] depths) => Pack(HeightMap(64, 200, depths));
}
