/*
 * Lets the user choose, for each tyre season, the tread depth that triggers an advisory and the
 * depth that counts as a fail. The constructor fills both pickers with the metric or imperial
 * list, chosen by the workshop's tread depth unit, hooks their unfocus handlers and then shows the
 * stored season. ToSummer and ToWinter set the shared season in AppSettings, swap the button
 * images and preselect the picker entries that match the stored thresholds. When a picker loses
 * focus, its entry is parsed back into a number and written to the threshold of whichever season
 * is current at that moment.
 */
using HandHeldApp.Helpers;
using LanneVia;
using RaltaVik;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views;

public partial class ThresholdPage : Template
{
    public ThresholdPage() : base(false)
    {
        InitializeComponent();
        try
        {
            BindingContext = App.Current;
            // Both pickers get the same generic list, so the advisory and fail pickers offer the
            // same range of values.
            AdvisoryPicker.ItemsSource = ApiSettings.Workshop.TreadDepthUnit == MeasurementUnits.Imperial ? GenericImperial : GenericMetric;
            FailPicker.ItemsSource = ApiSettings.Workshop.TreadDepthUnit == MeasurementUnits.Imperial ? GenericImperial : GenericMetric;
            // The handlers are attached before the season is first shown, so the preselection
            // below is already in place when the user first leaves a picker.
            AdvisoryPicker.Unfocused += AdvisoryPicker_Unfocused;
            FailPicker.Unfocused += FailPicker_Unfocused;
            SVGs();
            SummerButton.AddTappedEvent((o, e) => ToSummer(), 1);
            WinterButton.AddTappedEvent((o, e) => ToWinter(), 1);
            // Any season other than Winter falls through to summer.
            if(AppSettings.Current.SelectedSeason == TyreSeason.Winter)
            {
                ToWinter();
            }
            else
            {
                ToSummer();
            }
        }
        catch(Exception ex)
        {
            ex.Log();
        }
    }
    void ToSummer()
    {
        try
        {
            AppSettings.Current.SelectedSeason = TyreSeason.Summer;
            SummerButtonImage = SummerSelected;
            WinterButtonImage = WinterNotSelected;
            SeasonLabel.Text = App.Current.Translations.Threshold.Summer;
            // The "0.0" format follows the current culture, so a comma decimal is turned into a
            // dot to match the list text; for example 1.6 formats as "1,6" and becomes "1.6",
            // which matches "1.6mm" or "1.6mm  2/32inch".
            var failThreshold = FailPicker.Items.FirstOrDefault(x => x.StartsWith($"{ApiSettings.Workshop.TreadDepthFailThresholdSummer:0.0}".Replace(",", ".")));
            // If no entry matches, such as 1.7 against the imperial list, the first entry is shown
            // instead. Setting SelectedItem here does not write to ApiSettings; only the unfocus
            // handlers do that.
            FailPicker.SelectedItem = string.IsNullOrWhiteSpace(failThreshold) ? FailPicker.Items.First() : failThreshold;
            var advisoryThreshold = AdvisoryPicker.Items.FirstOrDefault(x => x.StartsWith($"{ApiSettings.Workshop.TreadDepthWarningThresholdSummer:0.0}".Replace(",", ".")));
            AdvisoryPicker.SelectedItem = string.IsNullOrWhiteSpace(advisoryThreshold) ? AdvisoryPicker.Items.First() : advisoryThreshold;
            SaveSettingsOnDisappearing = true;
        }
        catch (Exception ex)
        {
            ex.Log();
        }
    }
    /// <summary>
    /// Mirrors ToSummer, but uses the winter thresholds and images.
    /// </summary>
    void ToWinter()
    {
        try
        {
            AppSettings.Current.SelectedSeason = TyreSeason.Winter;
            SummerButtonImage = SummerNotSelected;
            WinterButtonImage = WinterSelected;
            SeasonLabel.Text = App.Current.Translations.Threshold.Winter;
            var failThreshold = FailPicker.Items.FirstOrDefault(x => x.StartsWith($"{ApiSettings.Workshop.TreadDepthFailThresholdWinter:0.0}".Replace(",", ".")));
            FailPicker.SelectedItem = string.IsNullOrWhiteSpace(failThreshold) ? FailPicker.Items.First() : failThreshold;
            var advisoryThreshold = AdvisoryPicker.Items.FirstOrDefault(x => x.StartsWith($"{ApiSettings.Workshop.TreadDepthWarningThresholdWinter:0.0}".Replace(",", ".")));
            AdvisoryPicker.SelectedItem = string.IsNullOrWhiteSpace(advisoryThreshold) ? AdvisoryPicker.Items.First() : advisoryThreshold;
            SaveSettingsOnDisappearing = true;
        }
        catch (Exception ex)
        {
            ex.Log();
        }
    }
    void FailPicker_Unfocused(object sender, FocusEventArgs e)
    {
        try
        {
            // The first three characters are always the millimetre value, for example "2.4" from
            // "2.4mm  3/32inch". These are parsed with the invariant culture so the dot reads as a
            // decimal point. If parsing fails, the stored threshold stays unchanged.
            if (double.TryParse((FailPicker.SelectedItem as string).Substring(0, 3), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var threshold))
            {
                if (AppSettings.Current.SelectedSeason == TyreSeason.Summer)
                {
                    ApiSettings.Workshop.TreadDepthFailThresholdSummer = threshold;
                }
                else
                {
                    ApiSettings.Workshop.TreadDepthFailThresholdWinter = threshold;
                }
                SaveSettingsOnDisappearing = true;
            }
        }
        catch(Exception ex)
        {
            ex.Log();
        }
    }
    /// <summary>
    /// Same parse as the fail handler, but the result goes to the warning threshold of the current
    /// season.
    /// </summary>
    void AdvisoryPicker_Unfocused(object sender, FocusEventArgs e)
    {
        try
        {
            if (double.TryParse((AdvisoryPicker.SelectedItem as string).Substring(0, 3), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var threshold))
            {
                if (AppSettings.Current.SelectedSeason == TyreSeason.Summer)
                {
                    ApiSettings.Workshop.TreadDepthWarningThresholdSummer = threshold;
                }
                else
                {
                    ApiSettings.Workshop.TreadDepthWarningThresholdWinter = threshold;
                }
                SaveSettingsOnDisappearing = true;
            }
        }
        catch (Exception ex)
        {
            ex.Log();
        }
    }
    /// <summary>
    /// Image paths that ToSummer and ToWinter assign to the two bindable image properties.
    /// </summary>
    static string SummerSelected = "Settings/summer_blue.svg";
    static string SummerNotSelected = "Settings/summer_gray.svg";
    static string WinterSelected = "Settings/winter_blue.svg";
    static string WinterNotSelected = "Settings/winter_gray.svg";
    /// <summary>
    /// Sets the four image paths to the same values they were initialised with.
    /// </summary>
    public static void SVGs()
    {
        try
        {
            SummerSelected = "Settings/summer_blue.svg";
            SummerNotSelected = "Settings/summer_gray.svg";
            WinterSelected = "Settings/winter_blue.svg";
            WinterNotSelected = "Settings/winter_gray.svg";
        }
        catch (Exception ex)
        {
            ex.Log();
        }
    }

