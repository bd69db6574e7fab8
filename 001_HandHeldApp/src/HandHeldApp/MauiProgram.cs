/*
 * Builds the MAUI app with App as its root and registers image loading, barcode scanning and
 * HTML-to-PDF support on the builder. The media plugin's Initialize is started but not awaited, so
 * it may still be running when Build returns.
 */
using BarcodeScanning;
using FFImageLoading.Maui;
using HtmlToPdf.Maui.Extensions;
using Plugin.Media;

namespace HandHeldApp
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseFFImageLoading()
                .UseBarcodeScanning()
                .UseHtmlToPdf();

            // App.ChoosePicture picks photos through Xam.Plugin.Media
            _ = CrossMedia.Current.Initialize();

            return builder.Build();
        }
    }
}
