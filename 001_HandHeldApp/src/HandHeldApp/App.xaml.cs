/*
 * Acts as the application root: it holds static state shared across pages (the connected device,
 * its driver, the working scan, the result colours, the language and the navigation root) and runs
 * start-up. The constructor wires logging, translations and colours. OnStart then runs
 * InitiateSystem, which loads files, settings and the driver, and marks the system initiated once
 * at least 500 ms have passed since construction. FullScan fills WorkingScan with tyres for the
 * chosen setup and keeps an enumerator. Each ContinueScan call advances that enumerator to open
 * the next TyreScanPage, and once it runs out the scan is saved and ShowScanPage is shown. Other
 * helpers cover camera input, pictures, connectivity and document pages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using HandHeldApp.Controls;
using HandHeldApp.Views;
using LanneVia;
using RaltaVik.Events;
using RaltaVik.HandHeld;
using RaltaVik._Xamarin;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using RaltaVik;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Image = Microsoft.Maui.Controls.Image;
using System.Reflection;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics.Platform;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SkiaSharp;


namespace HandHeldApp {
    public partial class App : Application {
        public static Controls.HandHeldDevice ConnectedHandHeld = null;
        /// <summary>
        /// Colour defaults stay in effect only if the constructor cannot read the matching resource
        /// keys.
        /// </summary>
        public static Color PassColor = Color.FromArgb("#7AC943"); //by default green
        public static Color AdvisoryColor = Colors.Orange;
        public static Color FailColor = Colors.Red;
        public static App Current;
        public static DeviceDriver HandHeldDriver;
        public static bool IsUSA = false;
        public static string TheSerial = string.Empty;

        public AppSettings Settings => AppSettings.Current;

        public string AppVersionText =>
            "AppVersion:"+Version;

        public string Version => "11.53." + Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string Language;

        public List<HandHeldDevice> ConnectHistory { get; set; } = new List<HandHeldDevice>();

        public static string LogFile;

        public const string ScanFolder = "Scans";
        public const string LogsFolder = "Logs";
        public const string ReportsFolder = "Reports";
        public const string PreSSIDRaltavik = "Raltavik_";

        public App() {
            // Forwards every entry added to Logger into the platform log, so library logging and
            // app logging end up in one place.
            Logger.Added += (o, e) => {
                XamarinHelpers.Log(e);
            };
            // Started here so that InitiateSystem can make the start-up phase last at least 500 ms
            // from construction.
            splashStopwatch.Start();

            try {
                InitializeComponent();
                System.Threading.Thread.CurrentThread.Name = "UIThread";
            }
            catch (Exception ee) {
                XamarinHelpers.Log($"InitializeComponent: {ee.Message}", null);
            }

            // Current has to be set before LoadTranslation runs, because that method writes
            // Current.Translations.
            Current = this;

            try {
                XamarinHelpers.SetResourceAssembly(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex) {

            }

            try {
                // Culture names use underscores here, e.g. "en-US" becomes "en_US", which is also
                // the only value that sets IsUSA.
                Language = System.Globalization.CultureInfo.CurrentUICulture.Name.Replace("-", "_");
                IsUSA = Language.Equals("en_US");
                LoadTranslation(Language);
            }
            catch (Exception ex) {
            }

            try {
                // Reads the three result colours from the first merged dictionary in order; if a
                // key is missing the exception stops the rest, so earlier colours are updated and
                // later ones keep their defaults.
                PassColor = (Color)Resources.MergedDictionaries.First()["DepthPass"];
                AdvisoryColor = (Color)Resources.MergedDictionaries.First()["DepthAdvisory"];
                FailColor = (Color)Resources.MergedDictionaries.First()["DepthFail"];
            }
            catch (Exception ex) {
            }
        }

        private Stopwatch splashStopwatch = new Stopwatch();

        protected override Window CreateWindow(IActivationState activationState) {
            // The window always opens on RegistrationPage inside a NavigationPage, which the
            // static Navigation property depends on.
            return new Window(new NavigationPage(new Views.RegistrationPage()));
        }

  
        /// <summary>
        /// Runs start-up steps in a fixed order, each in its own try so that one failure is logged
        /// and the next step still runs. The driver must exist before InitializeEvents subscribes
        /// to it. RegistrationPage.initiatedSystem is set only after every step has been attempted.
        /// </summary>
        private async void InitiateSystem() {

            try {
                await XamarinHelpers.PrepareFileSystem();
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"PrepareFileSystem: {ex.Message}", null);
            }

            try {
                XamarinHelpers.Log(AppVersionText, null);
            } catch (Exception ex) { }

            try {
                AppSettings.Load();
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"AppSettings load: {ex.Message}", null);
            }

            //driver
            try {
                HandHeldDriver = new DeviceDriver();
                InitializeEvents();
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"InitializeEvents: {ex.Message}", null);
            }

            try {
                XamarinHelpers.LoadDefaultRender();
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"LoadDefaultRender: {ex.Message}", null);
            }

            try {
                VersionTracking.Track();
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"VersionTracking: {ex.Message}", null);
            }

            try {
                // When the EULA was accepted under an earlier version and this is the first launch
                // of the current version, acceptance is cleared and saved, so FullScan shows
                // TermsPage again.
                if(AppSettings.Current.EulaAccepted && VersionTracking.IsFirstLaunchForCurrentVersion) {
                    AppSettings.Current.EulaAccepted = false;
                    try {
                        AppSettings.Current.Save();
                    } catch (Exception ex) {
                        XamarinHelpers.Log($"Eula first: {ex.Message}", null);
                    }
                }
            }
            catch (Exception ex) {
                XamarinHelpers.Log($"Eula: {ex.Message}", null);
            }

            RegistrationPage.initiatedSystem = true;

            // Blocks in 100 ms steps until at least 500 ms have passed since the constructor
            // started the stopwatch; if start-up took longer, it ends at once.
            while (splashStopwatch.ElapsedMilliseconds < 500)
                System.Threading.Thread.Sleep(100);
            splashStopwatch.Stop();
        }

        /// <summary>
        /// Exceptions already observed are skipped; otherwise only the inner exception of the
        /// aggregate is logged.
        /// </summary>
        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
            if (e.Observed)
                return;

            XamarinHelpers.Log(e.Exception.InnerException);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject can be something other than an Exception, in which case nothing is
            // logged.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
                XamarinHelpers.Log(ex);
        }

        protected override void OnStart() {
            base.OnStart();
            // InitiateSystem is not awaited, so the driver check below runs as soon as
            // InitiateSystem reaches its first pending await.
            InitiateSystem();

            if (HandHeldDriver != null && HandHeldDriver.DeviceCommunication != null) {
                try {
                    HandHeldDriver?.DeviceCommunication.Disconnect();
                } catch { }
            }
        }


        protected override void OnSleep() {
            base.OnSleep();
        }

        protected override void OnResume() {
            base.OnResume();
        }

        /// <summary>
        /// Needs HandHeldDriver to be set first. Every battery reading is stored in
        /// Template.LastBattery and the current template's info display is refreshed.
        /// </summary>
        public static void InitializeEvents() {
            HandHeldDriver.BatteryReceived += (o, e) => {
                Template.LastBattery = e.Level;
                Template.Current.UpdateInfos();
            };
        }

        /// <summary>
        /// Only disconnects are handled: the connected device is cleared, and the app returns to
        /// RegistrationPage unless it is already on the login, registration or device-selection
        /// page.
        /// </summary>
        internal static void DeviceCommunication_StatusChanged(object sender, StatusChangedEventArgs e) {
            if (!e.Connected) {
                ConnectedHandHeld = null;
                if (!(Navigation.CurrentPage is LanneviaLoginPage) && !(Navigation.CurrentPage is RegistrationPage) && !(Navigation.CurrentPage is SelectDevicePage)) {
                    FirstPage();
                }
            }
        }

        /// <summary>
        /// Gives the tread depth unit from the workshop settings with surrounding spaces, " (mm) "
        /// or " (32nds) "; if reading the setting throws, it falls back to "(mm)" without spaces.
        /// </summary>
        public static string UnitText() {
            try {
                return RaltaVik.ApiSettings.Workshop.TreadDepthUnit == MeasurementUnits.mm ? " (mm) " : " (32nds) ";
            }
            catch { }
            return "(mm)";
        }

        public static async Task PrintEULA() {
            await PageExtensions.Push(new ShowPdfPage(await GetTextFromResourcesFile("EULA.htm")));
        }


        /// <summary>
        /// Opens a file packaged with the app, such as "EULA.htm", and returns its whole content as
        /// text.
        /// </summary>
        public static async Task<string> GetTextFromResourcesFile(string name) {
            using(var stream = await FileSystem.OpenAppPackageFileAsync(name)) {
                return ReadStreamToText(stream);
            }
        }        
        
        private static string ReadStreamToText(Stream stream) {
            using(var reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        public static async Task PrintReport() {
            await PageExtensions.Push(new ShowPdfPage(WorkingScan));
        }

        /// <summary>
        /// Replaces the main page with a new navigation stack rooted at RegistrationPage, which
        /// drops every page pushed before it. This runs on the main thread because it can be called
        /// from device status events.
        /// </summary>
        public static void FirstPage() {
            XamarinHelpers.RunOnMainThread(() => {
                try {
                    Navigation = new NavigationPage(new Views.RegistrationPage());
                }
                catch (Exception ex) {
                    XamarinHelpers.Log(ex);
                }
            });
        }

        /// <summary>
        /// Runs as async void, so the constructor does not wait for it. The native translations for
        /// the language are tried first, and any failure falls back to a default Translation. The
        /// finally block logs the load time and one sample string whichever way it ended.
        /// </summary>
        public static async void LoadTranslation(string language) {
            var watch = new Stopwatch();
            watch.Start();

            try {
                try {
                    Current.Translations = await HandHeldApp.Translations.Translation.LoadFromOldNativeTranslations(language);
                    return;
                } catch { }
                
                Current.Translations = new HandHeldApp.Translations.Translation();
            }
            catch (Exception ex) {
                XamarinHelpers.Log(ex);
            }
            finally {
                watch.Stop();
                XamarinHelpers.Log("Translation time:" + watch.ElapsedMilliseconds + "ms", null);
                XamarinHelpers.Log("Translation sample:" + Current.Translations.OkPopup, null);
            }
        }

        /// <summary>
        /// Switches from the handheld link to general internet access. If the device is on BLE the
        /// driver is shut down, the connected device is cleared, and Wi-Fi is left on a background
        /// thread before the connection is polled.
        /// </summary>
        public static async Task TryConnectToInternet() {
            // Disconnect bluetooth when try connect in Airplane mode.
            try {
                if (ConnectedHandHeld?.Type == Controls.HandHeldDevice.CommType.Ble) {
                    await Task.Run(() => {
                        try {
                            HandHeldDriver.Shutdown();
                        } catch { };
                    });
                }
            } catch { }

            ConnectedHandHeld = null;

            // Turn on background connections
            await Task.Run(() => {
                try { 
                    XamarinHelpers.PlatformHelper.LeaveWifi();
                } catch { }
            });

            // Up to 10 attempts, each with 3 s timeouts. An attempt succeeds only if the platform
            // reports internet access and the check endpoint answers 204 No Content from the
            // network rather than the cache. Any other answer or exception waits 1 s and retries,
            // and after the tenth attempt the method returns without signalling failure.
            for (var retries = 0; retries < 10; retries++) {
                try {
                    var request = (HttpWebRequest) WebRequest.Create("http://google.com/generate_204");
                    request.Timeout = 3000; //3s
                    request.ReadWriteTimeout = 3000;

                    using var response = (HttpWebResponse) await request.GetResponseAsync();

                    if (Connectivity.NetworkAccess.HasFlag(NetworkAccess.Internet) && response.StatusCode == HttpStatusCode.NoContent && !response.IsFromCache) {
                        // Anyway wait for other services are warmed up...
                        await Task.Delay(3000);

                        // On success it waits 3 s and then for the network subsystem, and break
                        // skips the 1 s retry delay.
                        await XamarinHelpers.WaitNetworkSubsystem();

                        break;
                    }
                }
                catch { }

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Asks for camera permission through both the app helper and the barcode library, shows
        /// the scanner page, waits for a result and pops the page again. Returns null after a
        /// permission failure, which shows an alert, or after any other error, which is logged and
        /// pops the scanner if it is still on top.
        /// </summary>
        public static async Task<string> CameraScanCode(BarcodeScanning.BarcodeFormats format = BarcodeScanning.BarcodeFormats.QRCode) {
            try {
                await XamarinHelpers.RequestPermission<Permissions.Camera>();
                await BarcodeScanning.Methods.AskForRequiredPermissionAsync();
                var barcodeScanner = new Views.BarcodeScanner(format);
                await PageExtensions.Push(barcodeScanner);
                var result = await barcodeScanner.WaitForBarcodeOrCancelAsync();
                await Navigation.PopAsync();
                return result;
            }
            catch (PermissionException) {
                await Template.Current.DisplayAlert(Current.Translations.PermissionFailedPopup, Current.Translations.FailedPopup, Current.Translations.OkPopup);
            }
            catch (Exception ex) {
                XamarinHelpers.Log(ex);
                if (Navigation.CurrentPage is Views.BarcodeScanner)
                    await Navigation.PopAsync();
            }

            return null;
        }

        public HandHeldApp.Translations.Translation Translations { get; set; }
        /// <summary>
        /// Returns null when MainPage is not a NavigationPage. Setting it replaces the whole main
        /// page.
        /// </summary>
        public static NavigationPage Navigation {
            get => (Current.MainPage as NavigationPage);
            set => Current.MainPage = value;
        }

        public LanneVia.Scan Scan { get; set; }

        /// <summary>
        /// A static shortcut to the scan held on the App instance, so pages can reach the scan in
        /// progress without a reference to App.
        /// </summary>
        public static LanneVia.Scan WorkingScan {
            get => Current.Scan;
            set {
                Current.Scan = value;
            }
        }

        public static async void ConnectFromNetwork(string ip, string name) {
            // Does nothing if a ConnectDiscoverPage is already on top, so repeated discovery calls
            // don't stack duplicate pages.
            if (Navigation.CurrentPage is ConnectDiscoverPage)
                return;
            await PageExtensions.Push(new ConnectDiscoverPage(ip, name));
        }

        /// <summary>
        /// Optionally asks the driver for the battery level up to 5 times on the thread pool,
        /// stopping at the first positive reading. It then resets navigation to RegistrationPage
        /// whether or not a positive reading arrived.
        /// </summary>
        public static async Task FirmwareLimitedSplashOrContinue(bool getBattery = true) {
            if (getBattery) {
                var nRetries = 5;
                for (var i = 0; i < nRetries; i++) {
                    var battery = await Task.Run(() => {
                        return HandHeldDriver.GetBattery();
                    });
                    if (battery > 0)
                        break;
                }
            }

            PageExtensions.PushFirstPage(new RegistrationPage());
        }

        /// <summary>
        /// Not connected: pushes device selection with a callback that calls FullScan again with
        /// the same setup, then puts TermsPage on top if the EULA is not accepted. Connected:
        /// stamps versions on the scan, adds tyres for the setup and starts the scan sequence. The
        /// returned value is always a completed Task.
        /// </summary>
        public static async Task<Task> FullScan(int setup) {
            try {
                if (!HandHeldDevice.IsConnected(HandHeldDriver)) {
                    try {
                        await PageExtensions.Push(new SelectDevicePage(async () => await FullScan(setup), true));
                        if (!AppSettings.Current.EulaAccepted) {
                            await PageExtensions.Push(new HandHeldApp.Views.TermsPage());
                        }

                        return Task.CompletedTask;
                    }
                    catch (Exception ex) {
                        XamarinHelpers.Log(ex);
                    }
                    return Task.CompletedTask;
                }

                WorkingScan.Device.appVersion = Current.Version;

                try {
                    // The firmware version is optional; if the driver has no firmware info, the
                    // scan keeps whatever value it had.
                    WorkingScan.Device.firmwareVersion = HandHeldDriver.CurrentFirmwareInfo.Version.Trim();
                }
                catch { }

                // Setups 1, 2 and 4+ build the tyre list in scan order. Setup 1 is a single
                // front-left tyre, and setup 2 puts left or right first depending on the rotation
                // setting.
                if (setup == 1) {
                    WorkingScan.AddTyre(0, 1, 0, Current.Translations.FrontLeft);
                }

                if (setup == 2) {
                    if (AppSettings.Current.Rotation == TyreHub.Left) {
                        WorkingScan.AddTyre(0, 1, 0, Current.Translations.Left);
                        WorkingScan.AddTyre(0, 2, 0, Current.Translations.Right);
                    }
                    else {
                        WorkingScan.AddTyre(0, 2, 0, Current.Translations.Right);
                        WorkingScan.AddTyre(0, 1, 0, Current.Translations.Left);
                    }
                }

                if (setup >= 4) {
                    // Four tyres are added front-left, rear-left, rear-right, front-right, the
                    // order used when Rotation is not Right and FirstTyre is 0.
                    WorkingScan.AddTyre(0, 1, 0, Current.Translations.FrontLeft);
                    WorkingScan.AddTyre(1, 1, 0, Current.Translations.RearLeft);
                    WorkingScan.AddTyre(1, 2, 0, Current.Translations.RearRight);
                    WorkingScan.AddTyre(0, 2, 0, Current.Translations.FrontRight);

                    // Moves the first tyre to the end FirstTyre times so scanning starts at a
                    // different wheel. For example, FirstTyre = 1 gives rear-left, rear-right,
                    // front-right, front-left.
                    if (AppSettings.Current.FirstTyre > 0) {
                        var nRotations = AppSettings.Current.FirstTyre;
                        for (var i = 0; i < nRotations; i++) {
                            var first = WorkingScan.Tyres.First();
                            WorkingScan.Tyres.RemoveAt(0);
                            WorkingScan.Tyres.Add(first);
                        }
                    }

                    // Reorders by position after the FirstTyre shift, so the index moves act on
                    // the already shifted list.
                    if (AppSettings.Current.Rotation == TyreHub.Right) {
                        WorkingScan.Tyres.Move(3, 1);
                        WorkingScan.Tyres.Move(2, 3);
                    }

                }

                // Setup 6 adds inner tyres (index 1) on the second axle, each inserted just before
                // the outer tyre on its side so the two are scanned one after the other. It then
                // sets every tyre's placement label.
                if (setup == 6) {
                    WorkingScan.Tyres.Insert(WorkingScan.Tyres.IndexOf(WorkingScan.GetTyre(TyreAxle.Axle2, TyreHub.Left, TyreIndex.Outter)), new Tyre { Axle = 1, Hub = 1, Index = 1 });
                    WorkingScan.Tyres.Insert(WorkingScan.Tyres.IndexOf(WorkingScan.GetTyre(TyreAxle.Axle2, TyreHub.Right, TyreIndex.Outter)), new Tyre { Axle = 1, Hub = 2, Index = 1 });
                    foreach(Tyre tyre in WorkingScan.Tyres) {
                        ModularTyrePlacement(tyre);
                    }
                }

                // The enumerator is kept in a static field so that each later ContinueScan call
                // can take the next tyre.
                scanEnumerator = WorkingScan.Tyres.GetEnumerator();
                ContinueScan();

                return Task.CompletedTask;
            }
            catch (Exception ex) {
                XamarinHelpers.Log(ex);
            }

            return Task.CompletedTask;
        }

        private static void ModularTyrePlacement(Tyre tyre, bool includeFirstIndex = false) {
            // Builds a label from axle number (Axle + 1), hub side and, except on the first axle
            // unless includeFirstIndex is set, outer or inner. For example, Axle 1, Hub 2, Index 1
            // gives the translated words for "Axle 2 Right Inner".
            var placement = new StringBuilder(string.Concat(Current.Translations.Axle," " , tyre.Axle+1), 32);
            if (tyre.Hub == 0) placement.Append(" "+Current.Translations.Center);
            else if (tyre.Hub == 1) placement.Append(" " + Current.Translations.Left);
            else if (tyre.Hub == 2) placement.Append(" " + Current.Translations.Right);
            if (tyre.Axle != 0 | includeFirstIndex) {
                if (tyre.Index == 0) placement.Append(" " + Current.Translations.Outer);
                else if (tyre.Index == 1) placement.Append(" " + Current.Translations.Inner);
            }
            tyre.Placement = placement.ToString();
        }
        static IEnumerator<Tyre> scanEnumerator;

        /// <summary>
        /// Opens the scan page for the next tyre if one is left. Otherwise, or with no enumerator,
        /// the scan is saved to the Scans folder and ShowScanPage is pushed. The push sits outside
        /// the try, so the result page still opens after a failed save. With no working scan
        /// nothing happens.
        /// </summary>
        public static async void ContinueScan() {
            if (WorkingScan == null)
                return;

            try {
                if (scanEnumerator != null && scanEnumerator.MoveNext()) {
                    StartScan(scanEnumerator.Current);
                    return;
                }

                if (string.IsNullOrEmpty(WorkingScan.Vehicle.VRN))
                {
                    // An empty registration is replaced by a single space before saving.
                    WorkingScan.Vehicle.VRN = " ";
                }

                WorkingScan.SaveToXmlFile(Path.Combine(XamarinHelpers.PlatformHelper.RootPath, ScanFolder));
            } catch (Exception ex) {
                XamarinHelpers.Log(ex);
            }

            await PageExtensions.Push(new ShowScanPage());
        }

        /// <summary>
        /// newScan is passed through to TyreScanPage unchanged; FullScan's sequence always uses the
        /// default true.
        /// </summary>
        public static async void StartScan(Tyre tyre, bool newScan = true) {
            await PageExtensions.Push(new TyreScanPage(tyre, newScan));
        }
    
        /// <summary>
        /// Captures a photo, scales it down to fit within 1920 × 1920 and re-encodes it as JPEG at
        /// quality 0.9, returning the bytes. A permission failure shows an alert, other errors are
        /// logged, and both return null.
        /// </summary>
        public static async Task<byte[]> TakePicture() {
            try {
                await XamarinHelpers.RequestPermission<Permissions.Camera>();
                var capturedMedia = await MediaPicker.CapturePhotoAsync().ConfigureAwait(true);
                using (var stream = await capturedMedia.OpenReadAsync().ConfigureAwait(true)) {
                    var image = PlatformImage.FromStream(stream, ImageFormat.Png).Downsize(1920, 1920, true);
                    using (var ms = new MemoryStream()) {
                        image.Save(ms, ImageFormat.Jpeg, 0.9f);
                        return ms.ToArray();
                    }
                }
            }
            catch (PermissionException) {
                await Template.Current.DisplayAlert(Current.Translations.PermissionFailedPopup, Current.Translations.FailedPopup, Current.Translations.OkPopup);
            }
            catch (Exception ex) {
                XamarinHelpers.Log(ex);
            }

            return null;
        }

        public static async Task<byte[]> ChoosePicture() {
            try {
                await XamarinHelpers.RequestPermission<Permissions.Camera>();
                // The picker is asked to keep metadata and to limit the photo to 1920 pixels on
                // its longer side at quality 95.
                var result = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions() {
                    SaveMetaData = true, CompressionQuality = 95, MaxWidthHeight = 1920, PhotoSize = PhotoSize.MaxWidthHeight
                }).ConfigureAwait(true);

                using (result)
                using (var stream = result.GetStream())
                using (var ms = new MemoryStream()) {
                    stream.CopyTo(ms);
                    var arr = ms.ToArray();
                    // Results under 100 bytes are treated as no picture and give null.
                    if (arr.Length < 100)
                        return null;
                    // The picked bytes are decoded and re-encoded with SkiaSharp's default
                    // encoder, so the caller gets a single uniform format whatever the source file
                    // was.
                    using (var image = SKImage.FromEncodedData(arr))
                    using (var data = image.Encode())
                        return data.ToArray();
                }
            }
            catch (PermissionException) {
                await Template.Current.DisplayAlert(Current.Translations.PermissionFailedPopup, Current.Translations.FailedPopup, Current.Translations.OkPopup);
            }
            catch (Exception ex) {
                XamarinHelpers.Log(ex);
            }

            return null;
        }
    }
}
