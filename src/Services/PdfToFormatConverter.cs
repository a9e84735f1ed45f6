using System;
using System.IO;
using pdfconverter.Models;

namespace pdfconverter.Services
{
    /// <summary>The local conversion of a PDF's pages into another format.</summary>
    public static class PdfToFormatConverter
    {
        public static bool IsImageFormat(OutputFormat format) => format == OutputFormat.Png || format == OutputFormat.Jpeg;

        public static string GetExtension(OutputFormat format)
        {
            switch (format)
            {
                case OutputFormat.Doc: return ".doc";
                case OutputFormat.Xlsx: return ".xlsx";
                case OutputFormat.Xls: return ".xls";
                case OutputFormat.Pptx: return ".pptx";
                case OutputFormat.Ppt: return ".ppt";
                case OutputFormat.Png: return ".png";
                case OutputFormat.Jpeg: return ".jpg";
                case OutputFormat.Text: return ".txt";
                case OutputFormat.Html: return ".html";
                case OutputFormat.Xml: return ".xml";
                case OutputFormat.Rtf: return ".rtf";
                default: return ".docx";
            }
        }

        /// <summary>
        /// The output for <paramref name="sourceFile"/> in <paramref name="folder"/> under a name
        /// that overwrites nothing: a file, or for image formats a folder that takes a file a page.
        /// </summary>
        public static string GetOutputPath(string sourceFile, OutputFormat format, string folder)
        {
            var baseName = Path.GetFileNameWithoutExtension(sourceFile);
            var extension = IsImageFormat(format) ? string.Empty : GetExtension(format);
            var candidate = Path.Combine(folder, baseName + extension);
            for (var i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
                candidate = Path.Combine(folder, $"{baseName} ({i}){extension}");
            return candidate;
        }

        /// <summary>
        /// Converts pages PageFrom..PageTo of item.convertFile (opened with item.PassWord) into
        /// <paramref name="format"/> at <paramref name="outputPath"/>.
        /// </summary>
        public static bool Convert(ConvertFileItem item, OutputFormat format, string outputPath, string ocrLanguage)
        {
            throw new NotImplementedException();
        }
    }
}
