/*
 * Checks a scanned profile of a step target. Nonzero samples are split into flat segments, and
 * each segment is reduced to its mean height. The height differences between neighbouring segments
 * are then compared with a list of expected steps. Each step's tolerance is widened by a tilt
 * correction. The class is itself that list, holding two identical expected steps; CheckResult
 * logs every intermediate value and dumps the cleaned samples when any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaltaVik.Calibration;
using RaltaVik.Geometry;

namespace RaltaVik.HandHeld.Calibration
{
    public class EAM0187Y03A : List<ExpectedStep>, ITarget
    {
        public decimal MaxAngularDistance = (decimal)0.5; //max allowed angular correction between the two highest steps

        public EAM0187Y03A()
        {
            Add(new ExpectedStep( (decimal)5, (decimal)0.2 ));
            Add(new ExpectedStep( (decimal)5, (decimal)0.2 ));
        }
        /// <summary>
        /// Needs exactly Count+1 segments, otherwise it logs and fails. With two steps mid is 1, so
        /// the correction is half the height gap between the outer segments, rounded to 2 places
        /// and capped at MaxAngularDistance. For heights 10.0, 5.1 and 0.2 the correction is 4.9,
        /// capped to 0.5, and both steps are 4.9. Each step passes when |4.9 - expected| is within
        /// its MaxError + 0.5.
        /// </summary>
        public bool CheckResult(Span<float> data)
        {
            Span<float> data_no_zeroes = LineROI.RemoveZeros(data, 170F);
            var lines = GetLines(data_no_zeroes);

            int delta_cnt = lines.Count - 1 ;

            if (Count != delta_cnt )
            {
                Logger.AddLog("Can not read expected amount of lines on target.", true);
                return false;
            }

            bool ret = true;

            int mid = Count / 2;
            decimal corr = Math.Round((decimal)Math.Abs((lines[mid - 1].Height - lines[mid + 1].Height) / 2.0F), 2);
            corr = corr > MaxAngularDistance ? MaxAngularDistance : corr;
            
            Logger.AddLog($"Calib Analysis: angular correction = ((mid-1){lines[mid - 1].Height} - (mid+1){lines[mid + 1].Height})/2 = {corr} (max: {MaxAngularDistance})", true);
            foreach (var line in lines)
            {
                Logger.AddLog($"Calib avgs: h:{line.Height}, w:{line.Length}, maxdiff:{line.MaxDiff}, mindiff:{line.MinDiff}", true);
            }

            for (int i = 0; i < delta_cnt; i++)
            {
                decimal delta = Math.Round(Math.Abs((decimal)(lines[i].Height - lines[i + 1].Height)), 2);
                decimal diff = Math.Abs(delta - this[i].Height);
                decimal maxError = this[i].MaxError + corr;
                Logger.AddLog($"Calib Analysis: {i}/{delta_cnt}, step:{delta}(expected: {this[i].Height}) diff: {diff}(maxError:{maxError}) ", true);
                if (diff > maxError)
                {
                    ret = false;
                }
            }
            if (!ret)
            {
                try
                {
                    // Any exception while building the dump is swallowed, so the result is still
                    // returned.
                    var sb = new System.Text.StringBuilder("MMn0" + Environment.NewLine + "mmN0=[");
                    for (int i = 0, k = data_no_zeroes.Length; i < k; i++)
                    {
                       sb.Append(data_no_zeroes[i].ToString() + " ");
                    }
                    Logger.AddLog(sb.AppendLine("]").ToString(), true);
                }
                catch{}
            }
            return ret;
        }

        /// <summary>
        /// Segments come from LineROI.GetRois with fixed thresholds, and 5% is trimmed from both
        /// ends of each before averaging. MaxDiff is the largest amount a sample lies below the
        /// average, and MinDiff is the most negative difference, i.e. the largest amount above it.
        /// Both start at 0.
        /// </summary>
        public static List<HorizontalLine> GetLines(Span<float> data)
        {
            var rois = LineROI.GetRois(data, 100, 2.5F);

            var retval = new List<HorizontalLine>();

            foreach (var roi in rois)
            {
                float avg, sum = 0.0F, minDiff = 0.0F, maxDiff = 0.0F;
                int margin = roi.Length / 20; //cut first and last 5 % to ommit possible step edges
                roi.Start += margin;
                roi.End -= margin;
                for (int i = roi.Start; i < roi.End; i++)
                {
                    sum += data[i];
                }
                avg = sum / roi.Length;
                for (int i = roi.Start; i < roi.End; i++)
                {
                    var diff = avg - data[i];
                    if (diff > maxDiff)
                    {
                        maxDiff = diff;
                    } else if (diff < minDiff) { 
                        minDiff = diff;
                    }
                }
                retval.Add(new HorizontalLine(avg, roi.Length) { MinDiff = minDiff, MaxDiff = maxDiff });
            }
            return retval;
        }
    }
}
