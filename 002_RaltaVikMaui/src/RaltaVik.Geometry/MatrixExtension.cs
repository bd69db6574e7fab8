/*
 * Adds a CSV export for float grids that rounds to three decimals and always writes a period as
 * the decimal mark, and a count of the positive cells in a byte grid.
 */
using System.Numerics;

namespace RaltaVik.Geometry;

public static class MatrixExtension
{
    public static void SaveToCsvFormatted(this Matrix<float> mat, string filename, string separator = ",", string lineEnd = "\n")
    {
        using var sw = new StreamWriter(filename);
        for (var r = 0; r < mat.rows; r++)
        {
            for (var c = 0; c < mat.cols; c++)
            {
                var val = mat.data[r][c];
                // Example: 1.23456 is written as 1.235 followed by the separator.
                val = (float)Math.Round(val, 3);
                sw.Write(val.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + separator);
            }

            sw.Write(lineEnd);
        }
    }

    public static int CountNonZero(this Matrix<byte> mat)
    {
        var cnt = 0;
        for (var r = 0; r < mat.rows; r++)
        {
            var line = mat.data[r];
            for (var c = 0; c < mat.cols; c++)
            {
                if (line[c] > 0)
                    cnt++;
            }
        }

        return cnt;
    }
}
