/*
 * Extends the MAUI Switch with two bindable colour properties, one for the off state and one for
 * the on state, defaulting to gray and green. Because they are bindable, they can be set from
 * XAML, styles or bindings.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace HandHeldApp.Controls;

public class CustomSwitch : Switch
{
    /// <summary>
    /// The property is registered against CustomSwitch with a Color type, so the getter's cast
    /// holds. The gray default applies until a value is set.
    /// </summary>
    public static readonly BindableProperty SwitchOffColorProperty = BindableProperty.Create(
        nameof(SwitchOffColor), typeof(Color), typeof(CustomSwitch), 
        Colors.Gray);

    public Color SwitchOffColor
    {
        get => (Color)GetValue(SwitchOffColorProperty);
        set => SetValue(SwitchOffColorProperty, value);
    }
    

    public static readonly BindableProperty SwitchOnColorProperty = BindableProperty.Create(
        nameof(SwitchOnColor), typeof(Color), typeof(CustomSwitch), 
        Colors.Green);

    public Color SwitchOnColor
    {
        get => (Color)GetValue(SwitchOnColorProperty);
        set => SetValue(SwitchOnColorProperty, value);
    }
}
