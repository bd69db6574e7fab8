/*
 * Holds the shared renderer and formats a tread depth given in millimetres, in 32nds of an inch
 * when the workshop uses inches.
 */
using LanneVia;
using RaltaVik.Render;

namespace RaltaVik;

public static class RaltaVikHelpers
{
    public const char NullChar = '\0';

    public static IRenderBase Render { get; set; }

    public static string TreadDepthUnit(this double depthMm, int decimals, bool withUnit)
    {
        if (ApiSettings.Workshop?.TreadDepthUnit == MeasurementUnits.Inches)
        {
            // For example, 6.35 mm / 25.4 * 32 gives 8, shown as 8/32".
            double d32 = Math.Round(depthMm / 25.4 * 32, decimals);
            return withUnit ? $"{d32}/32\"" : d32.ToString();
        }
        // Both branches format with the current culture.
        double mm = Math.Round(depthMm, decimals);
        return withUnit ? $"{mm} mm" : mm.ToString();
    }
}
