/*
 * Exercises the tread-depth analysis end to end on synthetic scans: RawScan builds height maps
 * with grooves of the given depths and packs them into the handheld's raw format, BaseFile loads
 * and analyses them and fills a Tyre, and Tyre.GetRender runs the same analysis and draws a PNG.
 * The static constructor puts a SkiaRender into the shared RaltaVikHelpers.Render, initialised
 * with RenderConfig.Default, before any test of the class runs, and the PNG size check compares
 * against that same config. Other tests check round trips through the fat raw, DataSourceRaw and
 * comma-separated files, the raw-id check, wear indicators and the calibration target.
 */
using System.Globalization;
using LanneVia;
using RaltaVik.Geometry;
using RaltaVik.HandHeld;
using RaltaVik.HandHeld.Calibration;
using RaltaVik.Render;
using RaltaVik.Render.SkiaSharp;
using RaltaVik.TyreAnalysis;
using SkiaSharp;
using Xunit;

namespace RaltaVik.Tests;

public class AnalysisTests
{
    static AnalysisTests()
    {
        // as DeviceDriver(IRenderBase) joins the render
        RaltaVikHelpers.Render = new SkiaRender();
        RaltaVikHelpers.Render.Initialize(RenderConfig.Default);
    }

    private static void AssertDepths(IEnumerable<double> actual, params double[] expected)
    {
        // Depths are compared after rounding to one decimal, so 7.96 passes as 8.0 but 7.94
        // becomes 7.9; the sequences must also match in count and order.
        Assert.Equal(expected, actual.Select(d => Math.Round(d, 1)));
    }

