/*
 * Describes a column range [Start, End) over a one-dimensional profile. Static helpers find the
 * range of positive samples, extract the values inside it, and split a profile into flat
 * stretches.
 */
namespace RaltaVik.Geometry;

public class LineROI
{
    public LineROI()
    {
    }

    public LineROI(int start, int end)
    {
        Start = start;
        End = end;
    }

    public int Start { get; set; }
    public int End { get; set; }
    public int Length => End - Start;

    /// <summary>
    /// Start is the first positive index and End is one past the last; with no positive sample both
    /// stay 0.
    /// </summary>
    public static LineROI Boundary(Span<float> data_z)
    {
        var size2 = data_z.Length;
        var result = new LineROI();
        for (var i = 0; i < size2; i++)
            if (data_z[i] > 0)
            {
                result.Start = i;
                break;
            }

        for (var i = size2 - 1; i >= 0; i--)
            if (data_z[i] > 0)
            {
                result.End = i + 1;
                break;
            }

        return result;
    }

    /// <summary>
    /// Returns the values inside the positive range that exceed minValue, in order, as a slice of a
    /// buffer sized to that range.
    /// </summary>
    public static Span<float> RemoveZeros(Span<float> data_z, float minValue = 170)
    {
        var roi = Boundary(data_z);
        Span<float> v = new float[roi.Length];
        var cnt = 0;
        for (var i = roi.Start; i < roi.End; i++)
        {
            if (data_z[i] > minValue)
                v[cnt++] = data_z[i];
        }

        return v[..cnt];
    }

    /// <summary>
    /// Splits data into stretches where neighbouring samples differ by less than minStep; a stretch
    /// is kept only if it is longer than minSurfWidth.
    /// </summary>
    public static List<LineROI> GetRois(Span<float> data, int minSurfWidth = 100, float minStep = 2.5f)
    {
        var rois = new List<LineROI>();
        var size = data.Length - 1;
        var roi = new LineROI(0, 0);

        for (var i = 1; i < size; i++)
            try
            {
                roi.End++;
                if (Math.Abs(data[i] - data[i + 1]) < minStep)
                    continue;
                // A jump that returns to the surrounding level within two samples is treated as a
                // spike, and the next sample is skipped.
                if (Math.Abs(data[i - 1] - data[i + 2]) < minStep)
                {
                    i++;
                    continue;
                }

                if (roi.Length > minSurfWidth)
                {
                    rois.Add(roi);
                    roi = new LineROI(i + 1, i + 1);
                }
                else
                {
                    roi.Start = i + 1;
                }
            }
            catch (Exception e)
            {
                // An exception in one iteration is logged, and the loop moves on to the next
                // index.
                Logger.AddLog(e, true);
            }

        // The stretch still open at the end is kept under the same length rule.
        if (roi.Length > minSurfWidth)
            rois.Add(roi);

        return rois;
    }
}
