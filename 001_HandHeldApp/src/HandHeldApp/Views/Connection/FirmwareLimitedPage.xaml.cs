/*
 * Queries the handheld driver's battery on a background thread each time the page appears, and
 * offers two exits: back to the root page, or back to root and then on to a new SystemInfoPage.
 */
namespace HandHeldApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FirmwareLimitedPage : Template
{
    public FirmwareLimitedPage()
        : base(true)
    {
        InitializeComponent();
        Appearing += FirmwareLimitedPage_Appearing;
    }

    private async void FirmwareLimitedPage_Appearing(object sender, EventArgs e)
    {
        // The result is discarded; Task.Run keeps the driver call off the UI thread.
        await Task.Run(() => App.HandHeldDriver.GetBattery());
    }

    public async void Cancel_Clicked(object sender = null, EventArgs e = null)
    {
        await App.Navigation.PopToRootAsync();
    }

    public async void Update_Clicked(object sender = null, EventArgs e = null)
    {
        // Popping to root first means SystemInfoPage is pushed directly above the root page.
        await App.Navigation.PopToRootAsync(false);
        await new SystemInfoPage().Push();
    }
}
