using System.Threading.Tasks;

namespace HandHeldApp.Services
{
    /// <summary>
    /// The whole PDF comes back in memory as one byte array, not streamed.
    /// </summary>
    public interface IPdfGenerator
    {
        /// <summary>
        /// Generates a PDF from HTML content and returns the bytes.
        /// </summary>
        Task<byte[]> GeneratePdfAsync(string htmlContent, PdfOptions options);
    }
}
