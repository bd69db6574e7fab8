/*
 * Implements a two-state season toggle whose selector ball slides between a left end (false) and a
 * right end (true). Taps on either season side, taps on the track, and left or right swipes all
 * just set IsToggled. The bindable property's change callback then moves the ball through Switch
 * and raises Toggled. Movement is held back until a size change has been seen, which snaps the
 * ball, unanimated, to the position for the current value.
 */
using HandHeldApp.Helpers;

namespace HandHeldApp.Controls;

public partial class SwitcherView : ContentView
{
    #region Bindable Properties
    /// <summary>
    /// Static, so one size change on any instance enables movement for every instance; nothing here
    /// resets it.
    /// </summary>
    private static bool SeasonSwitchSizeChanged = false;
    public static BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(SwitcherView), false, BindingMode.TwoWay, propertyChanged: (s, o, n) =>
    {
        // A negative width means the track has no layout yet; in that case neither the move nor
        // the Toggled event happens, and the later size change places the ball.
        if (((SwitcherView)s).Switcher.Width < 0)
            return;

        ((SwitcherView)s).Switch();
        ((SwitcherView)s).Toggled?.Invoke(s, new ToggledEventArgs((bool)n));
    });

    public static BindableProperty RadiusProperty = BindableProperty.Create(nameof(Radius), typeof(int), typeof(SwitcherView), 13, BindingMode.TwoWay);
    public static BindableProperty MainBackgroundColorProperty = BindableProperty.Create(nameof(MainBackgroundColor), typeof(Color), typeof(SwitcherView), Colors.LightGray, BindingMode.TwoWay);
    public static BindableProperty SwitcherColorProperty = BindableProperty.Create(nameof(SwitcherColor), typeof(Color), typeof(SwitcherView), Colors.Green, BindingMode.TwoWay);
    public static BindableProperty SelectorColorProperty = BindableProperty.Create(nameof(SelectorColor), typeof(Color), typeof(SwitcherView), Colors.White, BindingMode.TwoWay);
    public static BindableProperty LeftImageProperty = BindableProperty.Create(nameof(LeftImage), typeof(string), typeof(SwitcherView), "scan/summer_yellow.svg", BindingMode.TwoWay);
    public static BindableProperty RightImageProperty = BindableProperty.Create(nameof(RightImage), typeof(string), typeof(SwitcherView), "scan/winter_white.svg", BindingMode.TwoWay);
    #endregion
    #region Constructor
    public SwitcherView()
    {
        // Set before InitializeComponent so the XAML bindings read this control's own properties,
        // such as Radius and the colors.
        BindingContext = this;
        InitializeComponent();
        // Setup Touch Handlers
        SeasonSwitchSummer.AddTappedEvent((o, e) =>
        {
            if (IsToggled)
            {
                IsToggled = false;
            }
        });
        SeasonSwitchWinter.AddTappedEvent((o, e) =>
        {
            if (!IsToggled)
            {
                IsToggled = true;
            }
        });
        // A tap on the track flips the value, while each swipe below only moves it toward its own
        // direction.
        Switcher.AddTappedEvent((o, e) => IsToggled = !IsToggled);
        Switcher.AddSwipeEvent(SwipeDirection.Right, 10, (o, e) =>
        {
            if (!IsToggled)
            {
                IsToggled = true;
            }
        });
        Switcher.AddSwipeEvent(SwipeDirection.Left, 10, (o, e) =>
        {
            if (IsToggled)
            {
                IsToggled = false;
            }
        });

        SizeChanged += SwitcherView_SizeChanged;
    }

    private void SwitcherView_SizeChanged(object? sender, EventArgs e)
    {
        SeasonSwitchSizeChanged = true;
        // A length of zero places the ball at once instead of animating, keeping it aligned after
        // a resize.
        Switch(0);
    }
    #endregion
    #region Overrides
    /// <summary>
    /// Raised from the IsToggled change callback with the new value, and only once the track has a
    /// width.
    /// </summary>
    public event EventHandler<ToggledEventArgs> Toggled;
    public bool IsToggled
    {
        get => (bool)GetValue(IsToggledProperty);
        set => SetValue(IsToggledProperty, value);
    }
    private async void Switch(uint length = 250)
    {
        if(SeasonSwitchSizeChanged == false)
            return;

        try
        {
            // Calls from a background thread are re-run on the main thread, since view animation
            // belongs on the UI thread.
            if (!MainThread.IsMainThread)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Switch(length));
                return;
            }

            await Task.Delay(50);
            // The right end is the track width minus the ball width, so a 60-wide track and a
            // 26-wide ball give 34; false returns the ball to 0.
            var x = IsToggled ? Switcher.Width - SelectorBall.Width : 0;
            await SelectorBall.TranslateTo(x, 0, length, Easing.CubicOut);
        }
        catch (Exception) { }
    }
    #endregion
    #region Properties
    public int Radius
    {
        get => (int)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }
    public Color MainBackgroundColor
    {
        get => (Color)GetValue(MainBackgroundColorProperty);
        set => SetValue(MainBackgroundColorProperty, value);
    }
    public Color SwitcherColor
    {
        get => (Color)GetValue(SwitcherColorProperty);
        set => SetValue(SwitcherColorProperty, value);
    }
    public Color SelectorColor
    {
        get => (Color)GetValue(SelectorColorProperty);
        set => SetValue(SelectorColorProperty, value);
    }
    public string LeftImage
    {
        get => (string)GetValue(LeftImageProperty);
        set => SetValue(LeftImageProperty, value);
    }
    public string RightImage
    {
        get => (string)GetValue(RightImageProperty);
        set => SetValue(RightImageProperty, value);
    }
    #endregion
}
