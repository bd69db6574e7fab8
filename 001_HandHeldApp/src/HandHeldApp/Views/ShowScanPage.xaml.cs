using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views;

/// <summary>Overview of App.WorkingScan: one TyreScanView per tyre (a tap rescans it), and the way on to
/// the vehicle's details, the report, the upload and the history</summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ShowScanPage : Template
{
    public ShowScanPage() : base(false)
    {
        InitializeComponent();

        // front to rear, left before right, so the rows follow the vehicle
        var tyres = App.WorkingScan.Tyres.OrderBy(t => t.Axle).ThenBy(t => t.Hub).ThenBy(t => t.Index).ToList();
        // Two tyres per row: i % 2 picks the column and i / 2 the row. A new 200-high row is added
        // at each even i, before that row's first tyre, so 5 tyres give 3 rows with only the left
        // cell of the last one filled.
        for (int i = 0; i < tyres.Count; i++)
        {
            if (i % 2 == 0)
                TyresHolder.RowDefinitions.Add(new RowDefinition { Height = new GridLength(200) });
            TyresHolder.Add(new TyreScanView(tyres[i]), i % 2, i / 2);
        }

        try
        {
            // keeps in the scan's file what VehicleDetailsPage changed
            App.WorkingScan.Save();
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }

        // LanneviaLoginPage lets go of App.WorkingScan: back on the overview, it is this scan again
        var scan = App.WorkingScan;
        // The scan is captured once here, and ??= puts it back only when it was cleared; it never
        // replaces another scan set in the meantime.
        Appearing += (s, e) => App.WorkingScan ??= scan;

        AddTapEvents();
    }

    private void AddTapEvents()
    {
        VehicleDetailsButton.AddTappedEvent(async (s, e) =>
        {
            await PageExtensions.Push(new VehicleDetailsPage());
        });

        ReportButton.AddTappedEvent(async (s, e) =>
        {
            await ShowPopup(App.Current.Translations.ProcessingPopup);
            // The popup is closed in finally, so a failed report still frees the page; the failure
            // is only logged.
            try
            {
                await App.PrintReport();
            }
            catch (Exception ex) { XamarinHelpers.Log(ex); }
            finally { ClosePopup(); }
        });

        UploadButton.AddTappedEvent(async (s, e) =>
        {
            await PageExtensions.Push(new LanneviaLoginPage());
        });

        HistoryButton.AddTappedEvent(async (s, e) =>
        {
            await PageExtensions.Push(new HistoryPage());
        });
    }
}
