/*
 * Cleans a scan's height map (MillimiterData) and its tread masks (MaskData, the tread id per
 * point, ids below 2 not being treads; DepthsData, that tread's depth). Gaps are filled from their
 * row, isolated spikes are replaced by their neighbours' median, treads grow along columns, and
 * tread points far from their tread's mean depth are dropped. The two mask steps call CheckMats
 * before touching MaskData and DepthsData. LoadSvFile builds a BaseFile from a text height map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RaltaVik.Geometry;
using RaltaVik.HandHeld;

namespace RaltaVik.TyreAnalysis;

public partial class BaseFile
{
    public partial class Measurement
    {
        /// <summary>
        /// Only _height is compared, so sorting measurements orders them by height, lowest first.
        /// </summary>
        public int CompareTo(Measurement other)
        {
            return _height.CompareTo(other._height);
        }
    }

    /// <summary>
    /// Gives the offset of the first 0 among the nElementsRemaining cells from col, or -1; e.g. row
    /// [5, 3, 0, 8] from col 0 with 4 cells gives 2. The caller must keep col + nElementsRemaining
    /// within the row.
    /// </summary>
    int Black_float(Matrix<float> mmNewMatrix, int row, int col, int nElementsRemaining)
    {
        int pos = -1;

        for (int i = 0; i < nElementsRemaining; i++)
        {
            if (mmNewMatrix.data[row][col + i] == 0)
            {
                pos = i;
                break;
            }
        }
        return pos;
    }

    /// <summary>
    /// Points without data (0) take the value of the nearest point with data in their row
    /// </summary>
    private void removeZeroes()
    {
        for (int row = 0; row < MillimiterData.rows; row++)
        {
            float[] line = MillimiterData.data[row];
            // Gaps are filled only from the original row, so a filled value never feeds another
            // fill; e.g. [0, 0, 7] becomes [7, 7, 7] because col 0 reaches 7 at d = 2.
            float[] src = (float[])line.Clone();
            for (int col = 0; col < line.Length; col++)
            {
                if (src[col] != 0)
                {
                    continue;
                }
                // Left is tried before right at each distance, so ties go left: [4, 0, 9] becomes
                // [4, 4, 9]. A row with no data stays all zero.
                for (int d = 1; d < line.Length; d++)
                {
                    if (col - d >= 0 && src[col - d] != 0)
                    {
                        line[col] = src[col - d];
                        break;
                    }
                    if (col + d < line.Length && src[col + d] != 0)
                    {
                        line[col] = src[col + d];
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A point that differs by more than 2mm from all but one of its neighbours is set to the median of its neighbours
    /// </summary>
    private void RemoveSpots()
    {
        const float tolerance = 2f;
        // Neighbours are read from the clone, so a corrected point does not change the test for
        // the points after it.
        Matrix<float> src = MillimiterData.Clone();
        List<float> neighbours = new List<float>(8);

        for (int row = 0; row < src.rows; row++)
        {
            for (int col = 0; col < src.cols; col++)
            {
                float val = src.data[row][col];
                int similar = 0;
                neighbours.Clear();
                for (int r = Math.Max(row - 1, 0); r <= Math.Min(row + 1, src.rows - 1); r++)
                {
                    for (int c = Math.Max(col - 1, 0); c <= Math.Min(col + 1, src.cols - 1); c++)
                    {
                        if (r == row && c == col)
                        {
                            continue;
                        }
                        neighbours.Add(src.data[r][c]);
                        if (Math.Abs(src.data[r][c] - val) <= tolerance)
                        {
                            similar++;
                        }
                    }
                }

                // Fewer than 2 similar means at most one neighbour within 2 mm. Edge cells of a
                // one-row map have too few neighbours and are kept. With 8 neighbours the sorted
                // index 4 is the upper median.
                if (similar < 2 && neighbours.Count >= 3)
                {
                    neighbours.Sort();
                    MillimiterData.data[row][col] = neighbours[neighbours.Count / 2];
                }
            }
        }
    }

    /// <summary>
    /// Grows every tread downwards and upwards into the points of the same column whose height
    /// stays within dp_ratio_to_fill of the tread depth (as WiddenTreads does along the rows)
    /// </summary>
    private void Post_Process_Mat_Depths(float dp_ratio_to_fill)
    {
        CheckMats();
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 walks down copying each tread into the row below, pass 1 walks up. As the
            // walk moves the way it copies, a grown point can grow again in the same pass, so a
            // tread can spread down a whole column.
            int step = pass == 0 ? 1 : -1;
            int first = pass == 0 ? 0 : MaskData.rows - 1;
            for (int row = first; row >= 0 && row < MaskData.rows; row += step)
            {
                int next = row + step;
                if (next < 0 || next >= MaskData.rows)
                {
                    continue;
                }
                for (int col = 0; col < MaskData.cols; col++)
                {
                    byte id = MaskData.data[row][col];
                    float thickness = DepthsData.data[row][col];
                    float nextVal = MillimiterData.data[next][col];
                    // Only points of the next row that are not yet tread and have height data are
                    // claimed.
                    if (id < 2 || thickness <= 0 || MaskData.data[next][col] >= 2 || nextVal <= 0)
                    {
                        continue;
                    }
                    // E.g. depth 4 mm and ratio 0.5: the next point joins if its height is within
                    // 2 mm of this one.
                    if (Math.Abs(nextVal - MillimiterData.data[row][col]) <= dp_ratio_to_fill * thickness)
                    {
                        MaskData.data[next][col] = id;
                        DepthsData.data[next][col] = thickness;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes the tread points whose depth differs from the mean depth of their tread by more than ratio
    /// </summary>
    private void CleanUp_Mat_Depths(float ratio)
    {
        CheckMats();
        // 256 slots give every byte id its own sum.
        double[] sums = new double[256];
        int[] counts = new int[256];

        for (int row = 0; row < MaskData.rows; row++)
        {
            for (int col = 0; col < MaskData.cols; col++)
            {
                byte id = MaskData.data[row][col];
                if (id >= 2 && DepthsData.data[row][col] > 0)
                {
                    sums[id] += DepthsData.data[row][col];
                    counts[id]++;
                }
            }
        }

        for (int row = 0; row < MaskData.rows; row++)
        {
            for (int col = 0; col < MaskData.cols; col++)
            {
                byte id = MaskData.data[row][col];
                if (id < 2 || counts[id] == 0)
                {
                    continue;
                }
                double mean = sums[id] / counts[id];
                // E.g. mean 5 and ratio 0.3: depths outside 3.5 to 6.5 are cleared. A tread point
                // with depth 0 is left out of the mean but then cleared here.
                if (Math.Abs(DepthsData.data[row][col] - mean) > ratio * mean)
                {
                    MaskData.data[row][col] = 0;
                    DepthsData.data[row][col] = 0;
                }
            }
        }
    }

    public void CleanupTyrePatchArea(Matrix<float> mmData, Analysis.Roi roi)
    {
        Analysis.CleanTyrePatchArea(mmData, roi);
    }

    /// <summary>
    /// Loads a height map saved as separated values (MatrixExtension.SaveToCsvFormatted): one row of mm values per line
    /// </summary>
    public static BaseFile LoadSvFile(Stream stream)
    {
        List<float[]> rows = new List<float[]>();
        using (var sr = new StreamReader(stream, System.Text.Encoding.ASCII))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Blank lines are skipped; a value that is not a number throws from float.Parse.
                string[] values = line.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length > 0)
                {
                    rows.Add(values.Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                }
            }
        }
        // An empty or blank-only stream has no rows.
        if (rows.Count == 0)
        {
            throw new InvalidDataException("Empty SV file.");
        }
        return FromByteMatrix(rows.ToArray());
    }
}
