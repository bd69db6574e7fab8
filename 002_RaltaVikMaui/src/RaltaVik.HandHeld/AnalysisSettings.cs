/*
 * Collects the tuning values of a tread depth analysis in nested groups, one public field per
 * group, each created by the constructor with its plain defaults. Several group constructors take
 * a winter-mode flag, an X-tread flag or both, and replace some defaults when a flag is set. The
 * two SetupAnalysisFor methods then override chosen values in place. ParseArgs fills every group
 * from positional strings in a fixed order, and DumpArgs writes the same values in that same order
 * as Name:value lines, so both must change together when a setting is added or moved. Logging and
 * Testing are separate flag holders that the AnalysisSettings constructor does not create.
 */
using System;
using System.IO;

namespace RaltaVik.HandHeld
{
    public class AnalysisSettings
    {
        #region Sub-groups

        public class ROI
        {
            // Ignore this percentage from either side of the tread profile
            public double shoulderDiscard = 0.125;
        }

        public class PreProcessing
        {
            public bool bApplyRollingMedian = false;
            public int medianSize = 3;
            public bool bApplyFill = true;
            public int fillSize = 30;
        }

        public class BinImage
        {
            public double yShift = 0.450;

            public bool bRemoveSmallRowLengths = true;
            public int removeSmallRowLengthsThreshold = 30;

            /// <summary>
            /// Passing true selects the X-tread value of yShift, 0.25 instead of 0.450. The default
            /// AnalysisSettings constructor passes false, so it always gets 0.450.
            /// </summary>
            public BinImage(bool bXtread)
            {
                if (bXtread)
                {
                    yShift = 0.25;
                }
            }
            
        }

        public class SkeletonProcessing
        {
            public int nThreshold = 1;
            public double minTreadWidth = 1;
            /// <summary>
            /// Raised to 65 by SetupAnalysisForSlowSpeed, together with the matching width limits
            /// in CodeBookGeneration and CalcsGrooves.
            /// </summary>
            public double maxTreadWidth = 45;
            public double neighbourhoodXClean = 2.2;
            public int neighbourhoodYClean = 3;

            /// <summary>
            /// X-tread wins over winter mode. With both flags set, the X-tread branch runs, so
            /// minTreadWidth stays 1 and the clean neighbourhood becomes 4 by 3. Winter mode alone
            /// gives minTreadWidth 3.5 and a 7 by 5 neighbourhood. Either flag raises nThreshold
            /// from 1 to 3.
            /// </summary>
            public SkeletonProcessing(bool bWinterMode, bool bXTread)
            {                
                if(bWinterMode || bXTread)
                {
                    nThreshold = 3;
                    if (bXTread) {
                        neighbourhoodXClean = 4;
                        neighbourhoodYClean = 3;
                    } else {
                        minTreadWidth = 3.5;
                        neighbourhoodXClean = 7;
                        neighbourhoodYClean = 5;
                    }
                }
            }
            
        }

        public class CodeBookGeneration
        {
            public int xTol = 30;
            public int yTol = 400;
            /// <summary>
            /// Integer width limit for codebook generation, separate from the double limit in
            /// SkeletonProcessing; SetupAnalysisForSlowSpeed sets it to 65.
            /// </summary>
            public int maxTreadWidth = 40;

            /// <summary>
            /// Winter mode and X-tread share one branch here, so either flag alone gives the same
            /// maxTreadWidth of 20 as both together.
            /// </summary>
            public CodeBookGeneration(bool bWinterMode, bool bXTread)
            {
                if (bWinterMode || bXTread)
                {
                    maxTreadWidth = 20;
                }
            }
            
        }

        public class CalcsGrooves
        {
            public double grooveMinDepth = 0.25;
            public double grooveMaxDepth = 35;

            public int grooveMinWidth = 2;
            /// <summary>
            /// Set to 65 by SetupAnalysisForSlowSpeed.
            /// </summary>
            public int grooveMaxWidth = 40;