    /// <summary>
    /// The instance LoadRawFile takes a path, so the bytes go through a temporary file that is
    /// deleted once loaded; other tests use the static overload that takes the bytes.
    /// </summary>
    private static BaseFile LoadRawFile(byte[] raw)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, raw);
        var baseFile = new BaseFile();
        baseFile.LoadRawFile(path);
        File.Delete(path);
        return baseFile;
    }

    [Fact]
    public void SummerAnalysisOfARawFileGivesTheGrooveDepths()
    {
        var baseFile = LoadRawFile(RawScan.Scan(8, 6, 4));
        baseFile.SummerAnalysis();
        var tyre = new Tyre();
        baseFile.GetDepths(tyre);

        AssertDepths(tyre.Depths, 8, 6, 4);
        Assert.Equal(3, tyre.TopGroovePositions.Count);
        // The three top groove positions must come back in increasing order.
        Assert.True(tyre.TopGroovePositions[0] < tyre.TopGroovePositions[1] && tyre.TopGroovePositions[1] < tyre.TopGroovePositions[2]);
    }

    [Fact]
    public void WinterAnalysisOfARawFileGivesThreeDepths()
    {
        var baseFile = LoadRawFile(RawScan.Scan(8, 6, 4));
        baseFile.WinterAnalysis();
        var tyre = new Tyre();
        baseFile.GetDepths(tyre);

        AssertDepths(tyre.Depths, 8, 6, 4);
    }

    [Fact]
    public void TyreRenderIsAPngOfTheScanColouredByTheThresholds()
    {
        // The test expects 8, 2.5 and 1.2 mm to give the pass, advisory and fail colours on the
        // middle pixel row, beside the tread surface colour.
        var tyre = new Tyre { Raw = RawScan.Scan(8, 2.5, 1.2) };

        byte[] png = tyre.GetRender();

        // GetRender also fills RenderBasedDepths from the same scan.
        AssertDepths(tyre.RenderBasedDepths, 8, 2.5, 1.2);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal(RenderConfig.Default.Width, bitmap.Width);
        Assert.Equal(RenderConfig.Default.Height, bitmap.Height);
        var row = Enumerable.Range(0, bitmap.Width).Select(x => bitmap.GetPixel(x, bitmap.Height / 2)).ToList();
        Assert.Contains(row, c => c.Green > c.Red + 60);                          // pass
        Assert.Contains(row, c => c.Red > 150 && c.Green > 100 && c.Blue < 60);   // advisory
        Assert.Contains(row, c => c.Red > c.Green + 100);                         // fail
        Assert.Contains(row, c => c.Red > 100 && Math.Abs(c.Red - c.Blue) < 10);  // surface
    }

    [Fact]
    public void RenderAgainAfterASeasonChangeUsesTheWinterAnalysis()
    {
        var tyre = new Tyre { Raw = RawScan.Scan(8, 6, 4, 6, 8) };
        byte[] summer = tyre.GetRender();
        AssertDepths(tyre.Depths, 8, 6, 4, 6, 8);

        tyre.Meta.Season = TyreSeason.Winter;
        // With remove false the cached render is returned unchanged although the season changed;
        // only remove true discards it and analyses again as winter.
        Assert.Same(summer, tyre.GetRender(remove: false));
        byte[] winter = tyre.GetRender(remove: true);

        Assert.NotNull(winter);
        Assert.NotSame(summer, winter);
        // Here winter analysis turns the five grooves into three depths: 8, 4, 8.
        AssertDepths(tyre.Depths, 8, 4, 8);
    }

    [Fact]
    public void UnevenWearSetsMisalignmentOrInflation()
    {
        // the wear difference in mm, beyond the workshop's thresholds (0 unless set)
        var tyre = new Tyre { Raw = RawScan.Scan(9, 6, 3) };
        // 9, 6, 3 mm wears away to one side: 9 - 3 gives a misalignment of about 6 and no
        // inflation value.
        tyre.GetRender();
        Assert.Equal(6, tyre.Misalignment, 0.5);
        Assert.Equal(0, tyre.Inflation);

        // 8, 3, 8 mm is a centre 5 mm lower than both shoulders: Inflation is +5 and misalignment
        // stays under 0.5.
        tyre = new Tyre { Raw = RawScan.Scan(8, 3, 8) };
        tyre.GetRender();
        Assert.True(tyre.Misalignment < 0.5);
        Assert.Equal(5, tyre.Inflation, 0.1);

        tyre = new Tyre { Raw = RawScan.Scan(3, 8, 3) };
        tyre.GetRender();
        // 3, 8, 3 mm reverses the shape, so Inflation is -5.
        Assert.Equal(-5, tyre.Inflation, 0.1);
    }

    [Fact]
    public void ScanTheAnalysisCannotHandleGivesNoRenderAndNoDepths()
    {
        // A 20-row map instead of 64 rows is refused by the analysis: GetRender returns null and
        // RenderBasedDepths stays empty.
        var shortScan = new Tyre { Raw = RawScan.Pack(RawScan.HeightMap(20, 200, 8, 6, 4)) };
        Assert.Null(shortScan.GetRender());
        Assert.Empty(shortScan.RenderBasedDepths);

        var garbage = new Tyre { Raw = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };
        Assert.Null(garbage.GetRender());
    }

    [Fact]
    public void FatRawKeepsTheDepthsWhenLoadedAgain()
    {
        var tyre = new Tyre { Raw = RawScan.Scan(8, 6, 4) };

        byte[] fat = tyre.FatRaw();

        // The fat raw starts with the id 0xFFAAFFBB, one of those IsValidRawId accepts, and must
        // be 14436 + 51200 = 65636 bytes for a 64 by 200 scan.
        Assert.Equal(0xFFAAFFBBu, BitConverter.ToUInt32(fat, 0));
        Assert.Equal(14436 + 4 * 64 * 200, fat.Length);
        AssertDepths(BaseFile.LoadRawFile(fat).DepthsList.Select(d => d.depth), 8, 6, 4);
    }

    [Fact]
    public void DataSourceRawSavesWhatItLoads()
    {
        var mm = new Matrix<float>(64, 200);
        mm.data = RawScan.HeightMap(64, 200, 8, 6, 4);
        var bin = new Matrix<byte>(64, 200);
        var regionDepths = new List<TreadDepth>();
        var allDepths = new List<List<TreadDepth>>();
        // RunAnalysis writes its results into the two ref lists and the byte matrix, which SaveRaw
        // then stores beside the height map.
        new Analysis().RunAnalysis(mm, new AnalysisSettings(), bin, ref regionDepths, ref allDepths);
        string path = Path.GetTempFileName();

        DataSourceRaw.SaveRaw(regionDepths, allDepths, mm, bin, path);

        Matrix<float> loaded = null;
        // LoadMmData can succeed here only if it opens the file read-only and shares it with other
        // readers.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) // held open by another reader
            Assert.True(DataSourceRaw.LoadMmData(path, ref loaded));
        Assert.Equal(mm.data, loaded.data);
        AssertDepths(BaseFile.LoadRawFile(File.ReadAllBytes(path)).DepthsList.Select(d => d.depth), 8, 6, 4);

        // only scans of 64 rows
        var shortMm = new Matrix<float>(32, 200);
        DataSourceRaw.SaveRaw(regionDepths, allDepths, shortMm, new Matrix<byte>(32, 200), path);
        // The stream overload is used for the refused case, so both the path and the stream entry
        // points are covered.
        Assert.False(DataSourceRaw.LoadMmData(new MemoryStream(File.ReadAllBytes(path)), ref loaded));
        File.Delete(path);
    }

    [Fact]
    public void OnlyOuterRawIdsAreValid()
    {
        byte[] raw = RawScan.Scan(8);
        Assert.True(BaseFile.IsValidRawId(raw));
        Assert.False(BaseFile.IsValidRawId(raw, 1));
        // At raw.Length - 3 fewer than four bytes remain, and the check must return false rather
        // than throw.
        Assert.False(BaseFile.IsValidRawId(raw, raw.Length - 3));
        // Each of the three ids is valid when it sits at offset 1 behind a leading zero byte.
        foreach (uint id in new uint[] { 0xFFAAFFBB, 0xFFEEFFDD, 0xFFAAFFBC })
            Assert.True(BaseFile.IsValidRawId(new byte[] { 0 }.Concat(BitConverter.GetBytes(id)).ToArray(), 1));
        Assert.False(BaseFile.IsValidRawId(BitConverter.GetBytes(0xFFAAFFBDu))); // inner, not sent alone
    }

    [Fact]
    public void SlowScanSpeedAllowsWiderGrooves()
    {
        // Columns 110 to 149 are set to 15 mm in every row, a hollow 40 columns wide.
        var map = RawScan.HeightMap(64, 260, 8, 6);
        for (int r = 0; r < 64; r++)
            for (int c = 110; c < 150; c++)
                map[r][c] = 15f;

        // With a denominator of 100, a numerator of 30 counts as slow scan speed and 50 does not;
        // only at slow speed is the wide hollow measured, as a 5 mm groove between the other two.
        foreach (var (numerator, depths) in new[] { (50u, new double[] { 8, 6 }), (30u, new double[] { 8, 5, 6 }) })
        {
            var baseFile = BaseFile.LoadRawFile(RawScan.Pack(map, numerator, 100));
            Assert.Equal(numerator < 35, baseFile.slowScanSpeed);
            baseFile.SummerAnalysis();
            var tyre = new Tyre();
            baseFile.GetDepths(tyre);
            AssertDepths(tyre.Depths, depths);
        }
    }

    [Fact]
    public void AnalysisMeasuresTheGroovesBesideAWideHollowAndThroughTheRollingMedian()
    {
        // Runs the analysis directly on a height map and returns the region depths in order.
        List<double> Depths(float[][] map, AnalysisSettings settings)
        {
            var mm = new Matrix<float>(map.Length, map[0].Length);
            mm.data = map;
            var regionDepths = new List<TreadDepth>();
            var allDepths = new List<List<TreadDepth>>();
            new Analysis().RunAnalysis(mm, settings, new Matrix<byte>(mm.rows, mm.cols), ref regionDepths, ref allDepths);
            return regionDepths.Select(d => d.depth).ToList();
        }

        // a rounded hollow 50 columns wide is no groove; the grooves after it still are
        var map = RawScan.HeightMap(64, 300, 6, 5, 4);
        for (int r = 0; r < 64; r++)
            for (int c = 90; c < 140; c++)
                map[r][c] = 2 + 18 * (c - 114.5f) * (c - 114.5f) / (25 * 25);
        AssertDepths(Depths(map, new AnalysisSettings()), 6, 5, 4);

        var settings = new AnalysisSettings();
        settings.preprocessing.bApplyRollingMedian = true;
        var wide = RawScan.HeightMap(64, 200, 8, 6, 4);
        // Columns 190 to 199 of every row are set to 20 mm.
        foreach (var row in wide) Array.Fill(row, 20f, 190, 10);
        AssertDepths(Depths(wide, settings), 8, 6, 4);
        // Column 198 still holds 20 after the run, so the rolling median is expected to leave the
        // caller's map unchanged.
        Assert.All(wide, row => Assert.Equal(20f, row[198]));
    }

    [Fact]
    public void GrooveWithoutADepthIsDrawnAsTreadSurface()
    {
        var baseFile = new BaseFile(3, 3);
        baseFile.MaskData.data[0][0] = 2;

        baseFile.ToVBO();

        // The VBO is read as eight floats per vertex with the colour at index 6; a mask value of 2
        // on a cell without a depth must still give a colour of at most 1.
        Assert.All(Enumerable.Range(0, baseFile.Vbo.Length / 8).Select(v => baseFile.Vbo[v * 8 + 6]), colour => Assert.True(colour <= 1));

        // every vertex of a raised mesh has a normal, those of the end panel too
        foreach (var row in baseFile.MillimiterData.data)
            Array.Fill(row, 5f);
        // With all heights at 5 mm the mesh is raised, and no normal may come out NaN.
        baseFile.ToVBO();
        Assert.DoesNotContain(baseFile.Vbo, float.IsNaN);
    }

    [Fact]
    public void SvFileWithDotDecimalsLoadsAndSavesOnACommaDecimalDevice()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "0.000,20.000,12.500,\n20.000,13.250,0.000,\n");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // German culture writes decimals with commas, so the file's dot decimals must be
            // parsed and saved independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(new[] { new[] { 0f, 20f, 12.5f }, new[] { 20f, 13.25f, 0f } }, BaseFile.LoadSvFile(path).MillimiterData.data);
            // Saving and loading again must give the same values, so the saved file keeps dot
            // decimals.
            BaseFile.LoadSvFile(path).MillimiterData.SaveToCsvFormatted(path);
            Assert.Equal(new[] { new[] { 0f, 20f, 12.5f }, new[] { 20f, 13.25f, 0f } }, BaseFile.LoadSvFile(path).MillimiterData.data);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(path);
        }
    }

    [Fact]
    public void WinterBlockWithoutAGrooveGivesZeroNotNaN()
    {
        var baseFile = BaseFile.LoadRawFile(RawScan.Scan(8, 8));
        baseFile.WinterAnalysis();
        var tyre = new Tyre();
        baseFile.GetDepths(tyre);

        // Two 8 mm grooves give three winter depths, with the middle block reported as 0.
        AssertDepths(tyre.Depths, 8, 0, 8);
    }

    [Fact]
    public void CalibrationTargetNeedsItsTwoFiveMillimetreSteps()
    {
        // A profile is 40 zero samples, 300 samples for each plateau height, then 40 zero samples.
        float[] Profile(params float[] plateaus) =>
            new float[40].Concat(plateaus.SelectMany(h => Enumerable.Repeat(h, 300))).Concat(new float[40]).ToArray();

        // Steps of exactly 5 are accepted; 200, 204, 210 has steps of 4 and 6 and fails, and two
        // plateaus give only one step and fail.
        Assert.True(new EAM0187Y03A().CheckResult(Profile(200, 205, 210)));
        Assert.False(new EAM0187Y03A().CheckResult(Profile(200, 204, 210)));
        Assert.False(new EAM0187Y03A().CheckResult(Profile(200, 205)));
    }
}
