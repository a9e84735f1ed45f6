/*
 * Converts each office and text kind to PDF through PDFConversionService and reads the words back
 * with PdfPig. Make writes a small source of the path's kind with known text: Open XML packages
 * for .docx, .xlsx and .pptx, compound files built byte by byte through MakeCompound and Record
 * for .doc and .ppt, and plain files for .rtf and .txt. Convert picks the service method by
 * extension and PageTexts joins each page's words. The tests compare that text, require encrypted
 * sources to fail with no output unless given the right password, and check that CheckAccess sees
 * a lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using OpenMcdf;
using pdfconverter.Services;
using pdfconverter.Utils;
using UglyToad.PdfPig;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace pdfconverter.Tests
{
    public class OfficeToPdfTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        [Theory]
        [InlineData(".docx", "First line It’s café — “fine”")]
        [InlineData(".doc", "First line Second 1 end")]
        [InlineData(".xlsx", "Name Qty Apple 42")]
        [InlineData(".pptx", "Slide one|Slide two")]
        [InlineData(".ppt", "Title one Box one|Title two")]
        [InlineData(".rtf", "Hello café Second £ line")]
        [InlineData(".txt", "Plain ünïcode Ελληνικά Кириллица ? text next")]
        public async Task EachKindConvertsWithItsTextInOrder(string extension, string expected)
        {
            var source = _files.PathOf("source" + extension);
            Make(source);
            var pdf = _files.PathOf("out.pdf");

            Assert.True(await Convert(source, pdf));

            Assert.Equal(expected, string.Join("|", PageTexts(pdf)));
        }

        [Fact]
        public async Task LongTextRunsOntoASecondPage()
        {
            // 1200 words are too many for one page, and joining all the pages must give back every
            // word in order, with none split or lost.
            var words = Enumerable.Range(1, 1200).Select(i => "word" + i).ToArray();
            var source = _files.PathOf("long.txt");
            File.WriteAllText(source, string.Join(" ", words));
            var pdf = _files.PathOf("long.pdf");

            Assert.True(await Convert(source, pdf));

            var pages = PageTexts(pdf);
            Assert.True(pages.Length > 1);
            Assert.Equal(words, string.Join(" ", pages).Split(' '));
        }

        [Theory]
        [InlineData("secret.doc")]
        [InlineData("secret.ppt")]
        public async Task AnEncryptedFileFailsAndLeavesNoOutput(string name)
        {
            var source = _files.PathOf(name);
            Make(source, encrypted: true);
            var pdf = _files.PathOf("secret.pdf");

            // Both checks are needed: an encrypted source must fail and must also write no PDF at
            // all.
            Assert.False(await Convert(source, pdf));
            Assert.False(File.Exists(pdf));
        }

        // Data/secret.docx (agile, made by LibreOffice) and Data/secret.pptx (standard) were
        // encrypted with "secret" by officecrypto-tool; the .pptx's CSP name was then ended with
        // NUL, as ECMA-376 asks and officecrypto-tool does not.
        [Theory]
        [InlineData("secret.docx", "secret", "Secret report The quarterly figures are ready.")]
        [InlineData("secret.pptx", "secret", "Secret slide one|Secret slide two")]
        [InlineData("secret.docx", "wrong", null)]
        public async Task AnEncryptedPackageConvertsOnlyWithItsPassword(string name, string password, string expected)
        {
            // These files are read from the Data folder beside the test binaries rather than made
            // by Make.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
            var pdf = _files.PathOf("secret.pdf");

            // A null expected marks the wrong password: conversion fails, no PDF appears, and
            // PackagePasswordFits must agree.
            Assert.Equal(expected != null, await Convert(source, pdf, password));

            Assert.Equal(expected != null, File.Exists(pdf));
            if (expected != null) Assert.Equal(expected, string.Join("|", PageTexts(pdf)));
            Assert.Equal(expected != null, OfficeToPdfConverter.PackagePasswordFits(source, password));
        }

        [Fact]
        public void CheckAccessIsFalseWhileAnotherHolderLocksTheFile()
        {
            var path = _files.PathOf("held.txt");
            File.WriteAllText(path, "x");
            // While this handle holds the file with FileShare.None, CheckAccess must report false;
            // once the handle is disposed, it must report true.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(ConToPDFUtils.CheckAccess(path));
            Assert.True(ConToPDFUtils.CheckAccess(path));
        }

        /// <summary>Converts as the view model does for the source's kind.</summary>
        private static Task<bool> Convert(string source, string pdf, string password = "")
        {
            var service = new PDFConversionService();
            // Only the Word and PowerPoint methods get the password; the other kinds pass an empty
            // one.
            switch (Path.GetExtension(source))
            {
                case ".docx":
                case ".doc":
                    return service.WordToPDFAsync(source, pdf, 0, 0, password, false, "name");
                case ".xlsx":
                    return service.ExcelToPDFAsync(source, pdf, 0, 0, "", false, "name");
                case ".pptx":
                case ".ppt":
                    return service.PPTToPDFAsync(source, pdf, 0, 0, password, false, "name");
                case ".rtf":
                    return service.RTFToPDFAsync(source, pdf, 0, 0, "");
                default:
                    return service.TXTToPDFAsync(source, pdf, 0, 0, "");
            }
        }

        private static string[] PageTexts(string pdf)
        {
            // Words are joined with single spaces, so layout spacing in the PDF does not affect
            // the comparison.
            using (var document = PdfDocument.Open(pdf))
                return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }

        /// <summary>Makes a file of the path's kind with known text.</summary>
        private static void Make(string path, bool encrypted = false)
        {
            switch (Path.GetExtension(path))
            {
                case ".docx":
                    using (var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                        word.AddMainDocumentPart().Document = new W.Document(new W.Body(
                            new W.Paragraph(new W.Run(new W.Text("First line"))),
                            new W.Paragraph(new W.Run(new W.Text("It’s café"), new W.TabChar(), new W.Text("— “fine”")))));
                    break;
                case ".doc":
                    var chars = "First line\rSecond \u0013 PAGE \u00141\u0015 end\r";
                    // The WordDocument stream holds header fields and then the text as UTF-16 from
                    // offset 0x800, so it is sized to fit both.
                    var fib = new byte[0x800 + chars.Length * 2];
                    // The header word at 0x0A differs when encrypted is set, and the converter
                    // must then take the file as encrypted and refuse it.
                    BitConverter.GetBytes((ushort)(encrypted ? 0x0300 : 0x0200)).CopyTo(fib, 0x0A);
                    BitConverter.GetBytes(chars.Length).CopyTo(fib, 0x4C);
                    Encoding.Unicode.GetBytes(chars).CopyTo(fib, 0x800);
                    // The table stream gets one piece that covers all chars.Length characters and
                    // points at offset 0x800, where the text was written.
                    var clx = new byte[21];
                    clx[0] = 2;
                    BitConverter.GetBytes(16).CopyTo(clx, 1);
                    BitConverter.GetBytes(chars.Length).CopyTo(clx, 9);
                    BitConverter.GetBytes(0x800).CopyTo(clx, 15);
                    MakeCompound(path, ("WordDocument", fib), ("1Table", clx));
                    break;
                case ".xlsx":
                    using (var excel = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
                    {
                        var book = excel.AddWorkbookPart();
                        var sheet = book.AddNewPart<WorksheetPart>();
                        sheet.Worksheet = new S.Worksheet(new S.SheetData(
                            new S.Row(Cell("A1", "Name"), Cell("B1", "Qty")),
                            new S.Row(Cell("A2", "Apple"), new S.Cell { CellReference = "B2", CellValue = new S.CellValue(42) })));
                        book.Workbook = new S.Workbook(new S.Sheets(
                            new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "One" }));
                    }

                    break;
                case ".pptx":
                    using (var deck = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
                    {
                        var presentation = deck.AddPresentationPart();
                        presentation.Presentation = new P.Presentation(new P.SlideIdList(new[] { "Slide one", "Slide two" }.Select((l, i) =>
                        {
                            var slide = presentation.AddNewPart<SlidePart>();
                            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
                                new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(l))))))));
                            return new P.SlideId { Id = (uint)(256 + i), RelationshipId = presentation.GetIdOfPart(slide) };
                        })));
                    }

                    break;
                case ".ppt":
                    // Slide and master list containers, each holding a 20-byte entry record and a
                    // text record. Only the slide titles are expected in the output, not Master.
                    var slides = Record(0x0F, 0x0FF0, Record(0, 0x03F3, new byte[20]), Text("Title one"),
                        Record(0, 0x03F3, new byte[20]), Text("Title two"));
                    var masters = Record(0x1F, 0x0FF0, Record(0, 0x03F3, new byte[20]), Text("Master"));
                    var box = Record(0x0F, 0x03EE, Record(0x0F, 0xF00D, Record(0, 0x0FA8, Encoding.ASCII.GetBytes("Box one"))));
                    var user = new byte[16];
                    // The 4-byte value at offset 12 of Current User differs when encrypted is set,
                    // and that must make the converter refuse the file.
                    BitConverter.GetBytes(encrypted ? 0xF3D1C4DF : 0xE391C05F).CopyTo(user, 12);
                    MakeCompound(path, ("PowerPoint Document", Record(0x0F, 0x03E8, slides, masters).Concat(box).ToArray()),
                        ("Current User", user));
                    break;
                case ".rtf":
                    File.WriteAllText(path, @"{\rtf1\ansi\ansicpg1252{\fonttbl{\f0 Arial;}}{\*\generator X;}\f0 Hello caf\'e9\par Second \u163? line\par}");
                    break;
                default:
                    // Written as big-endian UTF-16 with a byte order mark, so the converter has to
                    // detect the encoding.
                    File.WriteAllText(path, "Plain ünïcode Ελληνικά Кириллица 中 text\r\nnext", Encoding.BigEndianUnicode);
                    break;
            }
        }

        private static S.Cell Cell(string reference, string text)
        {
            return new S.Cell { CellReference = reference, DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(text)) };
        }

        /// <summary>
        /// A text record carries its string as UTF-16.
        /// </summary>
        private static byte[] Text(string text) => Record(0, 0x0FA0, Encoding.Unicode.GetBytes(text));

        /// <summary>
        /// Builds a record: 2 bytes of version and instance, 2 bytes of type, a 4-byte length of
        /// the joined body, then the body. Text("Hi") gives a 4-byte body and a 12-byte record.
        /// </summary>
        private static byte[] Record(int versionAndInstance, int type, params byte[][] body)
        {
            var content = body.SelectMany(b => b).ToArray();
            return BitConverter.GetBytes((ushort)versionAndInstance).Concat(BitConverter.GetBytes((ushort)type))
                .Concat(BitConverter.GetBytes(content.Length)).Concat(content).ToArray();
        }

        /// <summary>
        /// Writes each named stream into a new compound file at path.
        /// </summary>
        private static void MakeCompound(string path, params (string Name, byte[] Data)[] streams)
        {
            using (var root = RootStorage.Create(path))
                foreach (var (name, data) in streams)
                    using (var stream = root.CreateStream(name))
                        stream.Write(data, 0, data.Length);
        }
    }
}
