/*
 * A mutable pair of X and Y with a copy constructor and an indexer mapping 0 to X and 1 to Y; any
 * other index throws IndexOutOfRangeException on both read and write.
 */
namespace RaltaVik.Geometry;

public class Point<T>
{
    public T X;
    public T Y;

    public Point()
    {
        X = default;
        Y = default;
    }

    public Point(T x, T y)
    {
        X = x;
        Y = y;
    }

    public Point(Point<T> pt)
    {
        X = pt.X;
        Y = pt.Y;
    }

    public T this[int index]
    {
        get
        {
            if (index == 1) return Y;
            if (index == 0) return X;
            throw new IndexOutOfRangeException("Point<T> only support 0 or 1.");
        }
        set
        {
            if (index == 0)
                X = value;
            else if (index == 1)
                Y = value;
            else
                throw new IndexOutOfRangeException("Point<T> only support 0 or 1.");
        }
    }
}
