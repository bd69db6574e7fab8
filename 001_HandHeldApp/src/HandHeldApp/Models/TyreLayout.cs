/*
 * One vehicle layout option carrying a scan-type number and an asset name, both fixed at
 * construction. Setting Selected notifies BackgroundColor, so a bound view recolours the option.
 * The colour comes from an app resource when it is present and is transparent otherwise.
 */
using System.ComponentModel;

namespace HandHeldApp.Models;

/// <summary>A vehicle layout offered on RegistrationPage: how many tyres are scanned, and its picture</summary>
public class TyreLayout : INotifyPropertyChanged
{
    private bool selected;

    public TyreLayout(int scanType, string visualAsset)
    {
        ScanType = scanType;
        VisualAsset = visualAsset;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public int ScanType { get; }

    public string VisualAsset { get; }

    public bool Selected
    {
        get => selected;
        set
        {
            selected = value;
            // Notifies BackgroundColor rather than Selected, and does so even when the value did
            // not change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor)));
        }
    }

    /// <summary>
    /// Transparent when the option is not selected or the resource is missing.
    /// </summary>
    public Color BackgroundColor =>
        Selected && App.Current.Resources.TryGetValue("LanneViaFadedBlue", out var color) ? (Color)color : Colors.Transparent;
}
