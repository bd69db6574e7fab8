/*
 * Settings for GeneratePdfAsync, covering page size, resolution, margin, font and quality, plus
 * optional document metadata whose fields may each be null. Nothing here sets defaults or units,
 * so numbers start at zero.
 */
namespace HandHeldApp.Services
{
    public class PdfOptions
    {
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public double Dpi { get; set; }
        public double Margin { get; set; }
        public double FontSize { get; set; }
        public string FontFamily { get; set; }
        public int Quality { get; set; }
        public PdfMetadata? Metadata { get; set; }
    }

    public class PdfMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Keywords { get; set; }
    }
}
