/*
 * Connects to a network device chosen from discovery. The constructor shows its IP and a derived
 * name and stops discovery; StartConnection requests Wi-Fi permission, connects under a popup,
 * records the device with saved credentials, saves settings and continues startup, turning errors
 * into alerts.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using RaltaVik._Xamarin;
using RaltaVik.HandHeld;

namespace HandHeldApp.Views;

public partial class ConnectDiscoverPage : Template
{
    string _deviceIP, _deviceName;

    public ConnectDiscoverPage() : base(false) { InitializeComponent(); }
    public ConnectDiscoverPage(string deviceIP, string deviceName) : this()
    {
		_deviceIP = deviceIP;

		// Keeps the text after the first colon, e.g. "Scan:Pump7" gives "Pump7"; with no colon the
		// index throws.
		try { _deviceName = deviceName.Split(":")[1]; }
		catch
		{
            // Names shorter than 17 characters throw here, leaving the raw name.
            try { _deviceName = deviceName.Remove(0, 17); }
            catch { _deviceName = deviceName; }
        }
            
        DeviceIP.Text = _deviceIP;
        DeviceName.Text = _deviceName;

        // Added after the labels are set, so only the stored name carries the prefix.
        _deviceName = App.PreSSIDRaltavik + _deviceName;

        // Not awaited, so the constructor does not wait for discovery to stop.
        _ = Task.Run(() => TcpDeviceCommunication.StopDiscover());
    }

    public async void StartConnection(object? sender = null, EventArgs? e = null)
    {
        try
        {
            await XamarinHelpers.WifiPermission();
            XamarinHelpers.Log("ConnectDiscoverPage: Start connection");
            await ShowPopup(App.Current!.Translations.ConnectingPopup);
            await App.HandHeldDriver!.DeviceCommunication.Connect(_deviceIP);
            Controls.HandHeldDevice.Connected(new() { Name = _deviceName, Type = Controls.HandHeldDevice.CommType.Network, NetworkCredentials = new() { Ssid = AppSettings.Current.LastNetworkSSID, Password = AppSettings.Current.LastNetworkPassword, Ip = _deviceIP } });
            AppSettings.Current.Save();
            await App.FirmwareLimitedSplashOrContinue();
        }
        catch (Exception ex) when (ex is PermissionException)
        {
            await DisplayAlert(App.Current!.Translations.PermissionFailedPopup, App.Current.Translations.SelectDevice.BleFailedToConnect, App.Current.Translations.OkPopup);
        }
        catch (Exception ex)
        {
            XamarinHelpers.Log(ex);
            await DisplayAlert(App.Current!.Translations.FailedPopup, App.Current.Translations.SelectDevice.BleFailedToConnect, App.Current.Translations.OkPopup);
        }
        finally { ClosePopup(); }
    }

}
