/*
 * Sends each conversion either to a local converter run on the thread pool or to the shared online
 * client, depending on the online flag. Both paths go through RunAsync, which turns any exception
 * into false and, on failure, removes whatever file or folder the attempt left at the output path.
 * DoConvert first picks an output path that collides with nothing, and records it on the item only
 * on success. The OCR language read by InitializeOCR is kept in a field and passed to every later
 * PDF conversion, so it takes effect only for conversions started after that call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using pdfconverter.Models;
using pdfconverter.Utils;

namespace pdfconverter.Services
{
    /// <summary>
    /// Runs each conversion locally, or through the online service when the caller's online flag
    /// is set.
    /// </summary>
    public class PDFConversionService
    {
        /// <summary>
        /// The OCR language used until InitializeOCR replaces it.
        /// </summary>
        private string _ocrLanguage = "eng";

        /// <summary>Takes the chosen OCR language for the conversions that follow, local or online.</summary>
        public void InitializeOCR(bool online) => _ocrLanguage = ConvertManager.getOCRLanguage();

        /// <summary>
        /// Converts pages PageFrom..PageTo of the item's PDF into <paramref name="format"/> in
        /// <paramref name="outputFolder"/>, and sets the item's outputFile.
        /// </summary>
        public async Task<bool> DoConvert(ConvertFileItem item, OutputFormat format, string outputFolder, bool online)
        {
            // The path is fixed before converting so RunAsync knows what to delete on failure. For
            // image formats it is a folder name with no extension.
            var outputPath = PdfToFormatConverter.GetOutputPath(item.convertFile, format, outputFolder);
            // The local converter is synchronous, so Task.Run keeps it off the caller's thread.
            // The lambda delays starting either path until RunAsync calls it inside its try.
            var success = await RunAsync(outputPath, () => online
                ? OnlineConvertClient.Default.PdfToFormatAsync(item, format, outputPath, _ocrLanguage)
                : Task.Run(() => PdfToFormatConverter.Convert(item, format, outputPath, _ocrLanguage)));
            if (success)
            {
                item.outputFile = outputPath;
                // Image formats write one file a page into a folder, so the output is marked as a
                // directory.
                item.outputFileIsDir = PdfToFormatConverter.IsImageFormat(format);
            }

            return success;
        }

        public Task<bool> WordToPDFAsync(string inputFile, string outputFile, int pageFrom, int pageTo, string password, bool online, string fileName)
        {
            // The string names the online operation; the Excel and PowerPoint methods follow the
            // same pattern with their own names.
            return RunAsync(outputFile, () => online
                ? OnlineConvertClient.Default.ToPdfAsync("WordToPdf", inputFile, outputFile, password)
                : Task.Run(() => OfficeToPdfConverter.WordToPdf(inputFile, outputFile, password)));
        }

        public Task<bool> ExcelToPDFAsync(string inputFile, string outputFile, int pageFrom, int pageTo, string password, bool online, string fileName)
        {
            return RunAsync(outputFile, () => online
                ? OnlineConvertClient.Default.ToPdfAsync("ExcelToPdf", inputFile, outputFile, password)
                : Task.Run(() => OfficeToPdfConverter.ExcelToPdf(inputFile, outputFile, password)));
        }

        public Task<bool> PPTToPDFAsync(string inputFile, string outputFile, int pageFrom, int pageTo, string password, bool online, string fileName)
        {
            return RunAsync(outputFile, () => online
                ? OnlineConvertClient.Default.ToPdfAsync("PptToPdf", inputFile, outputFile, password)
                : Task.Run(() => OfficeToPdfConverter.PptToPdf(inputFile, outputFile, password)));
        }

        public Task<bool> RTFToPDFAsync(string inputFile, string outputFile, int pageFrom, int pageTo, string password)
        {
            // RTF and text conversions always run locally, whatever the caller wants.
            return RunAsync(outputFile, () => Task.Run(() => OfficeToPdfConverter.RtfToPdf(inputFile, outputFile)));
        }

        public Task<bool> TXTToPDFAsync(string inputFile, string outputFile, int pageFrom, int pageTo, string password)
        {
            return RunAsync(outputFile, () => Task.Run(() => OfficeToPdfConverter.TxtToPdf(inputFile, outputFile)));
        }

        public Task<bool> CompressPDFAsync(string inputFile, string outputFile, int compressMode, string password, bool online)
        {
            // The offline compression task is returned directly, so RunAsync's exception handling
            // and cleanup do not apply to it.
            return online
                ? RunAsync(outputFile, () => OnlineConvertClient.Default.CompressAsync(inputFile, outputFile, compressMode, password))
                : CompressPDFUtils.CompressPDF(inputFile, compressMode, outputFile, password);
        }

        /// <summary>A failure, thrown or returned, gives false and leaves nothing at <paramref name="outputPath"/>.</summary>
        private static async Task<bool> RunAsync(string outputPath, Func<Task<bool>> convert)
        {
            var success = false;
            try
            {
                // The work after this await only touches files, so it need not resume on the
                // caller's context.
                success = await convert().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            if (!success)
            {
                try
                {
                    // The output may be a single file or, for image formats, a folder of pages, so
                    // a recursive delete also removes pages already written. Errors here are
                    // swallowed so that false is still returned.
                    if (File.Exists(outputPath)) File.Delete(outputPath);
                    else if (Directory.Exists(outputPath)) Directory.Delete(outputPath, true);
                }
                catch (Exception)
                {
                }
            }

            return success;
        }
    }
}
