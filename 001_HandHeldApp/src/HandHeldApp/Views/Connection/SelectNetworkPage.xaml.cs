/*
 * Lets the user choose a Wi-Fi network reported by the connected handheld and switch the handheld
 * onto it. Each page appearance or refresh tap rescans through the driver behind a popup, then
 * rebuilds wifiEntries and rebinds the list. Tapping an entry asks for a password, sets network
 * mode, then stores the credentials and connects. Without a driver connection, scanning is skipped
 * and the app goes back to its first page.
 */
using FFImageLoading;
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views;
public partial class SelectNetworkPage
{
	List<WifiEntry> wifiEntries = [];

	public SelectNetworkPage() : base(false)
	{
		InitializeComponent();
		try
		{
			RefreshButton.AddTappedEvent(async delegate (object o, EventArgs e)
			{
				await RefreshList();
			});
		}
		catch (Exception e)
		{
			XamarinHelpers.Log(e);
		}
		Appearing += async delegate (object o, EventArgs e)
		{
			await RefreshList();
		};
	}

	public async Task RefreshList(object sender = null, EventArgs e = null)
	{
		try
		{
			await ShowPopup(App.Current.Translations.SelectDevice.Scanning);
			await XamarinHelpers.WifiPermission();
			if (App.HandHeldDriver.DeviceCommunication.Connected)
			{
				// The scan runs on a worker thread so the UI stays responsive.
				HashSet<string> ssids = await Task.Run(() => App.HandHeldDriver.GetWifiNetworks());
				wifiEntries.Clear();
				foreach (string ssid in ssids)
					wifiEntries.Add(new() { Ssid = ssid });
				DisplayList();
			}
			else
				App.FirstPage();

		}
		finally
		{
			// The popup closes even when the permission request or the scan throws.
			ClosePopup();
		}
	}

	void DisplayList(object sender = null, EventArgs e = null)
	{
		MyListView.ItemsSource = wifiEntries.ToList();
	}

	async void Handle_ItemTapped(object sender, SelectedItemChangedEventArgs e)
	{
		try
		{
			if (e.SelectedItem == null) return;
			string password = await DisplayPromptAsync(
				App.Current.Translations.SelectNetwork.WifiPrompt,
				App.Current.Translations.SelectNetwork.EnterPasswordPrompt,
				App.Current.Translations.OkPopup, App.Current.Translations.CancelPopup,
				maxLength: 32, keyboard: Keyboard.Plain);
			// A null result means the prompt was cancelled, so the selection is cleared and
			// nothing is sent.
			if (password == null) { MyListView.SelectedItem = null; return; }
			HandHeldDevice device = new()
			{
				Type = HandHeldDevice.CommType.Network,
				NetworkCredentials = e.SelectedItem as WifiEntry
			};
			device.NetworkCredentials.Password = password;
			// Credentials are stored only when the driver returns true, and they are saved only
			// after the connect call completes.
			if (await Task.Run(() => App.HandHeldDriver.SetNetworkMode(device.NetworkCredentials.Ssid, device.NetworkCredentials.Password)))
			{
				AppSettings.Current.LastNetworkSSID = device.NetworkCredentials.Ssid;
				AppSettings.Current.LastNetworkPassword = device.NetworkCredentials.Password;
				await device.Connect(this, () => App.FirstPage());
				AppSettings.Current.Save();
			}
		}
		catch (Exception ce)
		{
			XamarinHelpers.Log(ce);
		}
	}
}
