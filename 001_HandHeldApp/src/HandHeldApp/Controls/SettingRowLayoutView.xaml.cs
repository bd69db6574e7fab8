/*
 * A settings row whose inner XAML reads Title, SvgImage and ShowLine from the control itself,
 * since Holder's binding context is set to it. The properties are bindable, so a page can set them
 * in XAML or bind them.
 */
namespace HandHeldApp.Controls;

/// <summary>One row of the settings menu: icon, title and a line under it</summary>
public partial class SettingRowLayoutView : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingRowLayoutView), string.Empty);
    public static readonly BindableProperty SvgImageProperty = BindableProperty.Create(nameof(SvgImage), typeof(string), typeof(SettingRowLayoutView), null);
    /// <summary>
    /// Defaults to true, so every row draws its line unless a page turns it off.
    /// </summary>
    public static readonly BindableProperty ShowLineProperty = BindableProperty.Create(nameof(ShowLine), typeof(bool), typeof(SettingRowLayoutView), true);

    public SettingRowLayoutView()
    {
        InitializeComponent();
        Holder.BindingContext = this;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SvgImage
    {
        get => (string)GetValue(SvgImageProperty);
        set => SetValue(SvgImageProperty, value);
    }

    public bool ShowLine
    {
        get => (bool)GetValue(ShowLineProperty);
        set => SetValue(ShowLineProperty, value);
    }
}
