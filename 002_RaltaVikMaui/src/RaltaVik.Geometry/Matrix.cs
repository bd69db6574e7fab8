/*
 * Stores a rows-by-cols grid as an array of row arrays in public fields, so rows must equal
 * data.Length and each row must hold cols items for the methods to work. Constructors build empty,
 * default-filled, value-filled, row-major and copied grids. Flips, Crop and ResizeRows change the
 * instance in place, while Clone, CloneCrop and Transpose return new ones. It also writes text
 * exports and can attach one time value per row.
 */
using System.IO;

namespace RaltaVik.Geometry;

public class Matrix<T> where T : struct
{
    /// <summary>
    /// Per-row times, filled only by MakeLinearTimes; the other methods leave it as it is.
    /// </summary>
    public double[] rowTimes;
    public T[][] data;

    public int rows;
    public int cols;

    public Matrix()
    {
        data = null;
        rows = 0;
        cols = 0;
    }

    public Matrix(int n_rows, int n_cols)
    {
        rows = n_rows;
        cols = n_cols;

        data = new T[rows][];
        for (var i = 0; i < rows; i++) data[i] = new T[cols];
    }

    public Matrix(int n_rows, int n_cols, T value)
    {
        rows = n_rows;
        cols = n_cols;

        // Each row is its own array, so writing to one row never affects another.
        data = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat(value, cols).ToArray()).ToArray();
    }

    public Matrix(int n_rows, int n_cols, Span<T> values)
    {
        rows = n_rows;
        cols = n_cols;
        data = new T[rows][];
        // Reads values in row-major order; values needs at least rows * cols items, or Slice
        // throws.
        for (var i = 0; i < rows; i++) data[i] = values.Slice(i * cols, cols).ToArray();
    }

    public Matrix(Size sz) : this(sz.height, sz.width)
    {
    }

    public Matrix(Matrix<T> cpy) : this(cpy.rows, cpy.cols)
    {
        // The chained constructor has already allocated rows of the right size for CopyTo to fill.
        cpy.CopyTo(this);
    }

    public Size size()
    {
        return new Size(rows, cols);
    }

    public bool sizeCompare(int rows, int cols)
    {
        return this.rows == rows && this.cols == cols;
    }

    /// <summary>
    /// Example: start 1.5 and increments 0.5 over 3 rows give 1.5, 2.0, 2.5.
    /// </summary>
    public void MakeLinearTimes(double start, double increments)
    {
        rowTimes = new double[rows];
        for (var row = 0; row < rows; row++)
        {
            rowTimes[row] = start;
            start += increments;
        }
    }

    public Matrix<T> Clone()
    {
        var mat = new Matrix<T>(rows, cols);
        CopyTo(mat);
        return mat;
    }

    public void FlipVertical()
    {
        // Reverses only the order of the row references; row contents are not copied.
        Array.Reverse(data);
    }

    public void FlipHorizontal()
    {
        for (var i = 0; i < rows; i++) Array.Reverse(data[i]);
    }

    public Matrix<T> Transpose()
    {
        var result = new Matrix<T>(cols, rows);
        for (var i = 0; i < cols; i++)
        for (var j = 0; j < rows; j++)
            result.data[i][j] = data[j][i];
        return result;
    }

    /// <summary>
    /// x and y are the column and row offsets, and width and height give the size. Only the far
    /// edges are checked against the grid.
    /// </summary>
    public void Crop(Rectangle<int> rect)
    {
        if (rect.x + rect.width > cols || rect.y + rect.height > rows)
            throw new IndexOutOfRangeException("Crop area bigger than source");
        var result = new T[rect.height][];
        for (var row = 0; row < rect.height; row++)
        {
            result[row] = new T[rect.width];
            Array.Copy(data[row + rect.y], rect.x, result[row], 0, rect.width);
        }

        data = result;
        cols = rect.width;
        rows = rect.height;
    }

    public Matrix<T> CloneCrop(Rectangle<int> rect)
    {
        if (rect.x + rect.width > cols || rect.y + rect.height > rows)
            throw new IndexOutOfRangeException("Crop area bigger than source");
        // The object initializer sets the fields directly, since the parameterless constructor
        // allocates nothing.
        var result = new Matrix<T>
        {
            data = new T[rect.height][],
            cols = rect.width,
            rows = rect.height
        };

        for (var row = 0; row < rect.height; row++)
        {
            result.data[row] = new T[rect.width];
            Array.Copy(data[row + rect.y], rect.x, result.data[row], 0, rect.width);
        }

        return result;
    }

    /// <summary>
    /// Old row k moves to row k + row_offset. Rows outside that span get default values, and old
    /// rows that do not fit are dropped. Example: 3 rows with new_rows 5 and offset 1 put old rows
    /// 0-2 at rows 1-3 and leave rows 0 and 4 at default.
    /// </summary>
    public void ResizeRows(int new_rows, int row_offset = 0)
    {
        var result = new T[new_rows][];
        for (var row = 0; row < new_rows; row++)
        {
            result[row] = new T[cols];
            if (row >= row_offset && row < rows + row_offset)
                Array.Copy(data[row - row_offset], 0, result[row], 0, cols);
        }

        rows = new_rows;
        data = result;
    }

    /// <summary>
    /// Every value is followed by separator, including the last one in a row, and is written in the
    /// value's default text form.
    /// </summary>
    public void SaveToCsv(string filename, string separator = ",", string lineEnd = "\n")
    {
        using var sw = new StreamWriter(filename);
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                var val = data[r][c];
                sw.Write(val + separator);
            }

            sw.Write(lineEnd);
        }
    }

    /// <summary>
    /// Writes a Scilab script that assigns the grid to Matrix3D, with two decimals per value and
    /// rows separated by ';', then appends the function line. The file extension is always forced
    /// to .sce. Any exception is caught and discarded, so the caller gets no sign of failure.
    /// </summary>
    public void ToScilab(string filename = "./mesh.sce", string function = "mesh(Matrix3D)")
    {
        try
        {
            filename = Path.ChangeExtension(Path.GetFullPath(filename), ".sce");

            using (var sw = new StreamWriter(filename))
            {
                sw.Write("Matrix3D=[");
                for (var r = 0; r < rows; r++)
                {
                    for (var c = 0; c < cols; c++)
                    {
                        var val = data[r][c];
                        sw.Write($"{val:0.00}" + " ");
                    }

                    if (r < rows - 1)
                    {
                        sw.Write(";" + Environment.NewLine);
                    }
                }

                sw.WriteLine("]");
                sw.Write(function);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// destMatrix must have at least rows rows, each holding at least cols items.
    /// </summary>
    public void CopyTo(Matrix<T> destMatrix)
    {
        for (var row = 0; row < rows; row++) Array.Copy(data[row], destMatrix.data[row], cols);
    }

    /// <summary>
    /// Row-major flattening, the inverse of the Span constructor.
    /// </summary>
    public T[] To1D()
    {
        var result = new T[rows * cols];
        for (var row = 0; row < rows; row++) Array.Copy(data[row], 0, result, row * cols, cols);
        return result;
    }
}
