/*
 * Turns image bytes into JPEG with SkiaSharp; ProcessImage pairs the bytes with their format.
 */
using SkiaSharp;

namespace RaltaVik.Helpers;

public enum ProcessImageType
{
    PNG,
    JPEG,
}

public class ProcessImage
{
    public byte[] Load { get; set; }

    public ProcessImageType Type { get; set; }

    public ProcessImage(byte[] data, ProcessImageType type)
    {
        Load = data;
        Type = type;
    }
}

public static class ImageProcessing
{
    public static ProcessImage PngToJpeg(ProcessImage image)
    {
        // The app's photos are often JPEG already, whatever type the caller names: those pass unchanged.
        if (image.Load.Length > 2 && image.Load[0] == 0xFF && image.Load[1] == 0xD8)
            return new ProcessImage(image.Load, ProcessImageType.JPEG);

        // Anything else is decoded and re-encoded at JPEG quality 90. Bytes that SkiaSharp cannot
        // decode make Decode return null.
        using (SKBitmap bitmap = SKBitmap.Decode(image.Load))
        using (SKData data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90))
            return new ProcessImage(data.ToArray(), ProcessImageType.JPEG);
    }
}
