/*
 * A titled text entry whose inner XAML binds to this control's Title, Value, Keyboard and
 * SvgImage. Value is two-way by default, so typed text flows back to whatever a page binds it to.
 */
namespace HandHeldApp.Controls;

public partial class TextBox : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(TextBox), string.Empty);
    /// <summary>
    /// TwoWay as default mode lets a page bind Value without stating the mode.
    /// </summary>
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(TextBox), string.Empty, BindingMode.TwoWay);
    /// <summary>
    /// Keyboard.Default unless a page asks for, e.g., a numeric or email keyboard.
    /// </summary>
    public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(TextBox), Keyboard.Default);
    /// <summary>
    /// Null by default, meaning no image name is given.
    /// </summary>
    public static readonly BindableProperty SvgImageProperty = BindableProperty.Create(nameof(SvgImage), typeof(string), typeof(TextBox), null);

    public TextBox()
    {
        InitializeComponent();
        // the page binds this control's own properties, so only its inside looks at them
        Holder.BindingContext = this;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Keyboard Keyboard
    {
        get => (Keyboard)GetValue(KeyboardProperty);
        set => SetValue(KeyboardProperty, value);
    }

    public string SvgImage
    {
        get => (string)GetValue(SvgImageProperty);
        set => SetValue(SvgImageProperty, value);
    }
}
