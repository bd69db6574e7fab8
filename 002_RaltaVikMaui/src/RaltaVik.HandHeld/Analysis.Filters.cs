using System;
using System.Collections.Generic;
using RaltaVik.Geometry;

namespace RaltaVik.HandHeld
{
    public partial class Analysis
    {
        /// <summary>
        /// Returns the offset from col of the first exact 0 within nElementsRemaining, or -1 if
        /// there is none. The caller must keep col + nElementsRemaining within cols.
        /// </summary>
        private int Black_float(Matrix<float> mmNewMatrix, int row, int col, int nElementsRemaining)
        {
            int pos = -1;
            for (int i = 0; i < nElementsRemaining; i++)
            {
                if (mmNewMatrix.data[row][col + i] == 0.0f)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Offset from col of the median of the medianLength values of the row from col (values of 0 have no data and are skipped), or -1
        /// </summary>
        private int MedianIdx_float(int row, int col, int medianLength, Matrix<float> mmMatrix)
        {
            List<int> idx = new List<int>();
            for (int i = 0; i < medianLength && col + i < mmMatrix.cols; i++)
            {
                if (mmMatrix.data[row][col + i] != 0.0f)
                {
                    idx.Add(i);
                }
            }
            if (idx.Count == 0)
            {
                return -1;
            }
            // Sorting offsets by their values keeps the result an offset. With an even count, the
            // upper of the two middle values is returned.
            idx.Sort((a, b) => mmMatrix.data[row][col + a].CompareTo(mmMatrix.data[row][col + b]));
            return idx[idx.Count / 2];
        }

        /// <summary>
        /// Residue left on the tyre (stones, rubber crumbs) stands above the surrounding tread:
        /// a point more than 2mm above the median of its neighbours is set to that median.
        /// </summary>
        public static void CleanTyrePatchArea(Matrix<float> mmData, Roi roi)
        {
            const float maxRise = 2.0f;
            // Medians are read from an unmodified copy, so a corrected point does not feed into
            // its neighbours' medians within the same pass.
            Matrix<float> src = mmData.Clone();
            for (int r = roi.Top; r <= roi.Bottom; r++)
            {
                for (int c = roi.Left; c <= roi.Right; c++)
                {
                    float median = GetMedianSurroundingPoint(src, r, c, false);
                    // A median of 0 means fewer than 3 usable neighbours, and such points are left
                    // alone.
                    if (median > 0.0f && src.data[r][c] > median + maxRise)
                    {
                        mmData.data[r][c] = median;
                    }
                }
            }
        }
    }
}
