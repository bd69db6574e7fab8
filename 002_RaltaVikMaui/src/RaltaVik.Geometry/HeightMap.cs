/*
 * Holds a grid of height rows and a chain of row-by-row filters for it: trimming to the filled
 * area, removing spikes, interpolating gaps, smoothing, bridging gaps, extracting rise-fall
 * segments, inverting and measuring depths. Each public step reads the jagged array passed to it
 * and leaves that input as it was. It stores a newly built result in its own field, so steps are
 * chained by handing one field to the next step. The constructor only stores Data and nothing
 * forces an order of steps. Most steps take their column count from row 0 and assume every row has
 * that length.
 */
using RaltaVik.Helpers;

namespace RaltaVik.Geometry;

public class HeightMap
{
    /// <summary>
    /// Input grid given to the constructor; no method reads it, so callers pass it to the first
    /// step themselves.
    /// </summary>
    public float[][] Data;
    public float[][] ResizedData;
    public float[][] InvertedData;
    public float[][] UnpeakedData;
    public float[][] FilledData;
    public float[][] AvgData;
    public float[][] TopAvgData;
    public float[][] SipesData;
    public float[][] NormalizedData;
    public float[][] HorizontalBridgesData;
    public float[][] DepthsData;
    /// <summary>
    /// For each segment handled by NormalizeBridges, holds the segment width at the column of its
    /// deepest point.
    /// </summary>
    public int[][] DepthsBottomsWidthData;

    public HeightMap(float[][] data)
    {
        Data = data;
    }

    /// <summary>
    /// Copies a window of newRows by newCols cells whose top-left corner is (offsetRows,
    /// offsetCols) into ResizedData. Example: offsets (2, 5) with size 3 by 4 copy rows 2-4,
    /// columns 5-8. The window must lie inside data, otherwise Array.Copy or the row index throws.
    /// </summary>
    public void ResizeData(float[][] data, int newRows, int newCols, int offsetRows = 0, int offsetCols = 0)
    {
        ResizedData = new float[newRows][];
        int offsetRow = offsetRows;
        for (int r = 0; r < newRows; r++)
        {
            ResizedData[r] = new float[newCols];
            Array.Copy(data[offsetRow++], offsetCols, ResizedData[r], 0, newCols);
        }
    }

    /// <summary>
    /// Trims data to the bounding box of its well-filled rows. A row qualifies when at least
    /// minCols cells exceed minVal. Rows from the first to the last qualifying one are kept,
    /// including any non-qualifying rows in between.
    /// </summary>
    public void ResizeData(float[][] data, int minCols = 20, float minVal = 20)
    {
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        int newOffsetRow = 0;
        int newRows = 0;
        // newOffsetCol starts at the last column and only moves left, while lastCol starts at 0
        // and only moves right, so together they widen to cover every qualifying row.
        int newOffsetCol = srcCols - 1;
        int lastCol = 0;

        for (int row = 0; row < srcRows; row++)
        {
            float[] rowData = data[row];
            int filledCols = 0;
            for (int col = 0; col < srcCols; col++)
                if (rowData[col] > minVal)
                    filledCols++;

            if (filledCols >= minCols)
            {
                if (newRows == 0)
                    newOffsetRow = row;
                // Recomputed on every qualifying row, so it ends as the span up to the last one.
                // Example: qualifying rows 1 and 3 give offset 1 and 3 rows.
                newRows = row - newOffsetRow + 1;

                // The loop bound shrinks as soon as a cell above minVal is found, so the scan
                // stops at the leftmost such cell if it lies left of the current start.
                for (int col = 0; col < newOffsetCol; col++)
                    if (rowData[col] > minVal)
                        newOffsetCol = col;
                // Mirrors the left scan from the right, but tests against 0 instead of minVal, so
                // the right edge can reach cells that are positive yet not above minVal.
                for (int col = srcCols - 1; col > lastCol; col--)
                    if (rowData[col] > 0)
                        lastCol = col;
            }
        }
        // If no row qualifies, newRows is 0 and ResizedData ends up with no rows.
        ResizeData(data, newRows, lastCol - newOffsetCol + 1, newOffsetRow, newOffsetCol);
    }

