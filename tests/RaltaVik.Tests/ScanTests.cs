/*
 * Tests for saving, listing and reporting tyre scans. Scans are built in memory, saved as XML to a
 * fresh temporary folder and read back, or turned into HTML reports whose per-tyre results are
 * pulled out with a regex. Report replaces the static ApiSettings.Workshop on every call with
 * fixed summer and winter thresholds. The reporting tests call it with page -1 to lay out
 * ReportMaker.reportPages before rendering single pages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LanneVia;
using Xunit;

namespace RaltaVik.Tests;

// Shares the LanneVia collection with CloudTests: both set the static ApiSettings.Workshop.
[Collection("LanneVia")]
public class ScanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("scans").FullName;

    /// <summary>
    /// Deletes recursively, so the scan files saved into the folder go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    // A scan as App.FullScan builds it: four tyres, or six with the van's inner rear tyres.
    internal static Scan MakeScan(string vrn, params double[][] depths)
    {
        var scan = new Scan { Date = new DateTime(2026, 3, 14, 9, 26, 53) };
        scan.Vehicle.VRN = vrn;
        scan.AddTyre(0, 1, 0, "FL");
        scan.AddTyre(1, 1, 0, "RL");
        scan.AddTyre(1, 2, 0, "RR");
        scan.AddTyre(0, 2, 0, "FR");
        // With six depth arrays, the inner rear tyres are inserted just before their outer tyres.
        // The order becomes FL, RLI, RL, RRI, RR, FR, and depths are then assigned to tyres by
        // position in that order.
        if (depths.Length == 6)
        {
            scan.Tyres.Insert(scan.Tyres.IndexOf(scan.GetTyre(TyreAxle.Axle2, TyreHub.Left, TyreIndex.Outter)), new Tyre { Axle = 1, Hub = 1, Index = 1, Placement = "RLI" });
            scan.Tyres.Insert(scan.Tyres.IndexOf(scan.GetTyre(TyreAxle.Axle2, TyreHub.Right, TyreIndex.Outter)), new Tyre { Axle = 1, Hub = 2, Index = 1, Placement = "RRI" });
        }
        // With no depth arrays the tyres keep empty depth lists.
        for (int i = 0; i < depths.Length; i++)
            scan.Tyres[i].Depths.AddRange(depths[i]);
        return scan;
    }

    private static string Report(Scan scan, bool fourPerRow, int page, MeasurementUnits unit = MeasurementUnits.Millimetres)
    {
        // Summer: a depth of 3.0 or more passes, 1.6 up to 2.99 is advisory, below 1.6 fails.
        // Winter uses 4.0 and 3.0 instead.
        ApiSettings.Workshop = new Workshop { TreadDepthUnit = unit, TreadDepthWarningThresholdSummer = 3.0, TreadDepthFailThresholdSummer = 1.6, TreadDepthWarningThresholdWinter = 4.0, TreadDepthFailThresholdWinter = 3.0 };
        return ReportMaker.MakeHTMLCar(scan, fourPerRow, page);
    }

    /// <summary>
    /// Returns the word after "result " in each class attribute, in page order, which is one entry
    /// per tyre shown.
    /// </summary>
    private static string[] Results(string html) => Regex.Matches(html, "class=\"result (\\w+)\"").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void SavedFourTyreScanReadsBackWhole()
    {
        Scan scan = MakeScan("AB12 CDE", [7.5, 7.1, 6.9], [4.2], [2.5, 2.4], [1.2]);
        scan.Device.firmwareVersion = "2.1.7";
        scan.Client.Name = "Jo Bloggs";
        scan.PlateImage = [1, 2, 3];
        Tyre front = scan.GetTyre(TyreAxle.Axle1, TyreHub.Left, TyreIndex.Outter);
        front.Raw = [9, 8, 7];
        front.Meta.Season = TyreSeason.Winter;
        front.Meta.Width = 205;
        scan.SaveToXmlFile(folder);

        Scan back = Scan.FromXmlFile(scan.FilePath);

        Assert.Equal(scan.Date, back.Date);
        Assert.Equal("AB12 CDE", back.Vehicle.VRN);
        Assert.Equal("2.1.7", back.Device.firmwareVersion);
        Assert.Equal("Jo Bloggs", back.Client.Name);
        Assert.Equal(scan.PlateImage, back.PlateImage);
        // A scan saved without an UploadResult is expected to read back as still needing upload.
        Assert.True(back.ShouldUpload);
        Assert.Equal(["FL", "RL", "RR", "FR"], back.Tyres.Select(t => t.Placement));
        Assert.Equal(scan.Tyres.Select(t => t.Depths), back.Tyres.Select(t => t.Depths));
        Tyre frontBack = back.GetTyre(TyreAxle.Axle1, TyreHub.Left, TyreIndex.Outter);
        Assert.Equal(front.Raw, frontBack.Raw);
        Assert.Equal(TyreSeason.Winter, frontBack.Meta.Season);
        Assert.Equal(205, frontBack.Meta.Width);
    }

    [Fact]
    public void ListedScansGiveTheirDateAndPlateNewestFirstAndPendingLeavesUploadedOut()
    {
        Scan older = MakeScan("OLD 1");
        older.Date = new DateTime(2026, 1, 2, 3, 4, 5);
        older.SaveToXmlFile(folder);
        Scan newer = MakeScan("NEW 2");
        newer.UploadResult = "42";
        newer.SaveToXmlFile(folder);
        // A stray XML file that is not a saved scan; the expected lists below hold only the two
        // scans.
        File.WriteAllText(Path.Combine(folder, "notes.xml"), "<x/>");

        var all = ScanFileMeta.ListScans(folder, true, SearchOption.TopDirectoryOnly, "*.xml");
        // Passing false leaves out scans with an UploadResult, so the newer scan, marked with
        // "42", drops out.
        var pending = ScanFileMeta.ListScans(folder, false, SearchOption.TopDirectoryOnly, "*.xml");

        Assert.Equal(["NEW 2", "OLD 1"], all.Select(s => s.Vrn));
        Assert.Equal([newer.Date, older.Date], all.Select(s => s.Date));
        Assert.Equal(newer.FilePath, all[0].FullPath);
        Assert.Equal(["OLD 1"], pending.Select(s => s.Vrn));
    }

    [Fact]
    public void FromNameInvertsMakeFileNameForAnyPlate()
    {
        // Covers a blank plate and one with a slash, dot and percent sign, which all have meaning
        // in file paths. The plate must still come back unchanged from the file name.
        foreach (string vrn in new[] { "AB12 CDE", " ", "X/Y.Z%1" })
        {
            Scan scan = MakeScan(vrn);
            ScanFileMeta meta = ScanFileMeta.FromName(Path.Combine(folder, ScanFileMeta.MakeFileName(scan, ".xml")));
            Assert.Equal(vrn, meta.Vrn);
            Assert.Equal(scan.Date, meta.Date);
        }
    }

    [Fact]
    public void FourTyreReportIsOnePageWithEveryTyreAndItsResult()
    {
        Scan scan = MakeScan("AB12 CDE", [7.5, 7.1], [4.2], [2.5], [1.2]);
        scan.Vehicle.Manufacturer = "Skoda";

        Report(scan, false, -1);
        Assert.Single(ReportMaker.reportPages);
        string html = Report(scan, false, 0);

        Assert.Contains("AB12 CDE", html);
        Assert.Contains("Skoda", html);
        foreach (string location in new[] { "Front left", "Rear left", "Rear right", "Front right" })
            Assert.Contains(location, html);
        // Depths [7.5, 7.1], 4.2, 2.5 and 1.2 against the summer limits give pass, pass, advisory,
        // fail in tyre order.
        Assert.Equal(["pass", "pass", "advisory", "fail"], Results(html));
    }

    [Fact]
    public void SixTyreReportPagesByTyresPerRow()
    {
        Scan scan = MakeScan("VAN 6", [5], [5], [5], [5], [5], [5]);

        Report(scan, false, -1);
        // Without four per row, six tyres split into two pages: FL, RLI, RL, RRI on the first and
        // RR, FR on the second.
        Assert.Equal(2, ReportMaker.reportPages.Count);
        string first = Report(scan, false, 0), second = Report(scan, false, 1);
        Assert.Equal(4, Results(first).Length);
        Assert.Equal(2, Results(second).Length);
        Assert.Contains("<h3>RRI</h3>", first);
        Assert.Contains("<h3>FR</h3>", second);
        Assert.Contains("2/2", second);

        Report(scan, true, -1);
        Assert.Single(ReportMaker.reportPages);
        Assert.Equal(6, Results(Report(scan, true, 0)).Length);
    }

    [Fact]
    public void ResultsMeetTheSeasonsThresholdsAtTheirEdges()
    {
        Scan scan = MakeScan("EDGE", [3.0], [2.99], [1.6], [1.59]);
        // Checks both sides of each summer limit: 3.0 passes and 2.99 does not; 1.6 is advisory
        // and 1.59 fails.
        Assert.Equal(["pass", "advisory", "advisory", "fail"], Results(Report(scan, false, 0)));

        foreach (Tyre tyre in scan.Tyres)
            tyre.Meta.Season = TyreSeason.Winter;
        scan.Tyres[0].Depths[0] = 4.0;
        // With winter limits 4.0 and 3.0, the first tyre now has exactly 4.0 and passes, while
        // 2.99, 1.6 and 1.59 all fail.
        Assert.Equal(["pass", "fail", "fail", "fail"], Results(Report(scan, false, 0)));
    }

    [Fact]
    public void DepthsShowInTheWorkshopsUnit()
    {
        // Fixes the decimal point as "." so the ">6.4<" match does not depend on the machine's
        // culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Scan scan = MakeScan("UNIT", [6.35], [6.35], [6.35], [6.35]);

        string metric = Report(scan, false, 0, MeasurementUnits.mm);
        string imperial = Report(scan, false, 0, MeasurementUnits.Imperial);

        Assert.Contains("(mm)", metric);
        Assert.Contains(">6.4<", metric);
        Assert.Contains("(32nds)", imperial);
        // 6.35 mm is a quarter inch, which is 8/32, so the imperial report shows 8.
        Assert.Contains(">8<", imperial);
        Assert.DoesNotContain(">6.4<", imperial);
    }

    [Fact]
    public void ReportShowsTheChosenLogoTheVoucherOnItsLastPageAndTheOdometerInTheChosenUnit()
    {
        Scan scan = MakeScan("VAN 6", [5], [5], [5], [5], [5], [5]);
        scan.Vehicle.ODO = 48210;
        try
        {
            ApiSettings.LogoImage = [1, 2, 3];
            ApiSettings.VoucherImage = [4, 5, 6];
            ApiSettings.Whoami = new Me { DistanceUnits = MeasurementUnits.Kilometres };
            Report(scan, false, -1);
            string first = Report(scan, false, 0);
            // Set after page one, and the next call goes straight to MakeHTMLCar so this Workshop
            // is not replaced. The last page then shows that the uploaded logo bytes win over the
            // URL.
            ApiSettings.Workshop.LogoUrl = "https://shop.test/logo.png";
            string last = ReportMaker.MakeHTMLCar(scan, false, 1);

            Assert.Contains("src=\"data:image/png;base64,AQID\"", first);
            Assert.Contains("src=\"data:image/png;base64,AQID\"", last);
            Assert.DoesNotContain("shop.test/logo.png", last);
            // The voucher image is expected only on the last page.
            Assert.DoesNotContain("base64,BAUG", first);
            Assert.Contains("src=\"data:image/png;base64,BAUG\"", last);
            Assert.Contains("<td>48210 km</td>", first);

            ApiSettings.Whoami.DistanceUnits = MeasurementUnits.Miles;
            ApiSettings.LogoImage = ApiSettings.VoucherImage = null;
            // With both images cleared, the logo falls back to the Workshop's LogoUrl and no data
            // URI appears.
            string plain = ReportMaker.MakeHTMLCar(scan, false, 1);
            Assert.Contains("<td>48210 miles</td>", plain);
            Assert.Contains("src=\"https://shop.test/logo.png\"", plain);
            Assert.DoesNotContain("base64", plain);
        }
        finally
        {
            // Resets the statics so other tests in the shared collection start without these
            // images and with a default Me.
            ApiSettings.LogoImage = ApiSettings.VoucherImage = null;
            ApiSettings.Whoami = new Me();
        }
    }
}