            /// <summary>
            /// Either flag raises the minimum groove width from 2 to 3; the maximum width and both
            /// depth limits are left at their defaults.
            /// </summary>
            public CalcsGrooves(bool bWinterMode, bool bXTread)
            {
                if (bWinterMode || bXTread)
                {
                    grooveMinWidth = 3;
                }
            }
            
        }

        /// <summary>
        /// This group and CalcsMisc take no flags, so their defaults are the same in winter and
        /// X-tread modes; within this class only ParseArgs replaces them.
        /// </summary>
        public class CalcsSearchEdges
        {
            public int maxTyreScan = 50;
            public int maxGrooveScan = 90;
        }

        public class CalcsMisc
        {
            public double MinValidWidthRatio = 0.3;
            public int moveAwayDistance = 20;
            public int numPtsToCalcMean = 15;
        }

        public class FilterDepths
        {
            public bool bFilterWidthControl = false;
            public double ratioDevSingleTreadLow = 0.2;
            public double ratioDevSingleTreadHigh = 1.9;
            public double ratioDevAllTreadsLow = 0.2;
            public double ratioDevAllTreadsHigh = 2.8;
            public double allTreadsMinLow = 65;
            public double allTreadsMaxLow = 30;

            public bool bFilterDepthVariationSize = true;
            public bool bFilterDepthVariation = true;
            public double minSizeRatio = 0.2;
            public double maxDegradationRatio = 0.1;
            public int minDepthsForFilter = 3;

            /// <summary>
            /// Only winter mode is considered here, and it switches off all three filters.
            /// bFilterWidthControl is set again so that it stays off in winter mode even if its
            /// default above is changed.
            /// </summary>
            public FilterDepths(bool bWinterMode)
            {
                if (bWinterMode)
                {
                    bFilterWidthControl = false;
                    bFilterDepthVariation = false;
                    bFilterDepthVariationSize = false;
                }
            }
            
        }

        public class Misc
        {
            public bool bForceCrossTreadPattern = false;
            public bool bWinterMode = false;

            /// <summary>
            /// Stores the two mode flags as given, so the chosen modes can be read back and are
            /// written out by DumpArgs. The X-tread flag is kept under the name
            /// bForceCrossTreadPattern.
            /// </summary>
            public Misc(bool bWinterMode, bool bXTread)
            {
                this.bWinterMode = bWinterMode;
                this.bForceCrossTreadPattern = bXTread;
            }
        }

        public class Statistics
        {
            /// <summary>
            /// Private, so it only names the default values below; the public treadPattern stays an
            /// int, and ParseArgs can store any integer in it.
            /// </summary>
            private enum PatternType
            {
                Longitudinal,
                Block,
                XTread
            };

            // treadPattern = 0 => longitudinal
            // treadPattern = 1 => block
            // treadPattern = 2 => X
            public int treadPattern = (int)PatternType.Longitudinal;
            /// <summary>
            /// One value per pattern number, written by DumpArgs under the Pattern0, Pattern1 and
            /// Pattern2 labels; none of them is changed by the constructor flags.
            /// </summary>
            public double treadPattern0 = 0.66;
            public double treadPattern1 = 0.55;
            public double treadPattern2 = 0.44;

            public double codebookYTol = 0.75;
            public double codebookMergingRange = 1.2;
            public int nDepthsThreshold = 15;
            public double maxStdMean = 0.1;
            public double maxStdMedian = 1.2;

            /// <summary>
            /// Only the X-tread flag matters here. It sets the pattern to XTread (2), narrows
            /// codebookYTol from 0.75 to 0.35, and narrows codebookMergingRange from 1.2 to 1.0.
            /// </summary>
            public Statistics(bool bXTread)
            {
                if (bXTread)
                {
                    treadPattern = (int)PatternType.XTread;
                    codebookYTol = 0.35;
                    codebookMergingRange = 1.0;
                }
            }
            
        }

        #endregion

        #region Fields

