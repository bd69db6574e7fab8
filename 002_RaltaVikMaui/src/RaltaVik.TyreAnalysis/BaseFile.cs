/*
 * Holds one tyre tread scan as height, depth and groove-label matrices and carries it from raw
 * bytes through analysis to a renderable mesh. LoadRawFile parses several identifier-tagged byte
 * layouts, some of them LZ4-compressed. SummerAnalysis or WinterAnalysis then labels groove cells
 * in MaskData, measures per-groove depths into DepthsList and trims or tapers the height map.
 * ToVBO turns the result into an interleaved vertex buffer coloured by depth thresholds, and
 * GenerateRawData writes the processed layout back out. ConvertRawToFatRaw runs the analysis
 * directly on compressed height-only bytes, and FlipMMDataHorizontally mirrors such bytes.
 * MillimiterData, MaskData, DepthsData, DepthsList and the fixed 6 × 100 _all_d_fw table are
 * shared state that the steps read and overwrite in turn; several steps need the matrices to be
 * the same size, and CheckMats enforces this by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using RaltaVik.Geometry;
using RaltaVik.HandHeld;
using RaltaVik.Render;
using RaltaVik.TyreAnalysis;

namespace RaltaVik.TyreAnalysis;

public partial class BaseFile
{
    /// <summary>
    /// Byte size of one serialized tread point: two 4-byte ints (x, y) and two 8-byte doubles
    /// (depth, width), as GenerateRawData writes them, 24 bytes in all. ToVBO reuses the same
    /// number as the floats per triangle, because a triangle has 3 vertices of 8 floats each.
    /// </summary>
    const int SIZEOF_TreadDepth = 8 + 8 + 4 + 4;
    internal const int N_MAX_TREADS = 6;
    internal const int MAX_DEPTHS_PER_TREAD = 100;
    /// <summary>
    /// 6 × 100 × 24 = 14400 bytes: the fixed block of per-tread points that every processed layout
    /// carries, padded with zero records when fewer points exist.
    /// </summary>
    internal const int TOTAL_SIZE_TREADS = SIZEOF_TreadDepth * N_MAX_TREADS * MAX_DEPTHS_PER_TREAD;
    const int SIZE_RAW_TREADS = 6 * 6 * MAX_DEPTHS_PER_TREAD;
    /// <summary>
    /// 4 + 24 + 14400 + 8 = 14436 bytes come before the height/mask cells; the 24 here also equals
    /// six 4-byte regional depths, and the trailing 8 are the rows and cols ints.
    /// </summary>
    const int SIZE_RAW_HEADER = 4 + SIZEOF_TreadDepth + TOTAL_SIZE_TREADS + sizeof(int) * 2; // 4 byte unsigned header + 6 regional dephts

    /// <summary>
    /// Identifiers stored as the first 4 bytes of a raw buffer. IsValidRawId and LoadRawFile accept
    /// the two compressed ids plus VALID_RAW_DATA and INVALID_RAW_DATA as outer ids;
    /// VALID_NON_PROCESSED_RAW_DATA appears only as the inner id of a decompressed body.
    /// </summary>
    private const uint VALID_COMPRESSED_RAW_DATA = 0xFFAAFFBC;
    private const uint VALID_COMPRESSED_RAW_DATA_WITH_SPEED = 0xFFAAFFBF;
    private const uint VALID_RAW_DATA = 0xFFAAFFBB;
    private const uint VALID_NON_PROCESSED_RAW_DATA = 0xFFAAFFBD;
    private const uint INVALID_RAW_DATA = 0xFFEEFFDD;
    private const uint INVALID_NON_PROCESSED_RAW_DATA = 0xFFEEFFDE;

    /// <summary>
    /// An average scan speed below this marks the scan as slow, which switches AnalysisSettings to
    /// its slow-speed setup. Speed is numerator × 100 / denominator from the header, so 3 / 10
    /// gives 30 and counts as slow.
    /// </summary>
    private const float normalScanSpeedLowerLimit = 35f;
    /// <summary>
    /// Rows trimmed from the top. RemoveBottom and RenderObj also keep only rows − 22 rows, so 11
    /// go from each end, and RenderObj shifts stored point y values up by the same 11.
    /// </summary>
    private const int y_crop_val = 11;

    /// <summary>
    /// Set only when a compressed header carried speed fields; slowScanSpeed and averageScanSpeed
    /// are meaningless otherwise.
    /// </summary>
    public bool hasScanSpeedInfo;
    public bool slowScanSpeed;
    public float averageScanSpeed;

    public Action FileLoaded;

    /// <summary>
    /// When true, which is the default, SummerAnalysis cleans the scan before analysis and
    /// RemoveWings returns without doing anything.
    /// </summary>
    public bool PreAnalysisCleanScan = true;
    public string srcFile = string.Empty;

    /// <summary>
    /// MillimiterData holds the height per cell and DepthsData the measured groove depth per cell.
    /// MaskData holds a label per cell: 0 for nothing, 1 for a groove cell not yet assigned, and 2
    /// upward for groove index + 2 into DepthsList. WinterAnalysis briefly uses 255 before it
    /// relabels.
    /// </summary>
    public Matrix<float> MillimiterData;
    public Matrix<float> DepthsData;
    public Matrix<byte> MaskData;
    /// <summary>
    /// One entry per detected groove, in the same order as their mask labels counting up from 2.
    /// </summary>
    public List<TreadDepth> DepthsList;

    public float mapPercentage;

    private float lowestNonZeroVal = float.MaxValue, highestValue = float.MinValue;


    /// <summary>
    /// Fixed 6 × 100 table of per-tread points in the serialized layout. Unused slots are null
    /// after SummerAnalysis, and RenderObj stops reading a tread at its first null or zero-depth
    /// entry.
    /// </summary>
    internal TreadDepth[][] _all_d_fw;
    /// <summary>
    /// Per-tread point lists, trimmed of empty slots and shifted for the row crop by RenderObj.
    /// </summary>
    internal List<List<TreadDepth>> all_depths;

    //RawFile stuff
    private int Img_Width, Img_Height, Img_Channels;

    /// <summary>
    /// WiddenTreads and ExpandTreads take pCloud_Low + 5 as the lowest height they will extend
    /// onto, and WiddenTreads ignores heights at or above pCloud_High when it picks a reference.
    /// </summary>
    private double pCloud_Low, pCloud_High, pCloud_Res;

    public BaseFile()
    {
    }

    /// <summary>
    /// Allocates height and mask matrices of the given size with an empty groove list. DepthsData
    /// is left unset, so CheckMats throws until DepthsData is built.
    /// </summary>
    public BaseFile(int rows, int cols)
    {
        MillimiterData = new Matrix<float>(rows, cols);
        MaskData = new Matrix<byte>(rows, cols);
        DepthsList = new List<TreadDepth>();
    }

    /// <summary>
    /// Copies heights, mask and groove list into a new object. The list is new but holds the same
    /// elements. DepthsData, the scan-speed flags and the tread tables are not carried over.
    /// </summary>
    public BaseFile Clone()
    {
        BaseFile retVal = new BaseFile();
        retVal.MillimiterData = MillimiterData.Clone();
        retVal.MaskData = MaskData.Clone();
        retVal.DepthsList = new List<TreadDepth>(DepthsList.ToArray());
        return retVal;
    }

    /// <summary>
    /// Interleaved vertex buffer filled by ToVBO: for each vertex x, y, z, normal x, y, z, colour
    /// code and height, with three vertices per triangle.
    /// </summary>
    public float[] Vbo;

    public int TrianglesCount = 0;

    /// <summary>
    /// Renders with the workshop's summer warning and fail thresholds; ToVBOWinter does the same
    /// with the winter ones.
    /// </summary>
    public void ToVBOSummer()
    {
        ToVBO(ApiSettings.Workshop.TreadDepthWarningThresholdSummer, ApiSettings.Workshop.TreadDepthFailThresholdSummer);
    }

    public void ToVBOWinter()
    {
        ToVBO(ApiSettings.Workshop.TreadDepthWarningThresholdWinter, ApiSettings.Workshop.TreadDepthFailThresholdWinter);
    }

    /// <summary>
    /// Builds a closed strip mesh from MillimiterData, with a flat row of vertices at z = 0 before
    /// the data rows and another after them, so the surface has a base edge at each end. Triangles
    /// are coloured from MaskData and DepthsList, normals are averaged per vertex, and every
    /// triangle is written to Vbo. Example: 3 rows × 4 cols give (3 + 2) × 4 = 20 vertices, (3 − 1
    /// + 2) × 3 × 2 = 24 triangles and 24 × 24 = 576 floats.
    /// </summary>
    public void ToVBO(double advisory = 3d, double fail = 1.6d)
    {
        int NCOLS = MillimiterData.cols;
        int NROWS = MillimiterData.rows;

        int nCols = NCOLS - 1;
        int NROWS_MINUS_1 = NROWS - 1;
        int nVerts = (NROWS + 2) * NCOLS;
        TrianglesCount = (NROWS_MINUS_1 + 2) * nCols * 2;
        // Columns are spread over 175 units along Y and rows over 65 along X whatever the matrix
        // size, so with 140 columns each column step is 1.25.
        float colSpacing = 175.0f / NCOLS;
        float rowSpacing = 65.0f / NROWS;
        Face[] FacesArray = new Face[TrianglesCount];

        Vector3[] VertsArray = new Vector3[nVerts];
        Vector3[] VertexNormalsArray = new Vector3[nVerts];
        Vbo = new float[SIZEOF_TreadDepth * TrianglesCount];

        int vertsArrayPos = 0;
        float yVal = 0.0f;
        float xVal = 0.0f;

        // add the starting panel of vertexes
        for (int col = 0; col < NCOLS; col++)
        {
            VertsArray[vertsArrayPos++] = new Vector3(xVal, yVal, 0.0f);
            yVal += colSpacing;
        }

        // now add the main body of vertexes
        for (int sweepNum = 0; sweepNum < NROWS; sweepNum++)
        {
            yVal = 0.0f;
            for (int col = 0; col < NCOLS; col++)
            {
                VertsArray[vertsArrayPos++] = new Vector3(xVal, yVal, MillimiterData.data[sweepNum][col]);
                yVal += colSpacing;
            }
            xVal += rowSpacing;
        }

        // finally add the end panel of vertexes
        xVal -= rowSpacing;
        // Together with the line above, this places the end panel at the last data row's X by
        // undoing the loop's final step, so the closing base wall is vertical.
        yVal = 0.0f;
        for (int col = 0; col < NCOLS; col++)
        {
            VertsArray[vertsArrayPos++] = new Vector3(xVal, yVal, 0.0f);
            yVal += colSpacing;
        }

        int faceCount = 0;

        // Now we need to build the array of faces using
        // the array of vertexes.  We need to do the first and
        // last rows as starting base faces, and then the main
        // body as faces with height at each point.  We also
        // need to inform each face of its color.  The Shadow
        // Array can be used for this height which will be the
        // Z axis.


        int row0Start = 0;
        int row1Start = NCOLS;

        // do the initial start base with 0 color and height 0
        for (int col = 0; col < nCols; col++)
        {
            // Each grid cell becomes two triangles, (a, a+NCOLS, a+1) and (a+1, a+NCOLS,
            // a+NCOLS+1), where a is the cell's top-left vertex and adding NCOLS steps to the
            // vertex below it in the next row.
            FacesArray[faceCount++] = new Face(row0Start, row0Start + NCOLS, row0Start + 1, 0.0f, 0.0f);
            FacesArray[faceCount++] = new Face(row0Start + 1, row0Start + NCOLS, row0Start + NCOLS + 1, 0.0f, 0.0f);
            row0Start++;

        }
        // row0Start stopped on the last column of the panel row; one more step lands on the first
        // vertex of data row 0, where the body faces begin.
        row0Start++;

        // now the main face
        for (int row = 0; row < NROWS - 1; row++)
        {
            // Body faces between data rows row and row + 1 take their colour and height from the
            // mask and height values of row.
            byte[] MaskArrayRow = MaskData.data[row];
            float[] MmArrayRow = MillimiterData.data[row];

            for (int col = 0; col < NCOLS - 1; col++)
            {
                float color = 1;

                // get the Shadow Array value so that we get the classification
                // as well as the height
                int colorInt = MaskArrayRow[col];
                float height = MmArrayRow[col];
                // Labels 2 and above index DepthsList at label − 2; labels 0 and 1, and labels
                // beyond the list, keep colour 1. Colour 2 means depth at or above advisory, 3 at
                // or above fail, and 4 below fail. With the defaults 3 and 1.6, a depth of 2.0
                // gives colour 3.
                if (colorInt >= 2 && colorInt - 2 < DepthsList.Count)
                {
                    double depthVal = DepthsList[colorInt - 2].depth;
                    if (depthVal >= advisory)
                    {
                        color = 2;
                    }
                    else
                    {
                        if (depthVal >= fail)
                        {
                            color = 3;
                        }
                        else
                        {
                            color = 4;
                        }
                    }
                }

                FacesArray[faceCount++] = new Face(row0Start, row0Start + NCOLS, row0Start + 1, color, height);
                FacesArray[faceCount++] = new Face(row0Start + 1, row0Start + NCOLS, row0Start + NCOLS + 1, color, height);
                row0Start++;
            }
            // Skips the last vertex of the row, which has no cell to its right.
            row0Start++;

        }


        // the end base with 0 color and height 0
        for (int col = 0; col < NCOLS - 1; col++)
        {
            FacesArray[faceCount++] = new Face(row0Start, row0Start + NCOLS, row0Start + 1, 0.0f, 0.0f);
            FacesArray[faceCount++] = new Face(row0Start + 1, row0Start + NCOLS, row0Start + NCOLS + 1, 0.0f, 0.0f);
            row0Start++;
        }

        int lastTriangleCountBody = TrianglesCount;

        // calculate the normals for the new surface
        for (int i = 0; i < lastTriangleCountBody; i++)
        {
            Face face = FacesArray[i];

            // get the 3 points
            Vector3 v0 = VertsArray[face[0]];
            Vector3 v1 = VertsArray[face[1]];
            Vector3 v2 = VertsArray[face[2]];

            // Unnormalised face normal. Its length grows with triangle area, so larger faces weigh
            // more when it is summed into each of the three vertex normals.
            Vector3 cross = Vector3.Cross(v2 - v1, v0 - v1);

            VertexNormalsArray[face[0]] += cross;
            VertexNormalsArray[face[1]] += cross;
            VertexNormalsArray[face[2]] += cross;
        }

        // now need to normalise all the normals

        for (int i = 0; i < nVerts; i++)
            VertexNormalsArray[i] = Vector3.Normalize(VertexNormalsArray[i]);

        // now build the array of faces and normals
        // so we can use OpenGL to display them
        int vboPos = 0;

        // Appends the three vertices of a face, each with its averaged normal and the face's
        // colour and height, 24 floats per call, advancing the shared vboPos.
        void InsertFaceToVBO(Face face)
        {
            for (int i = 0; i < 3; i++)
            {
                Vector3 vert = VertsArray[face[i]];
                Vector3 normal = VertexNormalsArray[face[i]];
                Vbo[vboPos++] = vert.X;
                Vbo[vboPos++] = vert.Y;
                Vbo[vboPos++] = vert.Z;

                Vbo[vboPos++] = normal.X;
                Vbo[vboPos++] = normal.Y;
                Vbo[vboPos++] = normal.Z;

                Vbo[vboPos++] = face.Color;
                Vbo[vboPos++] = face.Height;
            }
        }

        for (int i = 0; i < TrianglesCount; i++)
        {
            InsertFaceToVBO(FacesArray[i]);
        }
    }

    #region check mats

    /// <summary>
    /// Throws unless MaskData is non-empty and the same size as both DepthsData and MillimiterData.
    /// Otherwise it returns true, so callers can use it inside a condition.
    /// </summary>
    private bool CheckMats()
    {
        if (MaskData.rows == 0 || MaskData.cols == 0)
        {
            throw new Exception("size mismatch!");
        }

        if (MaskData.cols != DepthsData.cols || MaskData.rows != DepthsData.rows)
        {
            throw new Exception("size mismatch!");
        }

        if (MaskData.cols != MillimiterData.cols || MaskData.rows != MillimiterData.rows)
        {
            throw new Exception("size mismatch!");
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Fills short zero gaps inside each row by straight-line interpolation. The work is done in a
    /// new matrix whose contents are copied back into mmMatrix at the end. A maxFillSize of 0 or
    /// less leaves the data unchanged.
    /// </summary>
    public void ApplyFill(int maxFillSize, Matrix<float> mmMatrix)
    {
        if (maxFillSize > 0)
        {
            Matrix<float> mnNewMatrix = new Matrix<float>(mmMatrix.rows, mmMatrix.cols);
            //fill innternal gaps caused by reflections in the scanner "magic" data
            for (int i = 0; i < mmMatrix.rows; i++)
            {
                FillLinInt_float(i, mnNewMatrix, mmMatrix, maxFillSize);
            }
            mnNewMatrix.CopyTo(mmMatrix);
        }
    }

    /// <summary>
    /// Copies one row into mmNewMatrix and finds its non-zero runs. For each pair of neighbouring
    /// runs whose gap (next start − previous end) is under fillLength, it draws a line from the
    /// last cell of the left run to the first cell of the right run. Example: runs ending at 2 and
    /// starting at 4, with 5 at column 1 and 8 at column 4, give a = 1 and b = 4, so columns 2 and
    /// 3 become 6 and 7.
    /// </summary>
    void FillLinInt_float(int row, Matrix<float> mmNewMatrix, Matrix<float> mmMatrix, int fillLength)
    {
        //half of a width to get regions
        int nRoi = mmMatrix.cols / 2;
        int views = 0;

        int[] roiStart = new int[nRoi], roiEnd = new int[nRoi];

        Array.Copy(mmMatrix.data[row], mmNewMatrix.data[row], mmMatrix.cols);

        // nWhite and nBlack of 1 accept any run and any gap. At most cols / 2 runs are recorded,
        // which is enough for alternating single cells.
        views = ArrRoi_float(roiStart, roiEnd, mmNewMatrix, row, 1, 1, nRoi);

        if (views >= 2)
        {
            int view = 0;
            // view always trails i by one, so each gap is measured between two consecutive runs.
            for (int i = 1; i < views; i++)
            {
                if (roiStart[i] - roiEnd[view] < fillLength)
                {
                    //need to do a lin fit
                    float leftCol = roiEnd[view] - 1, leftVal = mmNewMatrix.data[row][roiEnd[view] - 1];
                    float rightCol = roiStart[i], rightVal = mmNewMatrix.data[row][roiStart[i]];

                    // Both ends must be positive, so a gap bordered by a zero or negative reading
                    // is left as it is.
                    if (leftVal > 0.0 && rightVal > 0.0 && leftCol != rightCol)
                    {
                        //line fit: y=ax+b
                        double a = (double)(rightVal - leftVal) / (rightCol - leftCol);
                        double b = (double)(leftVal * rightCol - rightVal * leftCol) / (rightCol - leftCol);

                        for (int j = (int)leftCol + 1; j < (int)rightCol; j++)
                        {
                            mmNewMatrix.data[row][j] = (float)(a * j + b);
                        }
                    }

                }
                view++;
            }
        }
    }

    /// <summary>
    /// Splits a row into runs of non-zero cells, writing each run's first column to roiStart and
    /// the column just past it to roiEnd, and returns how many were stored, at most maxNRoi. A run
    /// is kept when it is at least nWhite wide and the zero gap after it is at least nBlack wide; a
    /// narrower gap merges the runs on either side. White_float and Black_float return offsets from
    /// their start column, and a negative result is taken to mean no further cell of that kind.
    /// </summary>
    int ArrRoi_float(int[] roiStart, int[] roiEnd, Matrix<float> mmMatrix, int row, int nWhite, int nBlack, int maxNRoi)
    {
        int nCols = mmMatrix.cols, idx_inc = nCols - 1;
        int nElem = maxNRoi, roiCnt = 0, rem, col = 0, idx_d = 0;
        int idx_e = 0, idx_d_next = 0, idx_e_next = 0;

        rem = nCols - idx_e;

        //create a working wrapper (pointer arithmetic)
        idx_d = idx_e;
        rem = nCols - idx_e;

        //wrapper now starts at start of roi

        idx_d = White_float(mmMatrix, row, idx_d, rem);
        // A row with no non-zero cell has no runs.
        if (0 > idx_d)
        {
            return 0;
        }

        idx_d += idx_e;
        idx_e = idx_d + 1;

        // Stops once maxNRoi runs are stored or the scan reaches the last column.
        while (nElem > roiCnt && idx_inc > idx_e)
        {
            //get the next zero region
            idx_e_next = idx_e;
            rem = nCols - idx_e_next;

            idx_e_next = Black_float(mmMatrix, row, idx_e_next, rem);

            // When no zero follows but the row's last cell is non-zero, the run reaches the end of
            // the row, so its end is set to the remaining length before it is made absolute.
            if (0 > idx_e_next && mmMatrix.data[row][idx_e + rem - 1] != 0)
            {
                idx_e_next = rem;
            }
            idx_e_next += idx_e;
            idx_e = idx_e_next + 1;

            idx_d_next = idx_e;
            rem = nCols - idx_e;

            //find the next whole number
            idx_d_next = White_float(mmMatrix, row, idx_d_next, rem);

            // No non-zero cell is left, so this is the final run; it is stored only if it is at
            // least nWhite wide.
            if (0 > idx_d_next)
            {
                //check length criteria for last roi
                if (nWhite > (idx_e_next - idx_d))
                {
                    //reject
                    break;
                }
                else
                {
                    //accept
                    roiStart[roiCnt] = idx_d;
                    roiEnd[roiCnt] = idx_e_next;
                    roiCnt++;
                    break;
                }
            }
            else
            {
                idx_d_next += idx_e;
                idx_e = idx_d_next + 1;

                //black gap at least nBlack wide?
                if (nBlack <= (idx_d_next - idx_e_next))
                {
                    //accept ROI?
                    if (nWhite <= (idx_e_next - idx_d))
                    {
                        roiStart[roiCnt] = idx_d;
                        roiEnd[roiCnt] = idx_e_next;
                        roiCnt++;
                    }

                    //start new
                    idx_d = idx_d_next;
                }
            }
        }

        //testing for last reg > nWhite
        if (idx_d != 0 && roiCnt == 0)
        {
            // Reached when nothing was stored and the current run does not start at column 0. One
            // run is recorded from idx_d, ending at idx_e_next, or at the row end if idx_e_next is
            // not positive.
            idx_e_next = (idx_e_next > 0) ? idx_e_next : nCols;
            roiStart[roiCnt] = idx_d;
            roiEnd[roiCnt] = idx_e_next;
            roiCnt++;
        }

        return roiCnt;
    }

    /// <summary>
    /// Returns the offset from col of the first non-zero cell among the next nElementsRemaining
    /// cells, or −1 if all of them are zero; callers add col back to get a column.
    /// </summary>
    int White_float(Matrix<float> mmNewMatrix, int row, int col, int nElementsRemaining)
    {
        int pos = -1;

        for (int i = 0; i < nElementsRemaining; i++)
        {
            if (mmNewMatrix.data[row][col + i] != 0)
            {
                pos = i;
                break;
            }
        }
        return pos;
    }

    #region Vulkan Saving
    /// <summary>
    /// Writes the processed layout with VALID_RAW_DATA as its id: 4-byte id, six regional depths as
    /// int thousandths, 600 fixed point records (x and y as ints, depth and width as doubles), rows
    /// and cols, then one 4-byte value per cell. Missing depths and points are written as zeros, so
    /// the size is always 14436 + rows × cols × 4 bytes.
    /// </summary>
    public byte[] GenerateRawData(List<TreadDepth> regionDepths, List<List<TreadDepth>> allTreadDepths)
    {
        int totalRawSize = SIZE_RAW_HEADER + (MillimiterData.rows * MillimiterData.cols * sizeof(float));

        byte[] raw = new byte[totalRawSize];

        using (var ms = new MemoryStream(raw))
        {
            ms.Write(BitConverter.GetBytes(VALID_RAW_DATA), 0, 4);

            for (int i = 0; i < N_MAX_TREADS; i++)
            {
                int value = 0;
                if (i < regionDepths.Count)
                {
                    // Truncated to thousandths, so 2.3456 becomes 2345. LoadRawFile divides by
                    // 1000 and stops at the first value of 0 or below.
                    value = (int)(regionDepths[i].depth * 1000);
                }
                ms.Write(BitConverter.GetBytes(value), 0, 4);
            }

            for (int i = 0; i < N_MAX_TREADS; i++)
            {
                for (int j = 0; j < MAX_DEPTHS_PER_TREAD; j++)
                {
                    int x = 0;
                    int y = 0;
                    double d = 0;
                    double w = 0;
                    if (i < allTreadDepths.Count && j < allTreadDepths[i].Count)
                    {
                        x = allTreadDepths[i][j].x;
                        y = allTreadDepths[i][j].y;
                        d = allTreadDepths[i][j].depth;
                        w = allTreadDepths[i][j].width;
                    }
                    ms.Write(BitConverter.GetBytes(x), 0, 4);
                    ms.Write(BitConverter.GetBytes(y), 0, 4);
                    ms.Write(BitConverter.GetBytes(d), 0, 8);
                    ms.Write(BitConverter.GetBytes(w), 0, 8);
                }
            }

            ms.Write(BitConverter.GetBytes(MillimiterData.rows), 0, 4);
            ms.Write(BitConverter.GetBytes(MillimiterData.cols), 0, 4);

            for (int row = 0; row < MillimiterData.rows; row++)
            {
                for (int col = 0; col < MillimiterData.cols; col++)
                {
                    // Save the height value with the mask value in the low byte
                    uint val = (uint)(MillimiterData.data[row][col] * 100f) << 8 | MaskData.data[row][col];
                    // Example: height 2.5 with label 3 packs as 250 << 8 | 3 = 64003, and
                    // LoadRawFile recovers 2.5 and 3 by shifting and masking. Heights keep two
                    // truncated decimals, and labels keep only their low byte.
                    ms.Write(BitConverter.GetBytes(val), 0, 4);
                }
            }
        }

        return raw;
    }

    /// <summary>
    /// Fills tyre.Depths from DepthsList. It then finds where each groove first appears from the
    /// top and from the bottom of MaskData and records that column as a position. Positions map
    /// mask columns onto a 0–100 scale across width pixels, skipping leftOffset and rightOffset
    /// pixels. With the defaults each pixel is 0.125, the used span is 70 and the margin is 15.75,
    /// so with 140 columns, column 20 maps to (int)(0.5 × 20 + 15.75) = 25.
    /// </summary>
    public void GetDepths(LanneVia.Tyre tyre, int leftOffset = 126, int rightOffset = 114, int width = 800)
    {
        int treadcount = DepthsList.Count;
        tyre.Depths.Clear();
        tyre.TopGroovePositions.Clear();
        tyre.BottomGroovePositions.Clear();

        if (treadcount <= 0)
            return;
        for (int i = 0; i < DepthsList.Count; i++)
        {
            // Depths above 98 or below 0 are reported as 0 but keep their place, so tyre.Depths
            // stays aligned with DepthsList.
            if (DepthsList[i].depth > 98)
            {
                tyre.Depths.Add(0);
                continue;
            }

            if (DepthsList[i].depth < 0)
            {
                tyre.Depths.Add(0);
                continue;
            }

            tyre.Depths.Add(DepthsList[i].depth);

        }

        treadcount = DepthsList.Count;

        double lineInPixel = 100.0 / width;
        var physicalSize = lineInPixel * (width - leftOffset - rightOffset);
        var leftMargin = lineInPixel * leftOffset;
        double colWidth = physicalSize / MaskData.cols;

        // Groove i of DepthsList carries mask label i + 2. A label that never appears in the mask
        // adds no positions, so the position lists can be shorter than Depths.
        for (int id = 2; id < treadcount + 2; id++)
        {
            bool topPointFound = false;
            bool bottomPointFound = false;
            for (int j = 0; j < MaskData.rows; j++)
            {
                for (int k = 0; k < MaskData.cols; k++)
                {
                    if (MaskData.data[j][k] == id)
                    {
                        tyre.TopGroovePositions.Add((int)(colWidth * k + leftMargin));
                        topPointFound = true;
                        break;
                    }
                }

                if (topPointFound)
                    break;
            }

            for (int j = MaskData.rows - 1; j >= 0; j--)
            {
                for (int k = 0; k < MaskData.cols; k++)
                {
                    if (MaskData.data[j][k] == id)
                    {
                        tyre.BottomGroovePositions.Add((int)(colWidth * k + leftMargin));
                        bottomPointFound = true;
                        break;
                    }
                }

                if (bottomPointFound)
                    break;
            }
        }

        // FindDefect runs only after Depths and both position lists are filled.
        tyre.FindDefect();
    }

    /// <summary>
    /// Crops the side walls off all three matrices. Column averages, taken over all but the last
    /// row and column, are searched inward from each side by EdgeStart. The left result is the crop
    /// start, and the crop width is what remains after removing both edges. A negative start
    /// becomes 0 and an out-of-range width becomes the full width. Each crop's exception is ignored
    /// on its own, so a failure on one matrix does not stop the others.
    /// </summary>
    protected void RemoveWings()
    {
        // Returns at once whenever PreAnalysisCleanScan is true, which is the default.
        if (PreAnalysisCleanScan)
        {
            return;
        }

        int lastRow = MillimiterData.rows - 1;
        int lastCol = MillimiterData.cols - 1;
        // Edges are looked for only within the outer quarter of the width on each side.
        int searchWidth = lastCol / 4;
        List<float> colAverages = new List<float>(lastCol);

        for (int col = 0; col < lastCol; col++)
        {
            float sum = 0f;
            for (int row = 0; row < lastRow; row++)
            {
                sum += MillimiterData.data[row][col];
            }
            colAverages.Add(sum / lastRow);
        }

        int left = EdgeStart(colAverages, searchWidth);
        // Reversing the averages lets the same left-edge search measure from the right side; its
        // result counts columns in from the right.
        colAverages.Reverse();
        // Example: 200 columns (lastCol 199) with edges found 12 in from the left and 9 in from
        // the right give a crop starting at 12 that is 199 − 9 − 12 = 178 columns wide.
        int cropWidth = lastCol - EdgeStart(colAverages, searchWidth) - left;

        if (left < 0)
        {
            left = 0;
        }
        if (cropWidth < 0 || cropWidth > MillimiterData.cols)
        {
            cropWidth = MillimiterData.cols;
        }

        Rectangle<int> cropRect = new Rectangle<int>(left, 0, cropWidth, MillimiterData.rows);

        try
        {
            MillimiterData.Crop(cropRect);
        }
        catch
        {
        }

        try
        {
            MaskData.Crop(cropRect);
        }
        catch
        {
        }

        try
        {
            DepthsData.Crop(cropRect);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the column where the data starts rising into the side wall, searching up to maxIdx.
    /// First it moves past columns that average 1 or less. From there it looks for the first column
    /// whose right neighbour is more than 0.1 higher. It accepts that column if the averages keep
    /// from falling until they exceed it by 7, and every 4-column window from there to maxIdx
    /// averages at least 1; it then returns the next column. Any exception, such as an index past
    /// the list, leaves start as found so far.
    /// </summary>
    private int EdgeStart(List<float> avgs, int maxIdx)
    {
        int start = 0;

        try
        {
            // skip the empty columns at the side
            for (int i = 0; i < maxIdx; i++)
            {
                if (avgs[i] > 1f)
                {
                    break;
                }
                // Example: averages 0, 0.5, 0.8, 2 leave start at 2, the last low column before
                // the first one above 1; if column 0 is already above 1, start stays 0.
                start = i;
            }

            // look for a steady rise of the sidewall
            for (int i = start; i < maxIdx; i++)
            {
                if (avgs[i + 1] > avgs[i] + 0.1f)
                {
                    bool rising = true;

                    for (int j = i; j < maxIdx && rising; j++)
                    {
                        if (avgs[j] > avgs[i] + 7f)
                        {
                            break;
                        }
                        rising &= avgs[j + 1] >= avgs[j];
                    }

                    for (int j = i; j < maxIdx && rising; j++)
                    {
                        if (avgs.Skip(j).Take(4).Average() < 1f)
                        {
                            rising = false;
                        }
                    }

                    if (rising)
                    {
                        start = i + 1;
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return start;
    }

    /// <summary>
    /// Keeps rows 11 to rows − 12 of all three matrices, dropping 11 rows at each end, so 100 rows
    /// become 78. Unlike RemoveWings, a crop failure here propagates to the caller.
    /// </summary>
    protected void RemoveBottom()
    {
        Rectangle<int> cropRect = new Rectangle<int>(0, y_crop_val, MillimiterData.cols, MillimiterData.rows - 22);
        MillimiterData.Crop(cropRect);
        MaskData.Crop(cropRect);
        DepthsData.Crop(cropRect);
    }

    /// <summary>
    /// Scales the outer 20 columns on both sides of every row by sine factors that rise in 3° steps
    /// from sin 25° at the edge to sin 82° at the twentieth column, so heights fall off toward the
    /// scan edges. It applies only when the median of row 0 exceeds 4. Example: an edge height of
    /// 10 becomes about 4.23, and one at the twentieth column becomes about 9.90.
    /// </summary>
    protected void TaperEdge()
    {
        int rows = MillimiterData.rows;
        int lastCol = MillimiterData.cols - 1;
        int taperWidth = 20;
        float minMedianHeight = 4f;
        double degToRad = Math.PI / 180.0;
        float startAngle = 25f;
        float angleStep = (85f - startAngle) / taperWidth;

        List<float> firstRow = MillimiterData.data[0].ToList();
        firstRow.Sort();
        // Upper median: for an even count this is the higher of the two middle values.
        float median = firstRow[firstRow.Count / 2];

        double angle = startAngle;
        float[] factors = new float[taperWidth];
        for (int i = 0; i < taperWidth; i++)
        {
            factors[i] = (float)Math.Sin(angle * degToRad);
            angle += angleStep;
        }

        if (median > minMedianHeight)
        {
            for (int row = 0; row < rows; row++)
            {
                for (int i = 0; i < taperWidth; i++)
                {
                    MillimiterData.data[row][i] *= factors[i];
                    MillimiterData.data[row][lastCol - i] *= factors[i];
                }
            }
        }
    }

    /// <summary>
    /// Cleanup after analysis on the summer path. Zeroes, wings and spots are removed, then the
    /// left-edge taper is applied; the data is mirrored, tapered again and mirrored back, so both
    /// edges are tapered with one routine. An exception is logged and ends the sequence, leaving
    /// the steps before it applied, and leaving the data mirrored if it happened between the flips.
    /// </summary>
    private void PrepareObjectFile()
    {
        try
        {
            removeZeroes();
            RemoveWings();
            RemoveSpots();
            taperLeftEdge();
            MillimiterData.FlipHorizontal();
            taperLeftEdge();
            MillimiterData.FlipHorizontal();
        }
        catch (Exception ex)
        {
            Logger.AddLog(ex, true);
        }
    }

    /// <summary>
    /// Same taper as TaperEdge, but on the left 20 columns only and in double precision. The median
    /// test reads row 0, whose set of values mirroring does not change, so both passes in
    /// PrepareObjectFile reach the same decision.
    /// </summary>
    private void taperLeftEdge()
    {
        int taperWidth = 20;
        double minMedianHeight = 4.0;
        double startAngle = 25.0;
        double angleStep = (85.0 - startAngle) / taperWidth;

        List<float> firstRow = new List<float>();
        for (int col = 0; col < MillimiterData.cols; col++)
        {
            firstRow.Add(MillimiterData.data[0][col]);
        }
        firstRow.Sort();
        double median = firstRow[firstRow.Count / 2];

        double angle = startAngle;
        List<double> factors = new List<double>();
        for (int i = 0; i < taperWidth; i++)
        {
            factors.Add(Math.Sin(angle * Math.PI / 180.0));
            angle += angleStep;
        }

        if (median > minMedianHeight)
        {
            for (int row = 0; row < MillimiterData.rows; row++)
            {
                for (int i = 0; i < taperWidth; i++)
                {
                    MillimiterData.data[row][i] *= (float)factors[i];
                }
            }
        }
    }

    /// <summary>
    /// Checks whether the 4 bytes at offset hold one of the four outer identifiers that LoadRawFile
    /// accepts. Shorter buffers give false instead of throwing.
    /// </summary>
    public static bool IsValidRawId(byte[] raw, int offset = 0)
    {
        if (raw.Length < 4 + offset)
        {
            return false;
        }

        uint rawId = BitConverter.ToUInt32(raw, offset);
        if (rawId != VALID_RAW_DATA && rawId != INVALID_RAW_DATA && rawId != VALID_COMPRESSED_RAW_DATA && rawId != VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rejects negative sizes and any matrix whose cells would need more bytes than the stream has
    /// left, so a header asking for more cells than the data holds fails before the matrix is
    /// allocated. The product is taken in long so that 50000 × 50000 × 4 does not overflow int.
    /// </summary>
    private static void CheckMatrixSize(BinaryReader reader, int rows, int cols, int bytesPerValue)
    {
        long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
        if (rows < 0 || cols < 0 || (long)rows * cols * bytesPerValue > remaining)
        {
            throw new InvalidDataException("Invalid matrixes sise.");
        }
    }

    /// <summary>
    /// Wraps an existing jagged array as MillimiterData without copying it. The size comes from the
    /// first row, then the matrix's data is replaced by the caller's array. An empty outer array
    /// throws on data[0].
    /// </summary>
    public static BaseFile FromByteMatrix(float[][] data)
    {
        BaseFile retVal = new BaseFile();
        retVal.MillimiterData = new Matrix<float>(data.Length, data[0].Length);
        retVal.MillimiterData.data = data;
        return retVal;
    }

    /// <summary>
    /// Loads a file and copies the parsed fields onto this object; DepthsData and all_depths are
    /// left as they were.
    /// </summary>
    public void LoadRawFile(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        BaseFile loaded = LoadRawFile(raw);
        MillimiterData = loaded.MillimiterData;
        MaskData = loaded.MaskData;
        DepthsList = loaded.DepthsList;
        _all_d_fw = loaded._all_d_fw;
        hasScanSpeedInfo = loaded.hasScanSpeedInfo;
        slowScanSpeed = loaded.slowScanSpeed;
        averageScanSpeed = loaded.averageScanSpeed;
    }

    /// <summary>
    /// Parses raw bytes in one of three shapes. Compressed ids carry a length, an optional speed
    /// numerator and denominator, and an LZ4 body whose inner id selects either height-only data
    /// (int16 hundredths, no mask or depths) or the processed layout. Uncompressed VALID_RAW_DATA
    /// and INVALID_RAW_DATA carry the processed layout directly, but only VALID_RAW_DATA includes
    /// the height and mask cells. Any other id throws InvalidDataException.
    /// </summary>
    public static BaseFile LoadRawFile(byte[] raw)
    {
        int rows, cols;

        using (var stream = new MemoryStream(raw))
        using (var br = new BinaryReader(stream))
        {
            uint rawId = br.ReadUInt32();
            if (rawId != VALID_RAW_DATA && rawId != INVALID_RAW_DATA && rawId != VALID_COMPRESSED_RAW_DATA && rawId != VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
            {
                throw new InvalidDataException("Incompatible Raw code.");
            }

            BaseFile retVal = new BaseFile();

            //Decompress raw data
            if (rawId == VALID_COMPRESSED_RAW_DATA || rawId == VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
            {
                int lengthCompressedData = br.ReadInt32();

                if (rawId == VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
                {
                    retVal.hasScanSpeedInfo = true;
                    uint avgSpeedNumerator = br.ReadUInt32();
                    uint avgSpeedDenominator = br.ReadUInt32();
                    // Example: numerator 2 and denominator 5 give 40, which is at or above the 35
                    // limit, so the scan is not slow.
                    retVal.averageScanSpeed = (float)avgSpeedNumerator * 100 / (float)avgSpeedDenominator;
                    if (retVal.averageScanSpeed < normalScanSpeedLowerLimit)
                    {
                        retVal.slowScanSpeed = true;
                    }
                }

                byte[] compressedData = br.ReadBytes(lengthCompressedData);

                // The decoded body must fit in this fixed buffer of 24 + 14400 + 131072 = 145496
                // bytes, which bounds the matrix a compressed buffer can hold.
                int bufferSize = SIZEOF_TreadDepth + TOTAL_SIZE_TREADS + 128 * 1024; //make sure buffer is big enough
                byte[] bufferOut = new byte[bufferSize];
                int bytesDecoded = K4os.Compression.LZ4.LZ4Codec.Decode(compressedData, 0, lengthCompressedData, bufferOut, 0, bufferSize);
                var bufferUncompressed = new MemoryStream(bufferOut, 0, bytesDecoded);
                // The StreamReader only supplies its BaseStream, the same memory stream, to the
                // BinaryReader.
                using (StreamReader sr = new StreamReader(bufferUncompressed))
                using (BinaryReader brUn = new BinaryReader(sr.BaseStream))
                {
                    rawId = brUn.ReadUInt32();
                    if (rawId == VALID_NON_PROCESSED_RAW_DATA)
                    {
                        rows = brUn.ReadInt32();
                        cols = brUn.ReadInt32();
                        // Height-only cells take 2 bytes each, hence sizeof(short) in the size
                        // check.
                        CheckMatrixSize(brUn, rows, cols, sizeof(short));
                        retVal.MillimiterData = new Matrix<float>(rows, cols);
                        for (int i = 0; i < rows; i++)
                        {
                            float[] row = retVal.MillimiterData.data[i];
                            for (int j = 0; j < cols; j++)
                            {
                                short val = brUn.ReadInt16();
                                // Heights are stored as signed hundredths, so 257 becomes 2.57.
                                row[j] = (float)val / 100.0f;
                            }
                        }
                        return retVal;
                    }

                    if (rawId == VALID_RAW_DATA)
                    {
                        retVal.DepthsList = new List<TreadDepth>();

                        for (int i = 0; i < N_MAX_TREADS; i++)
                        {
                            int value = brUn.ReadInt32();

                            if (value <= 0)
                            {
                                break;
                            }

                            // Regional depths come back as value / 1000 with no position or width,
                            // and the first value of 0 or below ends the list.
                            retVal.DepthsList.Add(new TreadDepth(value / 1000.0f, 0, 0, 0));
                        }

                        retVal._all_d_fw = new TreadDepth[N_MAX_TREADS][];
                        // The regional loop may stop early at a zero, so the position is reset
                        // before the point records are read. The decompressed body starts with its
                        // own id, so the same offset of 28 applies inside it.
                        brUn.BaseStream.Position = 28; // skip the id and the regional depths

                        for (int i = 0; i < N_MAX_TREADS; i++)
                        {
                            retVal._all_d_fw[i] = new TreadDepth[MAX_DEPTHS_PER_TREAD];

                            for (int j = 0; j < MAX_DEPTHS_PER_TREAD; j++)
                            {
                                // Each of the 600 fixed records is read by TreadDepth.LoadFromHH,
                                // in the tread-major order GenerateRawData writes them.
                                retVal._all_d_fw[i][j] = TreadDepth.LoadFromHH(brUn);
                            }
                        }

                        rows = brUn.ReadInt32();
                        cols = brUn.ReadInt32();
                        CheckMatrixSize(brUn, rows, cols, sizeof(int));
                        retVal.MillimiterData = new Matrix<float>(rows, cols);
                        retVal.MaskData = new Matrix<byte>(rows, cols);
                        for (int i = 0; i < retVal.MillimiterData.rows; i++)
                        {
                            for (int j = 0; j < retVal.MillimiterData.cols; j++)
                            {
                                int val = brUn.ReadInt32();

                                // Arithmetic shift of the packed cell: the upper 24 bits are
                                // hundredths of height, and the low byte is the mask label.
                                retVal.MillimiterData.data[i][j] = (val >> 8) / 100.0f;
                                retVal.MaskData.data[i][j] = (byte)(val & 0xFF);
                            }
                        }
                        return retVal;
                    }

                    throw new InvalidDataException("Incompatible Raw code.");
                }
            }

            //Assume processed raw data
            if (rawId == VALID_RAW_DATA || rawId == INVALID_RAW_DATA)
            {
                // Uncompressed processed layout: the same fields as the compressed inner
                // VALID_RAW_DATA branch, read straight from the outer stream.
                retVal.DepthsList = new List<TreadDepth>();

                for (int i = 0; i < N_MAX_TREADS; i++)
                {
                    int value = br.ReadInt32();

                    if (value <= 0)
                    {
                        break;
                    }

                    retVal.DepthsList.Add(new TreadDepth(value / 1000.0f, 0, 0, 0));
                }

                retVal._all_d_fw = new TreadDepth[N_MAX_TREADS][];
                // In this layout the id is followed directly by the depths, with no length field,
                // so offset 28 is right here too.
                br.BaseStream.Position = 28; // skip the id and the regional depths

                for (int i = 0; i < N_MAX_TREADS; i++)
                {
                    retVal._all_d_fw[i] = new TreadDepth[MAX_DEPTHS_PER_TREAD];

                    for (int j = 0; j < MAX_DEPTHS_PER_TREAD; j++)
                    {
                        retVal._all_d_fw[i][j] = TreadDepth.LoadFromHH(br);
                    }
                }
            }


            //Height and mask data
            if (rawId == VALID_RAW_DATA)
            {
                rows = br.ReadInt32();
                cols = br.ReadInt32();
                CheckMatrixSize(br, rows, cols, sizeof(int));
                retVal.MillimiterData = new Matrix<float>(rows, cols);
                retVal.MaskData = new Matrix<byte>(rows, cols);
                for (int i = 0; i < retVal.MillimiterData.rows; i++)
                {
                    for (int j = 0; j < retVal.MillimiterData.cols; j++)
                    {
                        int val = br.ReadInt32();

                        retVal.MillimiterData.data[i][j] = (val >> 8) / 100.0f;
                        retVal.MaskData.data[i][j] = (byte)(val & 0xFF);
                    }
                }
            }

            // An INVALID_RAW_DATA buffer returns here with depths and point records but with
            // MillimiterData and MaskData unset.
            return retVal;
        }
    }

    /// <summary>
    /// Mirrors the height data inside a compressed height-only buffer and replaces raw with a
    /// re-encoded copy, keeping the outer id and any speed fields. Any other outer id, any inner id
    /// other than VALID_NON_PROCESSED_RAW_DATA, or any exception leaves raw untouched, because raw
    /// is reassigned only as the last step.
    /// </summary>
    public static void FlipMMDataHorizontally(ref byte[] raw)
    {
        //Will only work on raw data version r2
        try
        {
            using (var stream = new MemoryStream(raw))
            using (var br = new BinaryReader(stream))
            {
                uint rawId = br.ReadUInt32();
                if (rawId != VALID_COMPRESSED_RAW_DATA && rawId != VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
                {
                    return;
                }
                // Counts the outer header bytes to write back: 8 without speed fields, 16 with
                // them.
                int headerSize = 4;
                int lengthCompressedData = br.ReadInt32();
                headerSize += 4;

                uint avgSpeedNumerator = 0;
                uint avgSpeedDenominator = 0;
                bool adjustedScanSpeed = false;

                if (rawId == VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
                {
                    adjustedScanSpeed = true;
                    avgSpeedNumerator = br.ReadUInt32();
                    headerSize += 4;
                    avgSpeedDenominator = br.ReadUInt32();
                    headerSize += 4;
                }

                byte[] compressedData = br.ReadBytes(lengthCompressedData);

                int bufferSize = SIZEOF_TreadDepth + TOTAL_SIZE_TREADS + 128 * 1024; //make sure buffer is big enough
                byte[] bufferOut = new byte[bufferSize];
                int bytesDecoded = K4os.Compression.LZ4.LZ4Codec.Decode(compressedData, 0, lengthCompressedData, bufferOut, 0, bufferSize);
                var bufferUncompressed = new MemoryStream(bufferOut, 0, bytesDecoded);
                using (StreamReader sr = new StreamReader(bufferUncompressed))
                using (BinaryReader brUn = new BinaryReader(sr.BaseStream))
                {
                    uint innerRawId = brUn.ReadUInt32();
                    if (innerRawId != VALID_NON_PROCESSED_RAW_DATA)
                    {
                        return;
                    }
                    int rows = brUn.ReadInt32();
                    int cols = brUn.ReadInt32();
                    CheckMatrixSize(brUn, rows, cols, sizeof(short));
                    Matrix<float> mmMatrix = new Matrix<float>(rows, cols);
                    for (int i = 0; i < mmMatrix.rows; i++)
                    {
                        float[] row = mmMatrix.data[i];
                        for (int j = 0; j < mmMatrix.cols; j++)
                        {
                            int val = brUn.ReadInt16();
                            row[j] = (float)val / 100.0f;
                        }
                    }
                    mmMatrix.FlipHorizontal();

                    //recompress data here
                    int fullRawSize = 4;    //id
                    fullRawSize += 4;       //rows
                    fullRawSize += 4;       //cols
                    // Example: 10 rows × 20 columns give 12 + 400 = 412 bytes to compress.
                    fullRawSize += rows * cols * 2;
                    byte[] rawdata = new byte[fullRawSize];

                    using (var rec = new MemoryStream(rawdata))
                    using (BinaryWriter bw = new BinaryWriter(rec, System.Text.Encoding.UTF8))
                    {
                        bw.Write(innerRawId);
                        bw.Write(rows);
                        bw.Write(cols);

                        for (int i = 0; i < mmMatrix.rows; i++)
                        {
                            for (int j = 0; j < mmMatrix.cols; j++)
                            {
                                // Heights go back to signed hundredths, the same scale they were
                                // read at.
                                short v = (short)(mmMatrix.data[i][j] * 100);
                                bw.Write(v);
                            }
                        }
                    }

                    // The output buffer is twice the input size.
                    byte[] compressedBuf = new byte[fullRawSize * 2];

                    int bytesEncoded = K4os.Compression.LZ4.LZ4Codec.Encode(rawdata, compressedBuf, K4os.Compression.LZ4.LZ4Level.L00_FAST);

                    byte[] newFullRaw = new byte[headerSize + bytesEncoded];

                    using (var rec = new MemoryStream(newFullRaw))
                    using (BinaryWriter bw = new BinaryWriter(rec, System.Text.Encoding.UTF8))
                    {
                        // The header is rewritten with the new compressed length, and the encoded
                        // body is copied in after it at headerSize.
                        bw.Write(rawId);
                        bw.Write(bytesEncoded);
                        if (adjustedScanSpeed)
                        {
                            bw.Write(avgSpeedNumerator);
                            bw.Write(avgSpeedDenominator);
                        }
                    }
                    Buffer.BlockCopy(compressedBuf, 0, newFullRaw, headerSize, bytesEncoded);

                    raw = newFullRaw;
                }
            }
        }
        catch
        {
            return;
        }
    }

    /// <summary>
    /// Prepares analysis output for rendering. It trims 11 rows at each end of the height and mask
    /// matrices, then rebuilds the per-tread point lists from _all_d_fw, shifting y by the same 11
    /// and clamping it into the mask. Those points seed DepthsData and MaskData, and the labels are
    /// then widened, cleaned and filled. Finally, if the mask shows more grooves than DepthsList
    /// holds, DepthsList may be replaced by per-tread means. _all_d_fw must hold 6 arrays of 100
    /// slots, as SummerAnalysis builds it.
    /// </summary>
    private bool RenderObj()
    {
        MillimiterData.Crop(new Rectangle<int>(0, y_crop_val, MillimiterData.cols, MillimiterData.rows - 22));
        MaskData.Crop(new Rectangle<int>(0, y_crop_val, MaskData.cols, MaskData.rows - 22));

        all_depths = new List<List<TreadDepth>>();

        for (int j = 0; j < N_MAX_TREADS; j++)
        {
            List<TreadDepth> current_tread = new List<TreadDepth>();

            for (int i = 0; i < MAX_DEPTHS_PER_TREAD; i++)
            {
                if (_all_d_fw[j][i] == null)
                {
                    break;
                }

                // Constructor order here is depth, width, x, y. Only y is adjusted, so x must
                // already lie inside the cropped width.
                var d = new TreadDepth(_all_d_fw[j][i].depth, _all_d_fw[j][i].width, _all_d_fw[j][i].x, _all_d_fw[j][i].y - y_crop_val);
                // Example: y = 5 becomes −6 and is clamped to 0; on a 78-row mask, y = 200 becomes
                // 189 and is clamped to 77.
                if (d.y > MaskData.rows - 1)
                {
                    d.y = (MaskData.rows - 1);
                }
                else if (d.y < 0)
                {
                    d.y = 0;
                }
                // Padded records hold depth 0, so the first zero-depth point ends the tread.
                if (d.depth == 0.0)
                {
                    break;
                }

                current_tread.Add(d);
            }
            all_depths.Add(current_tread);
        }

        //Set up the depth matrix
        DepthsData = new Matrix<float>(MaskData.rows, MaskData.cols);

        // Labels are tread index + 2, matching DepthsList positions; a later point at the same
        // cell overwrites an earlier one.
        for (int j = 0; j < all_depths.Count(); j++)
        {
            for (int i = 0; i < all_depths[j].Count(); i++)
            {
                int cY = all_depths[j][i].y;
                int cX = all_depths[j][i].x;
                MaskData.data[cY][cX] = (byte)(j + 2);
                DepthsData.data[cY][cX] = (float)all_depths[j][i].depth;
            }
        }

        // WiddenTreads needs the seeded DepthsData, and the cleanups and Post_Process_Mat_Bin then
        // work on the widened labels. Fill_Bald_Regions runs last, so nothing here changes its
        // labels afterwards.
        WiddenTreads(0.25f);
        Post_Process_Mat_Depths(0.2f);
        CleanUp_Mat_Depths(0.2f);
        Post_Process_Mat_Bin();
        CleanUp_Mat_Depths(0.2f);
        Fill_Bald_Regions();

        int numGrooves = 0;

        for (int i = 0; i < MillimiterData.rows; i++)
        {
            for (int j = 0; j < MillimiterData.cols; j++)
            {
                // The highest label found. Labels start at 2, so a maximum of 4 means three
                // grooves (2, 3, 4) once 1 is subtracted.
                if (MaskData.data[i][j] > numGrooves)
                {
                    numGrooves = MaskData.data[i][j];
                }
            }
        }
        //since grooves == tread id and grooves start from 2, adjust the count
        numGrooves = numGrooves - 1;

        //check the number of treads found here
        if (numGrooves > DepthsList.Count())
        {
            // then we missed some grooves
            // lets check and see if we can determine which ones
            // we actually measured all of the grooves here
            // just check to see whether they did not miss one that
            // the regional groove finder might have did
            //determine the number of grooves that were found

            int actualGrooves = 0;
            // Counts the treads that kept at least one point. DepthsList is replaced only when
            // this count equals the mask's groove count, using means from the first numGrooves
            // treads.
            for (int i = 0; i < all_depths.Count(); i++)
            {
                if (all_depths[i].Count() > 0)
                {
                    actualGrooves++;
                }
            }
            if (actualGrooves == numGrooves)
            {
                DepthsList.Clear();
                for (int i = 0; i < numGrooves; i++)
                {
                    var l_depths_cm = new List<double>();
                    for (int j = 0; j < all_depths[i].Count(); j++)
                    {
                        l_depths_cm.Add(all_depths[i][j].depth);
                    }

                    TreadDepth newDepth = new TreadDepth();
                    // Example: points of depth 3.0, 3.2 and 3.4 give 3.2; only the depth is set on
                    // the new entry.
                    newDepth.depth = l_depths_cm.Sum() / l_depths_cm.Count();
                    DepthsList.Add(newDepth);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Summer path from heights to labelled, measured grooves. Slow scans get slow-speed settings.
    /// For pre-cleaned scans, MillimiterData is passed to Analysis.PreAnalysisCleanScan and the
    /// clean-scan setup is used. RunAnalysis fills a fresh MaskData, DepthsList and all_depths. The
    /// points are copied into the 6 × 100 _all_d_fw table, with extras dropped and empty slots left
    /// null, before RenderObj and PrepareObjectFile finish the data.
    /// </summary>
    public void SummerAnalysis()
    {
        AnalysisSettings settings = new AnalysisSettings();
        if (hasScanSpeedInfo)
        {
            if (slowScanSpeed)
            {
                settings.SetupAnalysisForSlowSpeed();
                Logger.AddLog($"Slow speed: {averageScanSpeed.ToString("0.0")}mm/s", true);
            }
            else
            {
                Logger.AddLog($"Normal speed: {averageScanSpeed.ToString("0.0")}mm/s", true);
            }
        }

        Analysis l_a = new Analysis();
        settings.SetLogPath = srcFile;

        DepthsList = new List<TreadDepth>();
        all_depths = new List<List<TreadDepth>>();

        if (PreAnalysisCleanScan)
        {
            Analysis.PreAnalysisCleanScan(MillimiterData);
            settings.SetupAnalysisForAlreadyCleanedScan();
        }

        // Fresh mask of the height map's size, into which RunAnalysis writes labels.
        MaskData = new Matrix<byte>(MillimiterData.size());

        mapPercentage = 0.0f;
        // DepthsList and all_depths are passed by ref, so RunAnalysis may replace them as well as
        // fill them.
        l_a.RunAnalysis(MillimiterData, settings, MaskData, ref DepthsList, ref all_depths);

        _all_d_fw = new TreadDepth[N_MAX_TREADS][];
        for (int i = 0; i < N_MAX_TREADS; i++)
        {
            _all_d_fw[i] = new TreadDepth[MAX_DEPTHS_PER_TREAD];
            for (int j = 0; j < MAX_DEPTHS_PER_TREAD; j++)
            {
                // Slots beyond a tread's points stay null, and that is where RenderObj stops
                // reading the tread.
                if (i < all_depths.Count && j < all_depths[i].Count)
                {
                    _all_d_fw[i][j] = all_depths[i][j];
                }
            }
        }

        RenderObj();
        PrepareObjectFile();
    }

    /// <summary>
    /// Same layout as the instance GenerateRawData, but with a caller-chosen id and explicit
    /// matrices, and the stream position is logged after each section. The logged positions are 4,
    /// 28, 14428, 14436 and then the full length.
    /// </summary>
    public static byte[] GenerateRawData(uint rawId, List<TreadDepth> regionDepths, List<List<TreadDepth>> allTreadDepths, Matrix<float> mm_data_32f, Matrix<byte> binMatrix)
    {
        int totalRawSize = 4;
        totalRawSize += SIZEOF_TreadDepth;
        totalRawSize += TOTAL_SIZE_TREADS;
        totalRawSize += 8;
        totalRawSize += mm_data_32f.rows * mm_data_32f.cols * 4;
        Logger.AddLog($"GenRawData: raw size={totalRawSize}", true);

        byte[] raw = new byte[totalRawSize];

        using (var ms = new MemoryStream(raw))
        {
            ms.Write(BitConverter.GetBytes(rawId), 0, 4);
            Logger.AddLog($"GenRawData: Added id" + rawId + ", len=" + ms.Position, true);

            for (int i = 0; i < N_MAX_TREADS; i++)
            {
                int value = 0;
                if (i < regionDepths.Count)
                {
                    value = (int)(regionDepths[i].depth * 1000);
                }
                ms.Write(BitConverter.GetBytes(value), 0, 4);
            }
            Logger.AddLog($"GenRawData: Added regional depths, len=" + ms.Position, true);

            for (int i = 0; i < N_MAX_TREADS; i++)
            {
                for (int j = 0; j < MAX_DEPTHS_PER_TREAD; j++)
                {
                    int x = 0;
                    int y = 0;
                    double d = 0;
                    double w = 0;
                    if (i < allTreadDepths.Count && j < allTreadDepths[i].Count)
                    {
                        x = allTreadDepths[i][j].x;
                        y = allTreadDepths[i][j].y;
                        d = allTreadDepths[i][j].depth;
                        w = allTreadDepths[i][j].width;
                    }
                    ms.Write(BitConverter.GetBytes(x), 0, 4);
                    ms.Write(BitConverter.GetBytes(y), 0, 4);
                    ms.Write(BitConverter.GetBytes(d), 0, 8);
                    ms.Write(BitConverter.GetBytes(w), 0, 8);
                }
            }
            Logger.AddLog($"GenRawData: Added all depths, len=" + ms.Position, true);

            ms.Write(BitConverter.GetBytes(mm_data_32f.rows), 0, 4);
            ms.Write(BitConverter.GetBytes(mm_data_32f.cols), 0, 4);
            Logger.AddLog($"GenRawData: Added rows cols, len=" + ms.Position, true);

            for (int i = 0; i < mm_data_32f.rows; i++)
            {
                for (int j = 0; j < mm_data_32f.cols; j++)
                {
                    // Save the height value with the mask value in the low byte
                    uint val = (uint)(mm_data_32f.data[i][j] * 100f) << 8 | binMatrix.data[i][j];
                    ms.Write(BitConverter.GetBytes(val), 0, 4);
                }
            }
            Logger.AddLog($"GenRawData: Added mm+bin, len=" + ms.Position, true);
        }

        return raw;
    }

    /// <summary>
    /// Turns a compressed height-only buffer into an uncompressed processed one by running the full
    /// analysis on it, using slow-speed settings when the header says the scan was slow. Other
    /// outer ids and other inner ids return the same array. Unlike SummerAnalysis, no pre-analysis
    /// clean, cropping or tapering is applied.
    /// </summary>
    public static byte[] ConvertRawToFatRaw(byte[] raw)
    {
        int rows, cols;
        using (var stream = new MemoryStream(raw))
        using (var br = new BinaryReader(stream))
        {
            uint rawId = br.ReadUInt32();
            Logger.AddLog($"Raw id: {rawId:X8}", true);
            bool scanSpeedSlow = false;
            //Decompress raw data
            if (rawId == VALID_COMPRESSED_RAW_DATA || rawId == VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
            {
                int lengthCompressedData = br.ReadInt32();

                if (rawId == VALID_COMPRESSED_RAW_DATA_WITH_SPEED)
                {
                    uint avgSpeedNumerator = br.ReadUInt32();
                    uint avgSpeedDenominator = br.ReadUInt32();
                    var avgScanSpeed = (float)avgSpeedNumerator * 100 / (float)avgSpeedDenominator;
                    if (avgScanSpeed < normalScanSpeedLowerLimit)
                    {
                        scanSpeedSlow = true;
                    }
                }


                byte[] compressedData = br.ReadBytes(lengthCompressedData);

                int bufferSize = SIZEOF_TreadDepth + TOTAL_SIZE_TREADS + 128 * 1024; //make sure buffer is big enough
                byte[] bufferOut = new byte[bufferSize];
                int bytesDecoded = K4os.Compression.LZ4.LZ4Codec.Decode(compressedData, 0, lengthCompressedData, bufferOut, 0, bufferSize);
                var bufferUncompressed = new MemoryStream(bufferOut, 0, bytesDecoded);
                using (StreamReader sr = new StreamReader(bufferUncompressed))
                using (BinaryReader brUn = new BinaryReader(sr.BaseStream))
                {
                    rawId = brUn.ReadUInt32();
                    Logger.AddLog($"Raw id: {rawId:X8}", true);

                    if (rawId != VALID_NON_PROCESSED_RAW_DATA)
                    {
                        return raw;
                    }

                    rows = brUn.ReadInt32();
                    cols = brUn.ReadInt32();
                    Logger.AddLog("nrows: " + rows + ", ncols: " + cols, true);
                    CheckMatrixSize(brUn, rows, cols, sizeof(short));
                    Matrix<float> mmMatrix = new Matrix<float>(rows, cols);
                    for (int i = 0; i < mmMatrix.rows; i++)
                    {
                        for (int j = 0; j < mmMatrix.cols; j++)
                        {
                            int val = brUn.ReadInt16();
                            mmMatrix.data[i][j] = (float)val / 100.0f;
                        }
                    }

                    AnalysisSettings settings = new AnalysisSettings();
                    if (scanSpeedSlow)
                    {
                        settings.SetupAnalysisForSlowSpeed();
                    }
                    Analysis l_a = new Analysis();
                    Matrix<byte> binMat = new Matrix<byte>(mmMatrix.rows, mmMatrix.cols);
                    var l_regDepths = new List<TreadDepth>();
                    var l_allTreadDepths = new List<List<TreadDepth>>();
                    l_a.RunAnalysis(mmMatrix, settings, binMat, ref l_regDepths, ref l_allTreadDepths);
                    Logger.AddLog("analysis gave " + l_regDepths.Count + " depths", true);

                    // The result is tagged VALID_RAW_DATA, so LoadRawFile reads it through its
                    // uncompressed branch with heights, mask and depths.
                    return GenerateRawData(VALID_RAW_DATA, l_regDepths, l_allTreadDepths, mmMatrix, binMat);
                }
            }

            //return the orginal
            return raw;
        }
    }
    #endregion

    /// <summary>
    /// Only the underlying file stream is handed to the stream overload, and it is disposed when
    /// that overload returns, so the overload must finish reading first.
    /// </summary>
    public static BaseFile LoadSvFile(string filename)
    {
        using (var sr = new StreamReader(filename, System.Text.Encoding.ASCII))
        {
            return LoadSvFile(sr.BaseStream);
        }
    }

    public partial class Measurement : IComparable<Measurement>
    {
        public float _height;
        public int _col;
        public int _row;

        public Measurement(float height, int col, int row)
        {
            _height = height;
            _col = col;
            _row = row;
        }
    }

    /// <summary>
    /// Marks the whole width of every bald tread (depth close to 0) in the mask
    /// </summary>
    /// <returns></returns>
    private bool Fill_Bald_Regions()
    {
        // CheckMats throws on a size mismatch instead of returning false, so only an empty
        // DepthsList makes this method return false.
        bool temp = CheckMats() && DepthsList.Count() != 0;

        if (temp)
        {
            for (int i = 0; i < DepthsList.Count(); i++)
            {
                if (DepthsList[i].depth < 0.01)
                {
                    // Example: x = 50 and width 12 label columns 44 to 55 in every row. A band
                    // running past the left edge starts at 0, and one past the right edge is cut
                    // at the last column.
                    int l_width = (int)DepthsList[i].width;
                    int l_startpos = DepthsList[i].x - (l_width >> 1);

                    if (l_startpos < 0)
                    {
                        l_startpos = 0;
                    }
                    for (int j = 0; j < MaskData.rows; j++)
                    {
                        for (int k = 0; k < l_width && k + l_startpos < MaskData.cols; k++)
                        {
                            MaskData.data[j][k + l_startpos] = (byte)(i + 2);
                        }
                    }
                }
            }
        }
        return temp;
    }

    /// <summary>
    /// Gives unassigned groove cells (label 1) the label of the groove whose column span contains
    /// them. The first pass records, for each label, the smallest column (X) and one past the
    /// largest (Y) over all rows. A label skipped when a higher one appears first gets a
    /// placeholder span (cols − 1, 0), which its first real cell overwrites. The second pass
    /// relabels a 1 whose column lies strictly between X and Y; the first match wins. Example:
    /// label 2 spanning columns 10 to 14 gives (10, 15), so 1s in columns 11 to 14 become 2.
    /// </summary>
    private bool Post_Process_Mat_Bin()
    {
        if (MaskData.rows <= 0 && MaskData.cols <= 0)
        {
            throw new Exception("Empty matrix");
        }

        List<Point<int>> l_leftRight = new List<Point<int>>();
        int count = 0;

        for (int row = 0; row < MaskData.rows; row++)
        {
            for (int col = 0; col < MaskData.cols; )
            {
                if (MaskData.data[row][col] > 1)
                {
                    int currentBin = MaskData.data[row][col] - 2;
                    if (currentBin < 0)
                    {
                        new Exception("This should not be possible");
                    }
                    else if (l_leftRight.Count() <= currentBin)
                    {
                        while (l_leftRight.Count() < currentBin)
                        {
                            l_leftRight.Add(new Point<int>(MaskData.cols - 1, 0));
                        }
                        l_leftRight.Add(new Point<int>(col, col + 1));
                    }
                    else if (l_leftRight.Count() < (currentBin + 1))
                    { //shouldnt happen
                        new Exception("This should not be possible");
                    }
                    else
                    {
                        if (col < l_leftRight[currentBin].X)
                        {
                            l_leftRight[currentBin].X = col;
                        }
                        if (col > l_leftRight[currentBin].Y)
                        {
                            l_leftRight[currentBin].Y = col + 1;
                        }
                    }
                }

                col++;
                count++;
            }
        }

        int roiCount = l_leftRight.Count();
        //assign the remaining ones to the tread they lie in
        for (int row = 0; row < MaskData.rows; row++)
        {
            for (int col = 0; col < MaskData.cols; col++)
            {
                if (MaskData.data[row][col] == 1)
                {
                    for (int i = 0; i < roiCount; i++)
                    {
                        if (col > l_leftRight[i].X && col < l_leftRight[i].Y)
                        {
                            MaskData.data[row][col] = (byte)(i + 2);
                            break;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Spreads each seeded depth sideways along its row. For a labelled seed above pCloud_Low + 5
    /// that is not a bald groove, it finds the run of labelled cells around the seed and may move
    /// the reference to the lowest suitable height in that run. Cells are then claimed outward in
    /// both directions while their height stays within dp_ratio_to_fill × thickness of the
    /// reference; each gets thickness minus the excess and the seed's label. DepthsData is replaced
    /// by the new matrix, so unclaimed cells become 0.
    /// </summary>
    private void WiddenTreads(float dp_ratio_to_fill = 0.05f)
    {
        CheckMats();
        Matrix<float> tempNewMatrix = new Matrix<float>(MillimiterData.size());
        double minDepVal = pCloud_Low + 5;
        int numDepths = DepthsList.Count();

        for (int row = 0; row < DepthsData.rows; row++)
        {
            for (int col = 0; col < DepthsData.cols; col++)
            {
                float thickness = DepthsData.data[row][col];
                float leftVal = MillimiterData.data[row][col];

                byte binVal = MaskData.data[row][col];

                if (thickness > 0 && binVal > 0 && leftVal > minDepVal)
                {
                    // Labels whose DepthsList depth is under 0.01 count as bald and are left for
                    // Fill_Bald_Regions.
                    if (!(binVal > 1 && (binVal - 2) < numDepths && DepthsList[binVal - 2].depth < 0.01))
                    {
                        int original_col = col;

                        tempNewMatrix.data[row][col] = thickness;
                        int left_col = col - 1;
                        // MaskData is changed in place during the scan, so labels written for
                        // earlier seeds already widen these bounds.
                        while (MaskData.data[row][left_col] > 0)
                        {
                            left_col--;
                            if (left_col <= 0)
                                break;
                        }
                        int right_col = col + 1;
                        while (MaskData.data[row][right_col] > 0)
                        {
                            right_col++;
                            if (right_col >= MaskData.cols)
                                break;
                        }

                        // Bounds that reached a row edge skip the reference search and keep the
                        // seed as reference.
                        if (left_col > 0 && right_col < MaskData.cols)
                        {
                            int look_width = right_col - left_col;
                            if (look_width < 0)
                                look_width = 0;
                            float minVal = float.MaxValue;
                            int ref_col = -1;
                            // Only heights above seed − 1 qualify, so the reference is at most 1
                            // below the seed.
                            float tempBound = leftVal - 1;
                            for (int j = left_col; j < right_col; j++)
                            {
                                float curVal = MillimiterData.data[row][j];
                                if (curVal > tempBound && curVal < pCloud_High)
                                {
                                    if (curVal < minVal)
                                    {
                                        ref_col = j - left_col;
                                        minVal = curVal;
                                    }
                                }
                            }
                            // A minimum at the run's first column (ref_col 0), or no qualifying
                            // cell at all, keeps the seed itself as the reference.
                            if (ref_col > 0 && ref_col < look_width)
                            {
                                leftVal = minVal;
                                original_col = left_col + ref_col;
                            }
                        }

                        for (int right = original_col; right < right_col; right++)
                        {
                            float curr_val = MillimiterData.data[row][right];
                            float val_diff = curr_val - leftVal;
                            val_diff = val_diff > thickness ? thickness : val_diff;
                            // Example with thickness 2 and ratio 0.25: with reference 5.0, a cell
                            // at 5.3 is 0.3 above and gets 1.7, a cell at 4.8 gets the full 2, and
                            // a cell at 5.6 exceeds 0.5 and stops the scan in that direction.
                            if (val_diff <= dp_ratio_to_fill * thickness && curr_val > minDepVal)
                            {
                                tempNewMatrix.data[row][right] = thickness - (val_diff < 0 ? 0 : val_diff);
                                MaskData.data[row][right] = MaskData.data[row][col];
                            }
                            else
                            {    //when we have a change in colour we must discard this bin
                                break;
                            }
                        }

                        // The left pass starts again at the reference, which the right pass has
                        // already written with the same value.
                        for (int left = original_col; left > left_col; left--)
                        {
                            float curr_val = MillimiterData.data[row][left];
                            float val_diff = curr_val - leftVal;
                            val_diff = val_diff > thickness ? thickness : val_diff;
                            if (val_diff <= dp_ratio_to_fill * thickness && curr_val > minDepVal)
                            {
                                tempNewMatrix.data[row][left] = thickness - (val_diff < 0 ? 0 : val_diff);
                                MaskData.data[row][left] = MaskData.data[row][col];
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
        DepthsData = tempNewMatrix;
    }

    /// <summary>
    /// Grows labels from each non-bald seed with positive depth along its column and its row. The
    /// label is copied onto every cell whose height is at most half the seed's depth below the
    /// seed, and the scan does not stop at cells that fail the test. The column scan covers rows 1
    /// to row − 1 and row + 1 to rows − row − 2, and the row scan at most 100 cells each way.
    /// Labels are read from MaskData and written to tempNewMatrix, which then replaces MaskData.
    /// Example: depth 3 at height 6.0 labels cells at 4.5 or higher.
    /// </summary>
    private void ExpandTreads()
    {
        Matrix<byte> tempNewMatrix = new Matrix<byte>(MaskData);
        double minDepVal = pCloud_Low + 5;
        // Populate the new matrix with the original values
        int numDepths = DepthsList.Count;
        for (int row = 0; row < DepthsData.rows; row++)
        {
            for (int col = 0; col < DepthsData.cols; col++)
            {
                // Get the original value of the position in both matracies
                float thickness = DepthsData.data[row][col];
                float leftDepth = MillimiterData.data[row][col];
                byte binVal = MaskData.data[row][col];

                // Satisfy conditions
                if (binVal > 0 &&
                    leftDepth > minDepVal)
                {
                    if (thickness <= 0)
                    {
                        continue;
                    }

                    if ((binVal > 1 &&
                         (binVal - 2) < numDepths &&
                         DepthsList[binVal - 2].depth < 0.01))
                    {
                        continue;
                    }

                    float halfThickness = thickness / 2;

                    // search down
                    for (int i = row - 1; i > 0; i--)
                    {
                        if (leftDepth - MillimiterData.data[i][col] <= halfThickness)
                        {
                            tempNewMatrix.data[i][col] = binVal;
                        }
                    }
                    // search up
                    int future_y = DepthsData.rows - row - 1;
                    for (int i = row + 1; i < future_y; i++)
                    {
                        if (leftDepth - MillimiterData.data[i][col] <= halfThickness)
                        {
                            tempNewMatrix.data[i][col] = binVal;
                        }
                    }
                    // search left
                    int maxBuff = MAX_DEPTHS_PER_TREAD;
                    int count = 0;
                    int end_col = DepthsData.cols - col - 1;
                    for (int i = col + 1; i < end_col && count < maxBuff; i++, count++)
                    {
                        if (leftDepth - MillimiterData.data[row][i] <= halfThickness)
                        {
                            tempNewMatrix.data[row][i] = binVal;
                        }
                    }

                    // search right
                    count = 0;
                    for (int i = col - 1; i > 0 && count < maxBuff; i--, count++)
                    {
                        if (leftDepth - MillimiterData.data[row][i] <= halfThickness)
                        {
                            tempNewMatrix.data[row][i] = binVal;
                        }

                    }
                }
            }
        }

        MaskData = tempNewMatrix;
    }

    /// <summary>
    /// Winter path from cleaned heights to three per-block depths. Cells below their column or row
    /// average become groove candidates, and the rest are treated as surface; the surface is
    /// bridged across gaps to estimate the top over the grooves. Candidates inside the narrowed ROI
    /// are masked, thinned of noise and short runs, and given depth = bridged surface − height. The
    /// width is split into three blocks labelled 2 to 4. Each block's depth is the mean of its
    /// cells within 85% of its maximum, and the general cleanups run last.
    /// </summary>
    public void WinterAnalysis()
    {
        Analysis.Roi l_roi = new Analysis.Roi(0, MillimiterData.cols - 1, 0, MillimiterData.rows - 1);

        // first attempt to clean up tyre data
        CleanupWinterTyreData(MillimiterData, l_roi);

        // Get all the col averages
        float[] l_colAvgArr = new float[MillimiterData.cols];
        // Column and row averages ignore zero and negative cells; a column or row with no positive
        // cells keeps an average of 0.
        for (int i = l_roi.Left; i <= l_roi.Right; i++)
        {
            float sum = 0.0f;
            float count = 0.0f;

            for (int j = l_roi.Top; j <= l_roi.Bottom; j++)
            {
                float val = MillimiterData.data[j][i];
                if (val > 0)
                {
                    sum += val;
                    count += 1.0f;
                }
            }

            if (count > 0)
            {
                l_colAvgArr[i] = sum / count;
            }
        }

        // split the columns into regions
        int rois = 1;
        // With rois = 1 the single region spans all columns, so each row average covers the whole
        // row.
        int w2 = MillimiterData.cols / rois;
        int[] roiTop = new int[rois];
        int[] roiEnd = new int[rois];

        for (int i = 0; i < rois; i++)
        {
            roiTop[i] = i == 0 ? 0 : roiTop[i - 1] + 1;
            roiEnd[i] = i == rois - 1 ? MillimiterData.cols : roiTop[i] + w2;
        }

        // get all the row average
        float[] l_rowAvgArr = new float[MillimiterData.rows];
        for (int i = 0; i < rois; i++)
        {
            for (int j = l_roi.Top; j <= l_roi.Bottom; j++)
            {
                float sum = 0.0f;
                float count = 0.0f;

                for (int k = roiTop[i]; k < roiEnd[i]; k++)
                {
                    float val = MillimiterData.data[j][k];
                    if (val > 0)
                    {
                        sum += val;
                        count += 1.0f;
                    }
                }

                if (count > 0)
                {
                    l_rowAvgArr[j] = sum / count;
                }
            }
        }

        // build the threshold matrix
        Matrix<float> grooveMatrix2 = new Matrix<float>(MillimiterData.rows, MillimiterData.cols);
        Matrix<float> thresholdMat = new Matrix<float>(MillimiterData.rows, MillimiterData.cols);

        for (int i = l_roi.Top; i <= l_roi.Bottom; i++)
        {
            float[] row1 = MillimiterData.data[i];
            float[] row2 = grooveMatrix2.data[i];
            float[] row3 = thresholdMat.data[i];

            for (int j = l_roi.Left; j <= l_roi.Right; j++)
            {
                float val = row1[j];

                // A cell below either average is lower than the tyre around it and becomes a
                // groove candidate; otherwise it is kept as surface for bridging.
                if (l_colAvgArr[j] > val || l_rowAvgArr[i] > val)
                {
                    row2[j] = val;
                }
                else
                {
                    row3[j] = val; //we expect the tyre surface here
                }
            }
        }

        int t = l_roi.Top;
        int b = l_roi.Bottom;
        int l_val = l_roi.Left;
        int r = l_roi.Right;

        // only use the roi with sloped sides removed
        GetRoiWithoutSlopedSides(MillimiterData, l_roi, ref l_val, ref r);

        // Example: edges at 10 and 210 give a margin of 10, keeping columns 20 to 200.
        int margin = (r - l_val) / 20; // adding a margin of 5% to the remaining roi
        int newLeft = l_val + margin;
        int newRight = r - margin;

        for (int i = l_roi.Top; i <= l_roi.Bottom; i++)
        {
            float[] row2 = grooveMatrix2.data[i];
            float[] row3 = thresholdMat.data[i];

            for (int j = l_roi.Left; j <= l_roi.Right; j++)
            {
                // t and b are the ROI's own top and bottom, so only the column limits clear
                // anything here.
                if (i < t || i > b || j < newLeft || j > newRight)
                {
                    row2[j] = 0;
                    row3[j] = 0;
                }
            }
        }

        // create bridge matrices
        Matrix<float> HbridgeMat = HorizontalBridges(thresholdMat);
        // Vertical bridging works on the horizontal result, filling gaps down each column that the
        // row pass left.
        Matrix<float> VbridgeMat = VerticalBridges(HbridgeMat);

        // generate a mask for any datapoints in the roi which have valid depths
        MaskData = new Matrix<byte>(MillimiterData.rows, MillimiterData.cols);
        // The mask covers rows t to b and columns l_val to r inclusive. The block pass later skips
        // row b and column r, so any 255s left there are cleared together with the other labels
        // above 5.
        for (int row = t; row <= b; row++)
        {
            float[] row1 = grooveMatrix2.data[row];

            for (int i = l_val; i <= r; i++)
            {
                if (row1[i] > 0)
                {
                    MaskData.data[row][i] = 255;
                }
            }
        }

        // clear out any noise in tyre data
        int nTotRemPoints = 0;

        // Neighbour counts read this copy, so removing one pixel does not change its neighbours'
        // counts during the same pass.
        Matrix<byte> maskMatrix_copy = MaskData.Clone();

        // remove isolated points
        int endRow = b - 2;
        int endCol = newRight - 2;

        // Uses a 5 × 5 window, so the two-cell border of rows and columns is never tested.
        for (int row = t + 2; row < endRow; row++)
        {
            byte[] row1 = maskMatrix_copy.data[row - 2];
            byte[] row2 = maskMatrix_copy.data[row - 1];
            byte[] row3 = maskMatrix_copy.data[row];
            byte[] row4 = maskMatrix_copy.data[row + 1];
            byte[] row5 = maskMatrix_copy.data[row + 2];

            for (int col = l_val + 2; col < endCol; col++)
            {
                if (row3[col] > 0)
                {
                    int dotCount = 1; // 1 pos is for the row3 indexed pixel

                    if (row1[col - 2] > 0)
                        dotCount++;
                    if (row1[col - 1] > 0)
                        dotCount++;
                    if (row1[col] > 0)
                        dotCount++;
                    if (row1[col + 1] > 0)
                        dotCount++;
                    if (row1[col + 2] > 0)
                        dotCount++;

                    if (row2[col - 2] > 0)
                        dotCount++;
                    if (row2[col - 1] > 0)
                        dotCount++;
                    if (row2[col] > 0)
                        dotCount++;
                    if (row2[col + 1] > 0)
                        dotCount++;
                    if (row2[col + 2] > 0)
                        dotCount++;

                    if (row3[col - 2] > 0)
                        dotCount++;
                    if (row3[col - 1] > 0)
                        dotCount++;
                    if (row3[col + 1] > 0)
                        dotCount++;
                    if (row3[col + 2] > 0)
                        dotCount++;

                    if (row4[col - 2] > 0)
                        dotCount++;
                    if (row4[col - 1] > 0)
                        dotCount++;
                    if (row4[col] > 0)
                        dotCount++;
                    if (row4[col + 1] > 0)
                        dotCount++;
                    if (row4[col + 2] > 0)
                        dotCount++;

                    if (row5[col - 2] > 0)
                        dotCount++;
                    if (row5[col - 1] > 0)
                        dotCount++;
                    if (row5[col] > 0)
                        dotCount++;
                    if (row5[col + 1] > 0)
                        dotCount++;
                    if (row5[col + 2] > 0)
                        dotCount++;

                    if (dotCount < 7) // if only 6 points are found around the pixel then remove it
                    {
                        MaskData.data[row][col] = 0;
                        nTotRemPoints++;
                    }
                }
            }
        }

        // remove any points that are too high
        for (int row = t; row <= b; row++)
        {
            byte[] currRow = MaskData.data[row];

            // Each horizontal run of masked cells is averaged, and cells above the run's mean are
            // dropped, keeping the lower part of the run: heights 4, 5, 6 have mean 5 and lose the
            // 6. The index then jumps past the run and the zero after it.
            for (int col = l_val; col < r; col++)
            {
                if (currRow[col] > 0)
                {
                    float n_col_sum = 0.0f;

                    int right_col = col + 1;
                    while (right_col < r && currRow[right_col] > 0)
                    {
                        right_col++;
                    }

                    int insertCount = 0;

                    for (int k = col; k < right_col; k++)
                    {
                        n_col_sum += MillimiterData.data[row][k];
                        insertCount++;
                    }

                    if (insertCount > 0)
                    {
                        n_col_sum /= insertCount;
                    }

                    for (int tt = col; tt < right_col; tt++)
                    {
                        if (MillimiterData.data[row][tt] > n_col_sum)
                        {
                            MaskData.data[row][tt] = 0;
                            nTotRemPoints++;
                        }
                    }

                    col = right_col + 1;
                }
            }
        }

        // Vertical runs are measured to one past the first unmasked cell, so a lone cell counts 2
        // and is removed, while two stacked cells count 3 and stay. The same counting with a limit
        // of 3 below removes horizontal runs of one or two cells.
        int maxGrooveWidth = 2;

        for (int col = l_val; col < r; col++)
        {
            for (int row = t + 1; row < b; row++)
            {
                if (MaskData.data[row][col] > 0)
                {
                    // get the total number of values in this column
                    int rowCount = row + 1;
                    while (rowCount < b)
                    {
                        if (MaskData.data[rowCount++][col] <= 0)
                        {
                            break;
                        }
                    }

                    // if its a small groove then remove it
                    if (rowCount - row <= maxGrooveWidth)
                    {
                        int i;
                        for (i = row; i < rowCount; i++)
                        {
                            MaskData.data[i][col] = 0;
                        }
                    }

                    row = rowCount + 1;
                }
            }
        }

        int maxSurfaceWidth = 3;

        // remove points on the tyre surface which are too small but arent very reliable
        for (int row = l_roi.Top; row < l_roi.Bottom; row++)
        {
            byte[] currRowPt = MaskData.data[row];
            for (int kk = l_val; kk < r; kk++)
            {
                if (currRowPt[kk] > 0)
                {
                    int colCount = kk + 1;

                    while (colCount < r)
                    {
                        if (currRowPt[colCount++] <= 0)
                        {
                            break;
                        }
                    }

                    if (colCount - kk <= maxSurfaceWidth)
                    {
                        int i;
                        for (i = kk; i < colCount; i++)
                        {
                            currRowPt[i] = 0;
                        }
                    }

                    kk = colCount + 1;
                }
            }
        }

        // build a depth matrix from the bridge matrixes
        DepthsData = new Matrix<float>(MillimiterData.rows, MillimiterData.cols);

        // Depth is how far the bridged surface lies above the cell; cells at or above the surface
        // keep 0.
        for (int i = t; i <= b; i++)
        {
            byte[] mask1 = MaskData.data[i];
            for (int j = l_val; j < r; j++)
            {
                if (mask1[j] > 0)
                {
                    float val1 = MillimiterData.data[i][j];
                    float val2 = VbridgeMat.data[i][j];

                    if (val2 > val1)
                    {
                        DepthsData.data[i][j] = val2 - val1;
                    }
                }
            }
        }

        int n_treads = 3; // no. of treads to look for
        // Blocks are one column wider than a third, so the block index stays within 0 to 2. With r
        // − l_val = 180 a block is 61 columns, and offsets 0–60, 61–121 and 122–180 map to blocks
        // 0, 1 and 2.
        int n_cols_per_blk = (r - l_val) / n_treads + 1;
        float[] treadsDepthsMax = new float[n_treads];
        float[] treadsDepthsMean = new float[n_treads];
        int[] avgCount = new int[n_treads];

        for (int j = l_val; j < r; j++)
        {
            int n_groove_id = (j - l_val) / n_cols_per_blk;

            for (int i = t; i < b; i++)
            {
                if (MaskData.data[i][j] > 0)
                {
                    float val = DepthsData.data[i][j];

                    if (treadsDepthsMax[n_groove_id] < val)
                    {
                        treadsDepthsMax[n_groove_id] = val;
                    }

                    // Every masked cell still present in the block is relabelled block + 2,
                    // replacing 255.
                    MaskData.data[i][j] = (byte)(n_groove_id + 2);
                    treadsDepthsMean[n_groove_id] += val;
                    avgCount[n_groove_id]++;
                }
            }
        }

        // After relabelling, the block labels are at most 4, so clearing labels above 5 removes
        // only the 255s left in row b and column r.
        int thresholdGrooveId = n_treads + 2;

        // remove any points which are abover the current tyre depth id
        for (int i = t; i <= b; i++)
        {
            byte[] mask1 = MaskData.data[i];
            for (int j = l_val; j <= r; j++)
            {
                if (mask1[j] > thresholdGrooveId)
                {
                    MaskData.data[i][j] = 0;
                }
            }
        }

        for (int i = 0; i < n_treads; i++)
        {
            if (avgCount[i] > 0)
            {
                treadsDepthsMean[i] /= avgCount[i];
            }
        }

        // now find the average tyre depth for each
        float[] averagTreadDepth = new float[n_treads];
        int[] averagCount = new int[n_treads];

        // Example: a block maximum of 4.0 admits depths above 3.4, so 3.5, 3.9 and 4.0 average to
        // 3.8. This pass reads DepthsData without the mask, over columns up to r inclusive.
        for (int j = l_val; j <= r; j++)
        {
            int n_groove_id = (j - l_val) / n_cols_per_blk;

            for (int i = t; i <= b; i++)
            {
                // within 15% of the maximum
                if (DepthsData.data[i][j] > (treadsDepthsMax[n_groove_id] * 0.85))
                {
                    averagTreadDepth[n_groove_id] += DepthsData.data[i][j];
                    averagCount[n_groove_id]++;
                }
            }
        }

        DepthsList = new List<TreadDepth>();

        // add tread depths
        for (int i = 0; i < n_treads; i++)
        {
            // Each of the three entries gets its block's mean and the block width; a block with no
            // qualifying cells gets depth 0.
            DepthsList.Add(new TreadDepth(averagCount[i] > 0 ? averagTreadDepth[i] / averagCount[i] : 0, n_cols_per_blk, 0, 0));
        }

        // do other analysis functions
        try
        {
            // Each cleanup is wrapped separately, so a failure in one is logged and the rest still
            // run. RemoveWings does nothing while PreAnalysisCleanScan is true.
            RemoveWings();
        }
        catch (Exception ex)
        {
            Logger.AddLog(ex, true);
        }

        try
        {
            RemoveSpots();
        }
        catch (Exception ex)
        {
            Logger.AddLog(ex, true);
        }

        try
        {
            RemoveBottom();
        }
        catch (Exception ex)
        {
            Logger.AddLog(ex, true);
        }

        try
        {
            TaperEdge();
        }
        catch (Exception ex)
        {
            Logger.AddLog(ex, true);
        }
    }

    /// <summary>
    /// Runs the cleanup helpers in a fixed order on mmData within roi: bounds, negative depths,
    /// noisy sides, large spikes, then the tyre patch area.
    /// </summary>
    public void CleanupWinterTyreData(Matrix<float> mmData, Analysis.Roi roi)
    {
        Analysis.UpdateRoiWithDataBounds(mmData, roi);
        Analysis.RemoveNegativeDepths(mmData, roi);
        Analysis.RemoveNoisyScanSides(mmData, roi);
        Analysis.RemoveLargeSpikes(mmData, roi);
        CleanupTyrePatchArea(mmData, roi);
    }

    /// <summary>
    /// Moves newRoiLeft and newRoiRight inward past rising side walls. Column averages of positive
    /// values are scanned from each side over the first third of the ROI width. At column i it
    /// compares the next 9 columns: a drop of more than 2 ends the look and accepts i, while a rise
    /// of more than 2 without such a drop rejects i. The accepted edge is the last column looked
    /// at. When no column qualifies, the reference stays unchanged.
    /// </summary>
    private void GetRoiWithoutSlopedSides(Matrix<float> mmData, Analysis.Roi roi, ref int newRoiLeft, ref int newRoiRight)
    {
        int w = (roi.Right - roi.Left + 1) / 2;
        int[] roi_left = new int[2];
        int[] roi_right = new int[2];

        for (int i = 0; i < 2; i++)
        {
            roi_left[i] = roi.Left + (i * w);
            roi_right[i] = roi.Left + ((i + 1) * w);

            if (i > 0)
            {
                roi_left[i] = roi_right[i - 1] + 1;

                if (i == 1)
                {
                    roi_right[i] = roi.Right;
                }
            }
        }

        float[] avgColVals = new float[mmData.cols];
        for (int i = roi.Left; i <= roi.Right; i++)
        {
            List<float> vals = new List<float>();
            for (int j = roi.Top; j <= roi.Bottom; j++)
            {
                if (mmData.data[j][i] > 0)
                {
                    vals.Add(mmData.data[j][i]);
                }
            }
            if (vals.Count > 0)
            {
                avgColVals[i] = vals.Average();
            }
        }

        for (int k = 0; k < 2; k++)
        {
            // The search window is a third of the ROI width, measured from the side being
            // searched.
            int roiWidth = (roi.Right - roi.Left) / 3;
            int l = roi.Left;
            int r = l + roiWidth;
            bool found = false;

            if (k == 1)
            {
                // Reverses in place. This happens once, on the second pass, so index cols − 1 −
                // Right is the right ROI edge seen from the other end, and the result is mapped
                // back with cols − 1 − index.
                Array.Reverse(avgColVals);

                l = mmData.cols - 1 - roi.Right;
                r = l + roiWidth;
            }

            int regressWidth = 10;
            for (int i = l; i <= r - regressWidth && !found; i++)
            {
                bool posNeg = false;
                bool negPos = false;
                int endIndex = i;
                for (int j = 1; j < regressWidth; j++)
                {
                    endIndex = i + j - 1;

                    if (avgColVals[i] > avgColVals[i + j] && avgColVals[i] - avgColVals[i + j] > 2f)
                    {
                        posNeg = true;
                        break;
                    }

                    if (avgColVals[i] < avgColVals[i + j] && avgColVals[i + j] - avgColVals[i] > 2f)
                    {
                        negPos = true;
                    }
                }
                // Example: averages that stay flat from i accept it, and the edge becomes i + 8,
                // the last of the nine compared.
                if (posNeg || !negPos)
                {
                    if (k == 0)
                    {
                        newRoiLeft = endIndex;
                    }
                    else
                    {
                        newRoiRight = mmData.cols - 1 - endIndex;
                    }

                    found = true;
                }
            }
        }
    }

    /// <summary>
    /// Estimates an ROI from where row and column averages fall below a level. The level is the
    /// mean of all cells, zeros included, that lie below the overall average of the non-zero column
    /// averages. Columns are searched leftward from one third of the width and rightward from two
    /// thirds; rows are searched both ways from the middle. Each edge is set just inside the first
    /// average below the level and is left unchanged if none is found. Example: with 90 columns,
    /// the start search covers columns 30 down to 0.
    /// </summary>
    private void RoiFromUpperMat(Matrix<float> sourceMap, ref int rowRoiStart, ref int rowRoiEnd, ref int colRoiStart, ref int colRoiEnd)
    {
        int mmCols = sourceMap.cols;
        int mmRows = sourceMap.rows;

        float[] colAvgArr = new float[mmCols];
        for (int i = 0; i < mmCols; i++)
        {
            float accum = 0;
            float count = 0;
            for (int j = 0; j < mmRows; j++)
            {
                float val = sourceMap.data[j][i];
                if (val > 0)
                {
                    accum += val;
                    count += 1.0f;
                }
            }
            if (count > 0)
                colAvgArr[i] = accum / count;
        }

        float avgVal = 0.0f;
        int nNonZeroCounter = 0;
        for (int i = 0; i < mmCols; i++)
        {
            if (colAvgArr[i] > 0)
            {
                avgVal += colAvgArr[i];
                nNonZeroCounter++;
            }
        }

        if (nNonZeroCounter > 0)
        {
            avgVal /= nNonZeroCounter;
        }

        float[] rowAvgArr = new float[mmRows];
        float sumVal = 0.0f;
        int nBelowAvgCounter = 0;

        for (int i = 0; i < mmRows; i++)
        {
            float accum = 0;
            float count = 0;
            for (int j = 0; j < mmCols; j++)
            {
                float val = sourceMap.data[i][j];
                if (val > 0)
                {
                    accum += val;
                    count += 1.0f;
                }

                if (val < avgVal)
                {
                    nBelowAvgCounter++;
                    sumVal += val;
                }
            }
            if (count > 0)
                rowAvgArr[i] = accum / count;
        }

        if (nBelowAvgCounter > 0)
        {
            sumVal /= nBelowAvgCounter;
        }


        // set new ROI values
        for (int i = mmCols / 3; i >= 0; i--)
        {
            if (colAvgArr[i] < sumVal)
            {
                colRoiStart = i + 1;
                break;
            }
        }

        for (int i = mmCols / 3 * 2; i < mmCols; i++)
        {
            if (colAvgArr[i] < sumVal)
            {
                colRoiEnd = i - 1;
                break;
            }
        }

        for (int i = mmRows / 2; i >= 0; i--)
        {
            if (rowAvgArr[i] < sumVal)
            {
                rowRoiStart = i + 1;
                break;
            }
        }

        for (int i = mmRows / 2; i < mmRows; i++)
        {
            if (rowAvgArr[i] < sumVal)
            {
                rowRoiEnd = i - 1;
                break;
            }
        }
    }

    /// <summary>
    /// Copies every positive cell of each row and fills zero gaps of at least two cells with data
    /// on both sides by a straight line. The line's ends climb outward from the gap while values do
    /// not fall, and the line overwrites every cell it covers. Example: the row 5, 6, 0, 0, 7, 6 is
    /// bridged over columns 0 to 4 from 6 in steps of 0.2, and column 4 is then rewritten as 7,
    /// giving 6, 6.2, 6.4, 6.6, 7, 6. Single zeros and gaps at either end stay 0.
    /// </summary>
    private Matrix<float> HorizontalBridges(Matrix<float> sourceMap)
    {
        int cols = sourceMap.cols;
        int rows = sourceMap.rows;

        int bridge_counter = 0;

        Matrix<float> destMap = new Matrix<float>(rows, cols);

        for (int row = 0; row < rows; row++)
        {
            int cont_count = 0;
            float[] currRowSource = sourceMap.data[row];
            float[] currRowDest = destMap.data[row];

            for (int col = 0; col < cols; col++)
            {
                float start_val = currRowSource[col];
                if (start_val > 0)
                {
                    cont_count++;
                    currRowDest[col] = start_val;
                }
                else if (cont_count > 0)
                {
                    // bridge_idx ends on the gap's last zero, or at cols when no positive cell
                    // follows.
                    int bridge_idx = col + 1;

                    for (; bridge_idx < cols; bridge_idx++)
                    {
                        if (currRowSource[bridge_idx] > 0)
                        {
                            bridge_idx -= 1;
                            break;
                        }
                    }

                    if (bridge_idx - col > 0)
                    {
                        int right_len = 0;

                        for (int idx = bridge_idx + 1; idx < cols; idx++)
                        {
                            if (currRowSource[idx] <= 0)
                            {
                                break;
                            }
                            right_len++;
                        }

                        if (right_len > 0)
                        {
                            bridge_counter++;

                            // need to get the left end point
                            int left_end_pos = col - 1;
                            float left_end_val = currRowSource[left_end_pos];
                            for (; left_end_pos > 0; left_end_pos--)
                            {
                                float curr_row_col = currRowSource[left_end_pos];
                                if (curr_row_col < left_end_val)
                                {
                                    break;
                                }
                                left_end_val = curr_row_col;
                            }

                            int right_end_pos = bridge_idx;
                            float right_end_val = currRowSource[right_end_pos];
                            for (; right_end_pos < cols; right_end_pos++)
                            {
                                float curr_row_col = currRowSource[right_end_pos];
                                if (curr_row_col < right_end_val)
                                {
                                    break;
                                }
                                right_end_val = curr_row_col;
                            }

                            int bridging_counter = right_end_pos - left_end_pos;

                            float bridge_slope = (right_end_val - left_end_val) / bridging_counter;

                            float bridge_val = left_end_val;

                            for (int idx = left_end_pos; idx < right_end_pos; idx++)
                            {
                                currRowDest[idx] = bridge_val;
                                bridge_val += bridge_slope;
                            }

                            // Resumes after the gap; the loop increment lands on the first cell of
                            // the right run.
                            col = bridge_idx;
                        }
                    }

                    cont_count = 0;
                }
                else
                {
                    cont_count = 0;
                }
            }
        }

        return destMap;
    }

    /// <summary>
    /// Same bridging as HorizontalBridges, applied down each column instead of along each row.
    /// </summary>
    private Matrix<float> VerticalBridges(Matrix<float> sourceMap)
    {
        int cols = sourceMap.cols;
        int rows = sourceMap.rows;

        int bridge_counter = 0;

        Matrix<float> destMap = new Matrix<float>(rows, cols);

        for (int col = 0; col < cols; col++)
        {
            int cont_count = 0;

            for (int row = 0; row < rows; row++)
            {
                float start_val = sourceMap.data[row][col];
                if (start_val > 0)
                {
                    cont_count++;
                    destMap.data[row][col] = start_val;
                }
                else if (cont_count > 0)
                {
                    int bridge_idx = row + 1;

                    for (; bridge_idx < rows; bridge_idx++)
                    {
                        if (sourceMap.data[bridge_idx][col] > 0)
                        {
                            bridge_idx -= 1;
                            break;
                        }
                    }

                    if (bridge_idx - row > 0)
                    {
                        int right_len = 0;

                        for (int idx = bridge_idx + 1; idx < rows; idx++)
                        {
                            if (sourceMap.data[idx][col] <= 0)
                            {
                                break;
                            }
                            right_len++;
                        }

                        if (right_len > 0)
                        {
                            bridge_counter++;

                            // need to get the left end point
                            int left_end_pos = row - 1;
                            float left_end_val = sourceMap.data[left_end_pos][col];
                            for (; left_end_pos > 0; left_end_pos--)
                            {
                                float curr_row_col = sourceMap.data[left_end_pos][col];
                                if (curr_row_col < left_end_val)
                                {
                                    break;
                                }
                                left_end_val = curr_row_col;
                            }

                            int right_end_pos = bridge_idx;
                            float right_end_val = sourceMap.data[right_end_pos][col];
                            for (; right_end_pos < rows; right_end_pos++)
                            {
                                float curr_row_col = sourceMap.data[right_end_pos][col];
                                if (curr_row_col < right_end_val)
                                {
                                    break;
                                }
                                right_end_val = curr_row_col;
                            }

                            int bridging_counter = right_end_pos - left_end_pos;

                            float bridge_slope = (right_end_val - left_end_val) / bridging_counter;

                            float bridge_val = left_end_val;

                            for (int i = left_end_pos; i < right_end_pos; i++)
                            {
                                destMap.data[i][col] = bridge_val;
                                bridge_val += bridge_slope;
                            }

                            row = bridge_idx;
                        }
                    }

                    cont_count = 0;
                }
                else
                {
                    cont_count = 0;
                }
            }
        }

        return destMap;
    }

    /// <summary>
    /// Writes a smoothed threshold for the cells from colStart + subFW to colStart + nElements −
    /// subFW − 1. Each value is the mean of the window's values above thresh, or thresh itself when
    /// there are none. The window runs from i − subFW to i + subFW + procW − 1, so window size 5
    /// averages offsets −2 to +1 and size 4 averages −1 to +1. Cells nearer the ends than subFW are
    /// not written.
    /// </summary>
    private void MovingAverageThreshold(float[] threshold, List<float> mmSrc, int colStart, int nElements, int windowSize, float thresh)
    {
        int procW = windowSize % 2 == 0 ? 1 : 0;
        int subFW = (windowSize - 1) / 2;

        for (int i = subFW; i < nElements - subFW; i++)
        {
            float temp = 0.0f;
            int n_win_Count = 0;

            for (int j = i - subFW; j < i + subFW + procW; j++)
            {
                if (mmSrc[colStart + j] > thresh)
                {
                    temp += mmSrc[colStart + j];
                    n_win_Count++;
                }
            }

            if (n_win_Count > 0)
            {
                threshold[colStart + i] = temp / n_win_Count;
            }
            else
            {
                threshold[colStart + i] = thresh;
            }
        }
    }


}
