/*
 * A plain mutable record of height, length and two difference values; the second constructor sets
 * only height and length.
 */
namespace RaltaVik.Geometry;

public class HorizontalLine
{
    public float Height;
    public float Length;
    public float MaxDiff;
    public float MinDiff;

    public HorizontalLine()
    {
    }

    public HorizontalLine(float height, float length)
    {
        Height = height;
        Length = length;
    }
}