        // Regions of Interest
        public ROI roi;
        // Preliminary pixel manipulations
        public PreProcessing preprocessing;
        // Binary Image
        public BinImage binImage;
        // Skeleton Processing
        public SkeletonProcessing skeletonProcessing;
        // Codebook Generation
        public CodeBookGeneration codeBookGeneration;
        // Groove boundaries
        public CalcsGrooves grooves;
        // Search edges
        public CalcsSearchEdges search;
        // Misc Calcs
        public CalcsMisc miscCalcs;
        // Filter depths
        public FilterDepths filter;
        // Misc testing settings
        public Misc misc;
        // Statistical processing
        public Statistics statistics;

        // Internal log
        private string logFile = string.Empty;
        /// <summary>
        /// Both log fields start empty and are set together only through SetLogPath; LogPath and
        /// LogFile expose them read-only.
        /// </summary>
        private string logPath = string.Empty;

        /// <summary>
        /// Set to true only by SetupAnalysisForSlowSpeed and never cleared, so an instance stays
        /// marked once that method has run.
        /// </summary>
        private bool slowScan = false;

        /// <summary>
        /// Used by SetupAnalysisForAlreadyCleanedScan in place of the ROI default of 0.125.
        /// </summary>
        private const double smallShoulderDiscard = 0.090;
        private const double largeShoulderDiscard = 0.125;

        #endregion

        #region Constructors        

        /// <summary>
        /// Builds every group with both flags false, giving the longitudinal, non-winter defaults.
        /// The winter and X-tread values come only from the flag-taking group constructors, so
        /// selecting them means replacing these fields with new instances built with the flags.
        /// </summary>
        public AnalysisSettings()
        {
            roi = new ROI();
            preprocessing = new PreProcessing();
            binImage = new BinImage(false);
            skeletonProcessing = new SkeletonProcessing(false, false);
            codeBookGeneration = new CodeBookGeneration(false, false);
            grooves = new CalcsGrooves(false, false);
            search = new CalcsSearchEdges();
            miscCalcs = new CalcsMisc();
            filter = new FilterDepths(false);
            misc = new Misc(false, false);
            statistics = new Statistics(false);
        }
        #endregion

        #region Properties
        public bool IsSlowScan { get { return slowScan; } }
        public string LogFile { get { return logFile; } }
        public string LogPath { get { return logPath; } }

