/*
 * A two-button selector holding one SwitchSide, starting on Left. Tapping a button sets
 * SelectedSide, which dims the other button and raises SelectedSideChanged. Setting SelectedSide
 * from code follows the same path, so it also raises the event.
 */
using HandHeldApp.Helpers;

namespace HandHeldApp.Controls;

/// <summary>Two buttons side by side, one of which is selected</summary>
public partial class SwitchButtonView : ContentView
{
    public enum SwitchSide
    {
        Left,
        Right
    }

    public class SelectedSideChangedEventArgs : EventArgs
    {
        public SelectedSideChangedEventArgs(SwitchSide selectedSide)
        {
            SelectedSide = selectedSide;
        }

        public SwitchSide SelectedSide { get; }
    }

    public static readonly BindableProperty LeftTextProperty = BindableProperty.Create(nameof(LeftText), typeof(string), typeof(SwitchButtonView), string.Empty);
    public static readonly BindableProperty RightTextProperty = BindableProperty.Create(nameof(RightText), typeof(string), typeof(SwitchButtonView), string.Empty);

    public event EventHandler<SelectedSideChangedEventArgs> SelectedSideChanged;

    /// <summary>
    /// Plain field, not bindable, so a page reads or sets it in code or listens to
    /// SelectedSideChanged.
    /// </summary>
    private SwitchSide selectedSide = SwitchSide.Left;

    public SwitchButtonView()
    {
        InitializeComponent();
        Holder.BindingContext = this;
        LeftButton.AddTappedEvent((o, e) => SelectedSide = SwitchSide.Left);
        RightButton.AddTappedEvent((o, e) => SelectedSide = SwitchSide.Right);
        // Applies the starting opacities, since the setter only runs on a change.
        ShowSelectedSide();
    }

    public string LeftText
    {
        get => (string)GetValue(LeftTextProperty);
        set => SetValue(LeftTextProperty, value);
    }

    public string RightText
    {
        get => (string)GetValue(RightTextProperty);
        set => SetValue(RightTextProperty, value);
    }

    public SwitchSide SelectedSide
    {
        get => selectedSide;
        set
        {
            // Tapping the side already selected changes nothing and raises no event.
            if (selectedSide == value)
                return;

            selectedSide = value;
            ShowSelectedSide();
            // Raised after the opacities are updated, so handlers see the new look.
            SelectedSideChanged?.Invoke(this, new SelectedSideChangedEventArgs(value));
        }
    }

    private void ShowSelectedSide()
    {
        // The selected button at full opacity, the other at 0.4.
        LeftButton.Opacity = selectedSide == SwitchSide.Left ? 1 : 0.4;
        RightButton.Opacity = selectedSide == SwitchSide.Right ? 1 : 0.4;
    }
}