    /// <summary>
    /// The defaults show summer as selected and winter as not selected, so the buttons look right
    /// before ToSummer or ToWinter runs.
    /// </summary>
    public static BindableProperty SummerButtonImageProperty = BindableProperty.Create(nameof(SummerButtonImage), typeof(string), typeof(ThresholdPage), "Settings/summer_blue.svg", BindingMode.OneWay);
    public string SummerButtonImage
    {
        get { return (string)GetValue(SummerButtonImageProperty); }
        set { SetValue(SummerButtonImageProperty, value); }
    }
    public static BindableProperty WinterButtonImageProperty = BindableProperty.Create(nameof(WinterButtonImage), typeof(string), typeof(ThresholdPage), "Settings/winter_gray.svg", BindingMode.OneWay);
    public string WinterButtonImage
    {
        get { return (string)GetValue(WinterButtonImageProperty); }
        set { SetValue(WinterButtonImageProperty, value); }
    }
    /// <summary>
    /// Runs from 5.0mm down to 1.0mm in 0.1 steps, 41 entries. Each entry starts with a
    /// three-character number, which both the StartsWith lookup and the Substring parse depend on.
    /// </summary>
    public List<string> GenericMetric = new List<string>()
    {
        "5.0mm",
        "4.9mm",
        "4.8mm",
        "4.7mm",
        "4.6mm",
        "4.5mm",
        "4.4mm",
        "4.3mm",
        "4.2mm",
        "4.1mm",
        "4.0mm",
        "3.9mm",
        "3.8mm",
        "3.7mm",
        "3.6mm",
        "3.5mm",
        "3.4mm",
        "3.3mm",
        "3.2mm",
        "3.1mm",
        "3.0mm",
        "2.9mm",
        "2.8mm",
        "2.7mm",
        "2.6mm",
        "2.5mm",
        "2.4mm",
        "2.3mm",
        "2.2mm",
        "2.1mm",
        "2.0mm",
        "1.9mm",
        "1.8mm",
        "1.7mm",
        "1.6mm",
        "1.5mm",
        "1.4mm",
        "1.3mm",
        "1.2mm",
        "1.1mm",
        "1.0mm"
    };
    /// <summary>
    /// Each entry pairs a millimetre value with its 32nds-of-an-inch step. Because the text starts
    /// with the millimetre value, the threshold is stored in millimetres even when the workshop
    /// uses imperial units.
    /// </summary>
    public List<string> GenericImperial = new List<string>()
    {
        "4.8mm  6/32inch",
        "4.0mm  5/32inch",
        "3.2mm  4/32inch",
        "2.4mm  3/32inch",
        "1.6mm  2/32inch"
    };
    /// <summary>
    /// Covers 5.0mm down to 2.0mm in the same three-character-prefix format, so the same parse
    /// would work on it.
    /// </summary>
    public List<string> AdvisoryMetric = new List<string>()
    {
        "5.0mm",
        "4.9mm",
        "4.8mm",
        "4.7mm",
        "4.6mm",
        "4.5mm",
        "4.4mm",
        "4.3mm",
        "4.2mm",
        "4.1mm",
        "4.0mm",
        "3.9mm",
        "3.8mm",
        "3.7mm",
        "3.6mm",
        "3.5mm",
        "3.4mm",
        "3.3mm",
        "3.2mm",
        "3.1mm",
        "3.0mm",
        "2.9mm",
        "2.8mm",
        "2.7mm",
        "2.6mm",
        "2.5mm",
        "2.4mm",
        "2.3mm",
        "2.2mm",
        "2.1mm",
        "2.0mm"
    };
    /// <summary>
    /// Covers the imperial steps from 6/32 to 3/32 inch, each led by its millimetre value.
    /// </summary>
    public List<string> AdvisoryImperial = new List<string>()
    {
        "4.8mm  6/32inch",
        "4.0mm  5/32inch",
        "3.2mm  4/32inch",
        "2.4mm  3/32inch"
    };
    /// <summary>
    /// Covers 3.0mm down to 1.0mm in 0.1 steps, in the same prefix format.
    /// </summary>
    public List<string> FailMetric = new List<string>()
    {
        "3.0mm",
        "2.9mm",
        "2.8mm",
        "2.7mm",
        "2.6mm",
        "2.5mm",
        "2.4mm",
        "2.3mm",
        "2.2mm",
        "2.1mm",
        "2.0mm",
        "1.9mm",
        "1.8mm",
        "1.7mm",
        "1.6mm",
        "1.5mm",
        "1.4mm",
        "1.3mm",
        "1.2mm",
        "1.1mm",
        "1.0mm"
    };
    /// <summary>
    /// Holds only the 3/32 and 2/32 inch steps, each led by its millimetre value.
    /// </summary>
    public List<string> FailImperial = new List<string>()
    {
        "2.4mm  3/32inch",
        "1.6mm  2/32inch"
    };
}
