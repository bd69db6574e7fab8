using System.Globalization;

namespace HandHeldApp.Views;

/// <summary>Shows a number of 0 (not entered) as an empty text, and an empty text as 0</summary>
public class ZeroToEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Equals(0) matches only a boxed int 0, so a double or long 0 still shows as "0".
        return value == null || value.Equals(0) ? string.Empty : value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Text that is not an int, including empty or null text, comes back as 0.
        return int.TryParse(value as string, out int number) ? number : 0;
    }
}
