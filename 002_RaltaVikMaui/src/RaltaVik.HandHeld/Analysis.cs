/*
 * Turns a tyre scan's height map, one float per cell in mm with 0 meaning no reading, into tread
 * depths, one per groove region. RunAnalysis drives the chain: per-row bounds from the data,
 * optional smoothing and gap filling, a binary image marking cells below a locally averaged
 * surface, a skeleton of each groove run's centre per row, and a column histogram of that skeleton
 * whose clusters give column ranges for the grooves. CalcTreadDepths then compares, at each
 * skeleton point, the surface beside the groove with the groove's lowest cell, and the filters and
 * FindTreadDepthsLocal reduce those points to one depth per region. mmMatrix and binMatrix are
 * changed in place, and results come back through ref lists. The static cleaning steps work on
 * their own and also change the roi passed to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using RaltaVik.Geometry;
using RaltaVik.Render;
using static RaltaVik.TyreAnalysis.BaseFile;
using static RaltaVik.HandHeld.Analysis;

namespace RaltaVik.HandHeld
{
    public partial class Analysis
    {
        public Analysis()
        {
        }

        Stopwatch swIndividual = new Stopwatch();
        Stopwatch swOverall = new Stopwatch();
        /// <summary>
        /// The value that CalcSkeletonImage writes for a skeleton point and that CalcTreadDepths
        /// looks for.
        /// </summary>
        const int SV_PROC_BIN_VAL = 1;
        /// <summary>
        /// Multiplies width settings before XScaleForHH scales them. It also serves as a count: the
        /// ten consecutive columns in RemoveNoisyScanSides, and the point count above which
        /// FindTreadDepthsLocal trims a region before RegionHistogram.
        /// </summary>
        const int xResInv = 10;
        /// <summary>
        /// The depth that FindTreadDepthsLocal reports for a region with no points left, or with
        /// points too scattered for a mean or a median.
        /// </summary>
        private const double DATA_UNAVAILABLE_FLAG = 99.0;
        ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount*10 };
        /// <summary>
        /// Bounds for GetNeighbourHoodX and GetNeighbourHoodY: each neighbourhood size moves
        /// linearly between its two values as the roi height goes from RoiHMin to RoiHMax.
        /// </summary>
        int neighbourhoodXMin = 6;
        int neighbourhoodXMax = 8;
        int neighbourhoodYMin = 4;
        int neighbourhoodYMax = 6;
        int RoiHMin = 10;
        int RoiHMax = 20;

        /// <summary>
        /// Returns true on every path. Whether grooves were found shows only in the ref lists,
        /// which keep what the caller passed when SkelHistROIs makes no ranges. On success,
        /// allTreadDepths holds the measured points per groove region and regionDepths holds one
        /// chosen depth per remaining region. mmMatrix is smoothed in place, and binMatrix is
        /// written only inside each row's bounds.
        /// </summary>
        public bool RunAnalysis(Matrix<float> mmMatrix, AnalysisSettings analysisSettings, Matrix<byte> binMatrix, ref List<TreadDepth> regionDepths, ref List<List<TreadDepth>> allTreadDepths)
        {
            bool bProcOk = true;

            // One start column and one end column per row; both are 0 for rows outside the data.
            int[] roiStartRow = new int[mmMatrix.rows];
            int[] roiEndRow = new int[mmMatrix.rows];
            // The bounds come from the data as it arrives, before the median and the fill change
            // it.
            GetRoiFromMmData(roiStartRow, roiEndRow, mmMatrix, analysisSettings);

            // Each step runs only when its setting is on, and then only for sizes that the step
            // itself accepts.
            if (analysisSettings.preprocessing.bApplyRollingMedian)
            {
                ApplyRollingMedian(analysisSettings.preprocessing.medianSize, mmMatrix);
            }
            if (analysisSettings.preprocessing.bApplyFill)
            {
                ApplyFill(analysisSettings.preprocessing.fillSize, mmMatrix);
            }

            // Inside each row's bounds, cells below the estimated surface become 1 and all others
            // become 0.
            CalcBinaryImage(binMatrix, mmMatrix, roiStartRow, roiEndRow, analysisSettings);
            CleanBinaryImage(binMatrix, analysisSettings.binImage);

            // A fresh all-zero matrix, so only the points that CalcSkeletonImage marks are set.
            Matrix<byte> skelMatrix = new Matrix<byte>(mmMatrix.rows, mmMatrix.cols);
            CalcSkeletonImage(skelMatrix, binMatrix, analysisSettings);
            CleanSkeletonImage(skelMatrix, analysisSettings.skeletonProcessing);

            List<int> roiStart = new List<int>();
            List<int> roiEnd = new List<int>();
            // The result is 1 when column ranges were made, and 0 only when the forced three-way
            // split finds no skeleton data; it is not a count of regions.
            int nRois = SkelHistROIs(roiStart, roiEnd, skelMatrix, analysisSettings);
            if (nRois > 0)
            {
                var pointsAndDepths = CalcTreadDepths(binMatrix, skelMatrix, mmMatrix, roiStart.ToArray(), roiEnd.ToArray(), analysisSettings);
                // Ranges that got no points are dropped here, so a region's index may no longer
                // match its position in roiStart.
                allTreadDepths = PostCalcTreadDepths(pointsAndDepths);

                // Both filters are skipped when a cross tread pattern is forced.
                if (!analysisSettings.misc.bForceCrossTreadPattern && analysisSettings.filter.bFilterWidthControl)
                {
                    allTreadDepths = FilterDepthsOnWidths(allTreadDepths, analysisSettings);
                }
                if (!analysisSettings.misc.bForceCrossTreadPattern)
                {
                    if (analysisSettings.filter.bFilterDepthVariationSize || analysisSettings.filter.bFilterDepthVariation)
                    {
                        allTreadDepths = FilterDepthsOnSizeVariation(allTreadDepths, analysisSettings);
                    }
                }
                // FindTreadDepthsLocal may also remove regions from allTreadDepths, and it returns
                // one depth for each region it keeps.
                regionDepths = FindTreadDepthsLocal(allTreadDepths, analysisSettings);

                for (int i = 0; i < regionDepths.Count; i++)
                {
                    Logger.AddLog("FindTreadDepthsLocal: region " + i.ToString() + " depth=" + regionDepths[i].depth.ToString(), true);
                }

                // A tread band without the shoulders. With 200 columns and a shoulderDiscard of
                // 0.1, 20 columns go on each side, so the band starts at column 20 with a width of
                // 160.
                int shoulderDiscard = (int)(binMatrix.cols * analysisSettings.roi.shoulderDiscard);
                Rectangle<int> treadRoi = new Rectangle<int>(shoulderDiscard, 0, binMatrix.cols - 2 * shoulderDiscard, binMatrix.rows);
                VerifyAgainstRoi(allTreadDepths, regionDepths, treadRoi);
            }
            else
            {
                Logger.AddLog("No regions found", true);
            }
            return bProcOk;
        }

        /// <summary>
        /// Writes all values on one line, each followed by the separator (the last one included),
        /// with no line end.
        /// </summary>
        public void SaveLinearArrayToCsv<T>(T[] array, string filename, string separator = ",")
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int i = 0; i < array.Length; i++)
                {
                    writer.Write(array[i].ToString() + separator);
                }
            }
        }
        /// <summary>
        /// Returns false, and logs the reason prefixed by msg, when either file is missing, the
        /// sizes differ or any byte differs. A match is logged only when bErrorsOnly is false.
        /// </summary>
        private bool CompareLogFiles(string msg, string file1, string file2, bool bErrorsOnly = false)
        {
            if (!File.Exists(file1))
            {
                Logger.AddLog(msg + "file '" + file1 + "' doesn't exist", true);
                return false;
            }
            if (!File.Exists(file2))
            {
                Logger.AddLog(msg + "file '" + file2 + "'doesn't exist", true);
                return false;
            }

            long file1Length = new System.IO.FileInfo(file1).Length;
            long file2Length = new System.IO.FileInfo(file2).Length;
            if (file1Length != file2Length)
            {
                Logger.AddLog(msg + "files are different sizes", true);
                return false;
            }

            using (FileStream file1Stream = File.OpenRead(file1))
            {
                using (FileStream file2Stream = File.OpenRead(file2))
                {
                    int ch1 = 0;
                    // The lengths are known to be equal here, so reading file1's length in bytes
                    // from both streams covers both files.
                    while (file1Length-- > 0)
                    {
                        ch1 = file1Stream.ReadByte();
                        int ch2 = file2Stream.ReadByte();
                        if (ch1 != ch2)
                        {
                            Logger.AddLog(msg + "files are different", true);
                            return false;
                        }
                    }
                }
            }
            if(!bErrorsOnly)
            {
                Logger.AddLog(msg + "files are matching", true);
            }
            return true;
        }

        /// <summary>
        /// Fills short gaps of zero cells in every row by linear interpolation; a maxFillSize of 0
        /// or less leaves the matrix unchanged. Each row is built in a new matrix, which is copied
        /// back at the end.
        /// </summary>
        private void ApplyFill(int maxFillSize, Matrix<float> mmMatrix)
        {
            if (maxFillSize > 0)
            {
                Matrix<float> mmNewMatrix = new Matrix<float>(mmMatrix.rows, mmMatrix.cols);
                for (int row = 0; row < mmMatrix.rows; row++)
                {
                    FillLinInt_float(row, mmNewMatrix, mmMatrix, maxFillSize);
                }
                mmNewMatrix.CopyTo(mmMatrix);
            }
        }
        /// <summary>
        /// Copies the row, lists its runs of nonzero cells, and bridges the gap between each pair
        /// of consecutive runs when fewer than fillLength cells are empty between them.
        /// </summary>
        private void FillLinInt_float(int row, Matrix<float> mmNewMatrix, Matrix<float> mmMatrix, int fillLength)
        {
            int nZonesMax = mmMatrix.cols / 2;
            int nZonesFilled = 0;
            int[] roiStart = new int[nZonesMax];
            int[] roiEnd = new int[nZonesMax];
            Array.Copy(mmMatrix.data[row], mmNewMatrix.data[row], mmMatrix.cols);

            // With nWhite and nBlack both 1, every run is recorded and any single zero cell splits
            // runs; roiEnd is the first zero after a run.
            nZonesFilled = ArrRoi_float(roiStart, roiEnd, mmNewMatrix, row, 1, 1, nZonesMax);

            if (nZonesFilled >= 2)
            {
                int point1 = 0;
                float x1;
                float x2;
                float y1;
                float y2;
                for (int j = 1; j < nZonesFilled; j++)
                {
                    // The gap is the number of zero cells. A run ending at column 9 (roiEnd 10)
                    // and one starting at column 12 leave 2 empty cells.
                    if (roiStart[j] - roiEnd[point1] < fillLength)
                    {
                        x1 = roiEnd[point1] - 1;
                        y1 = mmNewMatrix.data[row][roiEnd[point1] - 1];
                        x2 = roiStart[j];
                        y2 = mmNewMatrix.data[row][roiStart[j]];
                        // Both ends must hold readings, or the gap stays empty.
                        if (y1 > 0.0f && y2 > 0.0f && x1 != x2)
                        {
                            // This is the line through the last cell of the left run and the first
                            // cell of the right run. For example, 4.0 at column 9 and 5.0 at
                            // column 12 give m = 1/3 and c = 1, which fills columns 10 and 11 with
                            // 4.33 and 4.67.
                            double m = (double)(y2 - y1) / (x2 - x1);
                            double c = (double)(y1 * x2 - y2 * x1) / (double)(x2 - x1);
                            for (int x = (int)x1 + 1; x < (int)x2; x++)
                            {
                                mmNewMatrix.data[row][x] = (float)(m * x + c);
                            }
                        }
                    }
                    // point1 stays one behind j, so each gap is measured from the run just before
                    // run j.
                    point1++;
                }
            }
        }
        /// <summary>
        /// Lists the runs of nonzero cells in a row and returns their count, at most maxNRoi. A run
        /// starts at a nonzero cell, and its roiEnd is the first zero after it. A gap closes the
        /// run only when it is at least nBlack long, and a run shorter than nWhite is not recorded.
        /// </summary>
        private int ArrRoi_float(int[] roiStart, int[] roiEnd, Matrix<float> mmMatrix, int row, int nWhite, int nBlack, int maxNRoi)
        {
            int nElem = mmMatrix.cols;
            int lastEnd = nElem - 1;
            int nRoi = 0;
            int offset = 0;
            int start = 0;
            int end = 0;
            int w = 0;
            int nElementsRemaining = nElem - offset;

            // A row without any reading has no runs.
            start = White_float(mmMatrix, row, offset, nElementsRemaining);
            if (0 > start)
            {
                return 0;
            }
            start += offset;
            offset = start + 1;
            while (maxNRoi > nRoi && lastEnd > offset)
            {
                // search for black to end the roi
                nElementsRemaining = nElem - offset;
                end = Black_float(mmMatrix, row, offset, nElementsRemaining);
                // When no zero follows, the run reaches the end of the row and its end becomes the
                // column count.
                if (0 > end && mmMatrix.data[row][nElem - 1] != 0.0f)
                {
                    end = nElementsRemaining;
                }
                end += offset;
                offset = end + 1;
                nElementsRemaining = nElem - offset;

                // search for white to start the next roi
                w = White_float(mmMatrix, row, offset, nElementsRemaining);
                // No reading follows this run, so it is the last one.
                if (0 > w)
                {
                    // no additional white points -> accept roi if it is long enough
                    if (nWhite <= end - start)
                    {
                        roiStart[nRoi] = start;
                        roiEnd[nRoi] = end;
                        nRoi++;
                    }
                    break;
                }
                w += offset;
                offset = w + 1;

                // Only a gap of at least nBlack cells closes the run. After a shorter gap, the
                // next search for a zero continues the same run from its old start.
                if (nBlack <= w - end)
                {
                    if (nWhite <= end - start)
                    {
                        roiStart[nRoi] = start;
                        roiEnd[nRoi] = end;
                        nRoi++;
                    }
                    start = w;
                }
            }

            // If no run was recorded but the last run does not start at column 0, that run is
            // recorded; it ends at the row's end when end is still 0.
            if (start != 0 && nRoi == 0)
            {
                end = end > 0 ? end : nElem;
                roiStart[nRoi] = start;
                roiEnd[nRoi] = end;
                nRoi++;
            }
            return nRoi;
        }
        /// <summary>
        /// Returns the offset from col to the first nonzero cell within nElementsRemaining cells,
        /// or -1 when there is none.
        /// </summary>
        private int White_float(Matrix<float> mmNewMatrix, int row, int col, int nElementsRemaining)
        {
            int pos = -1;
            for (int i = 0; i < nElementsRemaining; i++)
            {
                if (mmNewMatrix.data[row][col + i] != 0.0f)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }
        /// <summary>
        /// Smooths each row with a sliding median. A length under 3, or of a third of the column
        /// count or more, leaves the matrix as it is.
        /// </summary>
        private void ApplyRollingMedian(int medianLength, Matrix<float> mmMatrix)
        {
            if (medianLength >= 3 && medianLength < mmMatrix.cols / 3)
            {
                Matrix<float> mmNewMatrix = new Matrix<float>(mmMatrix.rows, mmMatrix.cols);

                int nRows = mmMatrix.rows;

                for (int row = 0; row < nRows; row++)
                {
                    // Apply rolling median in rows
                    RollingMedian_float(mmNewMatrix, mmMatrix, row, medianLength);
                }
                mmNewMatrix.CopyTo(mmMatrix);
            }
        }
        /// <summary>
        /// The window starts at col, and its median is written at its centre, col + offset: with a
        /// length of 5, the window over columns 0 to 4 sets column 2. The first and last offset
        /// columns keep their values.
        /// </summary>
        private void RollingMedian_float(Matrix<float> mmNewMatrix, Matrix<float>mmMatrix, int row, int medianLength)
        {
            int offset = (medianLength - 1) / 2;
            // Only odd lengths up to 51 are handled here. Any other length is logged, and nothing
            // is written for the row.
            if (medianLength > 51 || medianLength % 2 == 0)
            {
                Logger.AddLog("Error using RollingMedian_float", true);
                return;
            }

            for (int col = 0; col <= mmMatrix.cols - medianLength; col++)
            {
                // MedianIdx_float skips zero cells and returns -1 when the window holds none, so
                // an all-empty window writes 0.
                int medianIdx = MedianIdx_float(row, col, medianLength, mmMatrix);
                if (medianIdx >= 0 && col + medianIdx < mmMatrix.cols)
                {
                    mmNewMatrix.data[row][col + offset] = mmMatrix.data[row][col + medianIdx];
                }
                else
                {
                    mmNewMatrix.data[row][col + offset] = 0.0f;
                }
            }
            for (int col = 0; col < offset; col++)
            {
                mmNewMatrix.data[row][col] = mmMatrix.data[row][col];
            }
            for (int col = mmMatrix.cols - offset; col < mmMatrix.cols; col++)
            {
                mmNewMatrix.data[row][col] = mmMatrix.data[row][col];
            }
        }
        /// <summary>
        /// Copies the row and sorts it with an exchange sort, ascending or descending; sortedArray
        /// must hold at least cols values.
        /// </summary>
        private void Sort_float(float[] sortedArray, int row, Matrix<float> mmMatrix, bool bSortOrderAscending)
        {
            float tempVal;
            for (int col = 0; col < mmMatrix.cols; col++)
            {
                sortedArray[col] = mmMatrix.data[row][col];
            }
            tempVal = 0.0f;
            if (bSortOrderAscending)
            {
                for (int i = 0; i < mmMatrix.cols; i++)
                {
                    for (int j = i + 1; j < mmMatrix.cols; j++)
                    {
                        if (sortedArray[j] < sortedArray[i])
                        {
                            tempVal = sortedArray[i];
                            sortedArray[i] = sortedArray[j];
                            sortedArray[j] = tempVal;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < mmMatrix.cols; i++)
                {
                    for (int j = i + 1; j < mmMatrix.cols; j++)
                    {
                        if (sortedArray[j] > sortedArray[i])
                        {
                            tempVal = sortedArray[i];
                            sortedArray[i] = sortedArray[j];
                            sortedArray[j] = tempVal;
                        }
                    }
                }
            }

        }
        private void CalcBinaryImage(Matrix<byte>binMatrix, Matrix<float> mmMatrix, int[]roiStartRow, int[] roiEndRow, AnalysisSettings analysisSettings)
        {
            // Three averaging passes over a window of XScaleForHH(180) = ceil(180 × 100 / 1160) =
            // 16 columns.
            int W = 3;
            int WINDOW_SIZE = (int)XScaleForHH(180);
            double yshift = analysisSettings.binImage.yShift;

            ThresholdTR_Avg(binMatrix, mmMatrix, roiStartRow, roiEndRow, W, WINDOW_SIZE, yshift, analysisSettings);
        }
        private void ThresholdTR_Avg(Matrix<byte> binMatrix, Matrix<float> mmMatrix, int[] roiStartRow, int[] roiEndRow, int iterations, int windowSize, double yShift, AnalysisSettings analysisSettings)
        {
            Matrix<float> mmThreshold;
            // The surface is estimated on a copy, because CalcSurfaceEx writes into the matrix it
            // receives.
            Matrix<float> mmNewMatrix = mmMatrix.Clone();
            // IsSlowScan selects which surface estimate is used; both return the surface already
            // lowered by yShift.
            if (analysisSettings.IsSlowScan)
            {
                mmThreshold = this.CalcSurfaceFavorHighValues(mmNewMatrix, roiStartRow, roiEndRow, iterations, windowSize, yShift);
            }
            else
            {
                mmThreshold = this.CalcSurfaceEx(mmNewMatrix, roiStartRow, roiEndRow, iterations, windowSize, yShift);
            }
            // The threshold is compared with the unchanged heights.
            Thresh(binMatrix, mmMatrix, mmThreshold, roiStartRow, roiEndRow);

            if (!analysisSettings.misc.bWinterMode)
            {
                // Get from the middle of the ROI in mm Height matrix
                int midRow = mmMatrix.rows / 2;
                // Every row inside the data shares the same bounds, so the middle row stands for
                // all of them. If the middle row lies outside the data rows, both bounds are 0.
                int leftRoi = roiStartRow[midRow];
                int rightRoi = roiEndRow[midRow];
                // shoulderDiscard is a fraction of the bound width: 0.1 of 180 columns gives 18.
                int shoulderDiscard = (int) (analysisSettings.roi.shoulderDiscard * (rightRoi - leftRoi));

                FavorVerticalDensity(binMatrix, leftRoi, rightRoi, shoulderDiscard);
            }
        }
        /// <summary>
        /// Marks 1 where a height lies below the surface threshold and 0 elsewhere, with both
        /// bounds included. Rows whose start equals their end (those outside the data) are not
        /// touched.
        /// </summary>
        private void Thresh(Matrix<byte> binMatrix, Matrix<float> mmMatrix, Matrix<float> threshold, int[] roiStartRow, int[] roiEndRow)
        {
            for (int r = 0; r < mmMatrix.rows; r++)
            {
                int roiStart = roiStartRow[r];
                int roiEnd = roiEndRow[r];
                if (roiStart != roiEnd)
                {
                    for (int c = roiStart; c <= roiEnd; c++)
                    {
                        // With a threshold of 7.7, a cell at 7.0 becomes 1 and a cell at 8.3
                        // becomes 0.
                        if (mmMatrix.data[r][c] < threshold.data[r][c])
                        {
                            binMatrix.data[r][c] = 1;
                        }
                        else
                        {
                            binMatrix.data[r][c] = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps only the column bands where many rows are marked. A column marked in at least 55 %
        /// of the estimated rows seeds a band. The band grows to each side while columns stay at 40
        /// % or more, and also takes in the first column below that. Bands are then cut back at the
        /// shoulders. When more than one band remains, every column outside them is cleared in the
        /// binary image.
        /// </summary>
        private void FavorVerticalDensity(Matrix<byte>binMatrix, int roiLeft, int roiRight, int shoulderDiscard)
        {
            int[] distVertPts = new int[binMatrix.cols];

            for (int row = 0; row < binMatrix.rows; row++)
            {
                for (int col = 0; col < distVertPts.Length; col++)
                {
                    if (binMatrix.data[row][col] > 0)
                    {
                        distVertPts[col]++;
                    }

                }
            }
            int[] correctedVertDist = new int[binMatrix.cols];
            // The estimated row count is the row count less 16: 116 rows give 100, so a seed needs
            // 55 marked rows and growth needs 40.
            int rowEst = binMatrix.rows - 9 - 7;

            // Vertical Points to consider for preservation
            int vertEstHigh = rowEst * 55 / 100;
            int vertEstLow = rowEst * 40 / 100;
            for (int col = 0; col < distVertPts.Length; col++)
            {
                if (distVertPts[col] >= vertEstHigh)
                {
                    correctedVertDist[col] = 1;
                    for (int i = col - 1; i >= 0; i--)
                    {
                        if (distVertPts[i] >= vertEstLow)
                        {
                            correctedVertDist[i] = 1;
                        }
                        else
                        {
                            correctedVertDist[i] = 1;
                            break;
                        }
                    }
                    for (int i = col + 1; i < distVertPts.Length; i++)
                    {
                        if (distVertPts[i] >= vertEstLow)
                        {
                            correctedVertDist[i] = 1;
                        }
                        else
                        {
                            correctedVertDist[i] = 1;
                            break;
                        }
                    }

                }
            }

            // When a band crosses the left shoulder line, clearing starts at that band's outer
            // edge, so the band stays. Otherwise, everything from the shoulder line outward is
            // cleared.
            int leftShoulder = roiLeft + shoulderDiscard;
            if (correctedVertDist[leftShoulder] == 1)
            {
                for (int i = leftShoulder; i >= 0; i--)
                {
                    if (correctedVertDist[i] == 0)
                    {
                        leftShoulder = i;
                        break;
                    }
                }
            }
            // Clear all the outliers to the left outside shoulder discard
            for (int i = leftShoulder; i >= 0; i--)
            {
                correctedVertDist[i] = 0;
            }

            // The same rule applies on the right side, walking toward the last column.
            int rightShoulder = roiRight - shoulderDiscard;
            if (correctedVertDist[rightShoulder] == 1)
            {
                for (int i = rightShoulder; i < binMatrix.cols; i++)
                {
                    if (correctedVertDist[i] == 0)
                    {
                        rightShoulder = i;
                        break;
                    }
                }
            }
            // Clear all the outliers to the right outside the shoulder discard
            for (int i = rightShoulder; i < binMatrix.cols; i++)
            {
                correctedVertDist[i] = 0;
            }

            // Crop outliers that are outside the 1st and last treads
            bool bIsInTread = false;
            // Counts the separate bands left after the shoulder cuts.
            int nTreadsDetected = 0;
            for (int i = 0; i < correctedVertDist.Length; i++)
            {
                if (!bIsInTread && correctedVertDist[i] == 1)
                {
                    nTreadsDetected++;
                    bIsInTread = true;
                }
                else if (bIsInTread && correctedVertDist[i] == 0)
                {
                    bIsInTread = false;
                }
            }
            // With a single band, or none, the binary image keeps all its columns.
            if (nTreadsDetected > 1)
            {
                for (int i = 0; i < correctedVertDist.Length; i++)
                {
                    if (correctedVertDist[i] == 0)
                    {
                        for (int j = 0; j < binMatrix.rows; j++)
                        {
                            binMatrix.data[j][i] = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Surface estimate for slow scans. Each nonzero cell becomes the mean of itself and the
        /// positive heights among up to windowSize columns on each side, within the row's bounds.
        /// Each pass works on the previous pass's result. After the last pass, yShift is taken off
        /// every value larger than it. Cells without a reading stay 0.
        /// </summary>
        private Matrix<float> CalcSurfaceFavorHighValues(Matrix<float> mmSrc, int[] roiStartRow, int[] roiEndRow, int iterations, int windowSize, double yShift)
        {
            float recordedData;

            Matrix<float> mmTemp = new Matrix<float>(mmSrc.rows, mmSrc.cols);
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                for (int r = 0; r < mmSrc.rows; r++)
                {
                    for (int c = roiStartRow[r]; c <= roiEndRow[r]; c++)
                    {
                        if (mmSrc.data[r][c] != 0)
                        {
                            List<float> lstAverageValues = new List<float>();
                            recordedData = mmSrc.data[r][c];
                            lstAverageValues.Add(recordedData);

                            int iPixelCount = 0;
                            for (int vindex = c - 1; vindex >= roiStartRow[r]; vindex--)
                            {
                                // The window counts positions, so empty cells use up window
                                // without adding to the mean.
                                if (iPixelCount++ >= windowSize)
                                {
                                    break;
                                }
                                else
                                {
                                    recordedData = mmSrc.data[r][vindex];
                                    if (recordedData > 0)
                                    {
                                        lstAverageValues.Add(recordedData);
                                    }
                                }
                            }

                            iPixelCount = 0;
                            for (int vindex = c + 1; vindex <= roiEndRow[r]; vindex++)
                            {
                                if (iPixelCount++ >= windowSize)
                                {
                                    break;
                                }
                                else
                                {
                                    recordedData = mmSrc.data[r][vindex];
                                    if (recordedData > 0)
                                    {
                                        lstAverageValues.Add(recordedData);
                                    }
                                }
                            }

                            mmTemp.data[r][c] = lstAverageValues.Average();
                        }
                    }

                    if (iteration == iterations - 1)
                    {
                        int iLeftRowOfRoi = roiStartRow[r];
                        int iRightRowOfRoi = roiEndRow[r];
                        for (int c = iLeftRowOfRoi; c <= iRightRowOfRoi; c++)
                        {
                            // avoid negative depths
                            if (mmTemp.data[r][c] > yShift)
                            {
                                // Lowering the surface by yShift means a cell must lie more than
                                // yShift below the local mean to be marked. Values no larger than
                                // yShift are kept, so the threshold never goes negative.
                                mmTemp.data[r][c] = mmTemp.data[r][c] - (float)yShift;
                            }
                        }
                    }
                }

                // The next pass averages these results, not the raw heights.
                mmSrc = mmTemp.Clone();
            }

            return mmTemp;
        }
        /// <summary>
        /// Surface estimate for normal scans, row by row. A moving average is taken, cells more
        /// than yShift below it are raised to it, and the average is taken again, iterations times,
        /// so low cells pull the surface down less with each pass. yShift is then subtracted from
        /// the final average wherever it exceeds yShift. The raised cells are written into mmSrc.
        /// </summary>
        private Matrix<float> CalcSurfaceEx(Matrix<float>mmSrc, int[]roiStartRow, int[]roiEndRow, int iterations, int windowSize, double yShift)
        {
            Matrix<float> threshold = new Matrix<float>(mmSrc.rows, mmSrc.cols);
            for (int row=0; row < mmSrc.rows; row++)
            {
                int length = roiEndRow[row] - roiStartRow[row];
                // A threshold of 0 makes MovingAverageThreshold_float average only positive
                // heights.
                float threshVal = 0.0f;
                int start = roiStartRow[row];
                int nElements = roiEndRow[row] - roiStartRow[row];
                for (int iteration = 0; iteration < iterations; iteration++)
                {
                    MovingAverageThreshold_float(threshold, mmSrc, row, start, length, windowSize, threshVal);
                    for (int col = 0; col < nElements; col++)
                    {
                        // With an average of 8.0 and a yShift of 0.5, a cell at 6.0 is raised to
                        // 8.0, while a cell at 7.8 stays as it is.
                        if (mmSrc.data[row][start + col] > 0.0f && mmSrc.data[row][start + col] < threshold.data[row][start + col] - yShift)
                        {
                            mmSrc.data[row][start + col] = threshold.data[row][start + col];
                        }
                    }
                }
                nElements = roiEndRow[row] - roiStartRow[row];
                for(int col = 0; col < nElements; col++)
                {
                    // Avoid negative depths
                    if (threshold.data[row][start + col] > yShift)
                    {
                        threshold.data[row][start + col] -= (float)yShift;
                    }
                }
            }
            return threshold;
        }
        /// <summary>
        /// Writes the mean of the values above thresh in a window around each cell, for cells at
        /// least offset from both ends of the range; other cells keep their earlier value. For a
        /// window size of 16, offset is 7 and isEven is 1, so the window runs from i - 7 to i + 7,
        /// which is 15 cells. A window with no value above thresh gives thresh itself.
        /// </summary>
        private void MovingAverageThreshold_float(Matrix<float> threshold, Matrix<float> mmSrc, int row, int colStart, int nElements, int windowSize, float thresh)
        {
            int isEven = (windowSize % 2 == 0) ? 1 : 0;
            int offset = (windowSize - 1) / 2;
            int dataCount;
            for (int i = offset; i < (nElements - offset); i++)
            {
                float sum = 0.0f;
                dataCount = 0;
                for (int j = i - offset; j < (i + offset + isEven); j++)
                {
                    if (mmSrc.data[row][colStart + j] > thresh)
                    {
                        sum += mmSrc.data[row][colStart + j];
                        dataCount++;
                    }
                }
                if (dataCount > 0)
                {
                    threshold.data[row][colStart + i] = sum / dataCount;
                }
                else
                {
                    threshold.data[row][colStart + i] = thresh;
                }
            }
        }
        /// <summary>
        /// Computes ceil(value × 100 / 1160): 180 gives 16, 46 gives 4 and 10 gives 1, so a setting
        /// of 1 or more never scales below 1.
        /// </summary>
        private double XScaleForHH (int valueToScale)
        {
            double sensorConversionFactor = (double)100 / 1160;

            return (Math.Ceiling(valueToScale * sensorConversionFactor));
        }
        /// <summary>
        /// Groups the nonzero columns of the skeleton histogram into boxes, each spanning a column
        /// range and a count range. A column joins the first box that contains it. It also joins a
        /// box that lies within xTol columns and whose count range holds its count or comes within
        /// yTol of it; the box then grows to take it in. Otherwise the column opens a new box. size
        /// counts the columns taken in, and accumulator sums their counts.
        /// </summary>
        private List<CodeBookInt> CalcCodeBookForSkelHist(int[] skelHistogram, AnalysisSettings analysisSettings)
        {
            // Both tolerances are scaled like every width: an xTol of 35 gives ceil(3.02) = 4
            // columns.
            int xTol = (int)XScaleForHH(analysisSettings.codeBookGeneration.xTol);
            int yTol = (int)XScaleForHH(analysisSettings.codeBookGeneration.yTol);

            bool isNewCode = true;
            int codeBookCount = 0;
            List<CodeBookInt> codeBooks = new List<CodeBookInt>();

            for (int i = 0; i < skelHistogram.Length; i++)                       // go through each column of the skeleton histogram
            {
                if (skelHistogram[i] != 0)
                {
                    isNewCode = true;
                    // Columns arrive in rising order, so a new column always lies to the right of
                    // every box. Only growth to the right, within xTol columns, can match.
                    for (int j = 0; j < codeBooks.Count; j++)                                  // check against all the present code books
                    {
                        if (i <= codeBooks[j].xMax && i >= codeBooks[j].xMin
                            && skelHistogram[i] <= codeBooks[j].yMax && skelHistogram[i] >= codeBooks[j].yMin)
                        {
                            codeBooks[j].size++;
                            codeBooks[j].accumulator += skelHistogram[i];
                            isNewCode = false;
                            break;
                        }
                        else if (i <= codeBooks[j].xMin && (codeBooks[j].xMin - i) <= xTol)
                        {
                            if (skelHistogram[i] <= codeBooks[j].yMax && skelHistogram[i] >= codeBooks[j].yMin)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (skelHistogram[i] > codeBooks[j].yMax && (skelHistogram[i] - codeBooks[j].yMax) < yTol)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].yMax = skelHistogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (skelHistogram[i] < codeBooks[j].yMin && Math.Abs(skelHistogram[i] - codeBooks[j].yMin) < yTol)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].yMin = skelHistogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                        }
                        else if (i >= codeBooks[j].xMax && Math.Abs(i - codeBooks[j].xMax) <= xTol)
                        {
                            if (skelHistogram[i] <= codeBooks[j].yMax && skelHistogram[i] >= codeBooks[j].yMin)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (skelHistogram[i] > codeBooks[j].yMax && Math.Abs(skelHistogram[i] - codeBooks[j].yMax) < yTol)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].yMax = skelHistogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (skelHistogram[i] < codeBooks[j].yMin && Math.Abs(skelHistogram[i] - codeBooks[j].yMin) < yTol)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].yMin = skelHistogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += skelHistogram[i];
                                isNewCode = false;
                                break;
                            }
                        }
                    }
                    if (isNewCode)
                    {
                        codeBooks.Add(new CodeBookInt());
                        codeBooks[codeBookCount].xMax = i;
                        codeBooks[codeBookCount].xMin = i;
                        codeBooks[codeBookCount].yMin = skelHistogram[i];
                        codeBooks[codeBookCount].yMax = skelHistogram[i];
                        codeBooks[codeBookCount].accumulator = skelHistogram[i];
                        codeBooks[codeBookCount].size = 1;
                        codeBookCount++;
                    }
                }
            }

            return codeBooks;

        }
        /// <summary>
        /// Turns the codebooks into column ranges in roiStart and roiEnd. With 2 to 6 codebooks,
        /// each codebook gives one range, widened on both sides. In every other case, and always
        /// when a cross tread pattern is forced, the span between the first and last nonzero
        /// histogram columns is cut into three equal ranges. Returns 0 only when that span cannot
        /// be found, and 1 otherwise.
        /// </summary>
        private int CalcRoiCodebooks(List<CodeBookInt> codeBooks, int nzCountBefore, int nzCountAfter, List<int> roiStart, List<int> roiEnd, int[] skelHistogram, Matrix<byte>skelImage, int[] skelHistogramClone, AnalysisSettings analysisSettings)
        {
            int nDetectedRegions = 0;
            int detectFlag = 0;
            int roiCount = 0;


            // Between code books and cross_tread_pattern to force in "forceGuessCutsConstantNRegions"
            if (analysisSettings.misc.bForceCrossTreadPattern == false)
            {
                // Flag 1 needs the processed histogram to keep fewer than half of the nonzero
                // columns, and 3 to 6 codebooks. Flags 0 and 1 then take the same path below.
                if (nzCountBefore > nzCountAfter * 2 && codeBooks.Count >= 3 && codeBooks.Count <= 6)
                {
                    detectFlag = 1;
                }
                else if (codeBooks.Count >= 2 && codeBooks.Count <= 6)
                {
                    detectFlag = 0;
                }
                else
                {
                    // Fewer than 2 or more than 6 codebooks, including none left by
                    // ProcessCodeBookForSkelHist, fall back to the three-way split.
                    detectFlag = 2;
                }
            }
            else
            {
                detectFlag = 2;
            }

            int maxRoiCount = 0;
            if (detectFlag == 0 || detectFlag == 1)
            {
                int roiStart_offset = 36;
                int roiEnd_offset = 46;
                // Both widenings scale to 4 columns: ceil(36 × 100 / 1160) = 4 and ceil(46 × 100 /
                // 1160) = 4. So a codebook over columns 50 to 60 gives the range 46 to 64.
                roiStart_offset = (int)XScaleForHH(roiStart_offset);
                roiEnd_offset = (int)XScaleForHH(roiEnd_offset);
                nDetectedRegions = codeBooks.Count;

                foreach (CodeBookInt codeBook in codeBooks)
                {
                    // Presumably StartRoi and EndRoi here are to cover the possibility of missing out on some bit of tread
                    roiStart.Add(codeBook.xMin - roiStart_offset);
                    roiEnd.Add(codeBook.xMax + roiEnd_offset);
                }
                maxRoiCount = roiStart.Count;
                for (int i = 0; i < maxRoiCount; i++)
                {
                    // Widened ranges are clamped to the histogram's columns.
                    roiStart[i] = roiStart[i] < 0 ? 0 : roiStart[i];
                    roiEnd[i] = roiEnd[i] >= skelHistogram.Length ? skelHistogram.Length - 1 : roiEnd[i];
                }
            }
            else if (detectFlag == 2) // forceCutsBool
            {
                // The forced split always makes three ranges.
                nDetectedRegions = 3;

                for (roiCount = 0; roiCount < nDetectedRegions; roiCount++)
                {
                    roiStart.Add(0);
                    roiEnd.Add(0);
                }
                int i = 0;
                int j = skelHistogram.Length - 1;

                // Walks in from both ends at once, taking the first nonzero column from the left
                // as the start and the first from the right as the end. The value 0 stands for
                // "not found", so a nonzero column 0 does not count.
                while (i < skelHistogram.Length)
                {
                    if (skelHistogram[i] != 0 && roiStart[0] == 0)
                    {
                        roiStart[0] = i;
                    }
                    if (skelHistogram[j] != 0 && roiEnd[2] == 0)
                    {
                        roiEnd[2] = j;
                    }
                    ++i;
                    --j;
                }
                // With no skeleton data, the codebooks are cleared and no ranges are made.
                if (roiStart[0] == 0 || roiEnd[2] == 0)
                {
                    if (codeBooks.Count > 0)
                    {
                        codeBooks.Clear();
                    }
                    return 0;
                }
                else
                {
                    // Makes three equal parts with a one-column gap between them. Start 10 and end
                    // 100 give inc 30, starts 10, 41 and 72, and ends 39, 70 and 100.
                    int inc = (roiEnd[2] - roiStart[0]) / 3;
                    roiStart[1] = roiStart[0] + inc + 1;
                    roiStart[2] = roiStart[1] + inc + 1;
                    roiEnd[0] = roiStart[0] + inc - 1;
                    roiEnd[1] = roiStart[1] + inc - 1;
                }

            }

            return 1;

        }
        /// <summary>
        /// Counts the skeleton points in each column, over all rows.
        /// </summary>
        private int[] CalcSkeletonHistogram(Matrix<byte> skelMatrix)
        {
            int[] skelHistogram = new int[skelMatrix.cols];

            // For each row in the skeleton image counts the number of skeleton points in each column
            for (int r = 0; r < skelMatrix.rows; r++)
            {
                for (int c = 0; c < skelMatrix.cols; c++)
                {
                    if (skelMatrix.data[r][c] > 0)
                    {
                        skelHistogram[c]++;
                    }
                }
            }
            return skelHistogram;
        }
        /// <summary>
        /// Finds the runs of 1s in each row of the binary image and marks the centre of each run
        /// whose width is plausible. The width limits come from settings multiplied by xResInv and
        /// scaled by XScaleForHH: a minTreadWidth of 3 gives XScaleForHH(30) = 3 columns. xResInt
        /// is XScaleForHH(10) = 1, so a single 0 cell closes a run.
        /// </summary>
        void CalcSkeletonImage(Matrix<byte> skelMatrix, Matrix<byte> binMatrix, AnalysisSettings analysisSettings)
        {
            int minTreadWidth = (int)XScaleForHH((int)(analysisSettings.skeletonProcessing.minTreadWidth * xResInv));
            int maxTreadWidth = (int)XScaleForHH((int)(analysisSettings.skeletonProcessing.maxTreadWidth * xResInv));
            int nThreshold = (int)XScaleForHH( analysisSettings.skeletonProcessing.nThreshold * xResInv);
            int xResInt = (int)XScaleForHH(xResInv);

            // At most 50 runs per row are kept.
            int iMaxNumOfEachRoi = 50;
            int numOfRegions = 0;
            int rows = binMatrix.rows;
            int[] iNumOfGrooves = new int[rows];
            List<int[]> iLeftX = new List<int[]>();
            List<int[]> iRightX = new List<int[]>();

            for (int r = 0; r < rows; r++)
            {
                iLeftX.Add(new int[iMaxNumOfEachRoi]);
                iRightX.Add(new int[iMaxNumOfEachRoi]);


                // nThreshold is the shortest run that ArrRoi_uchar records.
                iNumOfGrooves[r] = ArrRoi_uchar(iLeftX[r], iRightX[r], binMatrix, r, 0, binMatrix.cols, nThreshold, xResInt, iMaxNumOfEachRoi);
            }

            for (int r = 0; r < rows; r++)
            {
                if (iNumOfGrooves[r] > 0)
                {
                    int roiCount = 0;
                    int withinRoiMargins = 0;
                    for (; roiCount < iNumOfGrooves[r]; roiCount++)
                    {
                        // Runs starting at column 0, or outside the width limits, are dropped.
                        // Later runs move down one slot and the same slot is checked again, so
                        // iNumOfGrooves ends as the count of runs kept.
                        int rowWidth = iRightX[r][roiCount] - iLeftX[r][roiCount];

                        // remove if incorrect scaling
                        if (iLeftX[r][roiCount] == 0 || iRightX[r][roiCount] == 0 || rowWidth > maxTreadWidth || rowWidth < minTreadWidth)
                        {
                            for (int i = roiCount; i < iNumOfGrooves[r] && i < iMaxNumOfEachRoi - 1; i++)
                            {
                                iLeftX[r][i] = iLeftX[r][i + 1];
                                iRightX[r][i] = iRightX[r][i + 1];
                            }
                            iNumOfGrooves[r]--;
                            roiCount--;
                        }
                        else
                        {
                            iLeftX[r][withinRoiMargins] = iLeftX[r][roiCount];
                            iRightX[r][withinRoiMargins] = iRightX[r][roiCount];
                            withinRoiMargins++;
                        }
                    }
                }
            }
            for (int r = 0; r < rows; r++)
            {
                for (int i = 0; i < iNumOfGrooves[r]; i++)
                {
                    // The centre is rounded with Convert.ToInt32, which rounds halves to even:
                    // start 10 and end 13 give 11.5 and column 12, and start 10 and end 15 give
                    // 12.5, also column 12.
                    int index = Convert.ToInt32((iLeftX[r][i] + iRightX[r][i]) / 2.0);
                    // Only a centre that is itself marked in the binary image becomes a skeleton
                    // point.
                    if (binMatrix.data[r][index] != 0)
                    {
                        skelMatrix.data[r][index] = 1;
                        numOfRegions++;
                    }
                }
            }
        }
        /// <summary>
        /// The same run search as ArrRoi_float, on a binary row read from col. roiEnds holds the
        /// first 0 after each run, gaps shorter than nBlack join runs, and runs shorter than nWhite
        /// are not recorded. A final run too short to record ends the search.
        /// </summary>
        private int ArrRoi_uchar(int[] roiStarts, int[] roiEnds, Matrix<byte> binMatrix, int row, int col, int nElem, int nWhite, int nBlack, int maxNRoi)
        {
            int lastEnd = nElem - 1;
            int nRoi = 0;
            int offset = 0;
            int start = 0;
            int b = 0;
            int w = 0;
            int nElementsRemaining = nElem;
            int nBlackRemaining = 0;

            start = White_uchar_byRow(binMatrix, row, col + offset, nElementsRemaining);
            if (0 > start)
            {
                return nRoi;
            }
            offset = start + 1;
            while (maxNRoi > nRoi && lastEnd > offset)
            {
                // search for black to end the roi
                nBlackRemaining = nElem - offset;
                b = Black_uchar_byRow(binMatrix, row, col + offset, nBlackRemaining);
                if (0 > b && binMatrix.data[row][nElem - 1] != 0)
                {
                    b = nBlackRemaining;
                }
                b = b + offset;
                offset = b + 1;
                nElementsRemaining = nElem - offset;

                // search for white to start the roi
                w = White_uchar_byRow(binMatrix, row, col + offset, nElementsRemaining);
                if (0 > w)
                {
                    // no additional white points
                    // -> check roi-length
                    if (nWhite > b - start)
                    {
                        // length < nWhite -> delete roi
                        break;
                    }
                    // length > nWhite -> accept roi
                    roiStarts[nRoi] = start;
                    roiEnds[nRoi] = b;
                    nRoi++;
                    break;
                }
                w = w + offset;
                offset = w + 1;

                if (nBlack <= w - b)
                {
                    if (nWhite <= b - start)
                    {
                        // length > nWhite -> accept roi
                        roiStarts[nRoi] = start;
                        roiEnds[nRoi] = b;
                        nRoi++;
                    }
                    start = w;
                }
            }

            if (start > 0 && nRoi == 0)
            {
                b = b > 0 ? b : nElem;
                roiStarts[nRoi] = start;
                roiEnds[nRoi] = b;
                nRoi++;
            }
            return nRoi;
        }
        /// <summary>
        /// Measures a depth at every skeleton point inside each column range. From the point, it
        /// walks left and then right through the groove's 1s to its edges, and on through the 0s
        /// beside them to find the surface on each side. It then compares a surface height from
        /// both sides with the lowest groove cell. The result holds one list per range, in range
        /// order, of points with the column of that lowest cell, the row, the edge-to-edge width
        /// and the depth.
        /// </summary>
        private List<List<PointAndDepth>> CalcTreadDepths(Matrix<byte>binMatrix, Matrix<byte>skelMatrix, Matrix<float>mmFlMatrix, int[]roiStart, int[]roiEnd, AnalysisSettings analysisSettings)
        {
            Matrix<double> mmMatrix = this.FloatToDouble(mmFlMatrix);
            Rectangle<int> Roi = new Rectangle<int>(0,0,mmFlMatrix.cols, mmFlMatrix.rows);

            // Scan limits are settings scaled to columns: a maxTyreScan of 50 gives (int)(50 ×
            // 1.8) = 90, and XScaleForHH(90) = 8 columns.
            int maxTyreScan = (int)XScaleForHH( (int)(analysisSettings.search.maxTyreScan * 1.8));
            int maxGrooveScan = (int)XScaleForHH( (int)(analysisSettings.search.maxGrooveScan * 5 * 1.8));
            double grooveMaxDepth = analysisSettings.grooves.grooveMaxDepth;
            int grooveMinWidth = analysisSettings.grooves.grooveMinWidth;
            int grooveMaxWidth = (int)XScaleForHH((int)(analysisSettings.grooves.grooveMaxWidth *  6 * 1.8));
            double minValidWidthRatio = analysisSettings.miscCalcs.MinValidWidthRatio;
            int moveAwayDistance = (int)XScaleForHH((int)(analysisSettings.miscCalcs.moveAwayDistance * 1.8));
            int numPtsToCalcMean = (int)XScaleForHH(analysisSettings.miscCalcs.numPtsToCalcMean);

            int serialCountRegion = roiStart.Length;
            List<List<PointAndDepth>> pointsAndDepths = new List<List<PointAndDepth>>();

            for (int i = 0; i < serialCountRegion; i++)
            {
                bool edgeFound = false;

                int iCount = 0;
                int tyreCount = 0;

                lock (pointsAndDepths)
                {
                    pointsAndDepths.Add(new List<PointAndDepth>());
                }
                for (int j = Roi.y; j < Roi.height + Roi.y; j++)
                {
                    for (int k = roiStart[i]; k < roiEnd[i]; k++)
                    {
                        // Fresh buffers are made for each column. The loops that fill them cap
                        // groove cells at 199 and surface cells at 399.
                        List<PointAndDepth> groovePoints = new List<PointAndDepth>();
                        for (int p = 0; p < 200; p++)
                        {
                            groovePoints.Add(new PointAndDepth());
                        }
                        List<PointAndDepth> surfacePoints = new List<PointAndDepth>();
                        for (int p = 0; p < 400; p++)
                        {
                            surfacePoints.Add(new PointAndDepth());
                        }
                        if (skelMatrix.data[j][k] == SV_PROC_BIN_VAL)
                        {
                            int kUsed = k;
                            int kCount = 0;
                            int kCount1 = 0;
                            int kCount2 = 0;
                            int grooveLeftIdx = -1;
                            int grooveRightIdx = -1;
                            int grooveLeftAwayIdx = -1;
                            int grooveRightAwayIdx = -1;
                            //for group left or right serach
                            for (int searchDir = 1; searchDir >= -1; searchDir -= 2)
                            {
                                // searchDir 1 walks left and -1 walks right. Each walk stops at
                                // the matrix border or when the step limit set by maxGrooveScan
                                // runs out.
                                edgeFound = false;
                                iCount = 0;
                                kUsed = k;
                                while (!edgeFound && iCount <= maxGrooveScan && kUsed > Roi.x + 1 && kUsed < Roi.width + Roi.x - 1)
                                {
                                    iCount++;
                                    kUsed -= searchDir;
                                    if (binMatrix.data[j][kUsed] == 0)
                                    {
                                        // The first 0 ends the groove, whose edge is the last 1
                                        // before it. The walk then goes on through 0s until the
                                        // next 1, the maxTyreScan limit or the border, and the
                                        // last cell before that bounds the surface on this side.
                                        edgeFound = true;
                                        if (searchDir == 1)
                                        {
                                            grooveLeftIdx = kUsed + 1;
                                        }
                                        else
                                        {
                                            grooveRightIdx = kUsed - 1;
                                        }
                                        tyreCount = 0;
                                        while (edgeFound && tyreCount <= maxTyreScan && kUsed > Roi.x + 1 && kUsed < Roi.x + Roi.width - 1)
                                        {
                                            tyreCount++;
                                            kUsed = kUsed - searchDir;
                                            if (binMatrix.data[j][kUsed] == 1 || tyreCount == maxTyreScan || kUsed == Roi.x + 1 || kUsed == Roi.width + Roi.x - 1)
                                            {
                                                if (searchDir == 1)
                                                {
                                                    grooveLeftAwayIdx = kUsed + 1;
                                                    break;
                                                }
                                                else
                                                {
                                                    grooveRightAwayIdx = kUsed - 1;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            kUsed = k;
                            int grooveCount = 0;
                            // All four edges must have been found, lie inside the matrix and be in
                            // order: outer left below inner left, and inner right below outer
                            // right. Otherwise the counts stay 0 and no depth is taken.
                            if (grooveLeftIdx > 0 && grooveRightIdx > 0 && grooveRightAwayIdx > 0 && grooveLeftAwayIdx > 0
                                && grooveLeftIdx < mmFlMatrix.cols - 1 && grooveRightIdx < mmFlMatrix.cols - 1 && grooveRightAwayIdx < mmFlMatrix.cols - 1 && grooveLeftAwayIdx < mmFlMatrix.cols - 1
                                && grooveLeftIdx > grooveLeftAwayIdx && grooveRightAwayIdx > grooveRightIdx)
                            {
                                double midValue = 0.0;
                                kCount = 0;
                                kCount1 = 0;
                                // Zero heights are skipped. kCount1 and kCount2 count the surface
                                // readings on the left and right, which are stored one after the
                                // other, left side first.
                                kCount2 = 0;
                                // tyre surface left of the groove
                                for (int i1 = grooveLeftAwayIdx; i1 < grooveLeftIdx && kCount < 399; i1++)
                                {
                                    surfacePoints[kCount].x = i1;
                                    surfacePoints[kCount].y = j;
                                    midValue = mmMatrix.data[j][i1];
                                    if (midValue != 0.0)
                                    {
                                        surfacePoints[kCount].depth = (float)midValue;
                                        kCount++;
                                        kCount1++;
                                    }
                                }
                                // tyre surface right of the groove
                                for (int i1 = grooveRightIdx + 1; i1 <= grooveRightAwayIdx && kCount < 399; i1++)
                                {
                                    surfacePoints[kCount].x = i1;
                                    surfacePoints[kCount].y = j;
                                    midValue = mmMatrix.data[j][i1];
                                    if (midValue != 0.0)
                                    {
                                        surfacePoints[kCount].depth = (float)midValue;
                                        kCount++;
                                        kCount2++;
                                    }
                                }
                                // groove bottom
                                grooveCount = 0;
                                // Readings across the groove itself, edges included.
                                for (int i1 = grooveLeftIdx; i1 <= grooveRightIdx && grooveCount < 199; i1++)
                                {
                                    groovePoints[grooveCount].x = i1;
                                    groovePoints[grooveCount].y = j;
                                    midValue = mmMatrix.data[j][i1];
                                    if (midValue != 0.0)
                                    {
                                        groovePoints[grooveCount].depth = (float)midValue;
                                        grooveCount++;
                                    }
                                }
                            }

                            double TestOne = 0.0;
                            double TestTwo = 0.0;
                            double[] TestLeft = new double[90];
                            double[] TestRight = new double[90];
                            // The moveAwayDistance readings nearest the groove are left out of
                            // both sides' samples; the left side is read from the groove outward.
                            for (int i1 = 0; i1 < kCount1 - moveAwayDistance; i1++)
                            {
                                TestLeft[i1] = surfacePoints[kCount1 - 1 - moveAwayDistance - i1].depth;
                                TestOne = TestOne + surfacePoints[kCount1 - 1 - moveAwayDistance - i1].depth;
                            }
                            for (int i1 = 0; i1 < kCount2 - moveAwayDistance; i1++)
                            {
                                TestRight[i1] = surfacePoints[kCount1 + moveAwayDistance + i1].depth;
                                TestTwo = TestTwo + surfacePoints[kCount1 + moveAwayDistance + i1].depth;
                            }
                            // TestOne and TestTwo are the plain means of those samples. Each
                            // sample is then sorted from high to low.
                            if (kCount1 - moveAwayDistance > 0) { TestOne = TestOne / (kCount1 - moveAwayDistance); }
                            if (kCount2 - moveAwayDistance > 0) { TestTwo = TestTwo / (kCount2 - moveAwayDistance); }
                            if (kCount1 - moveAwayDistance > 0) { Array.Sort(TestLeft, 0, kCount1 - moveAwayDistance); Array.Reverse(TestLeft, 0, kCount1 - moveAwayDistance); }
                            if (kCount2 - moveAwayDistance > 0) { Array.Sort(TestRight, 0, kCount2 - moveAwayDistance); Array.Reverse(TestRight, 0, kCount2 - moveAwayDistance); }
                            double TestLeftSum = 0.0;
                            double TestRightSum = 0.0;
                            double TestMHValue;
                            double TestLeftMean = 0.0;
                            double TestRightMean = 0.0;
                            // For each side, the highest value of its sample is found again among
                            // the side's readings and averaged with its two neighbours. Both sides
                            // need at least numPtsToCalcMean readings, or the surface height stays
                            // 0.
                            for (int i1 = 0; i1 < kCount; i1++)
                            {
                                if (kCount1 < numPtsToCalcMean || kCount2 < numPtsToCalcMean)
                                {
                                    break;
                                }
                                if (i1 < kCount1 && TestLeft[0] == surfacePoints[i1].depth)
                                {
                                    if (i1 > 0 && i1 < kCount1 - 1) { TestLeftSum = (surfacePoints[i1 - 1].depth + surfacePoints[i1].depth + surfacePoints[i1 + 1].depth) / 3.0f; }
                                    else if (i1 == 0) { TestLeftSum = (surfacePoints[i1 + 0].depth + surfacePoints[i1 + 1].depth + surfacePoints[i1 + 2].depth) / 3.0f; }
                                    else if (i1 == kCount1 - 1 && i1 >= 2) { TestLeftSum = (surfacePoints[i1 + 0].depth + surfacePoints[i1 - 1].depth + surfacePoints[i1 - 2].depth) / 3.0f; }
                                }
                                else if (i1 >= kCount1 && TestRight[0] == surfacePoints[i1].depth)
                                {
                                    if (i1 > kCount1 && i1 < kCount - 1) { TestRightSum = (surfacePoints[i1 - 1].depth + surfacePoints[i1 + 0].depth + surfacePoints[i1 + 1].depth) / 3.0f; }
                                    else if (i1 == kCount1) { TestRightSum = (surfacePoints[i1 + 0].depth + surfacePoints[i1 + 1].depth + surfacePoints[i1 + 2].depth) / 3.0f; }
                                    else if (i1 == kCount - 1 && i1 >= 2) { TestRightSum = (surfacePoints[i1 + 0].depth + surfacePoints[i1 - 1].depth + surfacePoints[i1 - 2].depth) / 3.0f; }
                                }
                            }
                            // The surface height beside the groove is the mean of the two smoothed
                            // side maxima.
                            TestMHValue = (TestLeftSum + TestRightSum) / 2.0;
                            // Despite their names, the "Mean" values hold the middle element of
                            // each sorted sample, that is, a median.
                            if (kCount1 - moveAwayDistance > 0) { TestLeftMean = TestLeft[(kCount1 - moveAwayDistance) / 2]; }
                            if (kCount2 - moveAwayDistance > 0) { TestRightMean = TestRight[(kCount2 - moveAwayDistance) / 2]; }
                            double minElem = 500.0;
                            int minElemIdx = -1;
                            // The lowest groove cell is looked for only with at least three groove
                            // readings. Otherwise minElem stays 500, the depth comes out negative
                            // and the point is refused.
                            if (grooveMinWidth >= 1 && grooveCount >= 3)
                            {
                                for (int ax = 0; ax < grooveCount; ax++)
                                {
                                    if (groovePoints[ax].depth < minElem) { minElem = groovePoints[ax].depth; minElemIdx = ax; }
                                }
                                // continue moves on to the next column.
                                if (minElemIdx < 0 || minElemIdx > grooveCount - 1) { minElem = 0.0; grooveCount = 0; continue; }
                            }
                            // A point is kept when each side's median lies within 4 of its mean
                            // and the two medians lie within 5 of each other. The groove must also
                            // have between grooveMinWidth and grooveMaxWidth readings, enough of
                            // them for its width, and a depth of at least 0 and below
                            // grooveMaxDepth. For example, side medians of 10.0 and 10.5 with
                            // means of 10.2 and 10.4, a surface height of 10.3 and a lowest cell
                            // of 4.1 give a depth of 6.2.
                            if (Math.Abs(TestLeftMean - TestOne) < 4.0 && Math.Abs(TestRightMean - TestTwo) < 4.0 && Math.Abs(TestLeftMean - TestRightMean) < 5.0
                                && grooveCount >= grooveMinWidth && grooveCount < grooveMaxWidth && grooveCount > minValidWidthRatio * (grooveRightIdx - grooveLeftIdx) && TestMHValue - minElem < grooveMaxDepth && TestMHValue - minElem >= 0.0 && grooveRightIdx - grooveLeftIdx >= 0)
                            {
                                pointsAndDepths[i].Add(new PointAndDepth(groovePoints[minElemIdx].x, j, (float)(grooveRightIdx - grooveLeftIdx), (float)(TestMHValue - minElem)));
                            }
                        }
                    }
                }
            }
            return pointsAndDepths;
        }
        /// <summary>
        /// Turns each range's points into TreadDepth values. A range with no points gets no list,
        /// so later indices count only ranges that have points.
        /// </summary>
        private List<List<TreadDepth>> PostCalcTreadDepths(List<List<PointAndDepth>> pointsAndDepths)
        {
            List<List<TreadDepth>> treadDepths = new List<List<TreadDepth>>();

            int regionNum = -1;

            for (int i = 0; i < pointsAndDepths.Count; i++)
            {
                for (int j = 0; j < pointsAndDepths[i].Count; j++)
                {
                    if (j == 0)
                    {
                        regionNum++;
                        treadDepths.Add(  new List<TreadDepth>() );
                    }
                    treadDepths[regionNum].Add(new TreadDepth(pointsAndDepths[i][j].depth, pointsAndDepths[i][j].width, pointsAndDepths[i][j].x, pointsAndDepths[i][j].y));
                }
            }

            return treadDepths;

        }
        /// <summary>
        /// Copies the heights into a double matrix of the same size.
        /// </summary>
        private Matrix<double> FloatToDouble(Matrix<float> flMatrix)
        {
            Matrix<double> dbMatrix = new Matrix<double>(flMatrix.rows, flMatrix.cols);
            for (int row = 0; row < flMatrix.rows; row++)
            {
                for (int col = 0; col < flMatrix.cols; col++)
                {
                    dbMatrix.data[row][col] = flMatrix.data[row][col];
                }
            }

            return dbMatrix;
        }

        /// <summary>
        /// Empty cell are filled so as to remove any small gaps in tread. This is required
        /// as it would fasle going to a subsequent processing step (Calculation of Skeleton Image)
        /// </summary>
        /// <param name="binMatrix"> Binary Image </param>
        private void CleanBinaryImage(Matrix<byte>binMatrix, AnalysisSettings.BinImage binImageSettings)
        {
            int nCols = binMatrix.cols;
            int[] roiStart = new int[nCols];
            int[] roiEnd = new int[nCols];

            // The minimum length is scaled like the other widths: a setting of 20 gives ceil(1.72)
            // = 2 columns.
            int minLengthOfFilling = (int) XScaleForHH(binImageSettings.removeSmallRowLengthsThreshold);

            // The runs are read and changed on a copy, which replaces binMatrix only when the
            // option is on.
            Matrix<byte> tempImage = binMatrix.Clone();

            if (binImageSettings.bRemoveSmallRowLengths)
            {
                for (int row = 0; row < tempImage.rows; row++)
                {
                    // The listed runs are runs of 0 cells, each running from a 0 to the next
                    // nonzero cell.
                    int sizeOfSerialSet = ArrRoi_uchar_row_col(roiStart, roiEnd, tempImage, row, 0, tempImage.cols, 1, 1, nCols, false);
                    for (int k = 0; k < sizeOfSerialSet; k++)
                    {
                        int lengthOfFilling = roiEnd[k] - roiStart[k];
                        if (lengthOfFilling < minLengthOfFilling)
                        {
                            for (int j = roiStart[k]; j < roiEnd[k]; j++)
                            {
                                tempImage.data[row][j] = 0;
                            }
                        }
                    }
                }
            }

            if (binImageSettings.bRemoveSmallRowLengths) { tempImage.CopyTo(binMatrix); }
        }
        /// <summary>
        /// Lists runs of 0 cells along a row, or down a column when bByCol is set, from col (or
        /// row) onward over nElem cells. Each run starts at a 0 and ends at the next nonzero cell.
        /// A run with no nonzero cell after it ends at nElem - 1.
        /// </summary>
        private int ArrRoi_uchar_row_col(int[] roiStarts, int[] roiEnds, Matrix<byte>binMatrix, int row, int col, int nElem, int nWhite, int nBlack, int maxNRoi, bool bByCol)
        {
            int lastEnd = nElem - 1;
            int nRoi = 0;
            int offset = 0;
            int w = 0;
            int b = 0;
            int nElementsRemaining = nElem;
            for (; maxNRoi > nRoi && lastEnd > offset; nRoi++)
            {
                // search for black to end the roi
                if (bByCol)
                {
                    b = Black_uchar_byCol(binMatrix, row + offset, col, nElementsRemaining);
                }
                else
                {
                    b = Black_uchar_byRow(binMatrix, row, col + offset, nElementsRemaining);
                }
                if (0 > b)
                {
                    return nRoi;
                }
                b = b + offset;
                offset = b + 1;
                nElementsRemaining = nElem - offset;
                //search for white to start the roi
                if (bByCol)
                {
                    w = White_uchar_byCol(binMatrix, row + offset, col, nElementsRemaining);
                }
                else
                {
                    w = White_uchar_byRow(binMatrix, row, col + offset, nElementsRemaining);
                }

                if (0 > w)
                {
                    //no additional white points
                    //-> accept roi
                    roiStarts[nRoi] = b;
                    roiEnds[nRoi] = nElem - 1;
                    nRoi++;
                    return nRoi;
                }
                w = w + offset;
                offset = w + 1;
                nElementsRemaining = nElem - offset;

                //accept roi
                roiStarts[nRoi] = b;
                roiEnds[nRoi] = w;
            }
            return nRoi;
        }
        /// <summary>
        /// Returns the offset from row to the first 0 down column col, or -1 when there is none.
        /// </summary>
        private int Black_uchar_byCol(Matrix<byte> binMatrix, int row, int col, int nElementsRemaining)
        {
            int pos = -1;
            for (int i = 0; i < nElementsRemaining; i++)
            {
                if (binMatrix.data[row + i][col] == 0)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }
        /// <summary>
        /// Returns the offset from row to the first nonzero cell down column col, or -1.
        /// </summary>
        private int White_uchar_byCol(Matrix<byte> binMatrix, int row, int col, int nElements)
        {
            int pos = -1;
            for (int i = 0; i < nElements; i++)
            {
                if (binMatrix.data[row + i][col] != 0)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Returns the offset from col to the first 0 along the row, or -1.
        /// </summary>
        private int Black_uchar_byRow(Matrix<byte> binMatrix, int row, int col, int nElements)
        {
            int pos = -1;
            for (int i = 0; i < nElements; i++)
            {
                if (binMatrix.data[row][col + i] == 0)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }
        /// <summary>
        /// Returns the offset from col to the first nonzero cell along the row, or -1.
        /// </summary>
        private int White_uchar_byRow(Matrix<byte> binMatrix, int row, int col, int nElementsRemaining)
        {
            int pos = -1;
            for (int i = 0; i < nElementsRemaining; i++)
            {
                if (binMatrix.data[row][col + i] != 0)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Bounds are inclusive: every loop over a Roi runs from Left to Right and from Top to
        /// Bottom, with both ends included.
        /// </summary>
        public class Roi
        {
            public int Left { get; set; }
            public int Right { get; set; }
            public int Top { get; set; }
            public int Bottom { get; set; }

            public Roi(int left, int right, int top, int bottom)
            {
                this.Left = left;
                this.Right = right;
                this.Top = top;
                this.Bottom = bottom;
            }
        }

        /// <summary>
        /// This method is run before any analysis is performed in order to remove unwanted data,
        /// such as any negative depths or any noisy parts of the scan. Anything that will adversely
        /// affect the performance of the depth analysis module. All of this is to be performed in 
        /// place on the incoming mm data matrix.
        /// </summary>
        public static void PreAnalysisCleanScan(Matrix<float> mmData)
        {
            // Set the cleaning bounds to within the data bounds
            Roi roi = GetDataBoundsROI(mmData);


            // Remove any uncaptured data and get ROI
            RemoveNegativeDepths(mmData, roi);

            // remove any noisy sides
            RemoveNoisyScanSides(mmData, roi);

            // clean the tyre patch/residue area.
            CleanTyrePatchArea(mmData, roi);

            // remove any large spikes
            RemoveLargeSpikes(mmData, roi);
        }
        /// <summary>
        /// Inside the roi, negative heights become 0, the value for no reading.
        /// </summary>
        public static void RemoveNegativeDepths(Matrix<float> mmData, Roi roi)
        {
            for (int r = roi.Top; r <= roi.Bottom; r++)
            {
                for (int c = roi.Left; c <= roi.Right; c++)
                {
                    if (mmData.data[r][c] < 0.0f)
                        mmData.data[r][c] = 0.0f;
                }
            }
        }

        /// <summary>
        /// Narrows the scan to the columns with real tread and crops the matrix to them. From each
        /// side, within a third of the width, it looks for the first column whose median is 15 or
        /// more and that has readings in at least 8 % of the rows. Then, within 50 columns, it
        /// looks for 10 columns in a row that have a median of 8 or less or too few readings; if it
        /// finds them, it moves on to the next qualifying column. Columns outside the new edges are
        /// zeroed, the matrix is cropped, and roi is reset to the cropped columns.
        /// </summary>
        public static void RemoveNoisyScanSides(Matrix<float> mmData, Roi roi)
        {
            int iLeftBlurArea = roi.Left;
            bool isBlurLeftFound = false;
            int iRightBlurArea = roi.Right;
            bool isBlurRightFound = false;

            float[] noiseSideBounds = GetColumnMedians(mmData, roi, false);       // compute the median of every column of ROI and store it in an array

            int maxNeighborHood = GetMaxColsToRemoveEachSideForNoise(roi);
            // A roi with rows 0 to 99 gives (int)(99 × 0.08) = 7 readings needed per column.
            int minDataPoints = (int)((roi.Bottom - roi.Top) * 0.08f);
            float[] countNonZero = new float[mmData.cols];
            for (int r = roi.Top; r <= roi.Bottom; r++)
            {
                for (int c = roi.Left; c <= roi.Right; c++)
                {
                    if(mmData.data[r][c] > 0)
                    {
                        countNonZero[c]++;
                    }
                }
            }
            //Find where blurs start actual point
            for (int c = iLeftBlurArea; c < roi.Right && c < roi.Left + maxNeighborHood; c++)
            {
                // Columns with a median of 15 or more move the edge inward. The search stops at
                // the first of them that has enough readings.
                if (noiseSideBounds[c] >= 15.0f)
                {
                    iLeftBlurArea = c;
                    if (countNonZero[c] >= minDataPoints) { break; }
                }
            }
            // The same search runs from the right edge inward.
            for (int c = iRightBlurArea; c > roi.Left && c > roi.Right - maxNeighborHood; c--)
            {
                if (noiseSideBounds[c] >= 15.0f)
                {
                    iRightBlurArea = c;
                    if (countNonZero[c] >= minDataPoints) { break; }
                }
            }
            // Find where 10 consecutive columns have been less than 8mm or have too few data points (Useful for images with negative depths because of shadows, or banding)

            int nConsecutive = 0;
            // The run of columns must reach xResInv, which is 10, before the edge moves.
            for (int c = iLeftBlurArea + 1; c < roi.Right && c < roi.Left + 50; c++)
            {
                if (noiseSideBounds[c] <= 8.0f || countNonZero[c] < minDataPoints)
                {
                    nConsecutive++;
                    if (nConsecutive < xResInv) { continue; }
                    iLeftBlurArea = c;
                    isBlurLeftFound = true;
                    break;
                }
                else { nConsecutive = 0; }
            }
            nConsecutive = 0;
            for (int c = iRightBlurArea - 1; c > roi.Left && c > roi.Right - 50; c--)
            {
                if (noiseSideBounds[c] <= 8.0f || countNonZero[c] < minDataPoints)
                {
                    nConsecutive++;
                    if (nConsecutive < xResInv) { continue; }
                    iRightBlurArea = c;
                    isBlurRightFound = true;
                    break;
                }
                else { nConsecutive = 0; }
            }
            // After such a run, the edge moves on to the next column with a median of 15 or more
            // and enough readings.
            if (isBlurLeftFound)
            {
                for (int c = iLeftBlurArea + 1; c < roi.Right && c < roi.Left + maxNeighborHood; c++)
                {
                    if (noiseSideBounds[c] >= 15.0f)
                    {
                        iLeftBlurArea = c;
                        if (countNonZero[c] >= minDataPoints) { break; }
                    }
                }
            }
            if (isBlurRightFound)
            {
                for (int c = iRightBlurArea - 1; c > roi.Left && c > roi.Right - maxNeighborHood; c--)
                {
                    if (noiseSideBounds[c] >= 15.0f)
                    {
                        iRightBlurArea = c;
                        if (countNonZero[c] >= minDataPoints) { break; }
                    }
                }
            }
            // Columns left of the new edge are cleared in every roi row.
            if (roi.Left != iLeftBlurArea)
            {
                for (int c = roi.Left; c < iLeftBlurArea; c++)
                {
                    for (int r = roi.Top; r <= roi.Bottom; r++) { mmData.data[r][c] = 0; }
                }
                roi.Left = iLeftBlurArea;
            }
            if (roi.Right != iRightBlurArea)
            {
                for (int c = iRightBlurArea + 1; c <= roi.Right; c++)
                {
                    for (int r = roi.Top; r <= roi.Bottom; r++) { mmData.data[r][c] = 0; }
                }
                roi.Right = iRightBlurArea;
            }

            // Crops to the new columns. Left and Right of roi then describe the cropped matrix,
            // while Top and Bottom stay as they were.
            Rectangle<int> cropROI = new Rectangle<int>(roi.Left, 0, roi.Right - roi.Left, mmData.rows);
            mmData.Crop(cropROI);
            roi.Left = 0;
            roi.Right = mmData.cols - 1;
        }
        /// <summary>
        /// A third of the roi width: columns 0 to 199 give 199 × 33 / 100 = 65.
        /// </summary>
        private static int GetMaxColsToRemoveEachSideForNoise(Roi roi)
        {
            int MAX_PERCENT = 33;
            return (((roi.Right - roi.Left) * MAX_PERCENT) / 100);
        }
        /// <summary>
        /// Returns the median of the positive heights among the up to 8 neighbours of a cell; with
        /// useLikelyGroove, only heights up to 18 count. Fewer than 3 such neighbours give 0, which
        /// the caller treats as no median. An even count takes the mean of the two middle values:
        /// 3, 4, 5 and 9 give 4.5.
        /// </summary>
        private static float GetMedianSurroundingPoint(Matrix<float> mmData, int row, int col, bool useLikelyGroove)
        {
            float maxGrooveDepth = 18.0f;
            List<float> neighbours = new List<float>();
            float median = 0.0f;

            for (int r = row - 1; r <= row + 1; r++)
            {
                for (int c = col - 1; c <= col + 1; c++)
                {
                    if (r >= 0 && c >= 0 && c < mmData.cols && r < mmData.rows)
                    {
                        if (r != row || c != col)
                        {
                            float value = mmData.data[r][c];
                            if (value > 0.0f)
                            {
                                if (!useLikelyGroove || value <= maxGrooveDepth)
                                {
                                    neighbours.Add(value);
                                }
                            }
                        }
                    }
                }
            }
            if (neighbours.Count >= 3)
            {
                neighbours.Sort();
                if (neighbours.Count % 2 == 1)
                {
                    median = neighbours[(neighbours.Count - 1) / 2];
                }
                else
                {
                    int mid = neighbours.Count / 2;
                    median = (neighbours[mid - 1] + neighbours[mid]) / 2.0f;
                }
            }
            return median;
        }
        /// <summary>
        /// Returns the median of each roi column over the roi rows, counting only positive heights
        /// unless allowZeros is set. A column needs more than one value; otherwise, and outside the
        /// roi, its entry is 0. An even count averages the two middle values: four values use
        /// positions 1 and 2.
        /// </summary>
        private static float[] GetColumnMedians(Matrix<float> mmData, Roi roi, bool allowZeros = false)
        {
            float[] medians = new float[mmData.cols];
            for (int c = roi.Left; c <= roi.Right; c++)
            {
                List<float> values = new List<float>();
                for (int r = roi.Top; r <= roi.Bottom; r++)
                {
                    if (allowZeros || mmData.data[r][c] > 0.0f)
                    {
                        values.Add(mmData.data[r][c]);
                    }
                }
                if (values.Count > 1)
                {
                    values.Sort();
                    float median = 0.0f;
                    int mid = (values.Count - 1) / 2;
                    if (values.Count % 2 == 1)
                    {
                        median = values[mid];
                    }
                    else
                    {
                        median = (values[mid] + values[mid + 1]) / 2.0f;
                    }
                    medians[c] = median;
                }
            }
            return medians;
        }
        /// <summary>
        /// Flattens one spike at the highest reading. Rings 1 to 4 cells out around it are checked.
        /// A ring counts as part of the spike while its highest value is at least 20 and more than
        /// 1.5 below the ring inside it. The square covering all such rings is then capped at the
        /// outermost spike ring's highest value. For example, a peak of 26, a ring maximum of 24
        /// and a next ring of 23.8 cap the 3 × 3 square at 24.
        /// </summary>
        public static void RemoveLargeSpikes(Matrix<float> mmData, Roi roi)
        {
            List<Measurement> Depths = new List<Measurement>();
            for (int r = roi.Top; r <= roi.Bottom; r++)
            {
                for (int c = roi.Left; c <= roi.Right; c++)
                {
                    if (mmData.data[r][c] > 0)
                    {
                        Depths.Add(new Measurement(mmData.data[r][c], c, r));
                    }
                }
            }
            if (Depths.Count == 0)
            {
                return;
            }
            // The last entry after the sort is read as the highest reading.
            Depths.Sort();

            // Get the Max Height, and its point of occurrence
            int nData = Depths.Count - 1;
            float maxHeight = Depths[nData]._height;

            int nCol = Depths[nData]._col;
            int nRow = Depths[nData]._row;

            // Search and compare the neighbourhoods to check for jumps
            int maxWidth = 4;
            float[] meanHighPts = new float[maxWidth + 1];
            int widthReqd = 0;
            meanHighPts[0] = maxHeight;
            float maxReqdValue = 20;

            for (int iNeighbourWidth = 1; iNeighbourWidth <= maxWidth; iNeighbourWidth++)
            {
                // Check if along the boundary:
                if (nCol <= roi.Left + iNeighbourWidth || nCol >= roi.Right - iNeighbourWidth || nRow <= roi.Top + iNeighbourWidth || nRow >= roi.Bottom - iNeighbourWidth)
                    break;

                // Compute Mean of Neighbourhood
                for (int r = (nRow - iNeighbourWidth); r <= (nRow + iNeighbourWidth); r++)
                {
                    for (int c = (nCol - iNeighbourWidth); c <= (nCol + iNeighbourWidth); c++)
                    {
                        // Only the cells on the ring exactly iNeighbourWidth away are compared.
                        if (Math.Abs(nCol - c) >= iNeighbourWidth || Math.Abs(nRow - r) >= iNeighbourWidth)
                        {
                            if (mmData.data[r][c] > meanHighPts[iNeighbourWidth])
                            {
                                meanHighPts[iNeighbourWidth] = mmData.data[r][c];
                            }
                        }
                    }
                }
                // Check if there is a spike
                if (meanHighPts[iNeighbourWidth] >= maxReqdValue && (meanHighPts[iNeighbourWidth] < meanHighPts[iNeighbourWidth - 1])
                    && (meanHighPts[iNeighbourWidth - 1] - meanHighPts[iNeighbourWidth] > 1.5f))
                {
                    widthReqd = iNeighbourWidth;
                }
                else
                {
                    break;
                }
            }

            // When no spike is found, the data is left as it is.
            if (widthReqd > 0)
            {
                for (int r = (nRow - widthReqd); r <= (nRow + widthReqd); r++)
                {
                    for (int c = (nCol - widthReqd); c <= (nCol + widthReqd); c++)
                    {
                        if (mmData.data[r][c] > meanHighPts[widthReqd])
                        {
                            mmData.data[r][c] = meanHighPts[widthReqd];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes skeleton points that have no other point near them. The window runs from
        /// neighbourhoodY rows above to neighbourhoodY - 1 rows below, and from neighbourhoodX
        /// columns left to neighbourhoodX - 1 columns right. Points too close to the border for the
        /// full window are kept. Points are cleared as the scan goes, so a point whose only
        /// neighbour was cleared earlier is cleared too.
        /// </summary>
        private void CleanSkeletonImage(Matrix<byte>skelMatrix, AnalysisSettings.SkeletonProcessing skelImageSettings)
        {
            // A neighbourhoodXClean of 2 gives XScaleForHH(20) = 2 columns; the row range is used
            // as it stands.
            int neighbourhoodX = (int)XScaleForHH( (int)(skelImageSettings.neighbourhoodXClean * xResInv));
            int neighbourhoodY = skelImageSettings.neighbourhoodYClean;

            for (int r = 0; r < skelMatrix.rows; r++)
            {
                for (int c = 0; c < skelMatrix.cols; c++)
                {
                    if (skelMatrix.data[r][c] != 0)
                    {
                        bool neighborFound = false;
                        if (c >= neighbourhoodX && r >= neighbourhoodY && c <= skelMatrix.cols - neighbourhoodX - 1 && r <= skelMatrix.rows - neighbourhoodY - 1)
                        {
                            int r1 = r - neighbourhoodY;
                            int c1 = c - neighbourhoodX;
                            for (int r2 = 0; r2 < 2 * neighbourhoodY; r2++)//rows
                            {
                                for (int c2 = 0; c2 < 2 * neighbourhoodX; c2++)//cols
                                {
                                    if (skelMatrix.data[r1 + r2][c1 + c2] != 0 && !(r2 == neighbourhoodY && c2 == neighbourhoodX))
                                    {
                                        neighborFound = true;
                                        break;
                                    }
                                }
                                if (neighborFound)
                                    break;
                            }
                            if (!neighborFound) { skelMatrix.data[r][c] = 0; }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Groups points by nearness in column, row and depth. Each point is compared with the
        /// points before it, which already belong to a group. It joins the group of the candidate
        /// nearest in depth found before the search ends, among those within neighX columns, neighY
        /// rows and neighDepth in depth. A match within half the columns and rows and a third of
        /// the depth ends the search early. A point that matches none opens a new group. Returns
        /// one less than the number of groups, or -1 for no points or a zero limit.
        /// </summary>
        private short ClusterTreadDepths(List <TreadDepth> allDepthsIn, int neighX, int neighY, double neighDepth, List <List<TreadDepth>> groupedDepths)
        {
            // STEP: Cluster depths
            int tempNeighX = neighX / 2;
            // A neighX of 8 and a neighDepth of 2.0 end the search early on a match under 4
            // columns and 0.67 in depth.
            int tempNeighY = neighY / 2;
            double tempNeighDepth = neighDepth / 3.0;
            short currPointSetCount = -1;

            if (allDepthsIn.Count == 0 || neighX == 0 || neighY == 0 || neighDepth == 0.0)
            {
                return currPointSetCount;
            }
            int[] depthClusterId = new int[allDepthsIn.Count];

            for (int tdIdx = 0; tdIdx < allDepthsIn.Count; tdIdx++)
            {
                depthClusterId[tdIdx] = -1;
            }

            for (int tdIdx = 0; tdIdx < allDepthsIn.Count; tdIdx++)
            {
                TreadDepth testDepth = allDepthsIn[tdIdx];
                bool isCluster = false;
                double offsetDepth = neighDepth;
                for (int cdIdx = 0; cdIdx < allDepthsIn.Count; cdIdx++)
                {
                    if (tdIdx != cdIdx && depthClusterId[cdIdx] != -1)
                    {
                        TreadDepth currDepth = allDepthsIn[cdIdx];
                        int tempX = Math.Abs(testDepth.x - currDepth.x);
                        int tempY = Math.Abs(testDepth.y - currDepth.y);
                        double tempDepth = Math.Abs(testDepth.depth - currDepth.depth);
                        //Depth differences within corner points and groove regions
                        if (tempX < neighX && tempY < neighY && tempDepth < offsetDepth)
                        {
                            isCluster = true;
                            depthClusterId[tdIdx] = depthClusterId[cdIdx];
                            offsetDepth = tempDepth;
                            if ((tempX < tempNeighX && tempY < tempNeighY && tempDepth < tempNeighDepth)) { break; }
                        }
                    }
                }
                if (isCluster)
                {
                    groupedDepths[depthClusterId[tdIdx]].Add(testDepth);
                }
                else
                {
                    groupedDepths.Add(new List<TreadDepth>());
                    depthClusterId[tdIdx] = groupedDepths.Count-1;
                    groupedDepths[depthClusterId[tdIdx]].Add(testDepth);
                    currPointSetCount++;
                }
            }
            Logger.AddLog(currPointSetCount.ToString() + " clusters found", true);
            return currPointSetCount;
        }
        /// <summary>
        /// Always adds three lists, one for each third of roi. With more than 3 clusters and a roi
        /// wider than 60, each cluster goes to the third holding most of its points, the leftmost
        /// on a tie; a point on the border column between two thirds counts for both. Returns true
        /// only when that split was made and every third received a cluster. For a roi starting at
        /// 0 with width 90, the thirds are 0–30, 30–60 and 60–90.
        /// </summary>
        private bool DivideClusters3Regions(List<List<TreadDepth>>depthClustersIn, Rectangle<int>roi, List<List<List<TreadDepth>>>regionallyGroupedDepths)
        {
            bool isDetected = false;

            isDetected = (depthClustersIn.Count > 3 && roi.width > 60);
            for (int j = 0; j < 3; j++)
            {
                regionallyGroupedDepths.Add( new List<List<TreadDepth>>());                                  // Lists for each region, currently the code assumes 3 regions.
            }

            // Check regions (3 Maximum)
            if (isDetected)
            {
                List<int> roiStart = new List<int>();
                List<int> roiEnd = new List<int>();
                int roiWidth = roi.width / 3;

                for (int roiCount = 0; roiCount < 3; roiCount++)
                {
                    roiStart.Add(roi.x + roiWidth * roiCount);
                    roiEnd.Add(roiStart[roiCount] + roiWidth);
                }
                List<List<int>> regionPointCounts = new List<List<int>>();
                for (int regionIdx = 0; regionIdx < 3; regionIdx++)
                {
                    regionPointCounts.Add( new List<int>());
                    for (int clusterIdx = 0; clusterIdx < depthClustersIn.Count; clusterIdx++)
                    {
                        regionPointCounts[regionIdx].Add( 0);
                    }
                }
                for (int clusterIdx = 0; clusterIdx < depthClustersIn.Count; clusterIdx++)
                {
                    for (int pointIdx = 0; pointIdx < depthClustersIn[clusterIdx].Count; pointIdx++)
                    {
                        for (int regionIdx = 0; regionIdx < 3; regionIdx++)
                        {
                            if (depthClustersIn[clusterIdx][pointIdx].x >= roiStart[regionIdx] && depthClustersIn[clusterIdx][pointIdx].x <= roiEnd[regionIdx])
                            {
                                regionPointCounts[regionIdx][clusterIdx]++;
                            }
                        }
                    }
                }
                for (int currClusterIdx = 0; currClusterIdx < depthClustersIn.Count; currClusterIdx++)
                {
                    int region = 0;
                    for (int i = 1; i < 3; ++i)
                    {
                        if (regionPointCounts[i][currClusterIdx] > regionPointCounts[region][currClusterIdx])
                        {
                            region = i;
                        }
                    }
                    regionallyGroupedDepths[region].Add(depthClustersIn[currClusterIdx]);
                }

            }

            for (int aIdx = 0; aIdx < 3; aIdx++)
            {
                if (regionallyGroupedDepths[aIdx].Count == 0)
                {
                    isDetected = false;
                    break;
                }
            }

            return isDetected;
        }
        /// <summary>
        /// Filters the clusters of one third into allDepthsOut and returns how many remain.
        /// Clusters of 3 points or fewer go first. If more than nMaxDepths remain and their mean
        /// size exceeds 3 × nMaxDepths, those below mean size / nMaxDepths go. If there are still
        /// too many, the nMaxDepths with the largest mean depth × point count are kept. The rest
        /// are ordered left to right by mean column.
        /// </summary>
        private int FilterDepthsClusterSize(List<List<TreadDepth>> allDepthsIn, ref List<List<TreadDepth>> allDepthsOut, int nMaxDepths)
        {
            int NUM_POINTS_HIGH_RATIO = 3;

            int nGrooves = allDepthsIn.Count;

            List<int> nPointsArray = new List<int>();
            int nPointsSum = 0, nPointsAvg = 0;

            if (nGrooves > 0)
            {
                int actualNGrooves = 0;
                for (int i = 0; i < allDepthsIn.Count; i++)
                {
                    if (allDepthsIn[i].Count > NUM_POINTS_HIGH_RATIO)
                    {
                        int nPoints = allDepthsIn[i].Count;
                        allDepthsOut.Add( allDepthsIn[i]);
                        nPointsArray.Add(nPoints);
                        actualNGrooves++;
                        nPointsSum += nPoints;
                    }
                }
                nGrooves = actualNGrooves;
                nPointsAvg = actualNGrooves > 0 ? nPointsSum / actualNGrooves : 0;
            }

            // Stage 2. Select only up to nMaxDepths regions. 
            // 1) If nGrooves is greater than desired (in case of noise with wear indicators),
            //    remove additional clusters which are much smaller to the average (user-defined parameter is used).
            // This does not work if the grooves are more to one-side.
            if (nGrooves > nMaxDepths && nPointsAvg > NUM_POINTS_HIGH_RATIO * nMaxDepths)
            {
                // Sizes 40, 30, 20 and 6 with an nMaxDepths of 3 average 24, which is above 9, so
                // clusters under 24 / 3 = 8 points (here the one of 6) are dropped.
                int NUM_POINTS_RATIO = nPointsAvg / nMaxDepths;

                int i = 0;
                while (i < allDepthsOut.Count)
                {
                    if ( nPointsArray[i] < NUM_POINTS_RATIO)
                    {
                        allDepthsOut.RemoveAt(i);
                        nPointsArray.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
                nGrooves = allDepthsOut.Count;
            }

            // 2) If the number of groove regions is still larger than expected, select nMaxDepths
            //    greatest sized regions with the highest mean depth.
            //    (Presumed that More the size of the cluster, the more dominant our tread tread region)
            if (nGrooves > nMaxDepths)
            {
                List<TreadDepth> vDepthCandidate = GetAverageDepths(allDepthsOut);
                List<List<TreadDepth>> tempAllDepthsOut = new List<List<TreadDepth>>();

                for (int i = 0; i < nMaxDepths; i++)
                {
                    double heightMax = vDepthCandidate[0].depth * nPointsArray[0];
                    int nIndex = 0;
                    for (int j = 1; j < vDepthCandidate.Count; j++)
                    {
                        double heightTest = vDepthCandidate[j].depth * nPointsArray[j];
                        if (heightTest > heightMax)
                        {
                            heightMax = heightTest;
                            nIndex = j;
                        }
                    }
                    tempAllDepthsOut.Add(allDepthsOut[nIndex]);
                    // The chosen cluster's depth is set to 0, so it scores 0 in later rounds.
                    vDepthCandidate[nIndex] = new TreadDepth(0.0, vDepthCandidate[nIndex].width, vDepthCandidate[nIndex].x, vDepthCandidate[nIndex].y);

                }
                allDepthsOut = tempAllDepthsOut;
            }

            // Stage 3. Sort by location (L-to-R).
            if (allDepthsOut.Count > 0)
            {
                List<List<TreadDepth>> tempVDepths = new List<List<TreadDepth>>();
                List<TreadDepth> vDepthCandidate = GetAverageDepths(allDepthsOut);

                for (int i = 0; i < allDepthsOut.Count; i++)
                {
                    int xmin = vDepthCandidate[0].x, minIndex = 0;
                    for (int j = 1; j < vDepthCandidate.Count; j++)
                    {
                        if (vDepthCandidate[j].x < xmin)
                        {
                            xmin = vDepthCandidate[j].x;
                            minIndex = j;
                        }
                    }
                    tempVDepths.Add(new List<TreadDepth>());
                    tempVDepths[i] = allDepthsOut[minIndex];
                    // A column far past any real one keeps this cluster from being picked as
                    // leftmost again.
                    vDepthCandidate[minIndex] = new TreadDepth(vDepthCandidate[minIndex].depth, vDepthCandidate[minIndex].width, 268435455, vDepthCandidate[minIndex].y);
                }
                allDepthsOut = tempVDepths;

            }
            nGrooves = allDepthsOut.Count;
            return nGrooves;

        }
        /// <summary>
        /// Returns the mean depth, width, column and row of each cluster; column and row are
        /// integer means, truncated. Empty clusters give no entry.
        /// </summary>
        private List<TreadDepth> GetAverageDepths(List<List<TreadDepth>> allDepths)
        {
            List<TreadDepth> avDepths = new List<TreadDepth>();
            if (allDepths.Count > 0)
            {
                for (int i = 0; i < allDepths.Count; i++)
                {
                    TreadDepth temp = new TreadDepth();
                    for (int j = 0; j < allDepths[i].Count; j++)
                    {
                        temp.x += allDepths[i][j].x;
                        temp.y += allDepths[i][j].y;
                        temp.depth += allDepths[i][j].depth;
                        temp.width += allDepths[i][j].width;
                    }
                    if (allDepths[i].Count > 0)
                    {
                        int count = allDepths[i].Count;
                        avDepths.Add(new TreadDepth(temp.depth / count, temp.width / count, temp.x / count, temp.y / count));

                    }
                }
            }
            return avDepths;
        }
        /// <summary>
        /// Applies two filters to the regions. By size, regions with fewer points than minSizeRatio
        /// times the largest region's count are removed. By depth, each region's median is compared
        /// with every other region's median less degradationRatio per column between their centres,
        /// and a region is removed when any such value exceeds its own median. Both filters change
        /// the list passed in.
        /// </summary>
        private List<List<TreadDepth>> FilterDepthsOnSizeVariation(List<List<TreadDepth>> treadDepths, AnalysisSettings analysisSettings)
        {
            double minSizeRatio = analysisSettings.filter.minSizeRatio;
            int maxNpoints = 0;
            int minSizeBound = 0;
            bool isCondition = false;
            if ((treadDepths.Count != 0 && treadDepths[0].Count != 0) || treadDepths.Count > 1) { isCondition = true; }
            if (isCondition && analysisSettings.filter.bFilterDepthVariationSize)
            {
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    if (treadDepths[i].Count > maxNpoints) { maxNpoints = treadDepths[i].Count; }
                }
                // Convert.ToInt32 rounds halves to even: 50 points at a ratio of 0.25 give a bound
                // of 12.
                minSizeBound = Convert.ToInt32(maxNpoints * minSizeRatio);
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    if (treadDepths[i].Count < minSizeBound)
                    {
                        treadDepths[i].Clear();
                        treadDepths.RemoveAt(i);
                        i--;
                    }
                }
            }
            if (isCondition && analysisSettings.filter.bFilterDepthVariation)
            {
                // With too few regions to compare, the depth filter is skipped.
                if (treadDepths.Count <= analysisSettings.filter.minDepthsForFilter)
                {
                    return treadDepths;
                }
                int numVal = 0;
                double[] regionMedian = new double[treadDepths.Count];
                int[] regionCenter = new int[treadDepths.Count];
                int[,] regionLimits = new int[treadDepths.Count, 2];
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    numVal = treadDepths[i].Count;
                    int[] tempX = new int[numVal];
                    double[] tempH = new double[numVal];

                    for (int j = 0; j < treadDepths[i].Count; j++)
                    {
                        tempH[j] = treadDepths[i][j].depth;
                        tempX[j] = treadDepths[i][j].x;
                    }

                    // Regions with fewer than 3 points use the mean instead of the median.
                    if (numVal < 3)
                    {
                        regionMedian[i] = tempH.Average();
                    }
                    else
                    {
                        regionMedian[i] = Median(tempH);
                    }

                    regionLimits[i, 0] = tempX.Min();
                    regionLimits[i, 1] = tempX.Max();
                    regionCenter[i] = (regionLimits[i, 0] + regionLimits[i, 1]) / 2;
                }

                int cropLen = treadDepths.Count;
                bool[] keep = new bool[cropLen];
                double[] minVal = new double[cropLen];
                double[,] interpVal = new double[cropLen, cropLen];
                for (int i = 0; i < cropLen; i++)
                {
                    keep[i] = true;
                }
                double degradationRatio = analysisSettings.filter.maxDegradationRatio;         // the maximum amount of degradation allowed per unit of distance between regions
                for (int i = 0; i < cropLen; i++)
                {
                    for (int j = 0; j < cropLen; j++)
                    {
                        double dx = Math.Abs(regionCenter[i] - regionCenter[j]);
                        // Medians of 6.0 and 3.0 with centres 50 columns apart and a ratio of 0.02
                        // give 6.0 - 1.0 = 5.0 for the second region, which is above its 3.0, so
                        // it goes. The first region is compared with 3.0 - 1.0 = 2.0 and stays. A
                        // region's own entry equals its median, so it can never remove the region
                        // by itself.
                        interpVal[i, j] = regionMedian[i] - (dx * degradationRatio);
                    }
                }
                for (int i = 0; i < cropLen; i++)
                {
                    for (int j = 0; j < cropLen; j++)
                    {
                        if (interpVal[j, i] > minVal[i])
                        {
                            minVal[i] = interpVal[j, i];
                        }
                    }
                }
                for (int i = 0; i < cropLen; i++)
                {
                    if (regionMedian[i] < minVal[i])
                    {
                        keep[i] = false;
                    }
                }
                // Walks the flags in their original order while removing; listIdx steps back after
                // each removal so it stays on the next region.
                int regionIdx = 0;
                int listIdx = 0;
                while (regionIdx < cropLen)
                {
                    if (!keep[regionIdx])
                    {
                        treadDepths[listIdx].Clear();
                        treadDepths.RemoveAt(listIdx);
                        listIdx--;
                    }
                    regionIdx++;
                    listIdx++;
                }
            }
            return treadDepths;
        }
        /// <summary>
        /// Returns the value at position Length / 2 of an ascending copy, which is the upper middle
        /// for even counts: 4, 1, 3 and 2 give 3.
        /// </summary>
        private double Median(double[] array)
        {
            int arrayIndex = array.Length / 2;
            double[] newArr = Sort_double(array, true);
            return newArr[arrayIndex];
        }
        /// <summary>
        /// Returns a sorted copy and leaves the input unchanged, using an exchange sort, ascending
        /// or descending.
        /// </summary>
        private double[] Sort_double(double[] inputArray, bool bSortOrderAscending)
        {
            double[] newArray = (double[])inputArray.Clone();
            double tempVal = 0.0;
            if (bSortOrderAscending)
            {
                for (int i = 0; i < newArray.Length-1; i++)
                {
                    for (int j = i + 1; j < newArray.Length; j++)
                    {
                        if (newArray[j] < newArray[i])
                        {
                            tempVal = newArray[i];
                            newArray[i] = newArray[j];
                            newArray[j] = tempVal;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < newArray.Length-1; i++)
                {
                    for (int j = i + 1; j < newArray.Length; j++)
                    {
                        if (newArray[j] > newArray[i])
                        {
                            tempVal = newArray[i];
                            newArray[i] = newArray[j];
                            newArray[j] = tempVal;
                        }
                    }
                }
            }
            return newArray;
        }
        /// <summary>
        /// Filters the points of each region by groove width, and needs at least 3 regions with
        /// points. Each region's widths are checked against its own median width times the
        /// single-tread ratios. A region with at least one point in range is then checked against
        /// the median of all regions' medians times the all-tread ratios, and only points passing
        /// both limits are kept. Regions with no kept point disappear from the result. When the
        /// filter cannot run, the input comes back unchanged.
        /// </summary>
        private List<List<TreadDepth>> FilterDepthsOnWidths(List<List<TreadDepth>> treadDepths, AnalysisSettings analysisSettings)
        {
            bool isWidthFilter = true;
            double medianZone = 0.0;
            int vNumData = 0;
            for (int i = 0; i < treadDepths.Count; i++)
            {
                if (treadDepths[i].Count != 0) { vNumData++; }
            }
            if (vNumData < 3) { isWidthFilter = false; }
            bool[] filterBool = new bool[treadDepths.Count];
            List<List<double>> widths = new List<List<double>>();
            List<List<bool>> widthInRange = new List<List<bool>>();
            if (isWidthFilter)
            {
                double[] singleMedian = new double[treadDepths.Count];
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    widths.Add(new List<double>());
                    widthInRange.Add( new List<bool>());
                    if (treadDepths[i].Count != 0)
                    {
                        for (int j = 0; j < treadDepths[i].Count; j++)
                        {
                            widths[i].Add(treadDepths[i][j].width);
                        }

                        if (!MedianWidth(ref singleMedian[i], widths[i].ToArray()))
                        {
                            singleMedian[i] = 0.0;
                        }

                        double maxWidth = singleMedian[i] * analysisSettings.filter.ratioDevSingleTreadHigh;
                        double minWidth = singleMedian[i] * analysisSettings.filter.ratioDevSingleTreadLow;

                        for (int j = 0; j < treadDepths[i].Count; j++)
                        {
                            if (widths[i][j] <= maxWidth && widths[i][j] >= minWidth )
                            {
                                widthInRange[i].Add( true);
                                if (!filterBool[i]) { filterBool[i] = true; }
                            }
                            else { widthInRange[i].Add( false); }
                        }
                    }

                }
                if (treadDepths.Count != 0)
                {
                    // Regions without points contribute a median of 0, which MedianWidth skips.
                    if (!MedianWidth(ref medianZone, singleMedian) || medianZone == 0.0) { medianZone = 0.0; isWidthFilter = false; }
                }
                else { isWidthFilter = false; }
            }

            List<List<TreadDepth>> vecVecFilteredDepths = new List<List<TreadDepth>>();
            if (isWidthFilter)
            {
                int maxSize = 0, minSize = 0;
                int filteredIdx = -1;
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    bool isInitialized = false;
                    if (filterBool[i])
                    {
                        // A combined median of 12 with ratios of 1.5 and 0.5 allows widths from 6
                        // to 18. An allTreadsMinLow of 8 raises the lower limit to 8 and the upper
                        // limit to 8 / 0.5 × 1.5 = 24.
                        maxSize = (int)(medianZone * analysisSettings.filter.ratioDevAllTreadsHigh);
                        minSize = (int)(medianZone * analysisSettings.filter.ratioDevAllTreadsLow);
                        if (minSize < analysisSettings.filter.allTreadsMinLow)
                        {
                            minSize = (int)analysisSettings.filter.allTreadsMinLow;
                            maxSize = (int)(minSize / analysisSettings.filter.ratioDevAllTreadsLow * analysisSettings.filter.ratioDevAllTreadsHigh);
                        }
                        if (minSize > analysisSettings.filter.allTreadsMaxLow)
                        {
                            minSize = (int)analysisSettings.filter.allTreadsMaxLow;
                        }
                        for (int j = 0; j < treadDepths[i].Count; j++)
                        {
                            if (widths[i][j] < minSize || widths[i][j] > maxSize)
                            {
                                widthInRange[i][j] = false;
                            }
                            if (widthInRange[i][j])
                            {
                                if (!isInitialized)
                                {
                                    vecVecFilteredDepths.Add( new List<TreadDepth>());
                                    ++filteredIdx;
                                    isInitialized = true;
                                }
                                vecVecFilteredDepths[filteredIdx].Add( treadDepths[i][j]);
                            }
                        }
                    }
                }
                return vecVecFilteredDepths;
            }

            return treadDepths;

        }
        /// <summary>
        /// Sorts the nonzero widths and returns the one at position count / 2, the upper middle;
        /// returns false when every width is 0. Widths 0, 5, 3 and 4 give 4.
        /// </summary>
        private bool MedianWidth(ref double median, double[] widths)
        {
            bool modeWidthFound = false;
            List<double> arrangedWidths = new List<double>();
            double tempWidth = 0.0;
            int nWidth = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                if (widths[i] != tempWidth)
                {
                    arrangedWidths.Add( widths[i]);
                    nWidth++;
                }
            }
            if (nWidth != 0)
            {
                int locOfMedian = nWidth / 2;
                arrangedWidths.Sort( );
                median = arrangedWidths[locOfMedian];
                modeWidthFound = true;
            }

            return modeWidthFound;

        }

        /// <summary>
        /// Picks one depth per groove region. The region's points are first summarised as the
        /// largest depth per row and grouped by depth. Close groups are merged, one group is
        /// chosen, and points outside its depth range are removed. The remaining points are then
        /// reduced to one TreadDepth by mean, median or RegionHistogram, depending on how many
        /// there are. Regions whose groups score too low are removed from allTreadDepths, so
        /// regionDepths matches it one to one.
        /// </summary>
        private List<TreadDepth> FindTreadDepthsLocal(List<List<TreadDepth>> allTreadDepths, AnalysisSettings analysisSettings)
        {
            int patternStatistics = analysisSettings.statistics.treadPattern;
            double yBound = 0.0;
            List<TreadDepth> regionDepths = new List<TreadDepth>();

            // treadPattern selects the share of points that RegionHistogram must cover: settings 2
            // and 1 pick their own values, and any other setting picks the pattern 0 value.
            if (patternStatistics == 2)
            {
                yBound = analysisSettings.statistics.treadPattern2;
            }
            else if (patternStatistics == 1)
            {
                yBound = analysisSettings.statistics.treadPattern1;
            }
            else
            {
                yBound = analysisSettings.statistics.treadPattern0;
            }

            for (int i = 0; i < allTreadDepths.Count; i++)
            {
                CodeBookDouble target = new CodeBookDouble();

                if (allTreadDepths[i].Count != 0)
                {
                    // The loop expects points ordered by row, as CalcTreadDepths emits them. The
                    // histogram runs up to, but not including, the last point's row.
                    int p = 0;
                    int largestIndex = allTreadDepths[i].Count - 1;
                    int yExtrema = allTreadDepths[i][largestIndex].y;
                    double[] histY = new double[yExtrema];

                    for (int j = 0; j < yExtrema; j++)
                    {
                        if (j == allTreadDepths[i][p].y)
                        {
                            for (; j == allTreadDepths[i][p].y; p++)
                            {
                                if (histY[j] < allTreadDepths[i][p].depth)
                                {
                                    histY[j] = allTreadDepths[i][p].depth;
                                }
                            }
                        }
                    }

                    List<CodeBookDouble> codeBooks = CodeBookOfDepthsForHist(histY, analysisSettings);

                    // For a forced cross tread pattern, groups lying entirely more than 0.5 below
                    // the lower bound of the group reaching deepest are dropped.
                    if (analysisSettings.misc.bForceCrossTreadPattern && codeBooks.Count > 1)
                    {
                        codeBooks = codeBooks.OrderByDescending(o => o.yMax).ToList();
                        int rangeOfCodeBooks = codeBooks.Count;
                        int m = 1;
                        for (int j = 1; j < rangeOfCodeBooks; j++)
                        {
                            if (codeBooks[0].yMin > codeBooks[m].yMax && (codeBooks[0].yMin - codeBooks[m].yMax) > 0.5)
                            {
                                codeBooks.RemoveAt(m);
                            }
                            else
                            {
                                m++;
                            }
                        }

                    }
                    // Two groups merge when any pair of their bounds lies within
                    // codebookMergingRange. The merged box spans both, and k steps back so the
                    // group that moves into the same slot is checked.
                    for (int j = 0; j < codeBooks.Count; j++)
                    {
                        for (int k = j + 1; k < codeBooks.Count; k++)
                        {
                            if (Math.Abs(codeBooks[j].yMin - codeBooks[k].yMax) < analysisSettings.statistics.codebookMergingRange
                                || Math.Abs(codeBooks[j].yMax - codeBooks[k].yMin) < analysisSettings.statistics.codebookMergingRange
                                || Math.Abs(codeBooks[j].yMax - codeBooks[k].yMax) < analysisSettings.statistics.codebookMergingRange
                                || Math.Abs(codeBooks[j].yMin - codeBooks[k].yMin) < analysisSettings.statistics.codebookMergingRange)
                            {
                                if (codeBooks[j].xMin > codeBooks[k].xMin)
                                {
                                    codeBooks[j].xMin = codeBooks[k].xMin;
                                }
                                if (codeBooks[j].xMax < codeBooks[k].xMax)
                                {
                                    codeBooks[j].xMax = codeBooks[k].xMax;
                                }
                                if (codeBooks[j].yMin > codeBooks[k].yMin)
                                {
                                    codeBooks[j].yMin = codeBooks[k].yMin;
                                }
                                if (codeBooks[j].yMax < codeBooks[k].yMax)
                                {
                                    codeBooks[j].yMax = codeBooks[k].yMax;
                                }
                                codeBooks[j].accumulator += codeBooks[k].accumulator;
                                codeBooks[j].size += codeBooks[k].size;
                                codeBooks.RemoveAt(k);
                                k--;
                            }
                        }
                    }

                    bool isDepthFound = false;
                    int nMeasuredPoints = allTreadDepths[i].Count;
                    if (analysisSettings.misc.bForceCrossTreadPattern)
                    {
                        nMeasuredPoints = 0;
                        for (int k = 0; k < codeBooks.Count; k++)
                        {
                            nMeasuredPoints += codeBooks[k].size;
                        }
                    }
                    for (int j = 0; j < codeBooks.Count; j++)
                    {
                        // A group holding more than half the points is taken at once. For a cross
                        // tread pattern, half is measured against the points left in the groups.
                        if (codeBooks[j].size > 0.5 * nMeasuredPoints)
                        {
                            target = codeBooks[j];
                            isDepthFound = true;
                            break;
                        }
                    }
                    // Otherwise, each group's score is its lower depth divided by the deepest
                    // lower depth, plus its size divided by the largest size. Groups (5.0, 30
                    // points) and (6.0, 10 points) score 5/6 + 1 = 1.83 and 1 + 1/3 = 1.33, so the
                    // first wins. A best score under 1.0 removes the region.
                    if (!isDepthFound)
                    {
                        double ratioTest = 0.0;
                        double maxY = 0.0;
                        double maxSize = 0.0;
                        for (int j = 0; j < codeBooks.Count; j++)
                        {
                            if (codeBooks[j].yMin > maxY) { maxY = codeBooks[j].yMin; }
                            if (codeBooks[j].size > maxSize) { maxSize = codeBooks[j].size; }
                        }
                        for (int j = 0; j < codeBooks.Count; j++)
                        {
                            double testValue = codeBooks[j].yMin / maxY + codeBooks[j].size / maxSize;
                            if (testValue > ratioTest) { ratioTest = testValue; target = codeBooks[j]; }
                        }

                        if (ratioTest < 1.0)
                        {
                            allTreadDepths[i].Clear();
                            allTreadDepths.RemoveAt(i);
                            i--;
                            continue;
                        }
                    }
                    // Only points within the chosen group's depth range stay.
                    if (target.size != 0)
                    {
                        for (int j = 0; j < allTreadDepths[i].Count; j++)
                        {
                            if (allTreadDepths[i][j].depth < target.yMin || allTreadDepths[i][j].depth > target.yMax)
                            {
                                allTreadDepths[i].RemoveAt(j);
                                j--;
                            }
                        }
                    }
                }

                TreadDepth regionClusterDepths = new TreadDepth();
                // With few points, the mean is used when their standard deviation is under
                // maxStdMean, together with the column and row of the point nearest the mean. The
                // median point is used when the deviation is under maxStdMedian. Otherwise the
                // unavailable flag is reported at the middle point's position.
                if (analysisSettings.statistics.nDepthsThreshold > allTreadDepths[i].Count)
                {
                    double meanLocal = 0.0;
                    double devLocal = 0.0;
                    if (allTreadDepths[i].Count > 0)
                    {
                        for (int j = 0; j < allTreadDepths[i].Count; j++)
                        {
                            meanLocal += allTreadDepths[i][j].depth;
                        }
                        meanLocal = meanLocal / allTreadDepths[i].Count;
                        for (int j = 0; j < allTreadDepths[i].Count; j++)
                        {
                            devLocal += ((allTreadDepths[i][j].depth - meanLocal) * (allTreadDepths[i][j].depth - meanLocal));
                        }
                        devLocal = devLocal / allTreadDepths[i].Count;
                        devLocal = Math.Pow(devLocal, 0.5);
                        if (devLocal < analysisSettings.statistics.maxStdMean)
                        {
                            double min = allTreadDepths[i][0].depth - meanLocal < 0 ? meanLocal - allTreadDepths[i][0].depth : allTreadDepths[i][0].depth - meanLocal;
                            regionClusterDepths.depth = meanLocal;
                            regionClusterDepths.x = allTreadDepths[i][0].x;
                            regionClusterDepths.y = allTreadDepths[i][0].y;
                            for (int j = 0; j < allTreadDepths[i].Count; j++)
                            {
                                if ((allTreadDepths[i][j].depth - meanLocal < 0 ? meanLocal - allTreadDepths[i][j].depth : allTreadDepths[i][j].depth - meanLocal) < min)
                                {
                                    min = allTreadDepths[i][j].depth - meanLocal < 0 ? meanLocal - allTreadDepths[i][j].depth : allTreadDepths[i][j].depth - meanLocal;
                                    regionClusterDepths.x = allTreadDepths[i][j].x;
                                    regionClusterDepths.y = allTreadDepths[i][j].y;
                                }
                            }
                        }
                        else if (devLocal < analysisSettings.statistics.maxStdMedian)
                        {
                            int medianIndex = 0;
                            double[] tempArr = new double[allTreadDepths[i].Count];
                            for (int j = 0; j < allTreadDepths[i].Count; j++)
                            {
                                tempArr[j] = allTreadDepths[i][j].depth;
                            }
                            medianIndex = MedianIdx_double(tempArr);
                            regionClusterDepths = allTreadDepths[i][medianIndex];
                        }
                        else
                        {
                            regionClusterDepths.depth = DATA_UNAVAILABLE_FLAG;
                            regionClusterDepths.x = allTreadDepths[i][allTreadDepths[i].Count / 2].x;
                            regionClusterDepths.y = allTreadDepths[i][allTreadDepths[i].Count / 2].y;
                        }
                    }
                    else        // no data available for this tread
                    {
                        // An empty region reports the flag at column and row 0.
                        regionClusterDepths.depth = DATA_UNAVAILABLE_FLAG;
                        regionClusterDepths.x = 0;
                        regionClusterDepths.y = 0;
                    }
                }
                else if (allTreadDepths[i].Count > xResInv)
                {
                    // With more than 10 points, the points are sorted by depth and the shallowest
                    // are dropped while the spread exceeds 1.5 and more than a third remain.
                    // Depths 3.0, 3.2 and ten more from 4.5 to 5.0 lose 3.0 and 3.2, leaving a
                    // spread of 0.5.
                    int thirdOfPoints = allTreadDepths[i].Count / 3;
                    List<TreadDepth> vDepths = new List<TreadDepth>();
                    foreach (TreadDepth j in allTreadDepths[i])
                    {
                        vDepths.Add(j);
                    }
                    vDepths = vDepths.OrderBy(x => x.depth).ToList();
                    while (vDepths.Count > thirdOfPoints && vDepths[vDepths.Count - 1].depth - vDepths[0].depth > 1.5)
                    {
                        vDepths.RemoveAt(0);
                    }
                    regionClusterDepths = RegionHistogram(vDepths, yBound);
                }
                else
                {
                    // With from nDepthsThreshold up to 10 points, RegionHistogram gets all of
                    // them.
                    regionClusterDepths = RegionHistogram(allTreadDepths[i], yBound);
                }
                regionDepths.Add( regionClusterDepths);
            }
            return regionDepths;
        }
        /// <summary>
        /// Returns the index, in the unsorted array, of a value equal to the median (the upper
        /// middle for even counts), taking the last such index on ties. An empty array gives -1.
        /// </summary>
        private int MedianIdx_double(double[] array)
        {
            int nRows = array.Length;
            int medianIndex = nRows - 1;
            if (nRows > 0)
            {
                int medianInd = nRows / 2;
                double medianVal = 0.0;
                bool sortOrder = true;
                medianVal = Sort_double(array, sortOrder)[medianInd];
                for (int i = 0; i < nRows; i++)
                {
                    if (medianVal == array[i]) { medianIndex = i; }
                }
            }
            return medianIndex;
        }
        /// <summary>
        /// Groups rows by depth in the same way CalcCodeBookForSkelHist groups columns. Here the
        /// position tolerance is the histogram length plus one, so every row passes the position
        /// test and only the depth range and yTol decide. Rows with a depth of 0 are skipped.
        /// </summary>
        private List<CodeBookDouble> CodeBookOfDepthsForHist(double[] histogram, AnalysisSettings analysisSettings)
        {
            int nYMax = histogram.Length + 1;
            double yTol = analysisSettings.statistics.codebookYTol;
            bool isNewCode = true;
            int codeBookCount = 0;

            List<CodeBookDouble> codeBooks = new List<CodeBookDouble>();

            for (int i = 0; i < histogram.Length; i++)
            {
                if (histogram[i] != 0.0)
                {
                    isNewCode = true;

                    for (int j = 0; j < codeBooks.Count; j++)   
                    {
                        if (i <= codeBooks[j].xMax && i >= codeBooks[j].xMin
                            && histogram[i] <= codeBooks[j].yMax && histogram[i] >= codeBooks[j].yMin)
                        {
                            codeBooks[j].size++;
                            codeBooks[j].accumulator += histogram[i];
                            isNewCode = false;
                            break;
                        }
                        else if (i <= codeBooks[j].xMin && (codeBooks[j].xMin - i) <= nYMax)
                        {
                            if (histogram[i] <= codeBooks[j].yMax && histogram[i] >= codeBooks[j].yMin)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (histogram[i] > codeBooks[j].yMax && (histogram[i] - codeBooks[j].yMax) < yTol)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].yMax = histogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (histogram[i] < codeBooks[j].yMin && Math.Abs(histogram[i] - codeBooks[j].yMin) < yTol)
                            {
                                codeBooks[j].xMin = i;
                                codeBooks[j].yMin = histogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                        }
                        else if (i >= codeBooks[j].xMax && Math.Abs(i - codeBooks[j].xMax) <= nYMax)
                        {
                            if (histogram[i] <= codeBooks[j].yMax && histogram[i] >= codeBooks[j].yMin)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (histogram[i] > codeBooks[j].yMax && Math.Abs(histogram[i] - codeBooks[j].yMax) < yTol)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].yMax = histogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                            else if (histogram[i] < codeBooks[j].yMin && Math.Abs(histogram[i] - codeBooks[j].yMin) < yTol)
                            {
                                codeBooks[j].xMax = i;
                                codeBooks[j].yMin = histogram[i];
                                codeBooks[j].size++;
                                codeBooks[j].accumulator += histogram[i];
                                isNewCode = false;
                                break;
                            }
                        }
                    }
                    if (isNewCode)
                    {
                        codeBooks.Add(new CodeBookDouble());
                        codeBooks[codeBookCount].xMax = i;
                        codeBooks[codeBookCount].xMin = i;
                        codeBooks[codeBookCount].yMin = histogram[i];
                        codeBooks[codeBookCount].yMax = histogram[i];
                        codeBooks[codeBookCount].accumulator = histogram[i];
                        codeBooks[codeBookCount].size = 1;
                        codeBookCount++;
                    }
                }
            }
            return codeBooks;
        }
        /// <summary>
        /// Gives every row inside the data the same bounds: the data's columns, less 2 % of their
        /// width on each side. Every other row gets 0 and 0. Data from column 10 to 210 gives a
        /// margin of 4 and bounds of 14 to 206.
        /// </summary>
        private void GetRoiFromMmData(int[] roiStart, int[] roiEnd, Matrix<float> mmMatrix, AnalysisSettings analysisSettings)
        {
            // Get ROI from measured data
            Roi roi = GetDataBoundsROI(mmMatrix);
            int sideMargin = (int)(0.02 * (roi.Right - roi.Left));
            roi.Left   = roi.Left  + sideMargin;
            roi.Right = roi.Right - sideMargin;


            for (int rowInd = 0; rowInd < mmMatrix.rows; rowInd++)
            {
                if (rowInd < roi.Top || rowInd > roi.Bottom)
                {
                    roiStart[rowInd] = 0;
                    roiEnd[rowInd] = 0;
                }
                else
                {
                    roiStart[rowInd] = roi.Left;
                    roiEnd[rowInd] = roi.Right;
                }
            }
       }
        /// <summary>
        /// Returns the smallest box, bounds included, that holds every positive height; a matrix
        /// without any positive height gives the whole matrix.
        /// </summary>
        public static Roi GetDataBoundsROI(Matrix<float> mmSrc)
        {
            // determine the minimum and maximum extremities with depths>0 to use as bounds for our analysis, i.e. cut out everything outside the ROI
            int Left = -1;
            int Right = -1;
            int Top = -1;
            int Bottom = -1;

            for (int r = 0; r < mmSrc.rows; r++)
            {
                for (int c = 0; c < mmSrc.cols; c++)
                {
                    if (mmSrc.data[r][c] > 0.0f)
                    {
                        if (Left == -1 || c < Left)
                        {
                            Left = c;
                        }
                        if (Right == -1 || c > Right)
                        {
                            Right = c;
                        }
                        if (Top == -1 || r < Top)
                        {
                            Top = r;
                        }
                        if (Bottom == -1 || r > Bottom)
                        {
                            Bottom = r;
                        }
                    }
                }
            }
            // there are situations where all readings can't be read and so there are no bounds of tread data, in those scenarios the whole image is the bounds
            if (Left == -1) { Left = 0; }
            if (Right == -1) { Right = mmSrc.cols - 1; }
            if (Top == -1) { Top = 0; }
            if (Bottom == -1) { Bottom = mmSrc.rows - 1; }

            return new Roi(Left, Right, Top, Bottom);
        }
        /// <summary>
        /// Writes the bounds into the given object, so every holder of roi sees them.
        /// </summary>
        public static void UpdateRoiWithDataBounds(Matrix<float> mmSrc, Roi roi)
        {
            Roi roiTmp = GetDataBoundsROI(mmSrc);

            roi.Left = roiTmp.Left;
            roi.Right = roiTmp.Right;
            roi.Top = roiTmp.Top;
            roi.Bottom = roiTmp.Bottom;
        }

        private void GetTreadDepths(Matrix<byte>binMatrix, Matrix<byte>skelMatrix, Matrix<float>mmMatrix, AnalysisSettings analysisSettings)
        {
        }
        /// <summary>
        /// Writes one line per depth, numbered from 1: "1: 52, 7, 4.000, 5.250" stands for column
        /// 52, row 7, width 4 and depth 5.25.
        /// </summary>
        private void SaveTreadDepthsToCsv(List<TreadDepth> treadDepths, string filename, string separator = ",", string newline = "\n")
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int i = 0; i < treadDepths.Count; i++)
                {
                    writer.Write((i + 1).ToString() + ": " + treadDepths[i].x.ToString() + separator + " " + treadDepths[i].y.ToString() +
                        separator + " " + treadDepths[i].width.ToString("0.000") + separator + " " + treadDepths[i].depth.ToString("0.000") + newline);
                }
            }
        }
        /// <summary>
        /// Writes one line per point, with all regions one after another and nothing marking where
        /// a region ends.
        /// </summary>
        private void SavePointsAndDepthsToCsv(List<List<PointAndDepth>> pointAndDepth, string filename, string separator = ",", string newline = "\n")
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int i = 0; i < pointAndDepth.Count; i++)
                {
                    for (int j = 0; j < pointAndDepth[i].Count; j++)
                    {
                        writer.Write(pointAndDepth[i][j].x.ToString() + separator + pointAndDepth[i][j].y.ToString() +
                            separator + pointAndDepth[i][j].width.ToString("0.000") + separator + pointAndDepth[i][j].depth.ToString("0.000") + newline);
                    }
                }
            }
        }
        /// <summary>
        /// Writes a grid of 0s and 1s, one line per row, with 1 where a point was measured; every
        /// value is followed by the separator.
        /// </summary>
        private void SaveDepthsImageToCsv(List<List<PointAndDepth>>pointAndDepth, int rows, int cols, string filename, string separator = ",", string newline = "\n")
        {
            Matrix<byte> depthImage = new Matrix<byte>(rows, cols);
            for(int i=0; i<pointAndDepth.Count; i++)
            {
                for(int j=0; j< pointAndDepth[i].Count; j++)
                {
                    int x = pointAndDepth[i][j].x;
                    int y = pointAndDepth[i][j].y;
                    depthImage.data[y][x] = 1;
                }
            }

            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int r = 0; r< depthImage.rows; r++)
                {
                    for(int c=0; c<depthImage.cols; c++)
                    {
                        writer.Write(depthImage.data[r][c].ToString() + separator);
                    }
                    writer.Write(newline);
                }
            }
        }
        /// <summary>
        /// Writes the same grid from TreadDepth lists.
        /// </summary>
        private void SaveDepthsImageToCsv(List<List<TreadDepth>> treadDepths, int rows, int cols, string filename, string separator = ",", string newline = "\n")
        {
            Matrix<byte> depthImage = new Matrix<byte>(rows, cols);
            for (int i = 0; i < treadDepths.Count; i++)
            {
                for (int j = 0; j < treadDepths[i].Count; j++)
                {
                    int x = treadDepths[i][j].x;
                    int y = treadDepths[i][j].y;
                    depthImage.data[y][x] = 1;
                }
            }

            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int r = 0; r < depthImage.rows; r++)
                {
                    for (int c = 0; c < depthImage.cols; c++)
                    {
                        writer.Write(depthImage.data[r][c].ToString() + separator);
                    }
                    writer.Write(newline);
                }
            }
        }
        /// <summary>
        /// Clusters the first region's points. When ClusterTreadDepths returns more than 3 (five
        /// groups or more, since it returns one less than the group count), the clusters are split
        /// into thirds of roi, each third is filtered to at most 3 clusters, and the total is
        /// trimmed to 6. Otherwise the clusters come back as made.
        /// </summary>
        private List<List<TreadDepth>> PerformClustering(List<List<TreadDepth>> allTreadDepths, Rectangle<int> roi)
        {
            // STEP: Cluster depths
            // STEP: Use principal to divide cluster to 3 regions
            // STEP: Filter Cluster's size

            List<List<TreadDepth>> treadDepths = new List<List<TreadDepth>>();
            List<TreadDepth> allDepthsIn = new List<TreadDepth>();
            if (allTreadDepths.Count > 0)
            {
                allDepthsIn = allTreadDepths[0];
            }

            int neighbourhoodX = GetNeighbourHoodX(roi.height);
            int neighbourhoodY = GetNeighbourHoodY(roi.height);
            double neighbourhoodDepth = 2.0;

            // neighbourhoodDepth 2.0 is the depth difference within which points can join a
            // cluster.
            int nGroups = ClusterTreadDepths(allDepthsIn, neighbourhoodX, neighbourhoodY, neighbourhoodDepth, treadDepths);
            if (nGroups > 3)
            {
                // 3-regions. _j = column
                List<List<List<TreadDepth>>> regionClusters = new List<List<List<TreadDepth>>>();
                DivideClusters3Regions(treadDepths, roi, regionClusters);

                // Filter Cluster's size
                List<List<List<TreadDepth>>> filteredRegionClusters = new List<List<List<TreadDepth>>>();
                List<int> nDepths = new List<int>();
                treadDepths.Clear();
                nGroups = 0;

                for (int k = 0; k < regionClusters.Count; k++)     // for each region
                {
                    List<List<TreadDepth>> filteredClusters = new List<List<TreadDepth>>();
                    nDepths.Add(FilterDepthsClusterSize(regionClusters[k], ref filteredClusters, 3));

                    filteredRegionClusters.Add(filteredClusters);
                    nGroups += nDepths[k];
                }

                // Each round removes the smallest candidate, where each third with more than 2
                // clusters offers its smallest one, so a third gives up at most one cluster.
                if (nGroups > 6)
                {
                    //sum of each amount of groups
                    int diff = nGroups - 6;


                    List<int> tempRow1 = new List<int>(), tempCol1 = new List<int>();
                    for (int i = 0; i < filteredRegionClusters.Count; i++)
                    {
                        int tempRow1N = filteredRegionClusters[i].Count;//row size of a cluster of filteredRegionClusters
                        if (tempRow1N > 2)
                        {
                            int min = 0;
                            for (int j = 1; j < tempRow1N; j++)
                            {
                                if (filteredRegionClusters[i][j].Count < filteredRegionClusters[i][min].Count) { min = j; }
                            }
                            tempRow1.Add(i);
                            tempCol1.Add(min);
                        }
                    }

                    for (int i = 0; i < diff; i++)
                    {
                        int minValue = 65535;
                        int minIndex = 0;
                        int tr0 = 0, tc0 = 0;
                        for (int j = 0; j < tempRow1.Count; j++)
                        {
                            tr0 = tempRow1[j];
                            tc0 = tempCol1[j];
                            int tR = filteredRegionClusters[tr0][tc0].Count;    //rows of the element (tr0,tc0)
                            if (tR < minValue)
                            {
                                minIndex = j;
                                minValue = tR;
                            }
                        }
                        tr0 = tempRow1[minIndex];
                        tc0 = tempCol1[minIndex];
                        tempRow1.RemoveAt(minIndex);
                        tempCol1.RemoveAt(minIndex);
                        filteredRegionClusters[tr0].RemoveAt(tc0);
                    }
                }
                for (int i = 0; i < filteredRegionClusters.Count; i++)
                {
                    for (int j = 0; j < filteredRegionClusters[i].Count; j++)
                    {
                        treadDepths.Add(filteredRegionClusters[i][j]);
                    }
                }

            }

            return treadDepths;
        }
        /// <summary>
        /// Up to RoiHMin (10) the width is 8, above RoiHMax (20) it is 6, and in between it falls
        /// linearly with a slope of -0.2, so a height of 20 gives 8 - 2 = 6.
        /// </summary>
        private int GetNeighbourHoodX(int roiHeight)
        {
            float neighbourhoodSlopeX = (float)(this.neighbourhoodXMin - this.neighbourhoodXMax) / (float)(this.RoiHMax - this.RoiHMin);
            int neighbourhoodX = this.neighbourhoodXMax;

            if (roiHeight > this.RoiHMin)
            {
                if (roiHeight > this.RoiHMax)
                {
                    neighbourhoodX = this.neighbourhoodXMin;
                }
                else
                {
                    neighbourhoodX = neighbourhoodX + (int)(neighbourhoodSlopeX * (roiHeight - this.RoiHMin));
                }
            }

            return neighbourhoodX;
        }
        /// <summary>
        /// Here the size grows with height instead: 4 up to 10, 6 above 20, and 4 + 0.2 × (height -
        /// 10), truncated, in between, so a height of 20 gives 6.
        /// </summary>
        private int GetNeighbourHoodY(int roiHeight)
        {
            float neighbourhoodYSlope = (float)(this.neighbourhoodYMax - this.neighbourhoodYMin) / (float)(this.RoiHMax - this.RoiHMin);
            int neighbourhoodY = this.neighbourhoodYMin;

            if (roiHeight > this.RoiHMin)
            {
                if (roiHeight > this.RoiHMax)
                {
                    neighbourhoodY = this.neighbourhoodYMax;
                }
                else
                {
                    neighbourhoodY = neighbourhoodY + (int)(neighbourhoodYSlope * (roiHeight - this.RoiHMin));
                }
            }
            return neighbourhoodY;
        }
        /// <summary>
        /// Drops codebooks that look like noise. The first stage keeps those narrower than
        /// REGION_SIZE_MAX whose highest count reaches 10 % of the overall highest and whose
        /// accumulator reaches 10 % of the total. With a highest count of 60 and a total of 500, a
        /// codebook needs a top of 6 and a sum of 50. When the kept widths differ by more than a
        /// third of REGION_SIZE_MAX, those narrower than the mean width less that third are dropped
        /// too. An empty result makes CalcRoiCodebooks fall back to the three-way split.
        /// </summary>
        private List<CodeBookInt> ProcessCodeBookForSkelHist(List<CodeBookInt>codeBooks, AnalysisSettings analysisSettings)
        {
            double SIZE_RATE = 0.1;
            double REGION_SIZE_MAX = XScaleForHH( (int) (analysisSettings.codeBookGeneration.maxTreadWidth * 2048.0 / 300.0 * 1.8 * 2.0));
            double ACCUMULATE_RATE = 0.1;

            int avgLength = 0;
            int maxLength = 0;
            int minLength = 500;

            // Find out the maximum size of a single code book
            double max_accumulated = 0.0;
            double MAX_HIGH = 0.0;
            double accumulated_hist = 0.0;
            foreach(CodeBookInt codeBook in codeBooks)
            {
                if (codeBook.accumulator > (int)max_accumulated)
                    max_accumulated = codeBook.accumulator;
                if (codeBook.yMax > (int)MAX_HIGH)
                    MAX_HIGH = codeBook.yMax;

                accumulated_hist += codeBook.accumulator;
            }

            // STAGE 1: Remove some noise that are the objects which are small(small size and low accumulation)
            // remove the object with width >= 30mm
            // remove the object with highest boundary less than half area
            List<CodeBookInt> noiseReduceCb = new List<CodeBookInt>();
            foreach(CodeBookInt codeBook in codeBooks)
            {
                if ((codeBook.xMax - codeBook.xMin) < REGION_SIZE_MAX
                    && codeBook.yMax >= (int)(MAX_HIGH * SIZE_RATE)
                    && codeBook.accumulator >= (int)(accumulated_hist * ACCUMULATE_RATE))
                {
                    noiseReduceCb.Add(codeBook);
                }
            }
            if (noiseReduceCb.Count == 0)
                return noiseReduceCb;

            foreach(CodeBookInt codeBook in noiseReduceCb)
            {
                if (maxLength < codeBook.xMax - codeBook.xMin)
                    maxLength = codeBook.xMax - codeBook.xMin;
                if (minLength > codeBook.xMax - codeBook.xMin)
                    minLength = codeBook.xMax - codeBook.xMin;
                avgLength += codeBook.xMax - codeBook.xMin;
            }
            avgLength = avgLength / noiseReduceCb.Count;

            // STEP 2: Removing a small window for too small size.
            List<CodeBookInt> processedCodeBook = new List<CodeBookInt>();
            if ((maxLength - minLength) > REGION_SIZE_MAX / 3.0)
            {
                foreach(CodeBookInt codeBook in noiseReduceCb)
                {
                    if ((codeBook.xMax - codeBook.xMin) < avgLength - REGION_SIZE_MAX / 3.0)
                        continue;
                    processedCodeBook.Add(codeBook);
                }
                return processedCodeBook;
            }
            else
            {
                return noiseReduceCb;
            }
        }
        /// <summary>
        /// Chooses one point of the region as its depth. Depths are counted in 600 bins, 0.05 wide,
        /// from 0 to 29.95, and a range grows around the fullest bin until it covers
        /// percentageRequired of all points. Two estimates are formed: the range's mean less the
        /// mean shortfall of its points below that mean, and the overall mean less the same
        /// shortfall measure; the lower one is the target. The point within 30 of the target and
        /// nearest to it is returned, provided its bin and both neighbouring bins hold at least 1.5
        /// times the mean bin count; if no point qualifies, the first point is returned.
        /// </summary>
        private TreadDepth RegionHistogram(List<TreadDepth> region, double percentageRequired)
        {
            double[] depthRange = new double[2];
            float nPointsInRange = 0.0f;
            float requiredPoints = 0.0f;
            int nLeft = 0, nRight = 0, nMaxIdx = 0;
            double totalpoints = 0;
            int nMax = 0;

            double dTheoDepthRM_f = 0.0;
            double dLowDevRM_f = 0.0;
            int nLowRM_f = 0;
            double dMeanDepth_C = 0.0;
            double dLowDev_C = 0.0;
            int nLow_C = 0;
            int iHigh = 0;
            int selectedIdx = 0;
            int nNonEmptyBins = 0;
            float meanBinCount = 0.0f;
            float searchRange = 30.0f;

            //total bins = 600, from 0-29.95mm with step of 0.05mm
            if (region.Count == 0)
            {
                // An empty region gives a default TreadDepth.
                return new TreadDepth();
            }

            int nTempHistogramVector = 0;
            double[] histogram = new double[600];
            double[] histogramValues = new double[600];
            for (int i = 0; i < 30; i++)
            {
                for (int j = 0; j < 20; j++)
                {
                    // stores a bin value,0-29.95
                    histogram[nTempHistogramVector] = (double)i + (double)(j / 20.0f);
                    // stores a bin value at 0
                    histogramValues[nTempHistogramVector] = 0.0;
                    nTempHistogramVector++;
                }
            }

            foreach(TreadDepth treadDepth in region)
            {
                // A depth falls in the bin within ±0.025 of it: 5.26 counts in the 5.25 bin, index
                // 105. The last bin is not searched, so depths from 29.925 up, and negative
                // depths, are not counted.
                for (int j = 0; j < 599; j++)
                {
                    //If tread depth is equal to binned number of tread depths
                    if ((treadDepth.depth < (histogram[j] + 0.025)) && (treadDepth.depth > (histogram[j] - 0.025)))
                    {
                        // records this tread depth in the histogram values as a single instance of a tread depth
                        histogramValues[j] = histogramValues[j] + 1.0;
                        break;
                    }
                }
            }

            // totalpoints = number of total treaddepths recorded, searches for the histogram[i] bin with the most treaddepths in it
            for (int i = 599; i >= 0; i--)
            {
                // The scan runs from the deepest bin downward and takes a new maximum only when it
                // is strictly larger, so on a tie the deeper bin wins.
                totalpoints = totalpoints + histogramValues[i];
                if (nMax < histogramValues[i])
                {
                    nMax = (int)histogramValues[i];
                    nMaxIdx = i;
                }
            }

            nPointsInRange = (float)histogramValues[nMaxIdx];

            // grow the range around the fullest bin until the required share of all points is covered
            requiredPoints = (float)percentageRequired * (float)totalpoints;

            if (nMaxIdx > 1 && nMaxIdx < 599)
            {
                nLeft = nMaxIdx - 1;
                nRight = nMaxIdx + 1;
            }
            // Each step adds the fuller of the two neighbouring bins and moves that side out. When
            // both neighbours are empty, both sides move without adding anything. The loop ends
            // once both limits reach the ends.
            while (nPointsInRange < requiredPoints)
            {
                if (histogramValues[nLeft] > histogramValues[nRight] && histogramValues[nLeft] > 0 && nLeft != 0 && nRight != 599)
                {
                    nPointsInRange = nPointsInRange + (float)histogramValues[nLeft];
                    nLeft--;
                }
                else if (histogramValues[nLeft] <= histogramValues[nRight] && histogramValues[nRight] > 0 && nRight != 599 && nLeft != 0)
                {
                    nPointsInRange = nPointsInRange + (float)histogramValues[nRight];
                    nRight++;
                }
                else if (histogramValues[nLeft] == 0 && histogramValues[nRight] == 0)
                {
                    // prevent infinite looping, have to increse one side and then stop proceedings
                    if (nRight < 599) { nRight++; }
                    if (nLeft > 0) { nLeft--; }
                }
                else if (nLeft == 0 && nRight < 599)
                {
                    nPointsInRange = nPointsInRange + (float)histogramValues[nRight];
                    nRight++;
                }
                else if (nRight == 599 && nLeft > 0)
                {
                    nPointsInRange = nPointsInRange + (float)histogramValues[nLeft];
                    nLeft--;
                }
                else if (nRight == 599 && nLeft == 0)
                {
                    break;
                }
            }

            // move the range limits inwards onto filled bins
            if (nLeft == 0 || histogramValues[nLeft] == 0) { while (histogramValues[nLeft] == 0 && nLeft < histogramValues.Count() - 1) { nLeft++; } }
            if (nRight == 599 || histogramValues[nRight] == 0) { while (histogramValues[nRight] == 0 && nRight > 0) { nRight--; } }
            // After the trimming above, both limits sit on filled bins, and the points between
            // these bin values form the range.
            depthRange[0] = histogram[nLeft];
            depthRange[1] = histogram[nRight];
            foreach (TreadDepth treadDepth in region)
            {
                dTheoDepthRM_f = dTheoDepthRM_f + treadDepth.depth;
                if (treadDepth.depth >= depthRange[0] && treadDepth.depth <= depthRange[1])
                {
                    dMeanDepth_C = dMeanDepth_C + treadDepth.depth;
                    iHigh = iHigh + 1;
                }
            }
            dMeanDepth_C = dMeanDepth_C / iHigh;
            dTheoDepthRM_f = dTheoDepthRM_f / totalpoints;
            foreach (TreadDepth treadDepth in region)
            {
                if (treadDepth.depth >= depthRange[0] && treadDepth.depth <= depthRange[1] && treadDepth.depth < dMeanDepth_C)
                {
                    nLow_C = nLow_C + 1;
                    dLowDev_C = dLowDev_C + Math.Abs(dMeanDepth_C - treadDepth.depth);
                }
                if (treadDepth.depth < dTheoDepthRM_f)
                {
                    nLowRM_f = nLowRM_f + 1;
                    dLowDevRM_f = dLowDevRM_f + Math.Abs(dTheoDepthRM_f - treadDepth.depth);
                }
            }
            dLowDevRM_f = dLowDevRM_f / nLowRM_f;
            dLowDev_C = dLowDev_C / nLow_C;

            // average number of points in the filled bins
            for (int i = 0; i < 600; i++)
            {
                if (histogramValues[i] != 0)
                {
                    nNonEmptyBins++;
                    meanBinCount = meanBinCount + (float)histogramValues[i];
                }
            }
            meanBinCount = meanBinCount / nNonEmptyBins;

            // pick the point closest to the lower of the two estimates that lies in a well populated part of the histogram
            double targetDepth = (dMeanDepth_C - dLowDev_C < dTheoDepthRM_f - dLowDevRM_f) ? dMeanDepth_C - dLowDev_C : dTheoDepthRM_f - dLowDevRM_f;
            // A range mean of 5.0 whose lower points sit 0.2 below it gives 4.8. An overall mean
            // of 4.9 with a mean shortfall of 0.3 gives 4.6, so the target is 4.6.
            int regionIdx = 0;
            foreach (TreadDepth treadDepth in region)
            {
                // The bin index is rounded from depth × 20, so 5.26 gives bin 105.
                int binIdx = Convert.ToInt32(treadDepth.depth * 20.0);
                bool isWithinRange = Math.Abs(targetDepth - treadDepth.depth) < searchRange;
                double binTripletCount = 0.0;
                for (int i = -1; i < 2; i++)
                {
                    if (binIdx + i >= 0 && binIdx + i < histogramValues.Length)
                    {
                        binTripletCount = binTripletCount + histogramValues[binIdx + i];
                    }
                }
                if (isWithinRange && (binTripletCount >= 1.5 * meanBinCount))
                {
                    // searchRange shrinks to each accepted distance, so only nearer points can
                    // replace the choice.
                    searchRange = (float)Math.Abs(targetDepth - treadDepth.depth);
                    selectedIdx = regionIdx;
                }
                regionIdx++;
            }
            return region[selectedIdx];
        }
        /// <summary>
        /// Chains the histogram steps: the skeleton's column histogram, a copy processed by
        /// ElimSidesSkelHistogramClone, codebooks of that copy, the codebook filter and finally the
        /// column ranges. The nonzero column counts before and after processing feed the mode
        /// choice.
        /// </summary>
        private int SkelHistROIs(List<int> roiStart, List<int>roiEnd, Matrix<byte> skelMatrix, AnalysisSettings analysisSettings)
        {
            int[] skelHistogram = CalcSkeletonHistogram(skelMatrix);
            int[] skelHistogramClone = (int[])skelHistogram.Clone();
            int nonZeroCountBefore = 0, nonZeroCountAfter = 0;

            ElimSidesSkelHistogramClone(skelHistogram, skelHistogramClone, ref nonZeroCountBefore, ref nonZeroCountAfter);
            List<CodeBookInt> codeBooks = CalcCodeBookForSkelHist(skelHistogramClone, analysisSettings);
            codeBooks = ProcessCodeBookForSkelHist(codeBooks, analysisSettings);
            return CalcRoiCodebooks(codeBooks, nonZeroCountBefore, nonZeroCountAfter, roiStart, roiEnd, skelHistogram, skelMatrix, skelHistogramClone, analysisSettings);

        }
        /// <summary>
        /// Checks each region depth against the tread band. A depth fails when it lies outside the
        /// band's columns, or more than 5 rows outside its rows, unless the region has a point
        /// inside those rows. A failing depth is removed only when regionDepths differs in count
        /// from allTreadDepths less the removals so far. allTreadDepths itself is not changed.
        /// </summary>
        private void VerifyAgainstRoi(List<List<TreadDepth>> allTreadDepths, List<TreadDepth> regionDepths, Rectangle<int> roi)
        {
            int nRemoved = 0;
            bool bRemove = false;
            for (int i = 0; i < regionDepths.Count; i++)
            {
                if (regionDepths[i].x < roi.x || regionDepths[i].x > roi.x + roi.width)
                {
                    if (regionDepths.Count != allTreadDepths.Count - nRemoved)
                    {
                        bRemove = true;
                    }
                }
                else if (regionDepths[i].y < roi.y - 5 || regionDepths[i].y > roi.y + roi.height + 5)
                {
                    if (regionDepths.Count != allTreadDepths.Count - nRemoved)
                    {
                        bRemove = true;
                        if (i + nRemoved < allTreadDepths.Count && i + nRemoved >= 0)
                        {
                            foreach (TreadDepth depth in allTreadDepths[i + nRemoved])
                            {
                                if (depth.y > roi.y - 5 && depth.y < roi.y + roi.height + 5)
                                {
                                    bRemove = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (bRemove)
                {
                    nRemoved++;
                    regionDepths.RemoveAt(i);
                    i--;
                    bRemove = false;
                }
            }
        }
        /// <summary>
        /// Runs only over columns diffN to Length - diffN - 1, counting nonzero columns in both the
        /// histogram and the copy.
        /// </summary>
        private void ElimSidesSkelHistogramClone(int[] skelHistogram, int[] skelHistogramClone, ref int nonZeroCountBefore, ref int nonZeroCountAfter)
        {
            int epsilonT = 1; //Count the previous pixel
            // diffN is (XScaleForHH(35) - 1) / 2 = (4 - 1) / 2 = 1, so the neighbour test covers
            // columns i - 1 and i.
            int diffN = ((int)XScaleForHH(35) - 1) / 2;
            bool valid = true;
            //for Winter version
            //Eliminate vestage histo pixels close to the edges
            //Mark clone histo black pixels that are too small and their neighbors are also small
            if (skelHistogram.Length > diffN)
            {
                for (int i = diffN; i < skelHistogram.Length - diffN; i++)
                {
                    valid = false;
                    if (skelHistogramClone[i] < epsilonT)
                    {
                        valid = true;

                        for (int j = 0 - diffN; j < diffN; j++)
                        {
                            if (skelHistogramClone[i + j] > epsilonT)
                            {
                                valid = false;
                                break;
                            }
                        }
                    }

                    // Erase the small group of skelHistogram
                    // Remove Neighbors if they are two small
                    if (valid) { skelHistogramClone[i] = 0; }

                    // Calc Non-zero count
                    if (skelHistogramClone[i] != 0)
                    {
                        nonZeroCountAfter = nonZeroCountAfter + 1;
                    }
                    if (skelHistogram[i] != 0)
                    {
                        nonZeroCountBefore = nonZeroCountBefore + 1;
                    }
                }
            }
        }

        /// <summary>
        /// A box over positions (x) and values (y); size counts the members and accumulator sums
        /// their values.
        /// </summary>
        class CodeBookInt
        {
            public int size {get; set;}
            public int xMax {get; set;}
            public int xMin {get; set; }
            public int yMax {get; set; }
            public int yMin {get; set; }
            public int accumulator {get; set;}
        }

        /// <summary>
        /// The same box with fractional values, used for depths by row.
        /// </summary>
        class CodeBookDouble
        {
            public int size { get; set; }
            public int xMax { get; set; }
            public int xMin { get; set; }
            public double yMax { get; set; }
            public double yMin { get; set; }
            public double accumulator { get; set; }

        }
        /// <summary>
        /// x is the column, y the row, width the groove's edge-to-edge span, and depth the surface
        /// height less the lowest groove height.
        /// </summary>
        public class PointAndDepth
        {
            public PointAndDepth() { }
            public PointAndDepth(int _x, int _y, float _width, float _depth) { x = _x; y = _y; width = _width; depth = _depth; }
            public int x { get; set; }
            public int y { get; set; }
            public float width { get; set; }
            public float depth { get; set; }
        }

        /// <summary>
        /// Orders regions left to right and merges neighbouring regions that are close in column
        /// and depth and joined in the binary image. It runs only with more than 3 regions and
        /// equal counts in both lists. For each merged pair, the deeper region stays and takes the
        /// other's points. Both ref lists are replaced with the reordered ones.
        /// </summary>
        private void FilterCloseTreadDepths(ref List<List<TreadDepth>> allTreadDepths, ref List<TreadDepth>regionDepths, Matrix<byte>binMatrix, Rectangle<int>roi)
        {
            // For filtering unnecessary treads from the left and right columns 
            // because they are outside the first and last tread region sometimes.
            // Once we find it is outside or too close to another column, it would be removed.

            if (regionDepths.Count > 3 && regionDepths.Count == allTreadDepths.Count)
            {
                List<int> rearrangedX = new List<int>();

                // Rearrange the regionDepths by x (left to right) to get arranged tds and regDepths
                int nCols = binMatrix.cols;
                int index = 0;
                // GetRange copies the list, so overwriting entries with a far-right column leaves
                // regionDepths unchanged.
                List<TreadDepth> tRegDepths = regionDepths.GetRange(0, regionDepths.Count);

                int nTRegDepths = tRegDepths.Count;

                for (int k = 0; k < nTRegDepths; k++)
                {
                    index = 0;
                    nCols = binMatrix.cols;

                    for (int i = 0; i < nTRegDepths; i++)
                    {
                        if (tRegDepths[i].x < nCols)
                        {
                            index = i;
                            nCols = tRegDepths[i].x;
                        }
                    }

                    // Setting the column to the matrix width keeps this region from being found as
                    // leftmost again.
                    tRegDepths[index] = new TreadDepth(tRegDepths[index].depth, tRegDepths[index].width, binMatrix.cols, tRegDepths[index].y);
                    rearrangedX.Add(index);
                }

                // Re-arranged regionDepths
                List<List<TreadDepth>> sortedTreadDepths = new List<List<TreadDepth>>();
                List<TreadDepth> sortedRegionDepths = new List<TreadDepth>();

                for (int i = 0; i < nTRegDepths; i++)
                {
                    sortedTreadDepths.Add(allTreadDepths[rearrangedX[i]]);
                    sortedRegionDepths.Add(regionDepths[rearrangedX[i]]);
                }

                allTreadDepths = sortedTreadDepths;
                regionDepths = sortedRegionDepths;


                // Re-ordered. Start to find investigate
                int neighbourX = GetNeighbourHoodX(roi.height) * 2;
                int nY = GetNeighbourHoodY(roi.height);
                // Neighbours must lie less than twice GetNeighbourHoodX apart in columns and less
                // than 1 apart in depth.
                int maxDepthDiff = 1;

                // Containers (two) of row number to be filtered
                List<int> removedRows = new List<int>();
                List<int> keptRows = new List<int>();

                for (int i = 0; i < regionDepths.Count - 1; i++)
                {
                    Point<int> pt1 = new Point<int>(regionDepths[i].x, regionDepths[i].y);
                    Point<int> pt2 = new Point<int>(regionDepths[i + 1].x, regionDepths[i + 1].y);

                    if (Math.Abs(pt1.X - pt2.X) < neighbourX && Math.Abs(regionDepths[i].depth - regionDepths[i + 1].depth) < maxDepthDiff && CheckBinConnection(pt1, pt2, binMatrix))
                    {

                        // The region with the larger depth is kept.
                        if (regionDepths[i].depth > regionDepths[i + 1].depth)
                        {
                            removedRows.Add(i + 1);
                            keptRows.Add(i);
                        }
                        else
                        {
                            removedRows.Add(i);
                            keptRows.Add(i + 1);
                        }
                    }
                }

                // Remove the items
                int offset = 0;
                for (int iContainer = 0; iContainer < removedRows.Count; iContainer++)
                {
                    // offset counts the removals so far, which maps the recorded indices onto the
                    // shrinking lists.
                    int iRemoved = removedRows[iContainer] - offset;
                    int iKept = keptRows[iContainer] - offset;

                    if (iRemoved < regionDepths.Count && iKept < regionDepths.Count)
                    {
                        regionDepths.RemoveAt(iRemoved);
                        allTreadDepths[iKept].AddRange(allTreadDepths[iRemoved]);
                        allTreadDepths.RemoveAt(iRemoved);
                        offset++;
                    }
                }
            }
        }
        /// <summary>
        /// Tests whether the straight line between two points runs through the binary image. The
        /// line is sampled at each column from the left point up to, but not including, the right
        /// one, or at each row when both points share a column. The points count as joined when at
        /// most a third of the samples, and no more than 5, are 0. Identical points give no samples
        /// and count as not joined.
        /// </summary>
        private bool CheckBinConnection(Point<int> point1, Point<int> point2, Matrix<byte> binMatrix)
        {
            bool isConnect = binMatrix.rows > 0 && binMatrix.cols > 0;

            if (point1.X < 0 || point1.Y < 0 || point1.X > binMatrix.cols || point1.Y > binMatrix.rows)
            {
                isConnect = false;
            }
            else if (point2.X < 0 || point2.Y < 0 || point2.X > binMatrix.cols || point2.Y > binMatrix.rows)
            {
                isConnect = false;
            }

            if (isConnect)
            {
                // Push data points that are connected between two points
                List<Point<int>> points = new List<Point<int>>();
                Point<int> ptOne = new Point<int>();
                Point<int> ptTwo = new Point<int>();
                if (point1.X < point2.X)
                {
                    ptOne = point1;
                    ptTwo = point2;
                }
                else
                {
                    ptOne = point2;
                    ptTwo = point1;
                }

                if (ptTwo.X != ptOne.X)
                {
                    // http://www.wikihow.com/Find-the-Equation-of-a-Line
                    // Scale a line equation
                    float m = (ptTwo.Y - ptOne.Y) / (float)(ptTwo.X - ptOne.X);
                    // Points (10, 5) and (25, 8) give m = 0.2 and n = (5 × 25 - 8 × 10) / 15 = 3,
                    // so column 20 samples row 7; the 15 samples allow 5 misses.
                    float n = (ptOne.Y * ptTwo.X - ptTwo.Y * ptOne.X) / (float)(ptTwo.X - ptOne.X);

                    // check connection for all x from x1 to x2 on scaled line, equation was introduced above
                    for (int x = ptOne.X; x < ptTwo.X; x++)
                    {
                        points.Add(new Point<int>(x, (int)Math.Round(m * x + n, 0)));
                    }
                }
                else
                {
                    // Two points are in the same vertical line at the same y-axis (column)
                    if (ptOne.Y < ptTwo.Y)
                    {
                        for (int y = ptOne.Y; y < ptTwo.Y; y++)
                        {
                            points.Add(new Point<int>(ptOne.X, y));
                        }
                    }
                    else
                    {
                        for (int y = ptTwo.Y; y < ptOne.Y; y++)
                        {
                            points.Add(new Point<int>(ptOne.X, y));
                        }
                    }
                }

                // Collect points that don't exist on binary image
                // If falsePoints <= 1/3 of points to check (at most 5), return "connected"
                if (points.Count > 0)
                {
                    int countFalse = 0, threshConnect = points.Count / 3;
                    if (threshConnect > 5) { threshConnect = 5; }
                    for (int i = 0; i < points.Count; i++)
                    {
                        int row = points[i].Y, col = points[i].X;
                        if (binMatrix.data[row][col] == 0)
                        {
                            if (++countFalse > threshConnect)
                            {
                                isConnect = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    isConnect = false;
                }
            }

            return isConnect;
        }
    }
}
