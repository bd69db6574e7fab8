using Android.Content;
using Android.Net;
using Android.Net.Wifi;

namespace RaltaVik._Xamarin
{
    /// <summary>Android side of XamarinHelpers: the app's data folder and the Wi-Fi that the app talks through.</summary>
    public class PlatformHelper
    {
        static Context AppContext => Android.App.Application.Context;

        static ConnectivityManager ConnectivityService => (ConnectivityManager)AppContext.GetSystemService(Context.ConnectivityService);

        ConnectivityManager.NetworkCallback wifiCallback;

        public string RootPath => FileSystem.AppDataDirectory;

        /// <summary>The SSID of the phone's Wi-Fi, in quotes as Android gives it (needs the location permission).</summary>
        public string CurrentSSID
        {
            get
            {
                var wifiManager = (WifiManager)AppContext.GetSystemService(Context.WifiService);
                // The result is empty when the manager or its connection info is missing.
                return wifiManager?.ConnectionInfo?.SSID ?? string.Empty;
            }
        }

        /// <summary>Joins the Wi-Fi and sends the app's traffic through it; false if it is not joined within 30 s.</summary>
        public Task<bool> JoinWifi(string ssid, string password)
        {
            // Any earlier request is released first, so at most one callback is registered.
            LeaveWifi();
            var joined = new TaskCompletionSource<bool>();
            var specifier = new WifiNetworkSpecifier.Builder().SetSsid(ssid).SetWpa2Passphrase(password).Build();
            var request = new NetworkRequest.Builder()
                .AddTransportType(TransportType.Wifi)
                .RemoveCapability(NetCapability.Internet)
                .SetNetworkSpecifier(specifier)
                .Build();
            wifiCallback = new WifiCallback(joined);
            // If nothing matches within 30000 ms, Android calls OnUnavailable, which completes the
            // task with false.
            ConnectivityService.RequestNetwork(request, wifiCallback, 30000);
            return joined.Task;
        }

        /// <summary>Leaves the Wi-Fi that JoinWifi joined, so that the app reaches the internet through the phone's own network.</summary>
        public void LeaveWifi()
        {
            // Unbinding comes first, so traffic returns to the default network even when no
            // callback is registered.
            ConnectivityService.BindProcessToNetwork(null);
            if (wifiCallback != null)
            {
                ConnectivityService.UnregisterNetworkCallback(wifiCallback);
                wifiCallback = null;
            }
        }

        class WifiCallback : ConnectivityManager.NetworkCallback
        {
            readonly TaskCompletionSource<bool> joined;

            public WifiCallback(TaskCompletionSource<bool> joined)
            {
                this.joined = joined;
            }

            public override void OnAvailable(Network network)
            {
                base.OnAvailable(network);
                // The process is bound before the task completes, so code awaiting JoinWifi
                // already sends through this network. Since TrySetResult is used, later callbacks
                // leave the result unchanged.
                ConnectivityService.BindProcessToNetwork(network);
                joined.TrySetResult(true);
            }

            public override void OnUnavailable()
            {
                base.OnUnavailable();
                joined.TrySetResult(false);
            }
        }
    }
}
