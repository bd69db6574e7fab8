/*
 * Holds a calibration bar description as plain fields (a version and planes, each with an integer
 * origin and indexed points) and turns the first plane's points into a Pattern: a float array
 * sampled every resX units along x and filled by linear interpolation between consecutive points.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using RaltaVik.Calibration;
using RaltaVik.Geometry;

namespace RaltaVik.HandHeld.Calibration {
    public class CalibrationBar
    {
        public string version = default!;
        public List<CalibrationBarPlane> planes = default!;
    }
    public class CalibrationBarPlane
    {
        public int idx = default!;
        public Point<int> origin = default!;
        public List<CalibrationBarPoint> pts = default!;
    }
    public class CalibrationBarPoint
    {
        public int idx;
        public int x;
        public Point<int> y;

        public CalibrationBarPoint()
        {
            idx = 0;
            x = 0;
            y = new Point<int>(0, 0);
        }
        public CalibrationBarPoint(int src_idx, int src_x, Point<int> src_y) { 
            idx = src_idx;
            x = src_x;
            y = src_y;
        }
    }
    public class Pattern
    {
        public float[] pat = default!;
        public int midPt;
        public float resX = 0.1F;
        public float resY = 1.0F;

        public Pattern() { }
        /// <summary>
        /// Only the first plane is read. The length is ceil(lastX / res_x), so a last x of 50 with
        /// res_x 0.1 gives 500 samples. Segment i fills indices from x_i/res_x (truncated) for dx
        /// samples, ramping from point i's y[1] toward point i+1's y[0]. A segment whose next x is
        /// not larger writes nothing.
        /// </summary>
        public static Pattern CreatePattern(CalibrationBar calib_bar, float res_x) { 
            Pattern aPattern = new Pattern(); 
            aPattern.resX = res_x;
            var plane = calib_bar.planes.First();
            var pt_cnt = plane.pts.Count;
            var pat_length = (int)Math.Ceiling(plane.pts.Last().x / res_x);
            aPattern.pat = new float[pat_length];
   
            for (int i=0;i< pt_cnt-1;i++)
            {
                int pt_x0 = (int)(plane.pts[i].x / res_x);
                int dx = (int)(plane.pts[i+1].x / res_x) - pt_x0;

                float pt_y0 = plane.pts[i].y[1];
                float dy = (plane.pts[i + 1].y[0]- pt_y0) / dx;
                for (int j=0;j<dx;j++)
                {
                    aPattern.pat[j + pt_x0] = pt_y0 + j * dy;
                }
            }
            return aPattern;
        }
    }
}