        /// <summary>
        /// Write-only. Splits a full path into its directory and its file name without extension;
        /// for example, logs/scan7.txt gives LogPath logs and LogFile scan7. An empty string is
        /// ignored and keeps the previous values.
        /// </summary>
        public string SetLogPath 
        { 
            set 
            { 
                if (value != String.Empty) 
                { 
                    logPath = System.IO.Path.GetDirectoryName(value); 
                    logFile = System.IO.Path.GetFileNameWithoutExtension(value); 
                } 
            } 
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Widens the tread and groove width limits of three groups to 65 in place. ParseArgs
        /// writes these same fields, so calling it afterwards replaces them with the parsed values.
        /// </summary>
        public void SetupAnalysisForSlowSpeed()
        {
            slowScan = true;    // Used to detect slowspeed scans in the logs
            skeletonProcessing.maxTreadWidth = 65;
            codeBookGeneration.maxTreadWidth = 65;
            grooves.grooveMaxWidth = 65;
        }

        /// <summary>
        /// Narrows the shoulder discard from 0.125 to 0.090 and turns off the fill step. As with
        /// the slow-speed setup, a later ParseArgs call replaces both values.
        /// </summary>
        public void SetupAnalysisForAlreadyCleanedScan()
        {
            roi.shoulderDiscard = smallShoulderDiscard;
            preprocessing.bApplyFill = false;
        }

        /// <summary>
        /// Number of items en XXX_XXXXXXX_xx_CID-SB6_settings.txt file
        /// When a value is added/removed, this should be updated
        /// and updated GeneratesettingsFile as well
        /// </summary>
        /// <returns></returns>
        public int GetAnalysisSettingsItemsCount()
        {
            return 49;
        }

        /// <summary>
        /// Parse arguments from XXX_XXXXXXX_xx_CID-SB6_settings.txt file
        /// When a value is added/removed, this should be updated
        /// and updated GeneratesettingsFile as well
        /// </summary>
        /// <param name="args"></param>
        /// <param name="argsIndex"></param>
        public void ParseArgs(string[] args, int argsIndex)
        {
            {
                // i is the scratch integer for the boolean settings: each flag entry is parsed as
                // an integer, and any nonzero value means true, matching the 1 or 0 that DumpArgs
                // writes. argsIndex is a copy, so the caller's index does not advance. args must
                // hold one entry per setting from argsIndex onward, or reading past its end throws
                // IndexOutOfRangeException.
                int i = 0;
                // Regions of Interest
                double.TryParse(args[argsIndex++], out roi.shoulderDiscard);
                // Preliminary pixel manipulations
                int.TryParse(args[argsIndex++], out i);
                preprocessing.bApplyRollingMedian = (i != 0);
                // TryParse sets its out field to 0 when the text is not a number, so a malformed
                // entry replaces the default with 0 rather than keeping it.
                int.TryParse(args[argsIndex++], out preprocessing.medianSize);
                int.TryParse(args[argsIndex++], out i);
                preprocessing.bApplyFill = (i != 0);
                int.TryParse(args[argsIndex++], out preprocessing.fillSize);
                // Binary Image
                double.TryParse(args[argsIndex++], out binImage.yShift);
                int.TryParse(args[argsIndex++], out i);
                binImage.bRemoveSmallRowLengths = (i != 0);
                int.TryParse(args[argsIndex++], out binImage.removeSmallRowLengthsThreshold);
                // Skeleton
                int.TryParse(args[argsIndex++], out skeletonProcessing.nThreshold);
                // Numbers are parsed with the current culture, and DumpArgs formats them with the
                // current culture too, so how a value such as 0.125 is read depends on the
                // device's decimal separator.
                double.TryParse(args[argsIndex++], out skeletonProcessing.minTreadWidth);
                double.TryParse(args[argsIndex++], out skeletonProcessing.maxTreadWidth);
                double.TryParse(args[argsIndex++], out skeletonProcessing.neighbourhoodXClean);
                int.TryParse(args[argsIndex++], out skeletonProcessing.neighbourhoodYClean);
                // Codebook Generation
                int.TryParse(args[argsIndex++], out codeBookGeneration.xTol);
                int.TryParse(args[argsIndex++], out codeBookGeneration.yTol);
                int.TryParse(args[argsIndex++], out codeBookGeneration.maxTreadWidth);
                // Groove boundaries
                double.TryParse(args[argsIndex++], out grooves.grooveMinDepth);
                double.TryParse(args[argsIndex++], out grooves.grooveMaxDepth);
                int.TryParse(args[argsIndex++], out grooves.grooveMinWidth);
                int.TryParse(args[argsIndex++], out grooves.grooveMaxWidth);
                // Search edges
                int.TryParse(args[argsIndex++], out search.maxTyreScan);
                int.TryParse(args[argsIndex++], out search.maxGrooveScan);
                // Misc Calcs
                double.TryParse(args[argsIndex++], out miscCalcs.MinValidWidthRatio);
                int.TryParse(args[argsIndex++], out miscCalcs.moveAwayDistance);
                int.TryParse(args[argsIndex++], out miscCalcs.numPtsToCalcMean);
                // Filter depths
                int.TryParse(args[argsIndex++], out i);
                filter.bFilterWidthControl = (i != 0);
                double.TryParse(args[argsIndex++], out filter.ratioDevSingleTreadLow);
                double.TryParse(args[argsIndex++], out filter.ratioDevSingleTreadHigh);
                double.TryParse(args[argsIndex++], out filter.ratioDevAllTreadsLow);
                double.TryParse(args[argsIndex++], out filter.ratioDevAllTreadsHigh);
                double.TryParse(args[argsIndex++], out filter.allTreadsMinLow);
                double.TryParse(args[argsIndex++], out filter.allTreadsMaxLow);
                int.TryParse(args[argsIndex++], out i);
                filter.bFilterDepthVariationSize = (i != 0);
                int.TryParse(args[argsIndex++], out i);
                filter.bFilterDepthVariation = (i != 0);
                double.TryParse(args[argsIndex++], out filter.minSizeRatio);
                double.TryParse(args[argsIndex++], out filter.maxDegradationRatio);
                int.TryParse(args[argsIndex++], out filter.minDepthsForFilter);
                // A failed parse also leaves 0, so both an unreadable entry and an explicit 0 fall
                // back to 3 for this one setting.
                if (filter.minDepthsForFilter == 0)
                    filter.minDepthsForFilter = 3;
                // Misc testing settings
                int.TryParse(args[argsIndex++], out i);
                // Reads the mode flags back as plain values only. Unlike the group constructors,
                // it does not re-derive the other settings that winter or X-tread mode would
                // change.
                misc.bForceCrossTreadPattern = (i != 0);
                int.TryParse(args[argsIndex++], out i);
                misc.bWinterMode = (i != 0);
                // Statistical processing
                int.TryParse(args[argsIndex++], out statistics.treadPattern);
                double.TryParse(args[argsIndex++], out statistics.treadPattern0);
                double.TryParse(args[argsIndex++], out statistics.treadPattern1);
                double.TryParse(args[argsIndex++], out statistics.treadPattern2);
                double.TryParse(args[argsIndex++], out statistics.codebookYTol);
                double.TryParse(args[argsIndex++], out statistics.codebookMergingRange);
                int.TryParse(args[argsIndex++], out statistics.nDepthsThreshold);
                double.TryParse(args[argsIndex++], out statistics.maxStdMean);
                double.TryParse(args[argsIndex++], out statistics.maxStdMedian);
            }
        }

        /// <summary>
        /// Creates or overwrites filename and writes one Name:value line per setting, in the same
        /// order as ParseArgs. Every line after the first starts with \n, and the last line also
        /// ends with one. Doubles use the 0.000 format, so 2.2 is written as 2.200 and 0.0899 as
        /// 0.090; booleans are written as 1 or 0.
        /// </summary>
        public void DumpArgs(string filename)
        {
            using (var sw = new StreamWriter(filename))
            {
                // ROI
                sw.Write("ShoulderDiscardRatio:" + roi.shoulderDiscard.ToString("0.000"));
                // Preliminary pixel manipulations
                sw.Write("\nApplyRollingMedian:" + (preprocessing.bApplyRollingMedian ? "1" : "0"));
                sw.Write("\nRollingMedianSize:" + preprocessing.medianSize.ToString());
                sw.Write("\nApplyFill:" + (preprocessing.bApplyFill ? "1" : "0"));
                sw.Write("\nFillSize:" + preprocessing.fillSize.ToString());
                // Binary Image
                sw.Write("\nBinImgYShift:" + binImage.yShift.ToString("0.000"));
                sw.Write("\nBinImgRemoveSmallRowLengths:" + (binImage.bRemoveSmallRowLengths ? "1" : "0"));
                sw.Write("\nBinImgRemoveSmallRowLengthsThreshold:" + binImage.removeSmallRowLengthsThreshold.ToString());
                // Skeleton
                sw.Write("\nSkelNThresh:" + skeletonProcessing.nThreshold.ToString());
                sw.Write("\nSkelImgMinWidth:" + skeletonProcessing.minTreadWidth.ToString("0.000"));
                sw.Write("\nSkelImgMaxWidth:" + skeletonProcessing.maxTreadWidth.ToString("0.000"));
                sw.Write("\nNeighbourhoodX:" + skeletonProcessing.neighbourhoodXClean.ToString("0.000"));
                sw.Write("\nNeighbourhoodY:" + skeletonProcessing.neighbourhoodYClean.ToString());
                // Codebook Generation
                sw.Write("\nCodebookGenXTol:" + codeBookGeneration.xTol.ToString());
                sw.Write("\nCodebookGenYTol:" + codeBookGeneration.yTol.ToString());
                sw.Write("\nCodebookGenMaxTreadWidth:" + codeBookGeneration.maxTreadWidth.ToString());
                // Groove boundaries
                sw.Write("\nGrooveMinDepth:" + grooves.grooveMinDepth.ToString("0.000"));
                sw.Write("\nGrooveMaxDepth:" + grooves.grooveMaxDepth.ToString("0.000"));
                sw.Write("\nGrooveMinWidth:" + grooves.grooveMinWidth.ToString());
                sw.Write("\nGrooveMaxWidth:" + grooves.grooveMaxWidth.ToString());
                // Search edges
                sw.Write("\nSearchMaxTyreScan:" + search.maxTyreScan.ToString());
                sw.Write("\nSearchMaxGrooveScan:" + search.maxGrooveScan.ToString());
                // Misc Calcs
                sw.Write("\nMinValidWidthRatio:" + miscCalcs.MinValidWidthRatio.ToString("0.000"));
                sw.Write("\nMoveAwayDistance:" + miscCalcs.moveAwayDistance.ToString());
                sw.Write("\nNumberPtsToCalcMean:" + miscCalcs.numPtsToCalcMean.ToString());
                // Filter depths
                sw.Write("\nFilterWidthControl:" + (filter.bFilterWidthControl ? "1" : "0"));
                sw.Write("\nRatioDevSingleTreadLow:" + filter.ratioDevSingleTreadLow.ToString("0.000"));
                sw.Write("\nRatioDevSingleTreadHigh:" + filter.ratioDevSingleTreadHigh.ToString("0.000"));
                sw.Write("\nRatioDevAllTreadsLow:" + filter.ratioDevAllTreadsLow.ToString("0.000"));
                sw.Write("\nRatioDevAllTreadsHigh:" + filter.ratioDevAllTreadsHigh.ToString("0.000"));
                sw.Write("\nAllTreadsMinLow:" + filter.allTreadsMinLow.ToString("0.000"));
                sw.Write("\nAllTreadsMaxLow:" + filter.allTreadsMaxLow.ToString("0.000"));
                sw.Write("\nFilterDepthVariationSize:" + (filter.bFilterDepthVariationSize ? "1" : "0"));
                sw.Write("\nFilterDepthVariation:" + (filter.bFilterDepthVariation ? "1" : "0"));
                sw.Write("\nMinSizeRatio:" + filter.minSizeRatio.ToString("0.000"));
                sw.Write("\nMaxDegradationRatio:" + filter.maxDegradationRatio.ToString("0.000"));
                sw.Write("\nMinDepthsForFilter:" + filter.minDepthsForFilter.ToString());
                // Misc testing settings
                sw.Write("\nForceCrossTreadPattern:" + (misc.bForceCrossTreadPattern ? "1" : "0"));
                sw.Write("\nWinterTyreMode:" + (misc.bWinterMode ? "1" : "0"));
                // Statistical processing
                sw.Write("\nTreadPattern:" + statistics.treadPattern.ToString());
                sw.Write("\nPattern0TargetPercentageAccTD:" + statistics.treadPattern0.ToString("0.000"));
                sw.Write("\nPattern1TargetPercentageAccTD:" + statistics.treadPattern1.ToString("0.000"));
                sw.Write("\nPattern2TargetPercentageAccTD:" + statistics.treadPattern2.ToString("0.000"));
                sw.Write("\nCodebookYTol:" + statistics.codebookYTol.ToString("0.000"));
                sw.Write("\nCodebookMergingRange:" + statistics.codebookMergingRange.ToString("0.000"));
                sw.Write("\nNDepthsThreshold:" + statistics.nDepthsThreshold.ToString());
                sw.Write("\nMaxStdMean:" + statistics.maxStdMean.ToString("0.000"));
                sw.Write("\nMaxStdMedian:" + statistics.maxStdMedian.ToString("0.000") + "\n");
            }
        }

        #endregion


        #region Nested classes
        /// <summary>
        /// Holds one boolean per intermediate result plus the file names that go with them. The
        /// new… names have defaults, while most cmp… names start empty. Every flag defaults to
        /// false.
        /// </summary>
        public class Logging
        {
            public bool bLogBinImage = false;
            public bool bLogCleanedBinImage = false;
            public bool bLogThresholdMm = false;
            public bool bLogThresholdAppliedMm = false;
            public bool bLogSkelRoi = false;
            public bool bLogSkelRoiCleaned = false;
            public bool bLogSkelImage = false;
            public bool bLogCleanedSkelImage = false;
            public bool bLogSkelHistogram = false;
            public bool bLogSkeletonRegions = false;
            public bool bLogElimSidesSkelHistogram = false;
            public bool bLogRoiCodebooks = false;
            public bool bLogPointsAndDepths = false;
            public bool bLogDepthsCalcImage = false;
            public bool bLogDepthsFilterWidthsImage = false;
            public bool bLogDepthsFilterSizeVariationImage = false;
            public bool bLogTreadDepths = false;
            public bool bLogMmDataFinal = false;
            public bool bLogRawFile = false;

            public string cmpPrefix = "cmp_";
            public string newBinImageFilename = "bin_image_1_initial.csv";
            public string cmpBinImageFilename = "";
            public string newCleanedBinImageFilename = "bin_image_2_final.csv";
            public string cmpCleanedBinImageFilename = "";
            public string newThesholdMmFilename = "threshold_mm.csv";
            public string newThesholdAppliedMmFilename = "threshold_applied_mm.csv";
            public string newSkelRoiFilename = "skel_roi.csv";
            public string cmpSkelRoiFilename = "";
            public string newSkelRoiCleanedFilename = "skel_roi_cleaned.csv";
            public string cmpSkelRoiCleanedFilename = "";
            public string newSkelImageFilename = "skel_image_1_initial.csv";
            public string cmpSkelImageFilename = "";
            public string newCleanedSkelImageFilename = "skel_image_2_final.csv";
            public string cmpCleanedSkelImageFilename = "";
            public string newSkelHistogramFilename = "skel_histogram.csv";
            public string cmpSkelHistogramFilename = "";
            public string newSkeletonRegionsFilename = "skel_regions.csv";
            public string newElimSidesSkelHistogramFilename = "elim_sides_skel_histogram.csv";
            public string cmpElimSidesSkelHistogramFilename = "";
            public string newRoiCodebooksStartsFilename = "roi_codebooks_starts.csv";
            public string newRoiCodebooksEndsFilename = "roi_codebooks_ends.csv";
            public string cmpRoiCodeBooksStartsFilename = "";
            public string cmpRoiCodeBooksEndsFilename = "";
            public string newPointsAndDepthsFilename = "points_and_depths.csv";
            public string cmpPointsAndDepthsFilename = "";
            public string newDepthsCalcImageFilename = "depths_image_01_calc.csv";
            public string cmpDepthsCalcImageFilename = "";
            public string newDepthsFilterWidthsFilename = "depths_image_02_filter_widths.csv";
            public string cmpDepthsFilterWidthsFilename = "";
            public string newDepthsFilterSizeVariationFilename = "depths_image_03_filter_size_variation.csv";
            public string cmpDepthsFilterSizeVariationFilename = "";
            public string newTreadDepthsFilename = "tread_depths.csv";
            public string cmpTreadDepthsFilename = "";
            public string newMmDataFinalFilename = "mm_final.csv";
            public string cmpMmDataFinalFilename = "";
            public string newRawFilename = "";
        }


        /// <summary>
        /// Holds one compare flag per stage, all false by default, plus a separate
        /// performance-testing flag.
        /// </summary>
        public class Testing
        {
            public bool bCompareBinImage = false;
            public bool bCompareCleanedBinImage = false;
            public bool bCompareSkelRoi = false;
            public bool bCompareSkelRoiCleaned = false;
            public bool bCompareSkelImage = false;
            public bool bCompareCleanedSkelImage = false;
            public bool bCompareSkelHistogram = false;
            public bool bCompareElimSidesSkelHistogram = false;
            public bool bCompareRoiCodebooks = false;
            public bool bComparePointsAndDepths = false;
            public bool bCompareDepthsCalcImage = false;
            public bool bCompareDepthsFilterWidthsImage = false;
            public bool bCompareDepthsFilterSizeVariationImage = false;
            public bool bCompareTreadDepths = false;

            public bool bPerformanceTesting = false;
        }

        #endregion
    }
}
