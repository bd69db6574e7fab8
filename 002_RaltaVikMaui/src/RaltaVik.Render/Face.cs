namespace RaltaVik.Render;

/// <summary>
/// A triangle of the tyre mesh: three vertex indexes, its colour class and height
/// </summary>
public struct Face
{
    private readonly int v0, v1, v2;

    public Face(int v0, int v1, int v2, float color, float height)
    {
        this.v0 = v0;
        this.v1 = v1;
        this.v2 = v2;
        Color = color;
        Height = height;
    }

    public int this[int i] => i == 0 ? v0 : i == 1 ? v1 : v2;

    public float Color { get; }

    public float Height { get; }
}
