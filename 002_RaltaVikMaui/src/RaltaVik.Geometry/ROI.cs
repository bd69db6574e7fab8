namespace RaltaVik.Geometry;

public static class ROI
{
    // Runs of values above threshold (gaps of up to maxGap joined) that are at least minLength long; End is exclusive.
    public static List<LineROI> ROI_Simple(byte[] data, int minLength, int maxGap, int threshold)
    {
        var rois = new List<LineROI>();
        LineROI roi = null;
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] <= threshold)
                continue;
            if (roi != null && i - roi.End <= maxGap)
            {
                roi.End = i + 1;
                continue;
            }
            if (roi != null && roi.Length >= minLength)
                rois.Add(roi);
            roi = new LineROI(i, i + 1);
        }
        if (roi != null && roi.Length >= minLength)
            rois.Add(roi);
        return rois;
    }
}
