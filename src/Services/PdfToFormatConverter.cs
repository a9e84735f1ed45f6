using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CommonLib.Common;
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
        /// <paramref name="format"/> at <paramref name="outputPath"/>: a file, or for image formats
        /// a folder it makes with an image a page. False for formats it has no writer for.
        /// </summary>
        public static bool Convert(ConvertFileItem item, OutputFormat format, string outputPath, string ocrLanguage)
        {
            // OCR stand-in: no OCR engine is to be had, so with item.WithOCR the page's own text
            // layer is kept as the recognised text, whatever ocrLanguage names.
            if (format == OutputFormat.Doc || format == OutputFormat.Xls || format == OutputFormat.Ppt) return false;
            var pages = PdfTextReader.Read(item, IsImageFormat(format));
            if (IsImageFormat(format))
            {
                Directory.CreateDirectory(outputPath);
                foreach (var page in pages)
                {
                    PdfPageRenderer.Save(page, Path.Combine(outputPath, $"{item.OutputFileBaseName}_{page.Number}{GetExtension(format)}"),
                        format == OutputFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
                }

                return true;
            }

            using (var stream = new TransactionalFileStream(outputPath, false, false))
            {
                if (format == OutputFormat.Docx) OpenXmlWriters.WriteDocx(pages, stream);
                else if (format == OutputFormat.Xlsx) OpenXmlWriters.WriteXlsx(pages, stream, item.SingleSheet);
                else if (format == OutputFormat.Pptx) OpenXmlWriters.WritePptx(pages, stream);
                else
                {
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(format != OutputFormat.Rtf), 4096, true))
                        writer.Write(GetText(pages, format, item.OutputFileBaseName));
                }

                stream.Commit();
            }

            return true;
        }

        /// <summary>The pages' text as plain text, HTML, XML or RTF, page by page.</summary>
        private static string GetText(List<PdfPageText> pages, OutputFormat format, string title)
        {
            switch (format)
            {
                case OutputFormat.Html:
                    return "<!DOCTYPE html>\r\n" + new XElement("html",
                        new XElement("head", new XElement("meta", new XAttribute("charset", "utf-8")), new XElement("title", title)),
                        new XElement("body", pages.Select(page => new XElement("div", new XAttribute("style", "page-break-after:always"), "",
                            page.Lines.Select(line => new XElement("p", line.Text))))));
                case OutputFormat.Xml:
                    return new XDeclaration("1.0", "utf-8", null) + "\r\n" + new XElement("document",
                        pages.Select(page => new XElement("page", new XAttribute("number", page.Number),
                            page.Lines.Select(line => new XElement("line", line.Text)))));
                case OutputFormat.Rtf:
                    var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\fs24").AppendLine();
                    foreach (var page in pages)
                    {
                        if (page != pages[0]) rtf.AppendLine(@"\page");
                        foreach (var line in page.Lines)
                        {
                            foreach (var c in line.Text)
                                rtf.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? $@"\u{(short)c}?" : c.ToString());
                            rtf.AppendLine(@"\par");
                        }
                    }

                    return rtf.Append('}').ToString();
                default:
                    return string.Join("\r\n\r\n", pages.Select(page => string.Join("\r\n", page.Lines.Select(line => line.Text))));
            }
        }
    }
}
