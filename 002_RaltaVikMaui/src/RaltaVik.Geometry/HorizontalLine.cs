namespace RaltaVik.Geometry;

public class HorizontalLine
{
    public float Height;
    public float Lenght;
    public float MaxDiff;
    public float MinDiff;

    public HorizontalLine()
    {
    }

    public HorizontalLine(float height, float lenght)
    {
        Height = height;
        Lenght = lenght;
    }
}
