/*
 * Holds one tread depth reading with its width and integer x, y position, built directly or read
 * from a binary stream.
 */
using System.IO;

namespace RaltaVik.Render;

public class TreadDepth
{
    public int x;
    public int y;
    public double depth;
    public double width;

    public TreadDepth()
    {
    }

    public TreadDepth(double depth, double width, int x, int y)
    {
        this.depth = depth;
        this.width = width;
        this.x = x;
        this.y = y;
    }

    /// <summary>
    /// Reads x and y as 32-bit integers, then depth and width as doubles, which is not the
    /// constructor's argument order.
    /// </summary>
    public static TreadDepth LoadFromHH(BinaryReader br)
    {
        var td = new TreadDepth();
        td.x = br.ReadInt32();
        td.y = br.ReadInt32();
        td.depth = br.ReadDouble();
        td.width = br.ReadDouble();
        return td;
    }
}
