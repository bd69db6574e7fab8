/*
 * Shows one tyre's scan and its results, and lets the user edit that tyre's details. The
 * constructor fills the details popup, then either starts a new scan or redisplays stored results.
 * A new scan runs this chain: StartNewScan shows the scanning grid, PrepareToScan picks a position
 * diagram on the main thread, the handheld driver scans on a worker thread, and Scanned calls
 * DisplayResults and then waits for a device button. DisplayResults draws the render and colours
 * each depth against season thresholds, or shows an issue message. The season switch and the
 * popup's OK handler both write into CurrentTyre.Meta, and the diagram path fields are static, so
 * every instance shares them.
 */
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using HandHeldApp.Translations;
using LanneVia;
using System;
using Microsoft.Maui.Controls.Xaml;
using RaltaVik;
using RaltaVik._Xamarin;
using static RaltaVik.HandHeld.DeviceDriver;
using Microsoft.Maui.Controls;
using System.IO;
using System.Threading.Tasks;


namespace HandHeldApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TyreScanPage : Template
{
    /// <summary>
    /// Static, so the four car diagram paths are assigned once per process by the first four-tyre
    /// PrepareToScan; until then FL, FR, RL and RR are null.
    /// </summary>
    private static bool loadImages = true;

    /// <summary>
    /// Works the same way as loadImages, but for the six van diagram paths.
    /// </summary>
    private static bool loadVanImages = true;

    /// <summary>
    /// Two-way bindable diagram path. PrepareToScan sets it from the tyre's position, and
    /// DisplayResults blanks it to an empty string once results are shown.
    /// </summary>
    public static BindableProperty CarBackgroundImageProperty =
        BindableProperty.Create(nameof(CarBackgroundImage), typeof(string), typeof(TyreScanPage), string.Empty,
                BindingMode.TwoWay);

    public string CarBackgroundImage
    {
        get => (string)GetValue(CarBackgroundImageProperty);
        set => SetValue(CarBackgroundImageProperty, value);
    }

    /// <summary>
    /// Path of the warning image shown in the Issue element when the tyre reports misalignment or
    /// abnormal inflation.
    /// </summary>
    public static BindableProperty IssueImageProperty =
        BindableProperty.Create(nameof(IssueImage), typeof(string), typeof(TyreScanPage), string.Empty,
            BindingMode.TwoWay);

    public string IssueImage
    {
        get => (string)GetValue(IssueImageProperty);
        set => SetValue(IssueImageProperty, value);
    }

    /// <summary>
    /// Car diagram paths, filled lazily inside PrepareToScan.
    /// </summary>
    private static string FL;

    private static string FR;

    private static string RL;

    private static string RR;

    /// <summary>
    /// Van diagram paths. The IRL and IRR fields hold the inner rear wheels.
    /// </summary>
    private static string VanFL;

    private static string VanFR;

    private static string VanRL;

    private static string VanRR;

    private static string VanIRL;

    private static string VanIRR;

    /// <summary>
    /// Shown in ImageHolder in place of a render when the scan reports a problem.
    /// </summary>
    private static string TooFastImage = "scan/too_fast.png";

    private static string TooLittleDataImage = "scan/too_little.png";

    private static string ScanProblemRescanImage = "scan/scan_problem_rescan.png";
    /// <summary>
    /// Null when the parameterless constructor is used, which is why SeasonSwitch_Toggled checks it
    /// before use.
    /// </summary>
    private readonly Tyre CurrentTyre;

    public Translation Translations => App.Current.Translations;

    /// <summary>
    /// Sets neither BindingContext nor a tyre, so the handlers that use CurrentTyre are not wired
    /// here.
    /// </summary>
    public TyreScanPage() : base(false)
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set false while the constructor sets SeasonSwitch from a stored tyre's season. The Toggled
    /// handler then skips saving that tyre's season as the app-wide selected season.
    /// </summary>
    private bool saveSwitch = true;

