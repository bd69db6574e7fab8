/*
 * A mutable box of x, y, width and height with a copy constructor; Matrix.Crop and CloneCrop read
 * x and y as column and row offsets.
 */
namespace RaltaVik.Geometry;

public class Rectangle<T>
{
    public T x;
    public T y;
    public T width;
    public T height;

    public Rectangle()
    {
        x = default;
        y = default;
        width = default;
        height = default;
    }

    public Rectangle(T x, T y, T width, T height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public Rectangle(Rectangle<T> rect)
    {
        x = rect.x;
        y = rect.y;
        width = rect.width;
        height = rect.height;
    }
}
