/*
 * Runs the conversion service end to end on a generated two-page PDF and checks each kind of
 * output. Document formats must keep both pages' text in order, and image formats must give a
 * folder with one 200 DPI picture per page. A password-protected source must honour a page range,
 * and a truncated source must fail without leaving files behind. Each test gets its own TestFiles
 * folder, which holds the source and also receives the output. ReadText opens each document format
 * with a reader suited to it and returns the text that the order check searches.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using pdfconverter.Models;
using pdfconverter.Services;
using Xunit;
using Break = DocumentFormat.OpenXml.Wordprocessing.Break;

namespace pdfconverter.Tests
{
    public class PdfToFormatTests
    {
        /// <summary>
        /// The first page has two lines, and the run of spaces in its second line is the gap that
        /// the spreadsheet check expects to split into the cells Name and Total.
        /// </summary>
        private static readonly string[] Pages = { "Alpha first page\nName          Total", "Omega second page" };

        /// <summary>
        /// Xlsx runs twice, once with SingleSheet set, so both the one-sheet layout and the
        /// sheet-per-page layout are checked.
        /// </summary>
        [Theory]
        [InlineData(OutputFormat.Docx, false)]
        [InlineData(OutputFormat.Xlsx, false)]
        [InlineData(OutputFormat.Xlsx, true)]
        [InlineData(OutputFormat.Pptx, false)]
        [InlineData(OutputFormat.Text, false)]
        [InlineData(OutputFormat.Html, false)]
        [InlineData(OutputFormat.Xml, false)]
        [InlineData(OutputFormat.Rtf, false)]
        public async Task DocumentHoldsBothPagesTextInOrder(OutputFormat format, bool singleSheet)
        {
            using (var files = new TestFiles())
            {
                var item = new ConvertFileItem(files.MakePdf("two.pdf", Pages), "two.pdf") { SingleSheet = singleSheet };
                Assert.True(await new PDFConversionService().DoConvert(item, format, files.Folder, false));
                Assert.False(item.outputFileIsDir);
                var text = ReadText(item.outputFile, format, singleSheet);
                // IndexOf gives -1 for a missing string, so the assertion needs Alpha to be found
                // and to come before Omega; the whole text is the failure message.
                var first = text.IndexOf("Alpha first page");
                Assert.True(first >= 0 && first < text.IndexOf("Omega second page"), text);
            }
        }

        [Theory]
        [InlineData(OutputFormat.Png)]
        [InlineData(OutputFormat.Jpeg)]
        public async Task ImageFolderHoldsAPictureAPageAt200Dpi(OutputFormat format)
        {
            using (var files = new TestFiles())
            {
                var item = new ConvertFileItem(files.MakePdf("two.pdf", Pages), "two.pdf");
                Assert.True(await new PDFConversionService().DoConvert(item, format, files.Folder, false));
                Assert.True(item.outputFileIsDir);
                var images = Directory.GetFiles(item.outputFile);
                // The two-page source should give one image per page.
                Assert.Equal(2, images.Length);
                foreach (var file in images)
                {
                    // The scan box is x 170–569 and y 140–184 px. At 200/72 px per point, 60pt is
                    // about 167px, and a 12pt line with its baseline 62pt down spans about
                    // 139–172px. Any pixel with red below 128 counts as drawn text.
                    using (var bitmap = new Bitmap(file))
                    {
                        // A4 is 595 x 842 points, which at 200 DPI is about 1653 x 2339 pixels;
                        // the ranges leave room for rounding.
                        Assert.InRange(bitmap.Width, 1653, 1655);
                        Assert.InRange(bitmap.Height, 2338, 2340);
                        // Each page's first line is drawn 62pt from the top, 60pt from the left.
                        Assert.Contains(Enumerable.Range(170, 400).SelectMany(x => Enumerable.Range(140, 45).Select(y => bitmap.GetPixel(x, y))), p => p.R < 128);
                    }
                }
            }
        }

        [Fact]
        public async Task PageRangeOfProtectedPdfConvertsOnlyThosePages()
        {
            using (var files = new TestFiles())
            {
                // Encrypt writes a separate protected copy, and that copy is the file converted
                // here.
                var path = files.Encrypt(files.MakePdf("two.pdf", Pages), "secret");
                // PageFrom and PageTo are both 2, so only the second page should reach the output;
                // the Alpha check shows that the first page was left out.
                var item = new ConvertFileItem(path, "two.pdf") { PassWord = "secret", PageFrom = 2, PageTo = 2 };
                Assert.True(await new PDFConversionService().DoConvert(item, OutputFormat.Text, files.Folder, false));
                var text = File.ReadAllText(item.outputFile);
                Assert.Contains("Omega second page", text);
                Assert.DoesNotContain("Alpha", text);
            }
        }

        [Theory]
        [InlineData(OutputFormat.Docx)]
        [InlineData(OutputFormat.Png)]
        public async Task DamagedPdfFailsAndLeavesNoOutput(OutputFormat format)
        {
            using (var files = new TestFiles())
            {
                var path = files.MakePdf("bad.pdf", Pages);
                // Keeping only the first 300 bytes cuts off the rest of the PDF, so it can no
                // longer be read as a whole.
                File.WriteAllBytes(path, File.ReadAllBytes(path).Take(300).ToArray());
                var item = new ConvertFileItem(path, "bad.pdf");
                Assert.False(await new PDFConversionService().DoConvert(item, format, files.Folder, false));
                Assert.Null(item.outputFile);
                // The folder must hold only the damaged source, so the failed conversion may leave
                // no file and no image folder.
                Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(files.Folder));
            }
        }

        /// <summary>
        /// Opens the output with a reader suited to its format and returns its text as one string,
        /// asserting the page structure along the way.
        /// </summary>
        private static string ReadText(string path, OutputFormat format, bool singleSheet)
        {
            switch (format)
            {
                case OutputFormat.Docx:
                    using (var document = WordprocessingDocument.Open(path, false))
                    {
                        var body = document.MainDocumentPart.Document.Body;
                        // The two-page source must give exactly one Break element in the body.
                        Assert.Single(body.Descendants<Break>());
                        return body.InnerText;
                    }
                case OutputFormat.Xlsx:
                    using (var document = SpreadsheetDocument.Open(path, false))
                    {
                        var part = document.WorkbookPart;
                        // Each Sheet entry points to its worksheet part by relationship id, and
                        // resolving the entries in workbook order keeps the pages in order.
                        var sheets = part.Workbook.Descendants<Sheet>().Select(s => ((WorksheetPart)part.GetPartById(s.Id)).Worksheet).ToList();
                        // SingleSheet puts both pages on one sheet; otherwise each page gets its
                        // own sheet.
                        Assert.Equal(singleSheet ? 1 : 2, sheets.Count);
                        // The wide gap splits the second line into two cells.
                        Assert.Contains(sheets[0].Descendants<Row>(), row => row.Elements<Cell>().Select(c => c.InnerText).SequenceEqual(new[] { "Name", "Total" }));
                        return string.Join("|", sheets.Select(s => s.InnerText));
                    }
                case OutputFormat.Pptx:
                    using (var document = PresentationDocument.Open(path, false))
                    {
                        var part = document.PresentationPart;
                        // SlideIdList holds the slides in presentation order, and each id resolves
                        // to a slide part whose text is taken.
                        var slides = part.Presentation.SlideIdList.Elements<SlideId>().Select(s => ((SlidePart)part.GetPartById(s.RelationshipId)).Slide.InnerText).ToList();
                        Assert.Equal(2, slides.Count);
                        return string.Join("|", slides);
                    }
                case OutputFormat.Html:
                    // The doctype is stripped before the file is parsed as XML, and Root.Value
                    // joins every text node under the root.
                    return XDocument.Parse(File.ReadAllText(path).Replace("<!DOCTYPE html>", string.Empty)).Root.Value;
                case OutputFormat.Xml:
                    return XDocument.Load(path).Root.Value;
                default:
                    // Text and Rtf are searched as raw file content.
                    return File.ReadAllText(path);
            }
        }
    }
}
