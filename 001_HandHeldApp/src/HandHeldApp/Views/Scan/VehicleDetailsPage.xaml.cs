/*
 * Shows the plate picture of the shared App.WorkingScan, writes any returned picture back to it
 * and calls Touch, then opens ShowScanPage when the tick button is tapped.
 */
using HandHeldApp.Helpers;

namespace HandHeldApp.Views;

public partial class VehicleDetailsPage : Template
{
    public VehicleDetailsPage() : base(false)
    {
        InitializeComponent();

        VehiclePicture.Value = App.WorkingScan.PlateImage;
        VehiclePicture.ImageReturned = delegate(byte[] picture)
        {
            App.WorkingScan.PlateImage = picture;
            App.WorkingScan.Touch();
        };
        TickButton.AddTappedEvent(async delegate
        {
            await PageExtensions.Push(new ShowScanPage());
        });
    }
}
