/*
 * An int width and height; the constructor takes height first.
 */
namespace RaltaVik.Geometry;

public class Size
{
    public int width;
    public int height;

    public Size(int height, int width)
    {
        this.height = height;
        this.width = width;
    }
}
