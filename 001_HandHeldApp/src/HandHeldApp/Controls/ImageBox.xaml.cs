/*
 * Shows the picture held in Value as bytes, with an add icon while it is empty. Tapping the image
 * area lets the user pick a picture, and the clear button empties it; both paths set Value first
 * and then call ImageReturned. Any change to Value, from code or a binding, runs ShowPicture
 * through the property-changed callback, so the display always follows Value.
 */
using HandHeldApp.Helpers;

namespace HandHeldApp.Controls;

/// <summary>An image chosen from the phone's pictures, e.g. the report's logo; it can be cleared</summary>
public partial class ImageBox : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ImageBox), string.Empty);
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(byte[]), typeof(ImageBox), null,
        propertyChanged: (s, o, n) => ((ImageBox)s).ShowPicture());

    /// <summary>Called with each new image, and with null when it is cleared</summary>
    public Action<byte[]> ImageReturned { get; set; }

    public ImageBox()
    {
        InitializeComponent();
        // Inner elements bind to this control's own Title and Value.
        Holder.BindingContext = this;
        ClearButton.Text = App.Current.Translations.ClearButton;
        ImageArea.AddTappedEvent(async (o, e) =>
        {
            var picture = await App.ChoosePicture();
            // A cancelled pick leaves Value unchanged and calls nothing.
            if (picture == null)
                return;

            Value = picture;
            ImageReturned?.Invoke(picture);
        });
        ClearButton.AddTappedEvent((o, e) =>
        {
            Value = null;
            ImageReturned?.Invoke(null);
        });
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public byte[] Value
    {
        get => (byte[])GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private void ShowPicture()
    {
        var picture = Value;
        // The factory makes a fresh stream over the same bytes each time the image loads.
        Picture.Source = picture == null ? null : ImageSource.FromStream(() => new MemoryStream(picture));
        AddIcon.IsVisible = picture == null;
    }
}
