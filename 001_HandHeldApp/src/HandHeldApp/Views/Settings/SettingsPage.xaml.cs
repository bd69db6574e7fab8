/*
 * Builds the settings menu page: once the XAML is loaded, the constructor attaches a tap handler
 * to each row, and each handler pushes its own sub-page. The network row is hidden when the
 * connected handheld talks over BLE. Each time the page appears, it asks the driver for the
 * battery on a background thread.
 */
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using HandHeldApp.Views;

namespace HandHeldApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsPage : Template
{

    #region Constructors

    public SettingsPage() : base(false)
    {
        InitializeComponent();
        try
        {
            // Must follow InitializeComponent, since the rows are created by the XAML. If this
            // throws partway, the later rows get no handler and the BLE check is skipped; the
            // error is only logged.
            AddTapEvents();

            if (App.ConnectedHandHeld.Type == HandHeldDevice.CommType.Ble)
            {
                NetworkRow.IsVisible = false;
            }
        }
        catch (Exception ex)
        {
            RaltaVik._Xamarin.XamarinHelpers.Log(ex);
        }
        // Outside the try, so the battery query is still attached when the wiring fails.
        Appearing += SettingsPage_Appearing;
    }
    #endregion

    #region Methods
    private async void SettingsPage_Appearing(object sender, EventArgs e)
    {
        //wait for android to catch up 
        await Task.Run(() => App.HandHeldDriver.GetBattery());
    }
    private void AddTapEvents()
    {
        ReadEula.AddTappedEvent(async (o, e) =>
        {
            await App.PrintEULA();
        });

        ConnectionsRow.AddTappedEvent(async (o, e) =>
        {
            // The callback pushes a new SettingsPage once a device is chosen.
            await PageExtensions.Push(new SelectDevicePage(async () => await PageExtensions.Push(new SettingsPage()), false));
        });

        ReportsRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new ReportSettingsPage());
        });

        TreadDepthRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new ThresholdPage());
        });

        GeneralRegionalRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new GeneralSettingsPage());
        });

        CalibrationRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new CalibrationCheckPage());
        });

        SystemInfoRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new SystemInfoPage());
        });

        NetworkRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new SelectNetworkPage());
        });

        ScanSettingsRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new ScanSettingsPage());
        });
        LoginToLanneViaRow.AddTappedEvent(async (o, e) =>
        {
            await PageExtensions.Push(new LanneviaLoginPage());
        });
    }
    #endregion
}
