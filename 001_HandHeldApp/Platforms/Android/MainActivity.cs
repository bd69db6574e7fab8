/*
 * Starts the Android app as its only launcher activity and passes the activity to
 * Xamarin.Essentials. OnCreate runs MAUI's own start-up first and then initialises Essentials with
 * the activity. Permission results go to Essentials first and then to the base class.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace HandHeldApp
{
    /// <summary>
    /// The listed configuration changes (rotation, screen size, density, UI mode) are handled in
    /// place instead of recreating the activity. SingleTop reuses the running instance when it is
    /// already on top.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        // App.ChoosePicture picks through Xam.Plugin.Media, which builds on Xamarin.Essentials: hand it the activity
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Essentials must see the result so that its pending permission request can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
