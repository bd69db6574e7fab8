/*
 * Shows a camera photograph held in Value as bytes, with a camera icon while it is empty. Tapping
 * anywhere on the control takes a new photo, stores it in Value and passes it to ImageReturned.
 * Unlike ImageBox, nothing here clears the photo. Value changes from code or a binding redraw
 * through ShowPicture.
 */
using HandHeldApp.Helpers;

namespace HandHeldApp.Controls;

/// <summary>A photograph taken with the camera, e.g. of the number plate</summary>
public partial class PictureBox : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(PictureBox), string.Empty);
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(byte[]), typeof(PictureBox), null,
        propertyChanged: (s, o, n) => ((PictureBox)s).ShowPicture());

    /// <summary>Called with each new photograph</summary>
    public Action<byte[]> ImageReturned { get; set; }

    public PictureBox()
    {
        InitializeComponent();
        Holder.BindingContext = this;
        Holder.AddTappedEvent(async (o, e) =>
        {
            var picture = await App.TakePicture();
            // A cancelled photo leaves Value unchanged and calls nothing.
            if (picture == null)
                return;

            Value = picture;
            ImageReturned?.Invoke(picture);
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
        Picture.Source = picture == null ? null : ImageSource.FromStream(() => new MemoryStream(picture));
        // The icon shows only while there is no photo.
        CameraIcon.IsVisible = picture == null;
    }
}
