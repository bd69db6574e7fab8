/*
 * Builds a tappable card for one tyre: a position label, one coloured tread-depth label per
 * reading, warning and feature icons, and a rendered tyre image. The constructor that takes a tyre
 * fills every part of the card once and stores the tyre. A tap then hands that stored tyre to
 * App.StartScan.
 */
using BarcodeScanning;
using FFImageLoading.Maui;
using FFImageLoading.Svg.Maui;
using HandHeldApp.Controls;
using Microsoft.Maui.Controls;
using LanneVia;
using RaltaVik;

namespace HandHeldApp.Controls;

public partial class TyreScanView : ContentView
{
    private Tyre tyreData;

    public TyreScanView()
    {
        InitializeComponent();


    }
    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so PositionText and the other named
    /// elements exist before they are filled.
    /// </summary>
    public TyreScanView(Tyre tyre)
        : this()
    {
        tyreData = tyre;
        PositionText.Text = tyre.Placement + App.UnitText();
        DisplayResults(tyre);
        DisplayRender(tyre);

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTappedView;
        GestureRecognizers.Add(tap);
    }

    private void OnTappedView(object sender, TappedEventArgs e)
    {
       App.StartScan(tyreData, false);
    }

    private void DisplayResults(Tyre tyre)
    {
        ResultsHolder.Children.Clear();
        foreach (var reading in tyre.RenderBasedDepths)
        {
            // Each reading starts as fail and is raised to pass or advisory by the season's two
            // thresholds. For example, with a warning threshold of 3 and a fail threshold of 1.6,
            // a reading of 2.0 is advisory. Seasons other than summer and winter always stay at
            // the fail colour.
            var color = App.FailColor;
            if (tyre.Meta.Season == TyreSeason.Summer)
            {
                if (reading >= ApiSettings.Workshop.TreadDepthWarningThresholdSummer)
                    color = App.PassColor;
                else if (reading >= ApiSettings.Workshop.TreadDepthFailThresholdSummer)
                    color = App.AdvisoryColor;
            }
            else if (tyre.Meta.Season == TyreSeason.Winter)
            {
                if (reading >= ApiSettings.Workshop.TreadDepthWarningThresholdWinter)
                    color = App.PassColor;
                else if (reading >= ApiSettings.Workshop.TreadDepthFailThresholdWinter)
                    color = App.AdvisoryColor;
            }

            ResultsHolder.Children.Add(new Label
            {
                Text = RaltaVikHelpers.TreadDepthUnit(reading, 1, true),
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                TextColor = color
            }) ;
        }

        Features.Children.Clear();
        // At most one of these three icons is shown, and misalignment wins. For inflation, a
        // positive value shows high pressure, a negative value shows low pressure, and zero shows
        // neither.
        if (tyre.Misalignment > 0)
            Features.Children.Add(new SvgCachedImage { Source = "warnings/miss_alignment_warning.svg", HeightRequest = 20, WidthRequest = 20 });
        else if (tyre.Inflation > 0)
            Features.Children.Add(new SvgCachedImage { Source = "warnings/high_pressure_warning.svg", HeightRequest = 20, WidthRequest = 20 });
        else if (tyre.Inflation < 0)
            Features.Children.Add(new SvgCachedImage { Source = "warnings/low_pressure_warning.svg", HeightRequest = 20, WidthRequest = 20 });
        // The comment, photo and winter icons do not depend on each other and are added after any
        // warning icon.
        if (!string.IsNullOrWhiteSpace(tyre.Meta.Comments))
            Features.Children.Add(new SvgCachedImage { Source = "scan/comment_blue.svg", HeightRequest = 20, WidthRequest = 20 });
        if (tyre.Picture != null)
            Features.Children.Add(new SvgCachedImage { Source = "scan/camera_blue.svg", HeightRequest = 20, WidthRequest = 20 });
        if (tyre.Meta.Season == TyreSeason.Winter)
            Features.Children.Add(new SvgCachedImage { Source = "scan/winter_gray.svg", HeightRequest = 20, WidthRequest = 20 });
    }

    private void DisplayRender(Tyre tyre)
    {
        // When there is no render, the image keeps its current source. The stream factory calls
        // GetRender again each time the image loads.
        if (tyre.GetRender(false) != null)
            ImageHolder.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(tyre.GetRender(false)));
    }
}
