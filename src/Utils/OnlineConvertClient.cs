using System;
using System.Threading.Tasks;
using pdfconverter.Models;

namespace pdfconverter.Utils
{
    /// <summary>
    /// The client of the online conversion service: each task is created, uploaded, started,
    /// polled and downloaded through one OnlineConvertTaskManager.
    /// </summary>
    public class OnlineConvertClient
    {
        public static OnlineConvertClient Default { get; } = new OnlineConvertClient();

        public Task<bool> PdfToFormatAsync(ConvertFileItem item, OutputFormat format, string outputPath, string ocrLanguage) => throw new NotImplementedException();

        /// <param name="convertType">"WordToPdf", "ExcelToPdf" or "PptToPdf".</param>
        public Task<bool> ToPdfAsync(string convertType, string inputFile, string outputFile, string password) => throw new NotImplementedException();

        public Task<bool> CompressAsync(string inputFile, string outputFile, int compressMode, string password) => throw new NotImplementedException();
    }
}
