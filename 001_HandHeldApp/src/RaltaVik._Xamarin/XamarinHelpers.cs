/*
 * Gathers the app's platform services as static helpers: the daily log file, folder set-up, the
 * scan list, packaged assets, main-thread dispatch, runtime permissions and joining the handheld's
 * Wi-Fi. PrepareFileSystem opens the log file; until it runs, Log reaches only the console.
 * SetResourceAssembly and LoadDefaultRender set shared state that GetAssetStream and the tyre
 * renders read later. The scan folder, the log file and the reports folder all sit under
 * PlatformHelper.RootPath.
 */
using System.Reflection;
using HandHeldApp;
using LanneVia;
using RaltaVik.Render;
using RaltaVik.Render.SkiaSharp;

namespace RaltaVik._Xamarin
{
    /// <summary>The app's ties to the phone: files, assets, logging, permissions, threads and Wi-Fi.</summary>
    public static class XamarinHelpers
    {
        public static PlatformHelper PlatformHelper { get; } = new PlatformHelper();

        static Assembly resourceAssembly;
        static StreamWriter logWriter;
        static readonly object logLock = new object();

        #region Logging

        /// <summary>
        /// Always writes to the console, and to the log file once it is open. Failures of the file
        /// write are swallowed, so a logging call does not fail because of the file.
        /// </summary>
        public static void Log(string message, Exception ex = null)
        {
            var line = ex == null ? message : message + " " + ex;
            Console.WriteLine(line);
            try
            {
                // The lock keeps lines from concurrent callers whole and orders them against the
                // writer being created in PrepareFileSystem.
                lock (logLock)
                    logWriter?.WriteLine(line);
            }
            catch { }
        }

        public static void Log(this Exception ex)
        {
            Log(ex?.ToString());
        }

        #endregion

        #region Start-up

        public static void SetResourceAssembly(Assembly assembly)
        {
            resourceAssembly = assembly;
        }

        public static Task PrepareFileSystem()
        {
            foreach (var folder in new[] { App.ScanFolder, App.LogsFolder, App.ReportsFolder })
                Directory.CreateDirectory(Path.Combine(PlatformHelper.RootPath, folder));

            // The file is named by the current local date in yyyy-MM-dd form, so runs on the same
            // day append to one file.
            App.LogFile = Path.Combine(PlatformHelper.RootPath, App.LogsFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // The writer appends with AutoFlush, so each line reaches the file at once. The ??=
            // keeps a writer opened by an earlier call.
            lock (logLock)
                logWriter ??= new StreamWriter(App.LogFile, true) { AutoFlush = true };
            return Task.CompletedTask;
        }

        public static void LoadDefaultRender()
        {
            RaltaVikHelpers.Render = new SkiaRender();
            RaltaVikHelpers.Render.Initialize(RenderConfig.Default);
        }

        #endregion

        #region Scans and assets

        /// <summary>The saved scans; all = false lists only those that are still to be uploaded.</summary>
        public static List<ScanFileMeta> ListScans(bool all)
        {
            return ScanFileMeta.ListScans(Path.Combine(PlatformHelper.RootPath, App.ScanFolder), all, SearchOption.TopDirectoryOnly, "*.xml").ToList();
        }

        public static Scan OpenLastScan()
        {
            // Takes every saved scan, uploaded or not, newest first by the date in its file name,
            // and opens the first. With no scans, First throws InvalidOperationException.
            return Scan.FromXmlFile(ListScans(true).OrderByDescending(x => x.Date).First().FullPath);
        }

        public static Stream GetAssetStream(string name)
        {
            // An embedded resource of the assembly given to SetResourceAssembly wins. With no
            // assembly or no such resource, the app package file is opened instead, and the caller
            // is blocked until it is.
            return resourceAssembly?.GetManifestResourceStream(name) ?? FileSystem.OpenAppPackageFileAsync(name).GetAwaiter().GetResult();
        }

        public static async Task<byte[]> GetByteArrayFromRawAsset(string name)
        {
            using (var stream = await FileSystem.OpenAppPackageFileAsync(name))
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        #endregion

        #region Threads and permissions

        public static void RunOnMainThread(Action action)
        {
            MainThread.BeginInvokeOnMainThread(action);
        }

        /// <summary>Asks for the permission if it is not granted yet; throws PermissionException if it is refused.</summary>
        public static async Task RequestPermission<T>() where T : Permissions.BasePermission, new()
        {
            // Both the check and the request run on the main thread. Any status other than Granted
            // after the request, such as Denied, ends in the exception.
            var status = await MainThread.InvokeOnMainThreadAsync(() => Permissions.CheckStatusAsync<T>());
            if (status != PermissionStatus.Granted)
                status = await MainThread.InvokeOnMainThreadAsync(() => Permissions.RequestAsync<T>());
            if (status != PermissionStatus.Granted)
                throw new PermissionException(typeof(T).Name + " permission was not granted");
        }

        public static Task LocationPermission()
        {
            return RequestPermission<Permissions.LocationWhenInUse>();
        }

        /// <summary>Android tells the Wi-Fi name (SSID) only to apps that hold the location permission.</summary>
        public static Task WifiPermission()
        {
            return RequestPermission<Permissions.LocationWhenInUse>();
        }

        #endregion

        #region Wi-Fi and network

        public static Task<bool> TryConnectToHandHeldWifi(string ssid, string password)
        {
            return PlatformHelper.JoinWifi(ssid, password);
        }

        /// <summary>Waits up to 10 s until the phone reports a network again after a Wi-Fi change.</summary>
        public static async Task WaitNetworkSubsystem()
        {
            // 20 tries at 500 ms each give the 10 s limit. The loop stops early on any access
            // level other than None, and returns quietly if access is still None.
            for (int i = 0; i < 20 && Connectivity.NetworkAccess == NetworkAccess.None; i++)
                await Task.Delay(500);
        }

        #endregion
    }
}
