/*
 * Drives a vehicle registration screen. The constructor wires the tap handlers, starts a fresh
 * App.WorkingScan and shows a trimmed app version. Each time the page appears, it waits for the
 * static initiatedSystem flag, then fills the tyre layout list, the user name, the handheld name,
 * the battery level and the connection ring. Taps open the login page, read a Code39 barcode into
 * the plate entry, capture a plate photo, or run a full scan with the chosen tyre count. The
 * handlers write into App.WorkingScan, which the constructor replaces.
 */
using BarcodeScanning;
using HandHeldApp.Helpers;
using HandHeldApp.Models;
using HandHeldApp.Services;
using RaltaVik;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views;

public partial class RegistrationPage : Template
{
    /// <summary>
    /// The Appearing handler polls this every 100 ms and fills nothing until code elsewhere sets it
    /// to true.
    /// </summary>
    public static bool initiatedSystem = false;

    private const string NA = "N/A";
    private const string suffix = "_tyres.svg";
    private const string prefix = "vehicle_type_";

    /// <summary>
    /// Stops overlapping runs of the async Appearing handler; its finally block clears it again.
    /// </summary>
    bool appearing = false;

    /// <summary>
    /// The first entry is selected on appearing, so the 4-tyre layout is the default.
    /// </summary>
    readonly List<TyreLayout> TyreList = new()
    {
        new TyreLayout(4, prefix + "4" + suffix),
        new TyreLayout(6, prefix + "6" + suffix),
        new TyreLayout(2, prefix + "2" + suffix),
        new TyreLayout(1, prefix + "1" + suffix)
    };

    private static string? grayRing;
    private static string GrayRing
    {
        get
        {
            grayRing ??= "GrayRing.svg";
            return grayRing;
        }
    }


    private static string? greenRing;
    private static string GreenRing
    {
        get
        {
            greenRing ??= "green_ring.svg";
            return greenRing;
        }
    }


    public RegistrationPage() : base(true)
    {
        InitializeComponent();
        try
        {
            AddTapEvents();

            App.WorkingScan = new LanneVia.Scan();

            string version = App.Current!.Version;
            string masterVersion = "11.53.";

            // Only versions with this prefix are trimmed. For example, "11.53.7 (2)" becomes "7
            // (2)", "(" is found at index 2, and Remove(2) leaves "7 " with its trailing space.
            // Any other version is shown whole.
            if (version.StartsWith(masterVersion))
            {
                version = version.Remove(0, masterVersion.Length);
                int pos = version.IndexOf("(");
                if (pos > 0)
                    version = version.Remove(pos);
            }

            RegAppVersion.Text = $"v{version}";
        }
        catch (Exception ex)
        {
            ex.Log();
        }

        this.Appearing += RegistrationPage_Appearing;
    }


    private async void RegistrationPage_Appearing(object? sender, EventArgs e)
    {
        if (appearing)
            return;
        appearing = true;

        // The wait has no timeout, so it continues while the flag stays false.
        while (!initiatedSystem)
        {
            await Task.Delay(100);
        }
        RegistrationPage.UpdateStatusBarBackgroundColor();

        try
        {

            TyreLayouts.ItemsSource = TyreList;
            TyreLayouts.SelectedItem = TyreList[0];
            RefreshUploadCount();
            ShowStatusBar = false;
            try
            {
                // This inner try swallows errors, so a missing credential or translation does not
                // stop the handheld fields below from being filled.
                RegLastUploadCountText.Text = ": " + LastUploadCount.ToString();

                if (!string.IsNullOrEmpty(ApiSettings.Credentials?.Cookie))
                {
                    TmUser.Text = App.Current!.Settings.Credentials!.LoginUser;
                }
                else
                {
                    TmUser.Text = App.Current!.Translations.ConnectMode.LoginToLanneVia;
                }

            }
            catch
            {
            }

            if (App.ConnectedHandHeld != null)
            {
                RegHHName.Text = App.ConnectedHandHeld.Name;

                // Only readings from 1 to 100 are shown as a percentage; 0, negatives and anything
                // above 100 show N/A.
                RegBatteryPercentage.Text = (LastBattery <= 100 && LastBattery > 0) ? LastBattery.ToString() + "%" : RegistrationPage.NA;

                ConnectedRing.Source = GreenRing;
            }
            else
            {
                RegHHName.Text = RegistrationPage.NA;
                RegBatteryPercentage.Text = RegistrationPage.NA;
                ConnectedRing.Source = GrayRing;
            }
        }
        catch (Exception ex)
        {
            ex.Log();
        }
        finally
        {
            appearing = false;
        }
    }

    void AddTapEvents()
    {
        TmButton.AddTappedEvent(async (object? o, EventArgs e) => await PageExtensions.Push(new LanneviaLoginPage()));

        TmUserButton.AddTappedEvent(async (object? o, EventArgs e) => await PageExtensions.Push(new LanneviaLoginPage()));

        BarcodeButton.AddTappedEvent(async (object? o, EventArgs e) =>
        {
            KeyboardHelper.DismissKeyboard();
            PlateEntry.Text = await App.CameraScanCode(BarcodeFormats.Code39);
        });

        TickButton.AddTappedEvent(async (object? o, EventArgs e) =>
        {
            try
            {
                await ShowPopup(App.Current!.Translations.ProcessingPopup);

                KeyboardHelper.DismissKeyboard();
                // The plate is upper-cased; an entry whose Text is null leaves VRN null.
                App.WorkingScan.Vehicle.VRN = PlateEntry.Text?.ToUpper();
                await App.FullScan(GetTyreSetup());
            }
            catch (Exception)
            {
                // Any exception from the full scan sends the app back to its first page, and the
                // popup is still closed in finally.
                App.FirstPage();
            }
            finally
            {
                ClosePopup();
            }
        });

        CameraButton.AddTappedEvent(async (object? o, EventArgs e) =>
        {
            try
            {
                KeyboardHelper.DismissKeyboard();
                await ShowPopup(App.Current!.Translations.ProcessingPopup);
                App.WorkingScan.PlateImage = await App.TakePicture();
                // The early return on a missing photo still runs finally, which closes the popup.
                if (App.WorkingScan.PlateImage is null)
                    return;


                App.WorkingScan.Touch();
                App.WorkingScan.Vehicle.VRN = PlateEntry.Text?.ToUpper();
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                ex.Log();
            }
            finally
            {
                ClosePopup();
            }
        });
    }

    /// <summary>
    /// Falls back to 4 when nothing is selected, when the selection is not a TyreLayout, or when
    /// reading it throws.
    /// </summary>
    int GetTyreSetup()
    {
        try
        {
            if (TyreLayouts.SelectedItem == null)
                return 4;

            if (TyreLayouts.SelectedItem is not TyreLayout)
                return 4;

            var item = TyreLayouts.SelectedItem as TyreLayout;

            return item!.ScanType;
        }
        catch 
        {
            return 4;
        }
    }

    private void Tyres_ItemSelected(object? sender, SelectedItemChangedEventArgs e)
    {
        // Clears every layout first, so at most one is marked Selected. This assumes ItemsSource
        // is the List<TyreLayout> set on appearing.
        foreach (var item in (TyreLayouts.ItemsSource as List<TyreLayout>)!)
        {
            item.Selected = false;
        }

        if (e.SelectedItem != null)
        {
            var selectedRecord = e.SelectedItem as TyreLayout;
            selectedRecord!.Selected = true;
        }

        KeyboardHelper.DismissKeyboard();
    }

    private void OnPageTapped(object? sender, TappedEventArgs e)
    {
        KeyboardHelper.DismissKeyboard();
    }

}
