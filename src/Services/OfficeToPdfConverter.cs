// The local conversion of Word, Excel, PowerPoint, RTF and text files into PDF: it takes only
// the text (.docx and .pptx through DocumentFormat.OpenXml, decrypted by NPOI when encrypted,
// .xlsx and .xls through ExcelDataReader, .doc and .ppt through the CompoundFileText stand-in)
// and writes it with PdfTextWriter. Layout, pictures and styles are not kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using NPOI.POIFS.Crypt;
using NPOI.POIFS.FileSystem;
using OpenMcdf;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace pdfconverter.Services
{
    /// <summary>
    /// Converts Word, Excel, PowerPoint, RTF and text files into PDF. Each throws when the file
    /// cannot be read, as an encrypted .doc or .ppt; an encrypted .docx or .pptx that the
    /// password does not open gives false.
    /// </summary>
    public static class OfficeToPdfConverter
    {
        /// <summary>An RTF control: a \'hh byte, a control word with its argument, or a control symbol.</summary>
        private static readonly Regex RtfControl = new Regex(@"\G\\('[0-9a-fA-F]{2}|([a-zA-Z]+)(-?\d+)? ?|.)", RegexOptions.Singleline);

        private static readonly HashSet<string> RtfSkippedDestinations = new HashSet<string>
        {
            "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "fldinst", "filetbl",
            "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf"
        };

        public static bool WordToPdf(string inputFile, string outputFile, string password)
        {
            var text = Read(inputFile, password, root => new[] { CompoundFileText.ReadDoc(root) }, ReadDocx);
            if (text == null) return false;
            PdfTextWriter.Write(outputFile, text);
            return true;
        }

        public static bool ExcelToPdf(string inputFile, string outputFile, string password)
        {
            var sheets = new List<string>();
            using (var stream = OpenShared(inputFile))
            using (var reader = ExcelReaderFactory.CreateReader(stream, ExcelConfiguration(password)))
            {
                do
                {
                    var rows = new StringBuilder();
                    while (reader.Read())
                    {
                        var cells = Enumerable.Range(0, reader.FieldCount)
                            .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.CurrentCulture));
                        rows.AppendLine(string.Join("\t", cells).TrimEnd());
                    }

                    sheets.Add(rows.ToString());
                } while (reader.NextResult());
            }

            PdfTextWriter.Write(outputFile, sheets);
            return true;
        }

        public static bool PptToPdf(string inputFile, string outputFile, string password)
        {
            var text = Read(inputFile, password, CompoundFileText.ReadPpt, ReadPptx);
            if (text == null) return false;
            PdfTextWriter.Write(outputFile, text);
            return true;
        }

        public static bool RtfToPdf(string inputFile, string outputFile)
        {
            string rtf;
            using (var reader = new StreamReader(OpenShared(inputFile), Encoding.GetEncoding(1252)))
                rtf = reader.ReadToEnd();
            PdfTextWriter.Write(outputFile, new[] { RtfText(rtf) });
            return true;
        }

        public static bool TxtToPdf(string inputFile, string outputFile)
        {
            string text;
            using (var reader = new StreamReader(OpenShared(inputFile), Encoding.UTF8, true))
                text = reader.ReadToEnd();
            PdfTextWriter.Write(outputFile, new[] { text });
            return true;
        }

        /// <summary>
        /// False only when the Excel file is encrypted and <paramref name="password"/> does not
        /// open it.
        /// </summary>
        public static bool ExcelPasswordFits(string path, string password)
        {
            try
            {
                using (var stream = OpenShared(path))
                using (ExcelReaderFactory.CreateReader(stream, ExcelConfiguration(password)))
                    return true;
            }
            catch (ExcelDataReader.Exceptions.InvalidPasswordException)
            {
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// False only when the Word or PowerPoint file is an encrypted OOXML package and
        /// <paramref name="password"/> does not open it.
        /// </summary>
        public static bool PackagePasswordFits(string path, string password)
        {
            try
            {
                using (var package = DecryptPackage(path, password))
                    return package != null;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Opens the file for reading while other programs may still read or write it.</summary>
        internal static FileStream OpenShared(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private static ExcelReaderConfiguration ExcelConfiguration(string password)
        {
            return new ExcelReaderConfiguration { Password = string.IsNullOrEmpty(password) ? null : password };
        }

        /// <summary>
        /// Reads a compound (binary Office) file or else an OOXML package, also one kept encrypted
        /// in a compound file; null when <paramref name="password"/> does not open that.
        /// </summary>
        private static IList<string> Read(string path, string password, Func<RootStorage, IList<string>> readCompound,
            Func<Stream, IList<string>> readPackage)
        {
            if (CompoundFileText.IsEncrypted(path))
                using (var package = DecryptPackage(path, password))
                    return package == null ? null : readPackage(package);

            using (var stream = OpenShared(path))
            using (var root = CompoundFileText.Open(stream))
                return root != null ? readCompound(root) : readPackage(stream);
        }

        /// <summary>
        /// The OOXML package kept encrypted (ECMA-376 agile or standard) in the compound file, or
        /// null when <paramref name="password"/> does not open it; throws when the file holds none.
        /// </summary>
        private static Stream DecryptPackage(string path, string password)
        {
            // EncryptionInfo finds the agile classes by name, only once NPOI.OOXML is loaded.
            RuntimeHelpers.RunClassConstructor(typeof(NPOI.POIFS.Crypt.Agile.AgileDecryptor).TypeHandle);
            using (var stream = OpenShared(path))
            {
                var fileSystem = new POIFSFileSystem(stream);
                var decryptor = Decryptor.GetInstance(new EncryptionInfo(fileSystem));
                if (!decryptor.VerifyPassword(password ?? "")) return null;
                var package = new MemoryStream();
                var buffer = new byte[81920];
                // The stream of standard encryption reads -1 at its end, so Stream.CopyTo fails.
                using (var data = decryptor.GetDataStream(fileSystem.Root))
                    for (int read; (read = data.Read(buffer, 0, buffer.Length)) > 0;)
                        package.Write(buffer, 0, read);
                package.Position = 0;
                return package;
            }
        }

        private static IList<string> ReadDocx(Stream stream)
        {
            using (var document = WordprocessingDocument.Open(stream, false))
            {
                var paragraphs = document.MainDocumentPart.Document.Body.Descendants<W.Paragraph>()
                    .Select(p => string.Concat(p.Descendants().Select(e =>
                        e is W.Text text ? text.Text : e is W.TabChar ? "\t" : e is W.Break ? "\n" : "")));
                return new[] { string.Join("\n", paragraphs) };
            }
        }

        private static IList<string> ReadPptx(Stream stream)
        {
            using (var document = PresentationDocument.Open(stream, false))
            {
                var presentation = document.PresentationPart;
                return presentation.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                    .Select(id => (SlidePart)presentation.GetPartById(id.RelationshipId))
                    .Select(slide => string.Join("\n", slide.Slide.Descendants<A.Paragraph>().Select(p => p.InnerText)))
                    .ToList();
            }
        }

        /// <summary>The text of an RTF document, its control words and skipped destinations dropped.</summary>
        private static string RtfText(string rtf)
        {
            var text = new StringBuilder();
            var bytes = new List<byte>();
            var encoding = Encoding.GetEncoding(1252);
            var groups = new Stack<bool>();
            var skipping = false;
            var unicodeSkip = 1;
            var toSkip = 0;

            void Emit(string s)
            {
                if (skipping) return;
                text.Append(encoding.GetString(bytes.ToArray())).Append(s);
                bytes.Clear();
            }

            for (var i = 0; i < rtf.Length;)
            {
                var c = rtf[i++];
                if (c == '{' || c == '}')
                {
                    Emit("");
                    if (c == '{') groups.Push(skipping);
                    else skipping = groups.Count > 0 && groups.Pop();
                    continue;
                }

                if (c == '\r' || c == '\n') continue;
                if (c != '\\')
                {
                    if (toSkip > 0) toSkip--;
                    else Emit(c.ToString());
                    continue;
                }

                var match = RtfControl.Match(rtf, i - 1);
                if (!match.Success) break;
                i += match.Length - 1;
                var token = match.Groups[1].Value;
                if (toSkip > 0)
                {
                    toSkip--;
                }
                else if (token[0] == '\'')
                {
                    if (!skipping) bytes.Add(Convert.ToByte(token.Substring(1), 16));
                }
                else if (!match.Groups[2].Success)
                {
                    if (token == "*") skipping = true;
                    else if (token == "~") Emit(" ");
                    else if (token == "_") Emit("-");
                    else if (token == "\\" || token == "{" || token == "}") Emit(token);
                }
                else
                {
                    var argument = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
                    switch (match.Groups[2].Value)
                    {
                        case "par":
                        case "line":
                        case "row":
                        case "page":
                        case "sect":
                            Emit("\n");
                            break;
                        case "tab":
                        case "cell":
                            Emit("\t");
                            break;
                        case "u":
                            Emit(((char)(argument < 0 ? argument + 65536 : argument)).ToString());
                            toSkip = unicodeSkip;
                            break;
                        case "uc":
                            unicodeSkip = argument;
                            break;
                        case "ansicpg":
                            encoding = Encoding.GetEncoding(argument);
                            break;
                        default:
                            if (RtfSkippedDestinations.Contains(match.Groups[2].Value)) skipping = true;
                            break;
                    }
                }
            }

            Emit("");
            return text.ToString();
        }
    }
}
