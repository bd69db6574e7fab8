/*
 * Hosts a camera barcode scanner and turns its first accepted detection into the result of an
 * awaited call. The caller awaits WaitForBarcodeOrCancelAsync. A detection completes that call
 * with the value, and the cancel button makes it return null. The camera runs only while the page
 * is showing.
 */
using BarcodeScanning;
using HandHeldApp.Helpers;
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace HandHeldApp.Views;

public partial class BarcodeScanner : Template
{
    private TaskCompletionSource<string>? _barcodeScanCompletionSource;

    public BarcodeScanner(BarcodeFormats format = BarcodeFormats.QRCode)
        : base(false)
    {
        InitializeComponent();
        Barcode_Scanner.BarcodeSymbologies = format;
        this.SizeChanged += OnPageSizeChanged;
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        var width = this.Width;
        var height = this.Height;

        // Set the width and height of  Scanner
        Barcode_Scanner.WidthRequest = width;
        // The scanner takes the full page width and all of its height except 60 units.
        Barcode_Scanner.HeightRequest = height - 60.0;

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Barcode_Scanner.CameraEnabled = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Barcode_Scanner.CameraEnabled = false;
    }

    public async Task<string?> WaitForBarcodeOrCancelAsync()
    {
        // Each call replaces the completion source, so a task from an earlier call that is still
        // pending is never completed by later events.
        _barcodeScanCompletionSource = new TaskCompletionSource<string>();
        try
        {
            return await _barcodeScanCompletionSource.Task;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    public async void CancelButton_Pressed(object sender, EventArgs e)
    {
        if (_barcodeScanCompletionSource is not null && !_barcodeScanCompletionSource.Task.IsCompleted)
        {
            // Cancelling makes the awaited task throw TaskCanceledException, which
            // WaitForBarcodeOrCancelAsync catches and turns into null.
            _barcodeScanCompletionSource.TrySetCanceled();
        }
    }

    void OnDetectionFinished(object sender, OnDetectionFinishedEventArg e)
    {
        var barcodeResult = e.BarcodeResults.FirstOrDefault()?.DisplayValue;
        if (barcodeResult is not null && _barcodeScanCompletionSource is not null && !_barcodeScanCompletionSource.Task.IsCompleted)
        {
            // A QR code is accepted only if it is a valid serial, and other formats are accepted
            // as they are. A rejected code leaves the task pending, so scanning continues. Only
            // the first result of each detection is checked.
            if(Barcode_Scanner.BarcodeSymbologies != BarcodeFormats.QRCode || SerialValidationHelper.IsValidSerial(barcodeResult))
            {
                _barcodeScanCompletionSource.TrySetResult(barcodeResult);
            }
            
        }
    }
}
