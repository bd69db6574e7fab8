/*
 * Any exception raised while producing the PDF is caught and rethrown as a PdfGenerationException
 * that carries the original as its inner exception, so callers only need to catch that one type.
 */
using HandHeldApp.Services;
using System;
using System.Threading.Tasks;

namespace HandHeldApp.Platforms.Android.Services
{
    public class AndroidPdfGenerator : IPdfGenerator
    {
        public async Task<byte[]> GeneratePdfAsync(string htmlContent, PdfOptions options)
        {
            try
            {
                throw new NotImplementedException("PDF generation not yet implemented");
            }
            catch (Exception ex)
            {
                throw new PdfGenerationException("Failed to generate PDF on Android", ex);
            }
        }
    }
}
