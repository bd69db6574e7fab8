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
            SaveSettingsOnDisappearing = true;
        } catch { }
        try
        {
            LogoImageBox.ImageReturned = (byte[] tmp) =>
            {
                AppSettings.Current.LogoImage = tmp;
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
            VoucherImageBox.ImageReturned = (byte[] tmp) =>
            {
                AppSettings.Current.VoucherImage = tmp;
                SaveSettingsOnDisappearing = true;
            };
        } catch { }
        
        // Stopping Distance
        ShowStoppingDistanceSwitch.SelectedSide =
            App.Current.Settings.Workshop.ShowStoppingDistanceGraphic
            ? SwitchButtonView.SwitchSide.Left
            : SwitchButtonView.SwitchSide.Right;
        ShowStoppingDistanceSwitch.SelectedSideChanged += (o, e) =>
        {
            App.Current.Settings.Workshop.ShowStoppingDistanceGraphic =
                e.SelectedSide == SwitchButtonView.SwitchSide.Left;
        };
    }
}
