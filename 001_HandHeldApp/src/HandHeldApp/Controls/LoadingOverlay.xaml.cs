namespace HandHeldApp.Controls;

/// <summary>Covers its area with a busy indicator and a text while work runs; hidden until shown</summary>
public partial class LoadingOverlay : ContentView
{
    /// <summary>
    /// LoadingText is an empty string by default.
    /// </summary>
    public static readonly BindableProperty LoadingTextProperty = BindableProperty.Create(nameof(LoadingText), typeof(string), typeof(LoadingOverlay), string.Empty);

    public LoadingOverlay()
    {
        InitializeComponent();
        // The inner XAML binds to this control, so LoadingText reaches it whatever the page's
        // binding context is.
        Holder.BindingContext = this;
    }

    public string LoadingText
    {
        get => (string)GetValue(LoadingTextProperty);
        set => SetValue(LoadingTextProperty, value);
    }
}
