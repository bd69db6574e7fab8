/*
 * Describes a handheld unit the app can reach over a direct Wi-Fi link, a shared network or
 * Bluetooth LE, and runs the whole connection flow for it. Connect shows progress popups and
 * detaches the app's status handler from the current link. It then dispatches on Type to
 * DirectConnect, NetworkConnect or BleConnect, each of which installs a new communication object
 * on App.HandHeldDriver and subscribes that handler again. On success it polls the battery,
 * records the device through Connected, reads serials and firmware, and may divert to a firmware
 * page. Connection history lives in AppSettings, newest first and capped at ten entries.
 */
using HandHeldApp.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Permissions = Microsoft.Maui.ApplicationModel.Permissions;

namespace HandHeldApp.Controls
{
	/// <summary>
	/// Equality and hashing use Name alone, so both devices compared need a non-null Name.
	/// </summary>
	public class HandHeldDevice : IEqualityComparer<HandHeldDevice>
	{
		/// <summary>
		/// Minimum minor versions checked in Connect for major versions 2, 3 and 4 respectively; a
		/// lower minor on that major opens FirmwareLimitedPage instead of finishing.
		/// </summary>
		public const int LatestFirmwareMinorVersionWizFi = 94;
		public const int LatestFirmwareMinorVersionRS9116 = 3;
		public const int LatestFirmwareMinorVersionBGX220 = 8;

		public enum CommType
		{
			Direct,
			Network,
			Ble
		};

		/// <summary>
		/// Names listed here get a dummy communication object in BleConnect instead of a Bluetooth
		/// one; the static constructor seeds it with "TR100000".
		/// </summary>
		private static List<string> dummyDevices = new List<string>();

		static readonly string DirectModeImage = "connection/network_page___router.svg";
		static readonly string NetworkModeImage = "connection/connection_page___wifi_bars.svg";
		static readonly string BleModeImage = "connection/bluetooth.svg";

		static HandHeldDevice()
		{
			dummyDevices.Clear();
			dummyDevices.Add("TR" + 100000);
		}

		public string Name { get; set; }

		public string Description
		{
			get
			{
				return App.Current.Translations.SelectDevice.HandheldList;
			}
		}

		public CommType Type { get; set; }

		public DateTime LastUsed { get; set; }

		public WifiEntry NetworkCredentials { get; set; }