    /// <summary>
    /// Produces UnpeakedData. For each row it averages the cells above eraseThresh, and rows with
    /// fewer than minCols such cells become all zeros. In the other rows, every cell more than
    /// maxDiffFromAvg above that average is set to 0. Example: an average of 30 with the default 40
    /// zeroes cells above 70.
    /// </summary>
    public void RemovePeaks(float[][] data, int minCols = 10, float maxDiffFromAvg = 40)
    {
        float eraseThresh = 0.01f;
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        UnpeakedData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols);
        for (int row = 0; row < srcRows; row++)
        {
            // Erasing happens on this copy, so the caller's row stays unchanged.
            Array.Copy(data[row], 0, UnpeakedData[row], 0, srcCols);
            float[] rowData = data[row];
            float[] newRowData = UnpeakedData[row];
            float avg = 0;
            int filledCols = 0;
            float val;
            for (int col = 0; col < srcCols; col++)
            {
                val = rowData[col];
                if (val > eraseThresh)
                {
                    avg += val;
                    filledCols++;
                }
            }
            // The average includes the peaks themselves. A row with no filled cell takes the
            // zeroing branch whenever minCols is positive, so this average is not used for it.
            avg /= filledCols;
            if (filledCols < minCols)
                UnpeakedData[row] = new float[srcCols];
            else
            {
                for (int col = 0; col < srcCols; col++)
                {
                    val = rowData[col];
                    if (val > avg + maxDiffFromAvg)
                        newRowData[col] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Produces FilledData by linear interpolation across interior gaps in each row. A gap is a run
    /// of cells below minValue with a cell above minValue on both sides. Leading gaps are skipped
    /// by the first scan, and a trailing gap stays as is because the search for its right end runs
    /// off the row.
    /// </summary>
    public void FillLine(float[][] data, float minValue = 0.1f)
    {
        int srcRows = data.Length;
        int srcCols = data[0].Length;
        FilledData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols);
        for (int r = 0; r < srcRows; r++)
        {
            float[] line = data[r];
            float[] newLine = FilledData[r];
            Array.Copy(line, newLine, srcCols);
            {
                int s0 = 0;
                int s1 = 0;
                float endVal0 = 0;
                float endVal1 = 0;
                float step;
                float fillVal;
                int c = 0;
                for (; c < srcCols; c++)
                    if (newLine[c] > minValue)
                        break;

                while (c < srcCols)
                {
                    for (; c < srcCols; c++)
                        if (newLine[c] < minValue)
                        {
                            s0 = c;
                            // c is at least 1 here, because the first scan stopped on a filled
                            // cell, so every gap has a filled left neighbour.
                            endVal0 = newLine[c - 1];
                            break;
                        }

                    for (; c < srcCols; c++)
                        if (newLine[c] > minValue)
                        {
                            s1 = c - 1;
                            endVal1 = newLine[c];
                            break;
                        }

                    // A gap with no filled cell after it reaches the row end and is not filled.
                    if (c >= srcCols)
                        break;

                    // Number of steps from the left end value to the right end value: the gap
                    // length plus one.
                    int lineSize = s1 - s0 + 2;
                    // When the two ends differ by more than 20, the lower end cell is raised to
                    // the higher end's value. endVal0 and endVal1 keep their original values for
                    // the ramp below.
                    if (endVal0 - endVal1 > 20)
                        newLine[s1 + 1] = endVal0;
                    else if (endVal1 - endVal0 > 20)
                        newLine[s0 - 1] = endVal1;
                    // Example: left 10, three empty cells and right 18 give lineSize 4 and step 2,
                    // so the gap is filled with 12, 14, 16.
                    step = (endVal1 - endVal0) / lineSize;
                    fillVal = endVal0;
                    for (c = s0; c <= s1; c++)
                    {
                        fillVal += step;
                        newLine[c] = fillVal;
                    }
                    // The fill loop leaves c on the right end cell; stepping back one makes the
                    // next gap search start at the last filled gap cell.
                    c--;
                }
            }
        }
    }

    /// <summary>
    /// Averages in three rounds: first the mean of the positive values, then the mean of the
    /// positive values below it, then the mean of the positive values below that second mean. The
    /// result is a level in the lower part of the row. Example: 2, 4, 6, 8 give 5, then 3 from 2
    /// and 4, then 2.
    /// </summary>
    float TopAvgLine(float[] line)
    {
        int cnt = line.Length;
        {
            int filled = 0;
            float avg = 0f;
            for (int i = 0; i < cnt; i++)
            {
                float val = line[i];
                if (val > 0)
                {
                    filled++;
                    avg += val;
                }
            }
            float avg1 = avg / filled;
            filled = 0;
            avg = 0;
            for (int i = 0; i < cnt; i++)
            {
                float val = line[i];
                if (val < avg1 && val > 0)
                {
                    filled++;
                    avg += val;
                }
            }
            float avg2 = avg / filled;
            filled = 0;
            avg = 0;
            for (int i = 0; i < cnt; i++)
            {
                float val = line[i];
                if (val < avg2 && val > 0)
                {
                    filled++;
                    avg += val;
                }
            }
            return avg / filled;
        }
    }

    /// <summary>
    /// Produces AvgData by weighted five-cell smoothing of each row, blended with the row's mean of
    /// positive cells.
    /// </summary>
    public void AvgLine(float[][] data)
    {
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        AvgData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols);
        // Reducing the count by 2 keeps i + 2 inside the row in the loop below. It also means the
        // row mean covers every column except the last two.
        srcCols -= 2;
        for (int r = 0; r < srcRows; r++)
        {
            float[] line = data[r];
            float[] newLine = AvgData[r];
            float filled = 0;
            {
                float avg = 0;
                for (int i = 0; i < srcCols; i++)
                    if (line[i] > 0)
                    {
                        filled++;
                        avg += line[i];
                    }
                float avgA = avg / filled;
                // Weights are 1, 2, 2, 2, 1 on the five neighbours plus 1 on the row mean, divided
                // by 9. Example: five cells at 10 and a mean of 10 give 10. Cells with any
                // non-positive neighbour are not written, and neither are the first and last two
                // columns.
                for (int i = 2; i < srcCols; i++)
                {
                    float v0 = line[i - 2];
                    float v1 = line[i - 1];
                    float v2 = line[i];
                    float v3 = line[i + 1];
                    float v4 = line[i + 2];
                    if (v0 > 0 && v1 > 0 && v2 > 0 && v3 > 0 && v4 > 0)
                        newLine[i] = (avgA + v0 + (v1 + v2 + v3) * 2 + v4) / 9;
                }
            }
        }
    }

    /// <summary>
    /// Produces HorizontalBridgesData by spanning gaps in each row with straight ramps; only cells
    /// under a ramp are written.
    /// </summary>
    public void HorizontalBridges(float[][] data)
    {
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        int foundCnt = 0;
        HorizontalBridgesData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols);
        for (int r = 0; r < srcRows; r++)
        {
            int filledWidth = 0;
            float[] line = data[r];
            float[] newLine = HorizontalBridgesData[r];
            int i = 0;
            for (; i < srcCols; i++)
            {
                if (line[i] > 0)
                    filledWidth++;
                else if (filledWidth > 0)
                {
                    // Finds the last empty cell of the gap that starts at i; if no filled cell
                    // follows, the gap ends at srcCols.
                    int lastGapPos = i + 1;
                    for (; lastGapPos < srcCols; lastGapPos++)
                        if (line[lastGapPos] > 0)
                        {
                            lastGapPos--;
                            break;
                        }

                    // A one-cell gap gives 0 here and is skipped, so only gaps of two or more
                    // cells are bridged.
                    if (lastGapPos - i > 0)
                    {
                        int bridgeWidth = 0;
                        for (int b = lastGapPos + 1; b < srcCols; b++)
                        {
                            if (line[b] > 0)
                                bridgeWidth++;
                            else break;
                        }

                        // bridgeWidth counts the filled cells right after the gap. It is 0 when
                        // the gap runs to the row end, so only gaps with filled cells on both
                        // sides are bridged.
                        if (bridgeWidth > 0)
                        {
                            foundCnt++;
                            // Walks left from the last filled cell while heights keep rising, so
                            // the ramp starts from the top of that slope. The position stops on
                            // the first lower cell, one past the top, while the value kept is the
                            // top's.
                            int lastBridgesPos = i - 1;

                            float lastBridgesPosVal = line[lastBridgesPos];
                            for (; lastBridgesPos > 0; lastBridgesPos--)
                            {
                                float val = line[lastBridgesPos];
                                if (val < lastBridgesPosVal)
                                    break;
                                lastBridgesPosVal = val;
                            }

                            // Walks right from the last empty cell while heights do not drop,
                            // climbing the far side of the gap to its first peak.
                            int nextBridgesPos = lastGapPos;
                            float nextBridgesPosVal = line[nextBridgesPos];
                            for (; nextBridgesPos < srcCols; nextBridgesPos++)
                            {
                                float val = line[nextBridgesPos];
                                if (val < nextBridgesPosVal)
                                    break;
                                nextBridgesPosVal = val;
                            }


                            int bridgeWidthCalc = nextBridgesPos - lastBridgesPos;
                            float referenceStep = (nextBridgesPosVal - lastBridgesPosVal) / bridgeWidthCalc;
                            float referenceVal = lastBridgesPosVal;

                            // Example: for row 5,6,7,0,0,0,8,9,4 the gap is columns 3-5. The left
                            // walk ends at column 1 with 7 and the right walk at column 8 with 9.
                            // Columns 1-7 get a ramp starting at 7 and rising by 2/7 per cell.
                            for (int b = lastBridgesPos; b < nextBridgesPos; b++)
                            {
                                newLine[b] = referenceVal;
                                referenceVal += referenceStep;
                            }
                            // The outer loop continues at the first filled cell after the gap.
                            i = lastGapPos;
                        }
                    }
                    filledWidth = 0;
                }
            }
        }
    }

