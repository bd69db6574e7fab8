/*
 * Binds two image pickers and a two-sided switch on the report settings page to stored settings.
 * Images load from AppSettings.Current and flow back through ImageReturned callbacks that set
 * SaveSettingsOnDisappearing, while the switch reads and writes App.Current.Settings.Workshop.
 */
using HandHeldApp.Controls;

namespace HandHeldApp.Views;

public partial class ReportSettingsPage : Template
{
    public ReportSettingsPage() : base(false)
    {
        InitializeComponent();
        
        // Logo Image
        try
        {
            LogoImageBox.Value = AppSettings.Current.LogoImage;
            // Reached only if loading the stored logo did not throw; any exception is swallowed
            // and the page still opens.
            SaveSettingsOnDisappearing = true;
        } catch { }
        try
        {
            LogoImageBox.ImageReturned = (byte[] image) =>
            {
                AppSettings.Current.LogoImage = image;
                SaveSettingsOnDisappearing = true;
            };
        } catch { }
        
        // Voucher Image
        try
        {
            VoucherImageBox.Value = AppSettings.Current.VoucherImage;
            SaveSettingsOnDisappearing = true;
        } catch { }
        try
        {
            VoucherImageBox.ImageReturned = (byte[] image) =>
            {
                AppSettings.Current.VoucherImage = image;
                SaveSettingsOnDisappearing = true;
            };
        } catch { }
        
        // Stopping Distance
        ShowStoppingDistanceSwitch.SelectedSide =
            App.Current.Settings.Workshop.ShowStoppingDistanceGraphic
            ? SwitchButtonView.SwitchSide.Left
            : SwitchButtonView.SwitchSide.Right;
        // Left means shown: picking Left stores true and Right stores false, mirroring the initial
        // mapping above.
        ShowStoppingDistanceSwitch.SelectedSideChanged += (o, e) =>
        {
            App.Current.Settings.Workshop.ShowStoppingDistanceGraphic =
                e.SelectedSide == SwitchButtonView.SwitchSide.Left;
        };
    }
}
