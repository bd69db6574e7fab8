/*
 * Extension methods on Matrix: in-place thresholding and constant addition, three ways of
 * resampling to a new Size, emptiness tests, and conversion to a row-major 8-bit grayscale buffer.
 * Each resampler maps a destination cell to source index floor(dest * sourceSize / destSize). They
 * differ only in how many neighbouring source cells they average.
 */
using System.Numerics;

namespace RaltaVik.Geometry;

public static class MatrixHelpers
{
    /// <summary>
    /// Sets every value at or below thresh_clean to 0 in place; the column-first traversal order
    /// has no effect on the result.
    /// </summary>
    public static void Clear(this Matrix<byte> source, byte thresh_clean = 150)
    {
        for (var c = 0; c < source.cols; c++)
        for (var r = 0; r < source.rows; r++)
            if (source.data[r][c] <= thresh_clean)
                source.data[r][c] = 0;
    }

    /// <summary>
    /// Each destination cell takes the mean of its source cell and up to eight neighbours around
    /// it, so edge cells average 6 cells and corner cells 4. Example: 100 source rows into 50 give
    /// a ratio of 2, so destination row 10 reads around source row 20.
    /// </summary>
    public static Matrix<float> ResizeSimple(this Matrix<float> source, Size sz)
    {
        var destMat = new Matrix<float>(sz);

        var ratioRows = source.rows / (double)destMat.rows;
        var ratioCols = source.cols / (double)destMat.cols;

        int srcRow;
        int srcCol;
        for (var destRow = 0; destRow < destMat.rows; destRow++)
        {
            srcRow = (int)Math.Floor(destRow * ratioRows);
            for (var destCol = 0; destCol < destMat.cols; destCol++)
            {
                srcCol = (int)Math.Floor(destCol * ratioCols);
                var val = source.data[srcRow][srcCol];
                var cnt = 1;
                if (srcRow > 0)
                {
                    val += source.data[srcRow - 1][srcCol];
                    cnt++;
                }

                if (srcRow < source.rows - 1)
                {
                    val += source.data[srcRow + 1][srcCol];
                    cnt++;
                }

                if (srcCol > 0)
                {
                    val += source.data[srcRow][srcCol - 1];
                    cnt++;
                    if (srcRow > 0)
                    {
                        val += source.data[srcRow - 1][srcCol - 1];
                        cnt++;
                    }

                    if (srcRow < source.rows - 1)
                    {
                        val += source.data[srcRow + 1][srcCol - 1];
                        cnt++;
                    }
                }

                if (srcCol < source.cols - 1)
                {
                    val += source.data[srcRow][srcCol + 1];
                    cnt++;
                    if (srcRow > 0)
                    {
                        val += source.data[srcRow - 1][srcCol + 1];
                        cnt++;
                    }

                    if (srcRow < source.rows - 1)
                    {
                        val += source.data[srcRow + 1][srcCol + 1];
                        cnt++;
                    }
                }

                destMat.data[destRow][destCol] = val / cnt;
            }
        }

        return destMat;
    }

    /// <summary>
    /// Averages a box of 2 * halfX rows by 2 * halfY columns around the mapped cell, with offsets
    /// from -half to half - 1. Example: a ratio of 4 gives half 2 and a 4 by 4 box reaching from
    /// two cells before to one cell after. Ratios below 4 still use a 2 by 2 box, because half is
    /// at least 1.
    /// </summary>
    public static Matrix<float> Resize(this Matrix<float> source, Size sz)
    {
        var destMat = new Matrix<float>(sz);

        var ratioRows = source.rows / (double)destMat.rows;
        var ratioCols = source.cols / (double)destMat.cols;

        var halfX = Math.Max(1, (int)(ratioRows / 2));
        var halfY = Math.Max(1, (int)(ratioCols / 2));
        int srcRow;
        int srcCol;
        for (var destRow = 0; destRow < destMat.rows; destRow++)
        {
            srcRow = (int)Math.Floor(destRow * ratioRows);
            for (var destCol = 0; destCol < destMat.cols; destCol++)
            {
                srcCol = (int)Math.Floor(destCol * ratioCols);
                var val = 0f;
                var cnt = 0;
                for (var x = -halfX; x < halfX; x++)
                for (var y = -halfY; y < halfY; y++)
                {
                    var srcRow2 = srcRow + x;
                    var srcCol2 = srcCol + y;
                    // Cells before the top or left edge are skipped and not counted.
                    if (srcRow2 < 0 || srcCol2 < 0 || srcRow2 > source.rows || srcCol2 > source.cols) continue;
                    val += source.data[srcRow2][srcCol2];
                    cnt++;
                }

                destMat.data[destRow][destCol] = val / cnt;
            }
        }

        return destMat;
    }

