/*
 * Holds the app's user settings as one shared instance, Current, kept as a JSON file under the
 * platform root path. Load replaces Current from the file when the file exists, and Save writes
 * the instance back as indented JSON. The image, credential, workshop and identity properties keep
 * no state of their own: they read and write the static ApiSettings. So loading the file also sets
 * ApiSettings, and saving writes the current ApiSettings values into the file.
 */
using System.Collections.Generic;
using System.IO;
using HandHeldApp.Controls;
using LanneVia;
using Newtonsoft.Json;
using RaltaVik;
using RaltaVik._Xamarin;

namespace HandHeldApp
{
    /// <summary>The app's settings, kept in a JSON file in the app's data folder.</summary>
    public class AppSettings
    {
        /// <summary>
        /// Starts as a default instance, so settings can be read before Load runs or when no file
        /// exists.
        /// </summary>
        public static AppSettings Current { get; private set; } = new AppSettings();

        static string FilePath => Path.Combine(XamarinHelpers.PlatformHelper.RootPath, "AppSettings.json");

        public bool EulaAccepted { get; set; }

        public List<HandHeldDevice> ConnectHistory { get; set; } = new List<HandHeldDevice>();

        public string ConnectToLastDirect { get; set; }

        public bool ConnectToLastHandheld { get; set; }

        public string LastNetworkSSID { get; set; }

        public string LastNetworkPassword { get; set; }

        public TyreSeason SelectedSeason { get; set; } = TyreSeason.Summer;

        public int FirstTyre { get; set; }

        public TyreHub Rotation { get; set; } = TyreHub.Left;

        public YesNo CopyAcrossTyreOncePerAxle { get; set; } = YesNo.No;

        public YesNo Delete3DRenderFileAfterCreatingPdfReport { get; set; } = YesNo.No;

        // The cloud client and the report read these through ApiSettings: both names hold the same objects.
        public byte[] LogoImage
        {
            get => ApiSettings.LogoImage;
            set => ApiSettings.LogoImage = value;
        }

        public byte[] VoucherImage
        {
            get => ApiSettings.VoucherImage;
            set => ApiSettings.VoucherImage = value;
        }

        public Credentials Credentials
        {
            get => ApiSettings.Credentials;
            set => ApiSettings.Credentials = value;
        }

        public Workshop Workshop
        {
            get => ApiSettings.Workshop;
            set => ApiSettings.Workshop = value;
        }

        public Me Whoami
        {
            get => ApiSettings.Whoami;
            set => ApiSettings.Whoami = value;
        }

        public static void Load()
        {
            // With no file, Current is left as it is. A file holding JSON null gives a new default
            // instance. A malformed file makes the deserializer throw, and Current keeps its
            // previous value.
            if (File.Exists(FilePath))
                Current = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