    /// <summary>
    /// Produces SipesData by copying only those row segments that rise, then fall, then level off
    /// or rise again, and that span at least minSipewidth columns; other cells are not written.
    /// </summary>
    public void BridgeDepthsLine(float[][] data, int minSipewidth = 8, int minHillSize = 4, float minValue = 0.05f)
    {
        int srcRows = data.Length;
        int srcCols = data[0].Length;
        SipesData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols);

        for (int r = 0; r < srcRows; r++)
        {
            float[] line = data[r];
            float[] newLine = SipesData[r];
            {
                int cnt = 0;
                int maxIdx = srcCols;
                // A six-cell window starts at col, so stopping six short of the row end keeps
                // line[col + 6] inside the row.
                maxIdx -= 6;
                int col = 0;
                float val0, val1, val2, val3, val4, val5;
                float avg0, avg1, avg2;
                // Slides the window one cell right and recomputes the three pair averages. Every
                // call is followed by col++, so the window always starts at col.
                void ShiftVals()
                {
                    val0 = val1; val1 = val2;
                    val2 = val3; val3 = val4;
                    val4 = val5; val5 = line[col + 6];
                    avg0 = (val0 + val1) / 2f;
                    avg1 = (val2 + val3) / 2f;
                    avg2 = (val4 + val5) / 2f;
                }
                // Skips leading cells that are not above minValue.
                while (col < maxIdx)
                {
                    if (line[col] > minValue)
                        break;
                    col++;
                }
                if (col < maxIdx)
                {
                    val0 = line[col];
                    val1 = line[col + 1];
                    val2 = line[col + 2];
                    val3 = line[col + 3];
                    val4 = line[col + 4];
                    val5 = line[col + 5];
                    avg0 = (val0 + val1) / 2;
                    avg1 = (val2 + val3) / 2;
                    avg2 = (val4 + val5) / 2;

                    while (col < maxIdx)
                    {
                        int clusterStart = 0;
                        int crossCnt = 0;
                        bool isSipe = true;

                        while (col < maxIdx)
                        {
                            // Phase one: a window is rising when the pair averages increase and
                            // the last exceeds the first by more than minValue. The first rising
                            // window marks clusterStart. The phase ends after minHillSize + 1
                            // consecutive rising windows (5 with the default 4), and any
                            // non-rising window resets the count.
                            if (avg0 < avg1 && avg1 < avg2 && avg0 + minValue < avg2)
                            {
                                if (crossCnt++ == 0)
                                {
                                    clusterStart = col;
                                    ShiftVals();
                                    col++;
                                    continue;
                                }
                                if (crossCnt > minHillSize)
                                    break;
                                ShiftVals();
                                col++;
                                continue;
                            }
                            else
                            {
                                clusterStart = maxIdx;
                                crossCnt = 0;
                                ShiftVals();
                                col++;
                            }
                        }

                        // Phase two: advance to the first clearly falling window.
                        while (col < maxIdx)
                        {
                            if (avg0 > avg1 && avg1 > avg2 && avg0 > avg2 + minValue)
                                break;
                            ShiftVals();
                            col++;
                        }

                        // Phase three: advance to a window that is level or rising within minValue
                        // and whose last value is positive. Reaching such a window is the only way
                        // isSipe becomes false.
                        while (col < maxIdx)
                        {
                            if (avg0 <= avg1 + minValue && avg1 <= avg2
                                && avg0 < avg2 + minValue && val5 > 0)
                            {
                                isSipe = false;
                                break;
                            }
                            ShiftVals();
                            col++;
                        }
                        // If any phase ran out of row, isSipe stays true and nothing is copied.
                        // Example: clusterStart 10 and col 20 copy columns 10-19 under the default
                        // width of 8.
                        if (!isSipe && col - clusterStart >= minSipewidth)
                        {
                            cnt++;

                            for (; clusterStart < col; clusterStart++)
                                newLine[clusterStart] = line[clusterStart];
                        }
                        if (col < maxIdx)
                            ShiftVals();
                        col++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Produces NormalizedData, DepthsData and DepthsBottomsWidthData from the runs of cells above
    /// eraseThresh in each row. Cells outside run interiors keep the fill values baseLine, 0 and 0.
    /// </summary>
    public void NormalizeBridges(float[][] data, float baseLine = 20)
    {
        float eraseThresh = 0.01f;
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        NormalizedData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols, baseLine);
        DepthsData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols, 0);
        DepthsBottomsWidthData = ARRAY.CreateBiDimencional<int>(srcRows, srcCols, 0);

        for (int r = 0; r < srcRows; r++)
        {
            float[] line = data[r];
            float[] newLine = NormalizedData[r];
            float[] newDepthsLine = DepthsData[r];
            int[] newWidthLine = DepthsBottomsWidthData[r];
            {
                int s0 = 0;
                int s1 = 0;
                int c = 0;

                // For the interior cells of one run, depth is the height above the run's first
                // cell; it is stored as is and as baseLine minus depth. The run width goes to the
                // deepest column, or to start when no depth is positive. Example: run 5,6,9,7,5
                // gives depths 1,4,2, normalized values 19,16,18 with baseLine 20, and width 4 at
                // the 9.
                void Normalize(int start, int end)
                {
                    float endVal0 = line[start];
                    float endVal1 = line[end];
                    int width = end - start;
                    _ = (endVal0 - endVal1) / width;
                    float maxDepth = 0;
                    int depthPos = start;
                    for (int c = start + 1; c < end; c++)
                    {
                        float depth = line[c] - endVal0;
                        if (depth > maxDepth)
                        {
                            maxDepth = depth;
                            depthPos = c;
                        }
                        newDepthsLine[c] = depth;
                        newLine[c] = baseLine - depth;
                    }
                    newWidthLine[depthPos] = width;
                }
                while (c < srcCols)
                {
                    for (; c < srcCols; c++)
                        if (line[c] > eraseThresh)
                        {
                            s0 = c;
                            // If the run reaches the row end, it ends at the last column.
                            s1 = srcCols - 1;
                            break;
                        }

                    for (; c < srcCols; c++)
                        if (line[c] < eraseThresh)
                        {
                            s1 = c - 1;
                            break;
                        }

                    Normalize(s0, s1);
                    // Skips the cell that ended the run.
                    c++;
                }
            }
        }
    }

    /// <summary>
    /// Produces InvertedData, using the level from TopAvgLine as a floor. Cells above that level
    /// are mirrored down from 20 by their excess, other cells above eraseThresh become 20, and the
    /// rest keep 0. Example: a level of 3 and a value of 8 give 15.
    /// </summary>
    public void InvertData(float[][] data)
    {
        float baseLine = 20;
        float eraseThresh = 0.01f;
        int srcRows = data.Length;
        int srcCols = data[0].Length;

        InvertedData = ARRAY.CreateBiDimencional<float>(srcRows, srcCols, 0);
        for (int r = 0; r < srcRows; r++)
        {
            float[] line = data[r];
            float[] newLine = InvertedData[r];
            float topAvg = TopAvgLine(line);
            for (int c = 0; c < srcCols; c++)
            {
                float val = line[c];
                if (val > topAvg)
                    newLine[c] = baseLine - (val - topAvg);
                else if (val > eraseThresh)
                    newLine[c] = baseLine;
            }
        }
    }
}
