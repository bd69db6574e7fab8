/*
 * Reads and writes a raw scan file whose grid part holds packed Int32 words: the measurement times
 * 100 in the upper 24 bits and a binary-image byte in the low 8. SaveRaw writes a marker, six
 * aggregated depths, a 6 by 100 table of per-tread depth records, then the row and column counts
 * and the packed grid. The two LoadMmData overloads, one for a file path and one for a stream,
 * jump to ROWS_OFFSET, check the row count and unpack only the millimetre values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RaltaVik.Geometry;
using RaltaVik.Render;

namespace RaltaVik.HandHeld
{
    public static class DataSourceRaw
    {
        /// <summary>
        /// Equals the bytes SaveRaw writes before the row count when each depth record is 24 bytes
        /// like its padding records: 4 marker + 6×4 depths + 600×24 = 14428.
        /// </summary>
        private const int ROWS_OFFSET = 14428;
        /// <summary>
        /// The loaders reject any other row count, so a file saved from a matrix with a different
        /// number of rows is not loaded.
        /// </summary>
        private const int N_ROWS = 64;

        public static bool LoadMmData(string dataFile, ref Matrix<float> mmMatrix)
        {
            int nCols = 0;

            if (!File.Exists(dataFile))
            {
                Logger.AddLog($"File doesnt exist: {dataFile}", true);
                return false;
            }

            using (BinaryReader br = new BinaryReader(File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                br.BaseStream.Seek(ROWS_OFFSET, SeekOrigin.Begin);

                int rows = br.ReadInt32();
                // On a false return mmMatrix keeps its previous value, because it is replaced only
                // after the row check passes.
                if (rows != N_ROWS)
                {
                    Logger.AddLog($"Unexpected number of rows: {rows}", true);
                    return false;
                }

                nCols = br.ReadInt32();

                // Fill Mm matrix
                mmMatrix = new Matrix<float>(N_ROWS, nCols);
                for (int i = 0; i < N_ROWS; ++i)
                {
                    for (int j = 0; j < nCols; ++j)
                    {
                        // The arithmetic shift drops the binary byte, and the division restores
                        // millimetres. For example, a stored 320001 is 1250 shifted left 8 plus 1,
                        // which shifts to 1250 and becomes 12.5.
                        float mm = (br.ReadInt32() >> 8) / 100.0f; // Remove binary data
                        mmMatrix.data[i][j] = mm;
                    }
                }
            }
            return true;
        }


        public static bool LoadMmData(Stream stream, ref Matrix<float> mmMatrix)
        {
            int nCols = 0;

            if (stream == null)
            {
                Logger.AddLog($"Invalid raw memory stream", true);
                return false;
            }

            // Disposing the reader also closes the caller's stream, and the Seek call needs a
            // stream that supports seeking.
            using (BinaryReader br = new BinaryReader(stream))
            {
                br.BaseStream.Seek(ROWS_OFFSET, SeekOrigin.Begin);

                int rows = br.ReadInt32();
                if (rows != N_ROWS)
                {
                    Logger.AddLog($"Unexpected number of rows: {rows}", true);
                    return false;
                }

                nCols = br.ReadInt32();

                // Fill Mm matrix
                mmMatrix = new Matrix<float>(N_ROWS, nCols);
                for (int i = 0; i < N_ROWS; ++i)
                {
                    for (int j = 0; j < nCols; ++j)
                    {
                        float mm = (br.ReadInt32() >> 8) / 100.0f; // Remove binary data
                        mmMatrix.data[i][j] = mm;
                    }
                }
            }
            return true;
        }

        public static void SaveRaw(List<TreadDepth> treadDepths, List<List<TreadDepth>> allTreadDepths, Matrix<float> mmMatrix, Matrix<byte> binMatrix, string filename)
        {
            using (var bw = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                uint word;
                int zeroInt;
                double zeroDouble;

                // Indicate correct file
                word = 0xffaaffbb;
                bw.Write(word);

                // Write aggregated Depths
                for (int i = 0; i < 6; ++i)
                {
                    int depth;
                    // Depths are stored as integers in thousandths, so 7.25 is written as 7250;
                    // slots with no aggregated depth get 0.
                    if (i < treadDepths.Count)
                        depth = (int)(treadDepths[i].depth * 1000);
                    else
                        depth = 0;
                    bw.Write(depth);
                }

                // Write all depths and widths
                zeroInt = 0;
                zeroDouble = 0;
                for (int i = 0; i < 6; ++i)
                {
                    for (int j = 0; j < 100; ++j)
                    {
                        // Each of the 6 tread slots takes exactly 100 records, padded with two
                        // zero ints and two zero doubles, so the grid always starts at the same
                        // offset. Records beyond 100 per tread, or beyond 6 treads, are not
                        // written.
                        if (i < allTreadDepths.Count && j < allTreadDepths[i].Count)
                        {
                            bw.Write(allTreadDepths[i][j].x);
                            bw.Write(allTreadDepths[i][j].y);
                            bw.Write(allTreadDepths[i][j].depth);
                            bw.Write(allTreadDepths[i][j].width);
                        }
                        else
                        {
                            bw.Write(zeroInt);
                            bw.Write(zeroInt);
                            bw.Write(zeroDouble);
                            bw.Write(zeroDouble);
                        }
                    }
                }

                // Write MM and bin images
                bw.Write(mmMatrix.rows);
                bw.Write(mmMatrix.cols);
                for (int r = 0; r < mmMatrix.rows; ++r)
                {
                    for (int c = 0; c < mmMatrix.cols; ++c)
                    {
                        // Packs the value as hundredths in the upper 24 bits and the low byte of
                        // the bin pixel below it, the inverse of the loader: 12.5 with bin 1 gives
                        // 320001. binMatrix must be at least as large as mmMatrix.
                        word = (((uint)(mmMatrix.data[r][c] * 100)) << 8) | (byte)(binMatrix.data[r][c] & 0xff);
                        bw.Write(word);
                    }
                }
            }
        }

    }
}
