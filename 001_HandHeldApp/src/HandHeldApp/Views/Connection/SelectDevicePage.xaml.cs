/*
 * Shows the handheld devices saved in the connection history and connects to one when it is
 * selected, or adds a new one from a scanned QR code or a typed serial number. On first appearance
 * the list is bound to the history, and the last direct device may be preselected, which starts a
 * connection through the same selection handler. Toggling the checkbox saves the connect-to-last
 * preference. Exceptions are logged rather than shown.
 */
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using Microsoft.Maui.Controls.Xaml;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SelectDevicePage : Template
{
    /// <summary>
    /// Callback handed unchanged to each HandHeldDevice.Connect call made from this page.
    /// </summary>
    private Action _connected;
    public string Version { get { return App.Current.AppVersionText; } }

    bool displayListOnce = false;
    /// <summary>
    /// Set from the constructor argument; while false, DisplayList only fills the list and never
    /// preselects a device.
    /// </summary>
    bool allowConnectToPrevious = false;
    public SelectDevicePage(Action connected, bool _allowConnectToPrevious = false) : base(false)
    {
        allowConnectToPrevious = _allowConnectToPrevious;
        _connected = connected;
        InitializeComponent();

        if (AppSettings.Current.ConnectToLastHandheld) ConnectToLastCheckbox.IsChecked = AppSettings.Current.ConnectToLastHandheld;

        try
        {
            AddButton.AddTappedEvent(AddDevice, 1);

            Appearing += DisplayList;
        }
        catch (Exception z)
        {
            XamarinHelpers.Log(z);
        }
    }
    /// <summary>
    /// Runs as async void, so every failure, including the validation exceptions below, ends here
    /// in the catch and is only logged.
    /// </summary>
    async void AddDevice(object sender, EventArgs e)
    {
        try
        {
            var choice = await this.DisplayActionSheet(App.Current.Translations.SelectDevice.AddHandHeldPopup, App.Current.Translations.CancelPopup, null, App.Current.Translations.SelectDevice.QrCodePopup, App.Current.Translations.SelectDevice.SerialNumberPopup);

            string serial = string.Empty;

            if (choice == null || choice.Equals(App.Current.Translations.CancelPopup)) return;
            else if (choice.Equals(App.Current.Translations.SelectDevice.ManualModePopup))
            {
                string ip = await this.DisplayPromptAsync(App.Current.Translations.SelectDevice.AddHandHeldPopup, App.Current.Translations.SelectDevice.ManualIpPopup, App.Current.Translations.OkPopup, App.Current.Translations.CancelPopup, null, 8, Keyboard.Numeric, "192.168.12.105");
                if (!System.Net.IPAddress.TryParse(ip, out var addr))
                    throw new ArgumentException("IP is not valid");
                try
                {
                    await ShowPopup(App.Current.Translations.LinkingPopup);
                    await App.HandHeldDriver.DeviceCommunication.Connect("");
                    await App.FirmwareLimitedSplashOrContinue(true);
                    return;
                }
                finally
                {
                    // Runs in finally so the linking popup closes even when the connect or splash
                    // step throws.
                    ClosePopup();
                }
            }
            else if (choice.Equals(App.Current.Translations.SelectDevice.QrCodePopup))
            {
                serial = await App.CameraScanCode(BarcodeScanning.BarcodeFormats.QRCode);
            }
            else if (choice.Equals(App.Current.Translations.SelectDevice.NetworkModePopup))
            {
                await PageExtensions.Push(new PreDiscoverPage());
                return;
            }
            else
            {
                serial = await this.DisplayPromptAsync(App.Current.Translations.SelectDevice.AddHandHeldPopup, App.Current.Translations.SelectDevice.SerialNumberPopup, App.Current.Translations.OkPopup, App.Current.Translations.CancelPopup, null, 8, Keyboard.Numeric, App.Current.Translations.SelectDevice.SerialNumberInitialValuePopup);
            }
            // Covers both a cancelled QR scan and an empty or cancelled prompt before the length
            // check.
            if (string.IsNullOrWhiteSpace(serial))
                throw new ArgumentException("Serial is empty");

            // A serial such as "1234567" has seven characters and is rejected before any
            // connection attempt.
            if (serial.Length < 8)
                throw new ArgumentException("Serial is less than 8 characters");

            await HandHeldDevice.FromSerial(serial).Connect(this, _connected);

        }
        catch (Exception z)
        {
            XamarinHelpers.Log(z);
        }
    }

    public async void DisplayList(object sender, EventArgs e)
    {
        // Appearing fires each time the page is shown again, so the guard limits binding and
        // auto-selection to the first appearance of this instance.
        if (displayListOnce) return;
        displayListOnce = true;
        MyListView.ItemsSource = AppSettings.Current.ConnectHistory;
        try
        {
            // Setting SelectedItem raises ItemSelected, so a preselected device connects at once;
            // if no history entry matches, First throws and the catch only logs it.
            if (AppSettings.Current.ConnectToLastHandheld && AppSettings.Current.ConnectToLastDirect != null && AppSettings.Current.ConnectHistory.Count() > 0 && allowConnectToPrevious)
                MyListView.SelectedItem = AppSettings.Current.ConnectHistory.First(x => AppSettings.Current.ConnectToLastDirect.Equals(x.Name));
        }
        catch (Exception z)
        {
            XamarinHelpers.Log(z);
        }
    }

    private async void MyListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        if (e.SelectedItem == null) return;

        // Disabled while connecting so another item can't start a second connection.
        MyListView.IsEnabled = false;
        await (e.SelectedItem as HandHeldDevice).Connect(this, _connected);
        MyListView.IsEnabled = true;
        // Clearing the selection lets the same device be tapped again; it raises ItemSelected with
        // null, which the guard at the top ignores.
        MyListView.SelectedItem = null;
    }

    private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        try
        {
            // Changing IsChecked raises the checkbox's CheckedChanged event, just as a direct tap
            // on the checkbox does.
            ConnectToLastCheckbox.IsChecked = !ConnectToLastCheckbox.IsChecked;
        }
        catch (Exception z)
        {
            XamarinHelpers.Log(z);
        }
    }

    private void ConnectToLastCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        try
        {
            // Saved at once on each change, so the choice is kept even if the page is left without
            // connecting.
            AppSettings.Current.ConnectToLastHandheld = e.Value;
            AppSettings.Current.Save();
        }
        catch (Exception z)
        {
            XamarinHelpers.Log(z);
        }
    }
}