    public TyreScanPage(Tyre tyre, bool newScan = true) : base(newScan)
    {
        InitializeComponent();

        // Binds the XAML to this page, so CarBackgroundImage, IssueImage and Translations resolve.
        BindingContext = this;

        CurrentTyre = tyre;

        PlusButton.AddTappedEvent(async (s, e) =>
        {
            TyreInfoPopup.IsVisible = true;
        });

        CommentButton.AddTappedEvent(async (s, e) =>
        {
            // The prompt is prefilled with the existing comments. Cancel or an empty entry leaves
            // the stored comments unchanged, so comments cannot be cleared from here.
            var commentResult = await DisplayPromptAsync((App.Current.Translations.TyreScan.TyreCommentsPrompt), "", "OK", "Cancel", null, -1, null, CurrentTyre.Meta.Comments);

            if (!string.IsNullOrEmpty(commentResult))
            {
                CurrentTyre.Meta.Comments = commentResult;
            }
        });

        RescanButton.AddTappedEvent((s, e) =>
        {
            StartNewScan();
        });

        TickButton.AddTappedEvent(async (s, e) =>
        {
            // Disables the button on the main thread and waits 50 ms before handing over to
            // App.ContinueScan. Nothing here re-enables it.
            try 
            { 
                XamarinHelpers.RunOnMainThread(() => { TickButton.IsEnabled = false; });

                await Task.Delay(50);

                App.ContinueScan();
            }
            catch (Exception ex) { XamarinHelpers.Log(ex); }
        });
        
        PhotographButton.AddTappedEvent(async (s, e) =>
        {
            try
            {
                // Stores the picture and calls Touch on the tyre. A failure is only logged.
                CurrentTyre.Picture = await App.TakePicture();
                CurrentTyre.Touch();
            }
            catch (Exception ex) { XamarinHelpers.Log(ex); }
        });

        try
        {
            // Kept in its own try so a missing working scan or vehicle leaves the plate blank
            // instead of skipping the setup below.
            try { PlateText.Text = App.WorkingScan.Vehicle.VRN; } catch { }
            PlacementText.Text = CurrentTyre.Placement + App.UnitText();

            // FillPopup must run before ShowMeta, because ShowMeta reads the manufacturer from the
            // picker that FillPopup selects.
            FillPopup();
            ShowMeta();

            if (newScan)
            {
                // Setting IsToggled fires SeasonSwitch_Toggled if the value changes; with
                // saveSwitch true that handler saves the setting again and copies the season onto
                // the tyre.
                SeasonSwitch.IsToggled = AppSettings.Current.SelectedSeason == TyreSeason.Winter;
                StartNewScan();
            }
            else
            {
                // The switch is guarded while it mirrors the stored tyre. Scanned() then uses its
                // default ignoreWaitButtonPress = true, so a Power press does not continue.
                saveSwitch = false;
                SeasonSwitch.IsToggled = CurrentTyre.Meta.Season == TyreSeason.Winter;
                saveSwitch = true;
                Scanned();
            }
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
    }

    /// <summary>
    /// Async void: exceptions never reach the caller and are only logged. The driver's StartScan
    /// runs on a worker thread and is awaited before the season is recorded and results are shown.
    /// Scanned(false) lets a Power press on the device continue to the next step.
    /// </summary>
    private async void StartNewScan()
    {
        try
        {
            XamarinHelpers.RunOnMainThread(() =>
            {
                ScanningGrid.IsVisible = true;
                ScannedGrid.IsVisible = false;
                Issue.IsVisible = false;
            });

            SetBackButton(true);

            await PrepareToScan();

            await Task.Run(() => App.HandHeldDriver.StartScan(CurrentTyre, false));

            // The season is taken from the switch after the scan completes, so a toggle made
            // during scanning is the one stored.
            CurrentTyre.Meta.Season = SeasonSwitch.IsToggled ? TyreSeason.Winter : TyreSeason.Summer;

            XamarinHelpers.RunOnMainThread(() => Scanned(false));
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
    }

    public void Clear()
    {
        // Removes the previous render and depth labels so a rescan starts blank.
        ImageHolder.Source = null;
        ResultsHolder.Children.Clear();
    }

    private Task<bool> PrepareToScan()
    {
        // The UI work is queued on the main thread, and this source completes when it finishes, so
        // StartNewScan can await it. The bool is false only if that work threw, and the caller
        // does not check it.
        var tcs = new TaskCompletionSource<bool>();
        XamarinHelpers.RunOnMainThread(() =>
        {
            try
            {
                Clear();

                // Four tyres: Axle 0 is front, Axle 1 is rear, Hub 1 is left and Hub 2 is right.
                // For example, Axle 1 with Hub 2 selects RR, "scan/rear_right.svg". A combination
                // that matches nothing leaves the previous background in place.
                if (App.WorkingScan.Tyres.Count == 4)
                {
                    if (loadImages)
                    {
                        FL = "scan/front_left.svg";
                        FR = "scan/front_right.svg";
                        RL = "scan/rear_left.svg";
                        RR = "scan/rear_right.svg";
                        loadImages = false;
                    }

                    if (CurrentTyre.Axle == 0 && CurrentTyre.Hub == 1)
                    {
                        CarBackgroundImage = FL;
                    }
                    else if (CurrentTyre.Axle == 0 && CurrentTyre.Hub == 2)
                    {
                        CarBackgroundImage = FR;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 1)
                    {
                        CarBackgroundImage = RL;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 2)
                    {
                        CarBackgroundImage = RR;
                    }

                }
                else if (App.WorkingScan.Tyres.Count == 6)
                {
                    if (loadVanImages)
                    {
                        VanFL = "scan/front_left_van.svg";
                        VanFR = "scan/front_right_van.svg";
                        VanRL = "scan/rear_outer_left_van.svg";
                        VanRR = "scan/rear_outer_right_van.svg";
                        VanIRL = "scan/rear_inner_left_van.svg";
                        VanIRR = "scan/rear_inner_right_van.svg";
                        loadVanImages = false;
                    }

                    if (CurrentTyre.Axle == 0 && CurrentTyre.Hub == 1)
                    {
                        CarBackgroundImage = VanFL;
                    }
                    else if (CurrentTyre.Axle == 0 && CurrentTyre.Hub == 2)
                    {
                        CarBackgroundImage = VanFR;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 1 && CurrentTyre.Index == 0)
                    {
                        CarBackgroundImage = VanRL;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 1 && CurrentTyre.Index == 1)
                    {
                        CarBackgroundImage = VanIRL;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 2 && CurrentTyre.Index == 0)
                    {
                        CarBackgroundImage = VanRR;
                    }
                    else if (CurrentTyre.Axle == 1 && CurrentTyre.Hub == 2 && CurrentTyre.Index == 1)
                    {
                        CarBackgroundImage = VanIRR;
                    }

                }
                else if (App.WorkingScan.Tyres.Count == 2)
                {
                    if (CurrentTyre.Hub == 1)
                    {
                        CarBackgroundImage = "scan/rear_outer_left_caravan.svg";
                    }
                    else if (CurrentTyre.Hub == 2)
                    {
                        CarBackgroundImage = "scan/rear_outer_right_caravan.svg";
                    }
                }
                else if (App.WorkingScan.Tyres.Count == 1)
                {
                    CarBackgroundImage = "scan/front_left.svg";
                }
                else
                {
                    // Any other tyre count shows no diagram.
                    CarBackgroundImage = null;
                }

                tcs.TrySetResult(true);
            }
            catch
            {
                tcs.TrySetResult(false);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Async void. Results are drawn first, then, if the device is connected, a worker thread waits
    /// up to 600000 ms (ten minutes) for a button. A Battery press starts a rescan whatever the
    /// flag says. Power continues only when ignoreWaitButtonPress is false.
    /// </summary>
    private async void Scanned(bool ignoreWaitButtonPress = true)
    {
        try
        {
            DisplayResults();

            if (HandHeldDevice.IsConnected(App.HandHeldDriver))
            {
                var buttonPress = await Task.Run(() => App.HandHeldDriver.WaitButtonPress(600000));

                if (buttonPress == ButtonPress.Battery)
                {
                    StartNewScan();
                }

                if (ignoreWaitButtonPress)
                {
                    return;
                }
                else if (buttonPress == ButtonPress.Power)
                {
                    App.ContinueScan();
                }
            }
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
    }

    /// <summary>
    /// Raised by user toggles and by the constructor's programmatic sets.
    /// </summary>
    private async void SeasonSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        try
        {
            var selectedSeason = SeasonSwitch.IsToggled ? TyreSeason.Winter : TyreSeason.Summer;

            // The guard itself is never cleared here; only the constructor's else branch turns it
            // off and back on.
            if (saveSwitch)
            {
                AppSettings.Current.SelectedSeason = selectedSeason;
                AppSettings.Current.Save();
                saveSwitch = true;
            }

            // Both early returns leave the method outright, so the re-render below happens only
            // for a tyre that already has raw data.
            if (CurrentTyre is null)
            { return; }

            CurrentTyre.Meta.Season = selectedSeason;

            if (CurrentTyre.Raw is null)
            { return; }

            // Clears the tyre's defects and calls FatRawReset so that DisplayResults below
            // re-renders the raw data for the new season.
            CurrentTyre.ClearDefects();
            CurrentTyre.FatRawReset();
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }

        try
        {
            // The processing popup covers the re-render and is closed in finally even if drawing
            // fails.
            await ShowPopup(App.Current.Translations.ProcessingPopup);

            Clear();
            DisplayResults();
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
        finally { ClosePopup(); }
    }

    /// <summary>
    /// Shows either the render with coloured depths or one advisory message. It never throws,
    /// because errors are only logged.
    /// </summary>
    private void DisplayResults()
    {
        try
        {
            ScanningGrid.IsVisible = false;
            ScannedGrid.IsVisible = true;
            CarBackgroundImage = string.Empty;
            Issue.IsVisible = false;

            if (CurrentTyre.ScanningIssue == ScanIssue.None)
            {
                // Calls GetRender(true) up to five times, with no delay, stopping early once it
                // returns non-null. This loop runs only when no scanning issue is reported.
                for (int idx = 0; idx < 5 && CurrentTyre.GetRender(true) is null; idx++) { }
            }

            // ScanningIssue is read again after those attempts, before choosing what to display.
            if (CurrentTyre.ScanningIssue == ScanIssue.None)
            {
                if (CurrentTyre.GetRender(remove: false) is not null)
                {
                    // The factory calls GetRender again each time the image source opens its
                    // stream.
                    ImageHolder.Source = ImageSource.FromStream(
                        () => new MemoryStream(CurrentTyre.GetRender(remove: false)));

                    if (CurrentTyre.Depths.Count > 0)
                    {
                        ResultsHolder.Children.Clear();

                        // Fewer than six depths use 24, otherwise 20, for both font size and
                        // spacing; for example, four grooves give 24-point labels 24 apart.
                        int size = CurrentTyre.Depths.Count < 6 ? 24 : 20;
                        ResultsHolder.Spacing = size;

                        // Labels come from RenderBasedDepths, although the count checks above use
                        // Depths.
                        foreach (var depth in CurrentTyre.RenderBasedDepths)
                        {
                            // Red by default. A depth at or above the warning threshold passes,
                            // and one at or above only the fail threshold is advisory. For
                            // example, with summer thresholds of 3 and 1.6, a depth of 2 is
                            // advisory and 1.5 fails. Equal values count as the better band.
                            var color = App.FailColor;
                            if (CurrentTyre.Meta.Season == TyreSeason.Summer)
                            {
                                if (depth >= ApiSettings.Workshop.TreadDepthWarningThresholdSummer)
                                {
                                    color = App.PassColor;
                                }
                                else if (depth >= ApiSettings.Workshop.TreadDepthFailThresholdSummer)
                                {
                                    color = App.AdvisoryColor;
                                }
                            }
                            else
                            {
                                if (depth >= ApiSettings.Workshop.TreadDepthWarningThresholdWinter)
                                {
                                    color = App.PassColor;
                                }
                                else if (depth >= ApiSettings.Workshop.TreadDepthFailThresholdWinter)
                                {
                                    color = App.AdvisoryColor;
                                }
                            }

                            ResultsHolder.Children.Add(new Label()
                            {
                                Text = depth.TreadDepthUnit(1, true),
                                FontAttributes = FontAttributes.Bold,
                                FontSize = size,
                                TextColor = color
                            });
                        }

                        // Only one warning is shown: misalignment wins over inflation. Positive
                        // inflation means high pressure and negative means low.
                        if (CurrentTyre.Misalignment > 0)
                        {
                            IssueImage = "warnings/miss_alignment_warning_blue_bkg.svg";
                            Issue.IsVisible = true;
                        }
                        else if (CurrentTyre.Inflation > 0)
                        {
                            IssueImage = "warnings/high_pressure_warning_blue_bkg.svg";
                            Issue.IsVisible = true;
                        }
                        else if (CurrentTyre.Inflation < 0)
                        {
                            IssueImage = "warnings/low_pressure_warning_blue_bkg.svg";
                            Issue.IsVisible = true;
                        }
                    }
                    else
                    {
                        // A render with no depths replaces the labels with this message.
                        WriteIssue(App.Current.Translations.TyreScan.NoDepthsFound);
                    }
                }
                else
                {
                    // Still no render after the retries, so the placeholder image is shown with a
                    // rescan message.
                    ImageHolder.Source = ScanProblemRescanImage;
                    WriteIssue(App.Current.Translations.TyreScan.ScanRenderProblemRescan);
                }
            }
            else if (CurrentTyre.ScanningIssue == ScanIssue.IncompleteDueToMoving)
            {
                ImageHolder.Source = TooFastImage;
                WriteIssue(App.Current.Translations.TyreScan.TooFastScanIssue);
            }
            else if (CurrentTyre.ScanningIssue == ScanIssue.TooLittleData)
            {
                ImageHolder.Source = TooLittleDataImage;
                WriteIssue(App.Current.Translations.TyreScan.TooLittleDataScanIssue);
            }
            else if (CurrentTyre.ScanningIssue == ScanIssue.TyreScanningIssue)
            {
                ImageHolder.Source = ScanProblemRescanImage;
                WriteIssue(App.Current.Translations.TyreScan.ScanDataProblemRescan);
            }
            else
            {
                ImageHolder.Source = ScanProblemRescanImage;
                WriteIssue(App.Current.Translations.TyreScan.ScanUnknownProblemRescan);
            }
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
    }

    /// <summary>
    /// Replaces whatever the results area holds with a single bold advisory-coloured label.
    /// </summary>
    private void WriteIssue(string text)
    {
        ResultsHolder.Children.Clear();

        ResultsHolder.Children.Add(new Label()
        {
            Text = text,
            FontAttributes = FontAttributes.Bold,
            FontSize = 24,
            TextColor = App.AdvisoryColor
        });
    }

    /// <summary>
    /// Numeric meta is converted to strings to match the picker items, and a null value gives a
    /// null selection. This runs only from the constructor.
    /// </summary>
    private void FillPopup()
    {
        TyreInfoDotCodeText.Text = CurrentTyre.Meta.DotCode ?? "";
        ManufacturerPicker.SelectedItem = CurrentTyre.Meta.Manufacturer;
        TyreWidthPicker.SelectedItem = CurrentTyre.Meta.Width?.ToString();
        TyreProfilePicker.SelectedItem = CurrentTyre.Meta.Profile?.ToString();
        TyreDiameterPicker.SelectedItem = CurrentTyre.Meta.Rim?.ToString();
        TyreSpeedRatingPicker.SelectedItem = CurrentTyre.Meta.Speed;
        TyreLoadIndexPicker.SelectedItem = CurrentTyre.Meta.LoadRating?.ToString();
    }

    /// <summary>
    /// The manufacturer is read from the picker, not from Meta, so the summary mirrors the popup's
    /// current selection.
    /// </summary>
    private void ShowMeta()
    {
        TyreManufacturerText.Text = ManufacturerPicker.SelectedItem?.ToString();
        TyreSizeText.Text = CurrentTyre.Meta.GetProfileString(" - ");
    }

    /// <summary>
    /// Closes the popup without writing anything to Meta. The controls keep their edited values,
    /// because FillPopup does not run again.
    /// </summary>
    private void TyreInfoCancelEvent(object sender, System.EventArgs e)
    {
        try
        {
            TyreInfoPopup.IsVisible = false;
            KeyboardHelper.DismissKeyboard();
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
    }

    /// <summary>
    /// Each field is written inside its own try, so one failing assignment does not stop the rest.
    /// Numeric fields change only when their selection parses, so a blank picker keeps the old
    /// value. DotCode and Manufacturer are always overwritten, with an empty code stored as null.
    /// </summary>
    private void TyreInfoOKEvent(object sender, System.EventArgs e)
    {
        try
        {
            try { CurrentTyre.Meta.DotCode = string.IsNullOrEmpty(TyreInfoDotCodeText.Text) ? null : TyreInfoDotCodeText.Text; } catch { }
            try { CurrentTyre.Meta.Manufacturer = ManufacturerPicker.SelectedItem?.ToString(); } catch { }
            try { if (double.TryParse(TyreWidthPicker.SelectedItem?.ToString(), out double width)) { CurrentTyre.Meta.Width = width; } } catch { }
            try { if (double.TryParse(TyreProfilePicker.SelectedItem?.ToString(), out double profile)) { CurrentTyre.Meta.Profile = profile; } } catch { }
            try { if (double.TryParse(TyreDiameterPicker.SelectedItem?.ToString(), out double diameter)) { CurrentTyre.Meta.Rim = diameter; } } catch { }
            try
            {
                // Only the first character, upper-cased, is stored: "vr" becomes "V". A null or
                // blank selection is stored unchanged.
                var speedRating = TyreSpeedRatingPicker.SelectedItem?.ToString();
                if (!string.IsNullOrWhiteSpace(speedRating))
                {
                    speedRating = speedRating.ToUpper().Substring(0, 1);
                }
                CurrentTyre.Meta.Speed = speedRating;
            }
            catch { }
            try { if (double.TryParse(TyreLoadIndexPicker.SelectedItem?.ToString(), out double index)) { CurrentTyre.Meta.LoadRating = index; } } catch { }

            // The first loop looks at every other tyre on the same axle, meaning a different hub
            // or index. A tyre counts as already filled if both it and this tyre have a speed
            // rating, or both have a manufacturer, or it has a non-zero width and this tyre's
            // width is not 0 (a null width here passes). If no such tyre exists, the second loop
            // copies manufacturer, size, load rating and speed, but not the DOT code, to every
            // other tyre on the axle. For example, this front-left tyre set to speed "H", with a
            // bare front-right tyre, fills in the front-right tyre.
            if (App.Current.Settings.CopyAcrossTyreOncePerAxle == YesNo.Yes)
            {
                var axle = CurrentTyre.Axle;
                var hub = CurrentTyre.Hub;
                var index = CurrentTyre.Index;

                var otherTyreHasDetails = false;
                for (int tyreLoop = 0; tyreLoop < App.WorkingScan.Tyres.Count; tyreLoop++)
                {
                    if (App.WorkingScan.Tyres[tyreLoop].Axle == axle)
                    {
                        if (App.WorkingScan.Tyres[tyreLoop].Hub != hub || App.WorkingScan.Tyres[tyreLoop].Index != index)
                        {
                            if (!otherTyreHasDetails && !string.IsNullOrEmpty(CurrentTyre.Meta.Speed) && !string.IsNullOrEmpty(App.WorkingScan.Tyres[tyreLoop].Meta.Speed))
                            {
                                otherTyreHasDetails = true;
                            }

                            if (!otherTyreHasDetails && CurrentTyre.Meta.Width != 0 && App.WorkingScan.Tyres[tyreLoop].Meta.Width != null && App.WorkingScan.Tyres[tyreLoop].Meta.Width != 0)
                            {
                                otherTyreHasDetails = true;
                            }

                            if (!otherTyreHasDetails && !string.IsNullOrEmpty(CurrentTyre.Meta.Manufacturer) && !string.IsNullOrEmpty(App.WorkingScan.Tyres[tyreLoop].Meta.Manufacturer))
                            {
                                otherTyreHasDetails = true;
                            }

                        }
                    }
                }

                if (!otherTyreHasDetails)
                {
                    for (int tyreLoop = 0; tyreLoop < App.WorkingScan.Tyres.Count; tyreLoop++)
                    {
                        if (App.WorkingScan.Tyres[tyreLoop].Axle == axle)
                        {
                            if (App.WorkingScan.Tyres[tyreLoop].Hub != hub || App.WorkingScan.Tyres[tyreLoop].Index != index)
                            {
                                App.WorkingScan.Tyres[tyreLoop].Meta.Manufacturer = CurrentTyre.Meta.Manufacturer;
                                App.WorkingScan.Tyres[tyreLoop].Meta.Width = CurrentTyre.Meta.Width;
                                App.WorkingScan.Tyres[tyreLoop].Meta.Profile = CurrentTyre.Meta.Profile;
                                App.WorkingScan.Tyres[tyreLoop].Meta.Rim = CurrentTyre.Meta.Rim;
                                App.WorkingScan.Tyres[tyreLoop].Meta.LoadRating = CurrentTyre.Meta.LoadRating;
                                App.WorkingScan.Tyres[tyreLoop].Meta.Speed = CurrentTyre.Meta.Speed;
                            }
                        }
                    }
                }
            }

            // Refreshes the manufacturer and size summary from the values just saved.
            ShowMeta();
        }
        catch (Exception ex) { XamarinHelpers.Log(ex); }
        finally
        {
            // Runs even after a logged exception, so the popup always closes and the keyboard is
            // dismissed.
            TyreInfoPopup.IsVisible = false;
            KeyboardHelper.DismissKeyboard();
        }
    }
}
