using System.Net;
using System.Net.Sockets;
using LanneVia;
using LanneVia.StandIn;
using SkiaSharp;
using Xunit;

namespace RaltaVik.Tests;

// The LanneVia cloud stand-in on a free loopback port, reached through LANNEVIA_BASE_URL as a run of the app would.
public sealed class CloudFixture : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("lannevia").FullName;
    public readonly string BaseUrl;
    private readonly CloudServer server;

    public CloudFixture()
    {
        // Port 0 makes the system pick a free port; the probe is stopped so CloudServer can bind
        // the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("LANNEVIA_BASE_URL", BaseUrl);
        server = new CloudServer(port, Data);
        server.Start();
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(Data, true);
    }
}

[CollectionDefinition("LanneVia")]
public class LanneViaCollection : ICollectionFixture<CloudFixture>
{
}

[Collection("LanneVia")]
public class CloudTests(CloudFixture cloud) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own scan folder, removed
    /// in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("scans").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static bool LoginAnn() => API.Login(new Credentials("ann@shop.test", "tread-1"));

    // Saved, then read back and sent as LanneviaLoginPage.Send does: two tyres, one with a photo taken as PNG.
    private Scan SavedScan()
    {
        // Removing index 3 before index 2 keeps the indices valid, leaving tyres 0 and 1.
        Scan scan = ScanTests.MakeScan("UP 10AD", [6.1, 5.8], [4.4]);
        scan.Tyres.RemoveAt(3);
        scan.Tyres.RemoveAt(2);
        using (var bitmap = new SKBitmap(16, 16))
        {
            bitmap.Erase(SKColors.Orange);
            scan.Tyres[0].Picture = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }
        // The scan is saved and read back from its XML file, so what is sent is what the file
        // keeps.
        scan.SaveToXmlFile(folder);
        return Scan.FromXmlFile(scan.FilePath);
    }

    [Fact]
    public void LoginKeepsTheSessionCookieAndTheUser()
    {
        Assert.True(LoginAnn());

        Assert.StartsWith("sid=", ApiSettings.Credentials.Cookie);
        Assert.Equal("ann@shop.test", ApiSettings.Credentials.LoginUser);
        Assert.Equal("Ann Walker", ApiSettings.Whoami.Name);
        Me me = API.GetWhoami(true);
        Assert.Equal(7, me.GroupId);
        Assert.Equal(MeasurementUnits.Millimetres, me.TreadDepthUnits);
    }

    [Fact]
    public void LoginWithAWrongPasswordFails()
    {
        var credentials = new Credentials("ann@shop.test", "tread-2");

        Assert.False(API.Login(credentials));
        // A refused login leaves the credentials' cookie empty.
        Assert.Equal("", credentials.Cookie);
    }

    [Fact]
    public void GetWorkshopFillsThresholdsAndUnits()
    {
        Assert.True(API.Login(new Credentials("bob@garage.test", "tread-2")));

        Workshop workshop = API.GetWorkshop();

        // GetWorkshop also stores the workshop it returns in ApiSettings.
        Assert.Same(workshop, ApiSettings.Workshop);
        Assert.Equal("8", workshop.Id);
        Assert.Equal("Miller Garage", workshop.Name);
        Assert.Equal("555 0100", workshop.Phone);
        Assert.Equal(3.2, workshop.TreadDepthWarningThresholdSummer);
        Assert.Equal(1.6, workshop.TreadDepthFailThresholdWinter);
        Assert.Equal(MeasurementUnits.Inches, workshop.TreadDepthUnit);
        Assert.True(workshop.ShowClientMetaInReports);
    }

    [Fact]
    public void SentScanIsStoredAndListedByItsConstruction()
    {
        Assert.True(LoginAnn());
        API.GetWorkshop();
        Scan scan = SavedScan();

        // A successful SendOnce returns the numeric upload id, and Save writes it to the file as
        // UploadResult.
        string id = API.SendOnce(scan);
        scan.Save();

        Assert.Matches("^[0-9]+$", id);
        Assert.Equal(id, Scan.FromXmlFile(scan.FilePath).UploadResult);
        string stored = Path.Combine(cloud.Data, "uploads", id);
        foreach (string part in new[] { "time.txt", "vehicleMeta.json", "scanMeta.json", "tyre0.json", "tyre1.json" })
            Assert.True(File.Exists(Path.Combine(stored, part)), part);
        // The tyre picture, taken as PNG, is stored under the tyre's name with the JPEG start
        // marker FF D8.
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(Path.Combine(stored, scan.Tyres[0].GetName())).Take(2));
        Assert.Contains("\"UP 10AD\"", File.ReadAllText(Path.Combine(stored, "vehicleMeta.json")));

        // The listing must hold exactly one entry for this upload id; 7 is Ann's group id from the
        // login test.
        ScanFileMeta listed = Assert.Single(API.GetWorkshopScanListByConstruction(), s => s.UploadId == int.Parse(id));
        Assert.Equal("UP 10AD", listed.Vrn);
        Assert.Equal(scan.Date, listed.Date);
        Assert.Equal(7, listed.WorkshopId);
    }

    [Fact]
    public void LogoutEndsTheSession()
    {
        Assert.True(LoginAnn());
        Assert.NotNull(API.GetWorkshopScanListByConstruction());

        API.Logout();

        // After logout the listing returns null, GetWorkshop returns the kept workshop, and
        // SendOnce returns text that is not an upload id.
        Assert.Null(API.GetWorkshopScanListByConstruction());
        Workshop kept = ApiSettings.Workshop;
        Assert.Same(kept, API.GetWorkshop());
        Assert.DoesNotMatch("^[0-9]+$", API.SendOnce(SavedScan()));
    }

    [Fact]
    public void UploadRefusedForAnExpiredSessionStaysPendingAndIsRetriedAfterLoggingInAgain()
    {
        Assert.True(LoginAnn());
        // Overwriting the cookie makes the server refuse the session while the library still holds
        // stored credentials.
        ApiSettings.Credentials.Cookie = "sid=expired";
        Scan scan = SavedScan();

        Assert.Equal("not logged in", scan.Send());
        Assert.True(scan.ShouldUpload);

        // Waits up to 15 seconds for a retry to log in again and upload; on failure the last
        // UploadResult is shown.
        Assert.True(SpinWait.SpinUntil(() => int.TryParse(scan.UploadResult, out _), 15000), scan.UploadResult);
        Assert.False(scan.ShouldUpload);
        Assert.StartsWith("sid=", ApiSettings.Credentials.Cookie);
        Assert.NotEqual("sid=expired", ApiSettings.Credentials.Cookie);
    }

    [Fact]
    public void HeartbeatReachesTheCloudOnlyWithAKnownKey()
    {
        int flushed = 0;
        // Flushed counts the heartbeat messages sent; Init, ImmediateMessage and Stop run in that
        // order for each key.
        DeviceLayer.Flushed = () => flushed++;
        try
        {
            DeviceLayer.Init(cloud.BaseUrl + "/api/device/heartbeat", "demo-handheld-key");
            DeviceLayer.ImmediateMessage("battery 81", DeviceLayer.MessageType.Status);
            DeviceLayer.Stop();
            DeviceLayer.Init(cloud.BaseUrl + "/api/device/heartbeat", "stolen-key");
            DeviceLayer.ImmediateMessage("battery 17", DeviceLayer.MessageType.Status);
            DeviceLayer.Stop();
        }
        finally
        {
            DeviceLayer.Flushed = null;
        }

        // Only the known key flushes once, and the log holds its battery value but not the other.
        Assert.Equal(1, flushed);
        string log = File.ReadAllText(Path.Combine(cloud.Data, "heartbeats.log"));
        Assert.Contains("\"value\":\"battery 81\"", log);
        Assert.DoesNotContain("battery 17", log);
    }
}
