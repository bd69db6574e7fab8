/*
 * Settings page where the user picks which tyre is scanned first, the wheel rotation direction,
 * and whether tyre info is copied once per axle. Every choice is written straight into
 * AppSettings.Current, and SaveSettingsOnDisappearing is set. The constructor first fills the
 * static SVG paths, then wires the tap handlers, then redraws the images from the stored settings.
 * The copy-mode switch is set before its change handler is attached, so that first assignment does
 * not write the setting back.
 */
using FFImageLoading.Maui;
using FFImageLoading.Svg.Maui;
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using RaltaVik._Xamarin;
using LanneVia;
using Microsoft.Maui.Controls;

namespace HandHeldApp.Views;

using System;

public partial class ScanSettingsPage : Template
{
    /// <summary>
    /// Image paths shared by all instances. They are null until SVGs runs, so the redraw methods
    /// must come after it.
    /// </summary>
    static string LeftSelected;
    static string LeftUnselected;
    static string RightSelected;
    static string RightUnselected;
    static string TyreSelected;
    static string TyreUnselected;

    public ScanSettingsPage() : base(false)
    {
        InitializeComponent();
        try
        {
            // Initial copy mode
            CopyTyreInfoOncePerAxle.SelectedSide =
                AppSettings.Current.CopyAcrossTyreOncePerAxle == YesNo.Yes
                ? SwitchButtonView.SwitchSide.Left
                : SwitchButtonView.SwitchSide.Right;

            SVGs();
            AddTapEvents();
            // With no argument these calls only redraw from the stored values. They still set
            // SaveSettingsOnDisappearing, even though nothing changed.
            FirstTyre();
            TyreRotation();
        }
        catch (Exception e)
        {
            XamarinHelpers.Log(e);
        }
    }

    void AddTapEvents()
    {
        // Tyre indices 0 to 3 map to FL, RL, RR and FR, matching the comparisons in FirstTyre.
        FL.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            FirstTyre(0);
        })));
        RL.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            FirstTyre(1);
        })));
        RR.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            FirstTyre(2);
        })));
        FR.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            FirstTyre(3);
        })));
        LeftRotation.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            TyreRotation(TyreHub.Left);
        })));
        RightRotation.AddTappedEvent(new(((object o, EventArgs e) =>
        {
            TyreRotation(TyreHub.Right);
        })));
        // Copy‐once toggle
        CopyTyreInfoOncePerAxle.SelectedSideChanged += (o, e) =>
        {
            // The Left side of the switch means Yes and the Right side means No, mirroring how the
            // constructor maps the setting onto the switch.
            AppSettings.Current.CopyAcrossTyreOncePerAxle =
                (e.SelectedSide == SwitchButtonView.SwitchSide.Left)
                    ? YesNo.Yes
                    : YesNo.No;
            SaveSettingsOnDisappearing = true;
        };
    }

    //Switches between any change for first tyre
    void FirstTyre(int? firstTyre = null)
    {
        if (firstTyre != null)
        {
            AppSettings.Current.FirstTyre = firstTyre.Value;
        }
        // Each image compares the stored index with its own. For example, a stored value of 2
        // highlights only RR. A value outside 0 to 3 leaves all four unselected.
        FL.Source = AppSettings.Current.FirstTyre == 0 ? TyreSelected : TyreUnselected;
        RL.Source = AppSettings.Current.FirstTyre == 1 ? TyreSelected : TyreUnselected;
        RR.Source = AppSettings.Current.FirstTyre == 2 ? TyreSelected : TyreUnselected;
        FR.Source = AppSettings.Current.FirstTyre == 3 ? TyreSelected : TyreUnselected;
        SaveSettingsOnDisappearing = true;
    }

    //Switches between any change for wheel rotation with direction according to the rotation
    void TyreRotation(TyreHub? rotation = null)
    {
        if (rotation != null)
        {
            AppSettings.Current.Rotation = rotation.Value;
        }
        // Only the arrow whose direction equals the stored Rotation gets its selected image. The
        // other arrow shows its unselected image.
        LeftRotation.Source = AppSettings.Current.Rotation == TyreHub.Left ? LeftSelected : LeftUnselected;
        RightRotation.Source = AppSettings.Current.Rotation == TyreHub.Right ? RightSelected : RightUnselected;
        SaveSettingsOnDisappearing = true;
    }

    public static void SVGs()
    {
        try
        {
            LeftSelected = "ScanDirection/Selected_left_rotation.svg";
            LeftUnselected = "ScanDirection/Unselected_left_rotation.svg";
            RightSelected = "ScanDirection/Selected_right_rotation.svg";
            RightUnselected = "ScanDirection/Unselected_right_rotation.svg";
            TyreSelected = "ScanDirection/selected_tyre.svg";
            TyreUnselected = "ScanDirection/non_selected_tyre.svg";
        }
        catch (Exception e)
        {
            XamarinHelpers.Log(e);
        }
    }
}
