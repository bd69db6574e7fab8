/*
 * Exception type that carries a message and the exception that caused it, so callers can catch it
 * apart from other exceptions.
 */
using System;

namespace HandHeldApp.Services
{
    public class PdfGenerationException : Exception
    {
        public PdfGenerationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
