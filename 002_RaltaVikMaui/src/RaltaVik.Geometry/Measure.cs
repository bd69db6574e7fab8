/*
 * Keeps a CalibrationBar, a resolution and the Pattern that Init builds from them. Static helpers
 * give a spike-resistant average: a sliding median of five followed by a one-standard-deviation
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaltaVik.HandHeld.Calibration;

namespace RaltaVik.Geometry;

public class Measure
{
    public CalibrationBar _ptsForPattern;
    public Pattern _patternForSeed;
    public float _resX;
    /// <summary>
    /// The three fields are filled here from the arguments; the method always returns true.
    /// </summary>
    public bool Init(CalibrationBar pts_for_pattern, float res_x)
    {
        _ptsForPattern = pts_for_pattern;
        _resX = res_x;
        _patternForSeed = Pattern.CreatePattern(pts_for_pattern, res_x);
        return true;
    }

    /// <summary>
    /// Up to five values are averaged directly, and an empty span makes Average throw. Longer input
    /// is replaced by the median of each five-value window, which leaves n - 4 values. Example: 1,
    /// 2, 100, 3, 4, 5 give medians 3 and 4, so the spike 100 disappears and the result is 3.5.
    /// </summary>
    public static float _Average(Span<float> src)
    {
        var srcCount = src.Length;
        if (srcCount <= 5)
            return src.ToArray().Average();
        var resultCount = srcCount - 4;
        var result = new float[resultCount];
        for (var i = 0; i < result.Count(); i++)
        {
            var d = new List<float>(src.Slice(i, 5).ToArray());
            d.Sort();
            result[i] = d[2];
        }

        return StdDev_Filter(result, 1).Average();
    }

    /// <summary>
    /// Each of up to n_att passes keeps the values within one standard deviation of the current
    /// mean. It stops early when a pass moves the mean by less than thresh_err; with the default 0
    /// that never happens.
    /// </summary>
    public static List<float> StdDev_Filter(float[] data, int n_att, float thresh_err = 0)
    {
        var data_count = data.Length;
        var result = new List<float>(data);
        var orig_avg = data.Average();
        for (var i = 0; i < n_att; i++)
        {
            var media = result.Average();
            var dv = StdDev(result.ToArray(), media);
            var low = media - dv;
            var up = media + dv;
            var new_att = new List<float>(data_count);
            for (var j = 0; j < result.Count; j++)
            {
                var val = result[j];
                if (low <= val && up >= val)
                    new_att.Add(val);
            }

            result = new_att;
            var new_avg = result.Average();
            if (thresh_err > Math.Abs(orig_avg - new_avg))
                break;
            orig_avg = new_avg;
        }

        return result;
    }

    /// <summary>
    /// Population standard deviation around the given mean, dividing by the count rather than the
    /// count minus one.
    /// </summary>
    public static float StdDev(float[] data, float val_mean)
    {
        var temp = new List<float>(data);
        temp = temp.ConvertAll(x => x - val_mean);
        temp = temp.ConvertAll(x => x * x);
        return (float)Math.Sqrt(temp.Sum() / data.Length);
    }

    public Measure()
    {
    }
}
