/*
 * Holds one camera frame of IMG_WIDTH by IMG_HEIGHT bytes and turns it into a per-position
 * profile. The explicit conversion wraps a device reply in a byte matrix; CalculateMmData then
 * finds, for each matrix row, the intensity-weighted centre of its largest bright region and maps
 * that centre through the quadratic coefficients of a Lutz to millimetres.
 */
using RaltaVik.Geometry;

namespace RaltaVik.HandHeld
{
    public class Frame
    {
        public const int IMG_WIDTH = 1280;
        public const int IMG_HEIGHT = 150;
        public const int Size = IMG_WIDTH * IMG_HEIGHT;

        public Matrix<byte>? cgMat;
        public float[]? data_cg = null, data_mm = null;
        public Lutz? CalculatedLutz { get; private set; }

        public Frame() { }
        /// <summary>
        /// A null reply gives a null frame; a reply shorter than Size bytes throws.
        /// </summary>
        public static explicit operator Frame(byte[] data)
        {
            if (data == null) return null; // no reply
            if (data.Length < Size)
                throw new System.IO.InvalidDataException("Data to small for Frame");
            
            return new Frame()
            {
                cgMat = new Matrix<byte>(IMG_HEIGHT, IMG_WIDTH, data).Transpose()
            };
        }

        /// <summary>
        /// Fills data_cg with a centre per row and data_mm with its converted value; CalculatedLutz
        /// records which table produced data_mm.
        /// </summary>
        public void CalculateMmData(Lutz lutz)
        {
            MatrixHelpers.Clear(cgMat!, 150);
         
            CalculatedLutz = lutz;

            data_cg = new float[IMG_WIDTH];
            data_mm = new float[IMG_WIDTH];
            float[]? lookup_table;
            // data_cg has IMG_WIDTH entries and is indexed by row, so the matrix must have no more
            // than IMG_WIDTH rows; rows with no regions keep a centre of 0.
            for (int r = 0; r < cgMat!.rows; r++) 
            {
                List<LineROI> rois = ROI.ROI_Simple(cgMat.data[r], 10, 3, 10);
                int num_of_regions = rois.Count;
                if (num_of_regions.Equals(0))
                    continue;
                float[] cg_array = new float[num_of_regions];
                int[] region_sizes = new int[num_of_regions];
                for (int i = 0; i < num_of_regions; i++) 
                {
                    if (rois[i].Start >= rois[i].End)
                        continue;
                    float sum = 0, sum_weighted = 0;
                    // Weighted centre of column index a: values 10 at a=4 and 30 at a=6 give
                    // (40+180)/40 = 5.5. A region with no non-zero pixel gives 0/0, which is NaN
                    // for float.
                    for (int a = rois[i].Start; a < rois[i].End; a++) 
                    {
                        byte cg_val = cgMat.data[r][a];
                        if (cg_val > 0) {
                            sum_weighted += cg_val * a;
                            sum += cg_val;
                        }
                    }
                    cg_array[i] = sum_weighted / sum;
                    region_sizes[i] = rois[i].End - rois[i].Start;
                }
                // The widest region wins; the strict comparison keeps the earliest one on a tie.
                // Skipped empty regions have size 0 and centre 0.
                int max_region_idx = 0;
                int max_region_size = region_sizes[max_region_idx];
                for (int i = 1; i < num_of_regions; i++) {
                    if (max_region_size < region_sizes[i]) {
                        max_region_size = region_sizes[i];
                        max_region_idx = i;
                    }
                }
                data_cg[r] = cg_array[max_region_idx];
            }

            // mm calculation.
            for (int i = 0; i < data_cg.Length; i++) 
            {
                float data_cg_val = data_cg[i];
                // Only positive centres are converted; 0 and NaN fail the test, so data_mm stays 0
                // there.
                if (data_cg_val > 0.0) 
                {
                    lookup_table = lutz.LookupTables[i];
                    // Quadratic c0 + c1*x + c2*x²: coefficients {1, 0.5, 0.01} and x = 10 give 1 +
                    // 5 + 1 = 7.
                    data_mm[i] = (float)(lookup_table[0] + (data_cg_val * lookup_table[1]) + (data_cg_val * data_cg_val * lookup_table[2]));
                }
            }
        }
    }
}
