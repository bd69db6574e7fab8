/*
 * Shows the connected handheld's firmware, button-board and driver assembly versions, and runs
 * firmware upgrade or downgrade from bundled assets. Each time the page appears, GetFirmwareInfo
 * reads the firmware info on a worker thread and picks the offered upgrade and downgrade targets
 * by major version. A hidden downgrade option is revealed by repeated taps. Both buttons feed
 * RunUpdate, which checks the battery, may switch the driver into enhanced mode, flashes the
 * image, then reboots, disconnects and returns the app to registration. Progress events are only
 * subscribed while the page is shown.
 */
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using Microsoft.Maui.Controls.Xaml;
using System;
using System.Threading.Tasks;
using RaltaVik._Xamarin;
using RaltaVik.Events;
using RaltaVik.HandHeld;

namespace HandHeldApp.Views
{
    /// <summary>
    /// This is a page that displays the HandHeld firmware (API) version.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemInfoPage : Template
    {
        /// <summary>
        /// Target versions come in pairs per firmware major version (2, 3 and 4); the middle dotted
        /// field is the major version that RunUpdate parses back out of the file name.
        /// </summary>
        const string firmwareUpgradeVersionWizFi = "1100050.2.94";
        const string firmwareDowngradeVersionWizFi = "1100050.2.91";
        const string firmwareUpgradeVersionRS9116 = "1100050.3.3";
        const string firmwareDowngradeVersionRS9116 = "1100050.3.2";
        const string firmwareUpgradeVersionBGX220 = "1100050.4.8";
        const string firmwareDowngradeVersionBGX220 = "1100050.4.6";
        /// <summary>
        /// Counts taps on the downgrade label; it is never reset, so once it reaches five every
        /// later tap toggles the downgrade button.
        /// </summary>
        private int downgradeCount = 0;
        /// <summary>
        /// Battery percentage that must be exceeded: a reading of exactly 50 still blocks the
        /// update.
        /// </summary>
        private const int MinBatteryLevelRequired = 50;

        public SystemInfoPage() : base(false)
        {
            InitializeComponent();

            try
            {
                // The downgrade target label doubles as the secret tap area that reveals the
                // downgrade button.
                DowngradeButtonToRelease.AddTappedEvent((o, e) => ToggleDowngradeVisibility(), 1);

                // search and replace for BLE translations
                if (App.ConnectedHandHeld.Type == HandHeldDevice.CommType.Ble)
                {
                    // Only the visible caption changes; the values come from the same button-board
                    // fields for both transports.
                    this.WifiFirmwareVersionTranslations.Text = this.WifiFirmwareVersionTranslations.Text.Replace("WiFi", "BLE");
                    this.WifiHardwareVersionTranslations.Text = this.WifiHardwareVersionTranslations.Text.Replace("WiFi", "BLE");
                }
            }
            catch (Exception ex)
            {
                XamarinHelpers.Log(ex);
            }

            // Hooked to Appearing rather than run once, so versions are re-read each time the page
            // is shown, including after returning from an update.
            this.Appearing += GetFirmwareInfo;
        }

        private void ToggleDowngradeVisibility()
        {
            downgradeCount++;
            // Example: taps one to four do nothing, tap five shows the button, tap six hides it
            // again.
            if (downgradeCount >= 5)
            {
                this.DowngradeButton.IsVisible = !this.DowngradeButton.IsVisible;
                if (this.DowngradeButton.IsVisible)
                {
                    // The label and its target stay transparent until unlocked, so the tap area is
                    // present but invisible.
                    this.DowngradeButtonToReleaseLabel.Opacity = 1;
                    this.DowngradeButtonToRelease.Opacity = 1;
                }
                else
                {
                    this.DowngradeButtonToReleaseLabel.Opacity = 0;
                    this.DowngradeButtonToRelease.Opacity = 0;
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribed only while visible so progress popups never target a page that is off
            // screen.
            App.HandHeldDriver.FirmwareUpdateStatusChanged += HandHeldDriver_FirmwareUpdateStatusChanged;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            App.HandHeldDriver.FirmwareUpdateStatusChanged -= HandHeldDriver_FirmwareUpdateStatusChanged;
        }

        ~SystemInfoPage()
        {
            // Releases the handlers if the page is collected without OnDisappearing having run.
            App.HandHeldDriver.FirmwareUpdateStatusChanged -= HandHeldDriver_FirmwareUpdateStatusChanged;
            this.Appearing -= GetFirmwareInfo;
        }

        private void HandHeldDriver_FirmwareUpdateStatusChanged(object sender, FirmwareUpdateStatusChangedEventArgs e)
        {
            // The driver raises this on a background thread, so popup work is marshalled to the
            // main thread.
            XamarinHelpers.RunOnMainThread(async () =>  // on background thread
            {
                if (e.Finished)
                    return;

                // Finished events are ignored here because RunUpdate reports the final result
                // itself.
                if (e.Progress >= 100)  // when we reach 100% of writing to flash/memory, tell user to wait
                    await this.ShowPopup(App.Current.Translations.SystemInfo.WritingFirmwarePopup);
                else
                    await this.ShowPopup($"{App.Current.Translations.SystemInfo.UpdatingPopup}: {e.ToString()}");
            });
        }

        /// <summary>
        /// Reads versions off the UI thread and fills the labels; any exception is only logged, and
        /// the processing popup is closed in every case.
        /// </summary>
        private async void GetFirmwareInfo(object sender, EventArgs e)
        {
            try
            {
                await this.ShowPopup(App.Current.Translations.ProcessingPopup);

                FirmwareInfo firmwareInfo = null;
                await Task.Run(() =>
                {
                    firmwareInfo = App.HandHeldDriver.CurrentFirmwareInfo;
                });

                this.FirmwareVersionLabel.Text = firmwareInfo.Version;
                // Example: a device on 2.91 has minor 91 below 94, so the upgrade button is shown
                // with target 1100050.2.94; on 2.94 it is hidden.
                switch (firmwareInfo.MajorVersion)
                {
                    case 3:
                        if (3 > firmwareInfo.MinorVersion)
                            this.UpgradeButton.IsVisible = true;
                        else
                            this.UpgradeButton.IsVisible = false;

                        this.UpgradeFirmwareVersion.Text = firmwareUpgradeVersionRS9116;
                        this.DowngradeButtonToRelease.Text = firmwareDowngradeVersionRS9116;
                        break;
                    case 2:
                        if (94 > firmwareInfo.MinorVersion)
                            this.UpgradeButton.IsVisible = true;
                        else
                            this.UpgradeButton.IsVisible = false;

                        this.UpgradeFirmwareVersion.Text = firmwareUpgradeVersionWizFi;
                        this.DowngradeButtonToRelease.Text = firmwareDowngradeVersionWizFi;
                        break;
                    case 4:
                        if (8 > firmwareInfo.MinorVersion)
                            this.UpgradeButton.IsVisible = true;
                        else
                            this.UpgradeButton.IsVisible = false;

                        this.UpgradeFirmwareVersion.Text = firmwareUpgradeVersionBGX220;
                        this.DowngradeButtonToRelease.Text = firmwareDowngradeVersionBGX220;
                        break;
                    // For an unknown major version the texts become "Unknown firmware", so a
                    // downgrade tap would request an asset named "Unknown firmware.bin".
                    default:
                        this.UpgradeFirmwareVersion.Text = "Unknown firmware";
                        this.DowngradeButtonToRelease.Text = "Unknown firmware";
                        this.UpgradeButton.IsVisible = false;
                        break;
                }


                // get button board firmware verions
                ButtonBoardInfo bbInfo = null;
                await Task.Run(() =>
                {
                    bbInfo = App.HandHeldDriver.GetButtonBoardVersions();
                });

                // button board FW versions aren't working on first try after a fw upgrade; retry once if appear bad
                if (bbInfo.NxpVersion.StartsWith("1100056.") == false)
                {
                    // A reply without the expected prefix is treated as bad data from the button
                    // board.
                    XamarinHelpers.Log("GetBBVersions: failed");

                    // check com port; perhaps cruft lingering in the data stream msgs are corrupting commands
                    if (App.HandHeldDriver.DeviceCommunication.DataAvailable())
                    {
                        // Drains up to 500 pending bytes so leftover stream data does not corrupt
                        // the repeated query.
                        byte[] buffer = new byte[500];
                        int numRead = App.HandHeldDriver.DeviceCommunication.ReadCurrent(buffer, 0, 500);
                        XamarinHelpers.Log($"GetBBVersions: cleared {numRead} bytes existing data");
                    }

                    // retry once
                    XamarinHelpers.Log("GetBBVersions: retrying");
                    // Only one retry is made; whatever it returns is displayed even if it still
                    // looks wrong.
                    await Task.Run(() =>
                    {
                        bbInfo = App.HandHeldDriver.GetButtonBoardVersions();
                    });
                }

                this.NxpVersionLabel.Text = bbInfo.NxpVersion;
                this.FpgaVersionLabel.Text = bbInfo.FpgaVersion;
                this.WifiFwVersionLabel.Text = bbInfo.WifiFirmwareVersion;
                this.WifiHwVersionLabel.Text = bbInfo.WifiHardwareVersion;

                // Shows the version of the driver library assembly, or nothing if it has no
                // version.
                this.ApiVersionLabel.Text = typeof(RaltaVik.HandHeld.ButtonBoardInfo).Assembly.GetName().Version?.ToString();
            }
            catch (Exception ex)
            {
                XamarinHelpers.Log(ex);
            }
            finally
            {
                this.ClosePopup();
            }
        }

        /// <summary>
        /// Both handlers build the asset name from the displayed target text, so the labels set in
        /// GetFirmwareInfo decide which image is flashed.
        /// </summary>
        private async void UpgradeFirmware(object sender, EventArgs e)
        {
            await RunUpdate(UpgradeFirmwareVersion.Text + ".bin");
        }

        private async void DowngradeFirmware_Clicked(object sender, EventArgs e)
        {
            await RunUpdate(DowngradeButtonToRelease.Text + ".bin");
        }

        /// <summary>
        /// The finally block closes the popup and logs elapsed time on every exit, including the
        /// early returns.
        /// </summary>
        private async Task RunUpdate(string resource)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {
                // The battery check comes first so nothing is sent to the device when charge is
                // low.
                if (LastBattery <= MinBatteryLevelRequired)
                {
                    await this.DisplayAlert(App.Current.Translations.FailedPopup,
                            $"{App.Current.Translations.PleaseChargeBattery} {MinBatteryLevelRequired}% [{LastBattery}]",
                            App.Current.Translations.OkPopup);
                    return;
                }

                // Upgrade requirements : driver must be switched to enhanced mode, and previous fw's major version num must match new fw's version num
                bool enhancedModeSwitchback = false;
                bool failed = false;

                if (App.HandHeldDriver.IsEnhancedCompressedFwUpgradeSupported())
                {
                    // Extract major number from file name
                    bool majorVersionMatch = false;
                    int majorVersion = 0;
                    // Example: "1100050.3.3.bin" splits into four parts and parts[1] gives major
                    // 3; any other part count leaves the match false and the update is refused.
                    string[] parts = resource.Split('.');
                    if (parts.Length == 4)
                    {
                        majorVersion = Int32.Parse(parts[1]);

                        var fwInfo = await Task.Run(() =>
                        {
                            return App.HandHeldDriver.GetFirmwareVersion();
                        });
                        // The enhanced path only allows images whose major version equals the
                        // device's current one, so it cannot cross firmware families.
                        if (majorVersion == fwInfo.MajorVersion)
                        {
                            majorVersionMatch = true;
                        }
                    }

                    if (majorVersionMatch == false)
                    {
                        await this.DisplayAlert(App.Current.Translations.SystemInfo.UpdateResultPopup,
                            App.Current.Translations.FailedPopup,
                            App.Current.Translations.OkPopup);
                        return;
                    }
                    XamarinHelpers.Log("Enh fw upgrade: versions match");

                    // driver switches hh device from BG mode to BL mode here
                    enhancedModeSwitchback = await Task.Run(() =>
                    {
                        // Its result also records whether SwitchBackFromEnhancedMode is needed
                        // after the update.
                        return App.HandHeldDriver.SwitchToEnhancedModeForFWUpdate();
                    });

                    // On a failed switch the update is skipped, updateResult stays null and the
                    // user sees the "[nil]" failure message.
                    if (enhancedModeSwitchback == false)
                    {
                        failed = true;
                        XamarinHelpers.Log("Enh fw upgrade: failed to switch to enhanced mode");
                        App.HandHeldDriver.SwitchBackFromEnhancedMode();
                    }
                }

                await this.ShowPopup(App.Current.Translations.SystemInfo.UpdatingPopup);

                byte[] buffer = await XamarinHelpers.GetByteArrayFromRawAsset("firmware/" + resource);
                // Nullable so a skipped update can be told apart from one the driver reported as
                // failed.
                bool? updateResult = null;
                if (!failed)
                {
                    updateResult = await Task.Run(() =>
                    {
                        return App.HandHeldDriver.UpdateFirmware(buffer);
                    });
                }

                if (updateResult == true)
                    await this.DisplayAlert(App.Current.Translations.SystemInfo.UpdateResultPopup, 
                        App.Current.Translations.SucessPopup,
                        App.Current.Translations.OkPopup);
                else if (updateResult == false)
                    await this.DisplayAlert(App.Current.Translations.SystemInfo.UpdateResultPopup,
                        App.Current.Translations.FailedPopup,
                        App.Current.Translations.OkPopup);
                else
                    await this.DisplayAlert(App.Current.Translations.SystemInfo.UpdateResultPopup,
                        $"{App.Current.Translations.FailedPopup} [nil]",
                        App.Current.Translations.OkPopup);

                // Restores normal mode only when the switch succeeded; the failure case was
                // restored earlier.
                if (enhancedModeSwitchback)
                {
                    App.HandHeldDriver.SwitchBackFromEnhancedMode();
                }

                // Clear the data on the app
                if (!failed)
                {
                    // The short delay gives the reboot command time to reach the device before the
                    // link is closed.
                    App.HandHeldDriver.Reboot();
                    await Task.Delay(200);

                    App.HandHeldDriver.DeviceCommunication.Disconnect();
                    // The app is reset to its first page and registration is pushed, since the
                    // rebooted device must be connected again.
                    App.FirstPage();
                    (new RegistrationPage()).PushFirstPage();
                }
            }
            catch (Exception ex)
            {
                XamarinHelpers.Log(ex);
                // Switches back unconditionally, because the exception may occur before or after
                // the switch into enhanced mode.
                App.HandHeldDriver.SwitchBackFromEnhancedMode();
                await this.DisplayAlert(App.Current.Translations.SystemInfo.UpdateResultPopup,
                    App.Current.Translations.FailedPopup,
                    App.Current.Translations.OkPopup);
            }
            finally
            {
                this.ClosePopup();

                sw.Stop();
                XamarinHelpers.Log($"RunUpdate took {sw.ElapsedMilliseconds}ms to complete");
            }
        }
    }
}