    /// <summary>
    /// Nearest-neighbour sampling with no averaging, so byte values are copied unchanged.
    /// </summary>
    public static Matrix<byte> Resize(this Matrix<byte> source, Size sz)
    {
        var destMat = new Matrix<byte>(sz);

        var ratioRows = source.rows / (double)destMat.rows;
        var ratioCols = source.cols / (double)destMat.cols;

        for (var destRow = 0; destRow < destMat.rows; destRow++)
        {
            var srcRow = (int)Math.Floor(destRow * ratioRows);
            for (var destCol = 0; destCol < destMat.cols; destCol++)
            {
                var srcCol = (int)Math.Floor(destCol * ratioCols);
                destMat.data[destRow][destCol] = source.data[srcRow][srcCol];
            }
        }

        return destMat;
    }

    public static void Add(this Matrix<float> mat, float toAdd)
    {
        for (var row = 0; row < mat.rows; row++)
        for (var col = 0; col < mat.cols; col++)
            mat.data[row][col] += toAdd;
    }

    /// <summary>
    /// Returns true when no cell is positive, so a grid holding only zeros or negative values
    /// counts as empty, as does a grid with no cells.
    /// </summary>
    public static bool IsEmpty(this Matrix<float> mat)
    {
        for (var row = 0; row < mat.rows; row++)
        for (var col = 0; col < mat.cols; col++)
            if (mat.data[row][col] > 0)
                return false;
        return true;
    }

    public static bool IsEmpty(this Matrix<byte> mat)
    {
        for (var row = 0; row < mat.rows; row++)
        for (var col = 0; col < mat.cols; col++)
            if (mat.data[row][col] > 0)
                return false;
        return true;
    }

    /// <summary>
    /// Scales each positive value by multiplier and caps it at 255, while zero and negative values
    /// become 255. Convert.ToByte rounds to the nearest integer. Example: 3.2 with the default 20
    /// gives 64.
    /// </summary>
    public static byte[] ToGrayscale8(this Matrix<float> mat, float multiplier = 20)
    {
        var srcRows = mat.rows;
        var srcCols = mat.cols;
        var final_arr = new byte[srcRows * srcCols];
        // pos starts at -1 because it is incremented before each write, which makes it the
        // row-major index r * cols + c.
        var pos = -1;
        for (var r = 0; r < srcRows; r++)
        {
            var line = mat.data[r];
            for (var c = 0; c < srcCols; c++)
            {
                pos++;
                var val = line[c];
                if (val > 0)
                    final_arr[pos] = Convert.ToByte(Math.Min(val * multiplier, 255));
                else
                    final_arr[pos] = 255;
            }
        }

        return final_arr;
    }

    /// <summary>
    /// Same mapping for bytes; with the default multiplier every value of 13 or more saturates at
    /// 255, since 13 * 20 is 260.
    /// </summary>
    public static byte[] ToGrayscale8(this Matrix<byte> mat, float multiplier = 20)
    {
        var srcRows = mat.rows;
        var srcCols = mat.cols;
        var final_arr = new byte[srcRows * srcCols];
        var pos = -1;
        for (var r = 0; r < srcRows; r++)
        {
            var line = mat.data[r];
            for (var c = 0; c < srcCols; c++)
            {
                pos++;
                var val = line[c];
                if (val > 0)
                    final_arr[pos] = Convert.ToByte(Math.Min(val * multiplier, 255));
                else
                    final_arr[pos] = 255;
            }
        }

        return final_arr;
    }
}