		/// <summary>
		/// Picks an asset path by transport type, and an empty string for any value outside the
		/// three defined ones.
		/// </summary>
		public string Image
		{
			get
			{
				switch (Type)
				{
					case CommType.Direct:
						return DirectModeImage;
					case CommType.Network:
						return NetworkModeImage;
					case CommType.Ble:
						return BleModeImage;
					default:
						break;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Serials starting with '8' or "TR" become Bluetooth devices named "TR1" plus everything
		/// from the fourth character on, so "812345" gives "TR1345". Serials starting with '6' or
		/// '7' become direct Wi-Fi devices named with the App.PreSSIDRaltavik prefix. Anything else
		/// returns null. The serial needs at least three characters on the Bluetooth path.
		/// </summary>
		public static HandHeldDevice FromSerial(string serial)
		{
			if (serial[0] == '8' || (serial[0] == 'T' && serial[1] == 'R'))
			{
				return new HandHeldDevice()
				{
					Name = "TR1" + serial.Substring(3),
					Type = CommType.Ble
				};
			}
			else if (serial[0] == '6' || serial[0] == '7')
			{
				return new HandHeldDevice()
				{
					Name = App.PreSSIDRaltavik + serial,
					Type = CommType.Direct
				};
			}
			return null;
		}

		public bool Equals(HandHeldDevice x, HandHeldDevice y)
		{
			return x.Name.Equals(y.Name);
		}

		public int GetHashCode([DisallowNull] HandHeldDevice obj)
		{
			return obj.Name.GetHashCode();
		}

		public async Task Connect(Template runningPage, Action? finished = null)
		{
			try
			{
				await runningPage.ShowPopup(App.Current.Translations.ConnectingPopup);
				await RaltaVik._Xamarin.XamarinHelpers.LocationPermission();

				if (App.HandHeldDriver != null && App.HandHeldDriver.DeviceCommunication != null)
				{
					try
					{
						// Unsubscribing here keeps the handler from staying attached to the old
						// link once a transport method replaces it and subscribes afresh.
						App.HandHeldDriver.DeviceCommunication.StatusChanged -= App.DeviceCommunication_StatusChanged;
					}
					catch
					{

					}
				}


				bool connected = false;

				if (Type == CommType.Direct)
				{
					connected = await DirectConnect(runningPage);
				}
				else if (Type == CommType.Network)
				{
					connected = await NetworkConnect(runningPage);
				}
				else if (Type == CommType.Ble)
				{
					connected = await BleConnect(runningPage);
				}

				RaltaVik._Xamarin.XamarinHelpers.Log("Connect " + Name + ", result=" + connected + Environment.NewLine);

				if (connected)
				{
					await runningPage.ShowPopup(App.Current.Translations.LinkingPopup);

					// Up to five battery reads, 200 ms apart, stopping as soon as
					// Template.LastBattery is positive; the device is recorded as connected
					// whether or not a reading arrives.
					for (int i = 0; i < 5; i++)
					{
						await Task.Run(() => App.HandHeldDriver?.GetBattery());
						if (Template.LastBattery > 0)
						{
							break;
						}
						await Task.Delay(200);
					}

					Connected(this);

					// Serials are not read from the dummy link, and failures reading them are
					// ignored.
					if (App.HandHeldDriver?.DeviceCommunication is not RaltaVik.DummyDeviceCommunication)
					{
						try
						{
							await Task.Run(() => App.HandHeldDriver?.GetSerials());
						}
						catch
						{

						}
					}

					try
					{
						RaltaVik.HandHeld.FirmwareInfo info = await Task.Run(() => App.HandHeldDriver.GetFirmwareVersion());
						RaltaVik._Xamarin.XamarinHelpers.Log("Firmware version: " + info.Version + Environment.NewLine);

						// A minor version of 0 skips the check. For example, major 2 with minor 93
						// is below 94, so the firmware page is pushed and finished is never
						// invoked. Majors other than 2, 3 and 4 always pass.
						if (App.HandHeldDriver?.CurrentFirmwareInfo != null && App.HandHeldDriver.CurrentFirmwareInfo.MinorVersion != 0)
						{
							if ((App.HandHeldDriver.CurrentFirmwareInfo.MajorVersion == 2 && App.HandHeldDriver.CurrentFirmwareInfo.MinorVersion < LatestFirmwareMinorVersionWizFi) ||
								(App.HandHeldDriver.CurrentFirmwareInfo.MajorVersion == 3 && App.HandHeldDriver.CurrentFirmwareInfo.MinorVersion < LatestFirmwareMinorVersionRS9116) ||
								(App.HandHeldDriver.CurrentFirmwareInfo.MajorVersion == 4 && App.HandHeldDriver.CurrentFirmwareInfo.MinorVersion < LatestFirmwareMinorVersionBGX220))
							{
								await new FirmwareLimitedPage().Push();
								return;
							}
						}
					}
					catch
					{
					}

					// Runs only after a successful connect that did not divert to the firmware
					// page.
					finished?.Invoke();
					return;
				}
			}
			catch (PermissionException ex)
			{
				// A permission failure shows its own alert and returns before the generic failure
				// alert at the end.
				await runningPage.DisplayAlert("", App.Current.Translations.PermissionFailedPopup, App.Current.Translations.OkPopup);
				RaltaVik._Xamarin.XamarinHelpers.Log(ex);
				return;
			}
			catch (MissingFieldException ex)
			{
				// NetworkConnect throws this when the stored IP does not parse, and the user is
				// sent to PreDiscoverPage.
				RaltaVik._Xamarin.XamarinHelpers.Log(ex);
				await new PreDiscoverPage().Push();
				return;
			}
			catch (Exception ex)
			{
				// Any other error is logged and falls through to the failure alert below.
				RaltaVik._Xamarin.XamarinHelpers.Log(ex);
			}
			finally
			{
				// Closes the popup on every path, including the early returns above.
				runningPage.ClosePopup();
			}

			// Reached when the transport returned false or an unexpected exception was caught; the
			// message depends on whether the device uses Bluetooth.
			await runningPage.DisplayAlert("", Type == HandHeldDevice.CommType.Ble ? App.Current.Translations.SelectDevice.BleFailedToConnect : App.Current.Translations.SelectDevice.WifiFailedToConnect, App.Current.Translations.OkPopup);
		}

		private async Task<bool> DirectConnect(Template runningPage)
		{
			// The parameterless overload installs the driver's default communication object before
			// the handler is attached to it.
			App.HandHeldDriver.SetDeviceCommunication();
			App.HandHeldDriver.DeviceCommunication.StatusChanged += App.DeviceCommunication_StatusChanged;

			// Joins the Wi-Fi network named after the device, using a fixed password.
			if (await RaltaVik._Xamarin.XamarinHelpers.TryConnectToHandHeldWifi(Name, "12345678"))
			{
				await runningPage.ShowPopup(App.Current.Translations.LinkingPopup);

				//Wait for DHCP to issue IP address. Needs to be done before WaitNetworkSubsystem check
				bool gotIP = await RaltaVik.HandHeld.TcpDeviceCommunication.WaitDHCP(20);

				// Runs even when no IP was issued, before returning false.
				await RaltaVik._Xamarin.XamarinHelpers.WaitNetworkSubsystem();
				if (!gotIP)
				{
					return false;
				}

				// Up to three connect attempts with a timeout argument of 5. Only TimeoutException
				// is retried; other exceptions reach Connect's handlers.
				for (int i = 0; i < 3; i++)
				{
					try
					{
						await App.HandHeldDriver.DeviceCommunication.Connect("", 5);
						return true;
					}
					catch (TimeoutException)
					{
					}
				}
			}
			return false;
		}

		private async Task<bool> BleConnect(Template runningPage)
		{
			try
			{
				if (dummyDevices.Contains(Name))
				{
					App.HandHeldDriver.SetDeviceCommunication(new RaltaVik.DummyDeviceCommunication());
				}
				else
				{
					App.HandHeldDriver.SetDeviceCommunication(new RaltaVik.BleDeviceCommunication());
				}

				// On Android with no Bluetooth adapter available, a popup is shown and the attempt
				// fails without connecting.
				if (DeviceInfo.Platform == DevicePlatform.Android && !App.HandHeldDriver.DeviceCommunication.IsAdaptorAvailable)
				{
					await runningPage.ShowPopup(App.Current.Translations.BluetoothSwitchPopup);
					return false;
				}
			}
			catch (Exception ex)
			{
				// Errors while installing the link are logged, and the attempt continues.
				RaltaVik._Xamarin.XamarinHelpers.Log(ex);
			}

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				try
				{
					// The returned permission status is not used; the connect attempt goes ahead
					// either way.
					await CheckBluetoothPermission();
				}
				catch (Exception ex)
				{
					RaltaVik._Xamarin.XamarinHelpers.Log(ex);
				}
			}

			App.HandHeldDriver.DeviceCommunication.StatusChanged += App.DeviceCommunication_StatusChanged;

			await runningPage.ShowPopupWithLargeFont("If asked for PIN enter", TextAlignment.Center, "0 0 0 0 0 0", TextAlignment.Center);
			await App.HandHeldDriver.DeviceCommunication.Connect(Name, 2);

			// A failed link is disconnected before returning false.
			if (!App.HandHeldDriver.DeviceCommunication.Connected)
			{
				App.HandHeldDriver.DeviceCommunication.Disconnect();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Requests Bluetooth permission only when it is not already granted, and returns true only
		/// when the final status is Granted.
		/// </summary>
		private async Task<bool> CheckBluetoothPermission()
		{
			PermissionStatus status = PermissionStatus.Unknown;

			status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();

			if (status != PermissionStatus.Granted)
			{
				status = await Permissions.RequestAsync<Permissions.Bluetooth>();
			}

			if (status == PermissionStatus.Granted)
			{
				return true;
			}

			return false;
		}

		private async Task<bool> NetworkConnect(Template runningPage)
		{
			// Without stored credentials it fails before touching the driver's communication
			// object.
			if (NetworkCredentials == null)
			{
				return false;
			}
			App.HandHeldDriver.SetDeviceCommunication();
			App.HandHeldDriver.DeviceCommunication.StatusChanged += App.DeviceCommunication_StatusChanged;

			// Surrounding quote characters are stripped from the current SSID before comparing,
			// and a network join happens only when it differs from the stored one.
			if (RaltaVik._Xamarin.XamarinHelpers.PlatformHelper.CurrentSSID.Trim('"') != NetworkCredentials.Ssid)
			{
				if (!await RaltaVik._Xamarin.XamarinHelpers.TryConnectToHandHeldWifi(NetworkCredentials.Ssid, NetworkCredentials.Password))
				{
					return false;
				}
			}

			// The parsed address serves only as validation; Connect receives the raw Ip string.
			if (!System.Net.IPAddress.TryParse(NetworkCredentials.Ip, out System.Net.IPAddress? address))
			{
				throw new MissingFieldException("IP \"" + NetworkCredentials.Ip + "\" does not parse. ");
			}

			await runningPage.ShowPopup(App.Current.Translations.LinkingPopup);
			await App.HandHeldDriver.DeviceCommunication.Connect(NetworkCredentials.Ip, 2);

			if (!App.HandHeldDriver.DeviceCommunication.Connected)
			{
				App.HandHeldDriver.DeviceCommunication.Disconnect();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Any missing driver or link counts as not connected.
		/// </summary>
		public static bool IsConnected(RaltaVik.HandHeld.DeviceDriver handHeldDriver)
		{
			if (handHeldDriver == null || handHeldDriver.DeviceCommunication == null || !handHeldDriver.DeviceCommunication.Connected)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stamps LastUsed, drops older history entries with the same Name, and puts the device
		/// first. With ten entries and a new device, the insert makes eleven and the list is cut
		/// back to the newest ten. It then saves settings and sets it as the app's connected
		/// handheld.
		/// </summary>
		public static void Connected(HandHeldDevice device)
		{
			device.LastUsed = DateTime.Now;
			AppSettings.Current.ConnectHistory.RemoveAll(x => device.Name == x.Name);
			AppSettings.Current.ConnectHistory.Insert(0, device);
			// Set for every transport type, not only direct devices.
			AppSettings.Current.ConnectToLastDirect = device.Name;

			if (AppSettings.Current.ConnectHistory.Count > 10)
			{
				AppSettings.Current.ConnectHistory = AppSettings.Current.ConnectHistory.GetRange(0, 10);
			}
			AppSettings.Current.Save();

			App.ConnectedHandHeld = device;
		}
	}
}
