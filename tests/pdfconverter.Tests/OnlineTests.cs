/*
 * Runs online conversion against a local Server started for each test, with ConfigManager's
 * settings file and the shared OnlineConvertClient.Default redirected to it. The tests drive
 * PDFConversionService and OnlineConvertClient with the online flag set. They then check what the
 * server recorded in Requests, how many requests ran at once, what landed on disk, and what
 * feedback was stored. Most inputs come from Bad, so the service fails the task but its request is
 * still recorded.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.Common;
using DocumentFormat.OpenXml.Packaging;
using OnlineConvertServer;
using pdfconverter.Models;
using pdfconverter.Services;
using pdfconverter.Utils;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace pdfconverter.Tests
{
    /// <summary>Online mode against the stand-in service, started on 127.0.0.1 for each test.</summary>
    public class OnlineTests : IDisposable
    {
        private readonly TestFiles _files = new TestFiles();
        private readonly Server _server;
        private readonly PDFConversionService _service = new PDFConversionService();

        public OnlineTests()
        {
            // The settings file goes in the test folder, so the kept uuid and the daily count
            // start fresh for each test.
            ConfigManager.SettingsFile = _files.PathOf("settings.json");
            _server = new Server(0, _files.PathOf("feedback"));
            // Default is shared, so each test points it at its own server before use.
            OnlineConvertClient.Default.BaseAddress = _server.BaseAddress;
        }

        public void Dispose()
        {
            _server.Dispose();
            _files.Dispose();
        }

        [Fact]
        public async Task PdfToWordOnlineGivesADocxHoldingThePdfsText()
        {
            var item = new ConvertFileItem(_files.MakePdf("letter.pdf", "Quarterly figures 4711"), "letter.pdf") { PageCount = 1, PageFrom = 1, PageTo = 1 };

            // The final true selects the online path; on success item.outputFile names the written
            // .docx.
            Assert.True(await _service.DoConvert(item, OutputFormat.Docx, _files.Folder, true));

            using (var document = WordprocessingDocument.Open(item.outputFile, false))
            {
                var text = document.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Quarterly", text);
                Assert.Contains("4711", text);
            }
        }

        [Fact]
        public async Task CompressOnlineGivesASmallerPdf()
        {
            var input = MakeImagePdf();
            var output = _files.PathOf("small.pdf");

            // Mode 0 with no password is sent to the server, and the result must be smaller and
            // still one page long.
            Assert.True(await _service.CompressPDFAsync(input, output, 0, null, true));

            Assert.True(new FileInfo(output).Length < new FileInfo(input).Length);
            using (var document = UglyToad.PdfPig.PdfDocument.Open(output))
                Assert.Equal(1, document.NumberOfPages);
        }

        [Fact]
        public async Task ThreeTasksAtOnceWithALimitOfTwoNeverRunMoreThanTwoAtTheService()
        {
            // Each conversion waits 400 ms at the server, so all three requests overlap.
            _server.ConvertDelay = TimeSpan.FromMilliseconds(400);
            // A client of its own with a limit of 2, separate from Default.
            var client = new OnlineConvertClient(_server.BaseAddress, 2);
            var input = Bad("not a pdf");

            // All three fail on the bad input; only how many requests arrived and how many ran
            // together are checked.
            await Task.WhenAll(
                client.PdfToFormatAsync(new ConvertFileItem(input, "bad.pdf"), OutputFormat.Docx, _files.PathOf("a.docx"), "eng"),
                client.ToPdfAsync("WordToPdf", input, _files.PathOf("b.pdf"), null),
                client.CompressAsync(input, _files.PathOf("c.pdf"), 1, null));

            Assert.Equal(3, _server.Requests.Count);
            Assert.Equal(2, _server.MostRunning);
        }

        /// <summary>A conversion the service fails, and an empty upload it refuses.</summary>
        [Theory]
        [InlineData("not a pdf")]
        [InlineData("")]
        public async Task ATaskTheServiceFailsReturnsFalseAndLeavesNoOutput(string content)
        {
            var item = new ConvertFileItem(Bad(content), "bad.pdf") { PageCount = 1, PageFrom = 1, PageTo = 1 };
            var folder = Directory.CreateDirectory(_files.PathOf("out")).FullName;

            // Whether the service fails the conversion or refuses the empty upload, the folder
            // stays empty and outputFile stays null.
            Assert.False(await _service.DoConvert(item, OutputFormat.Docx, folder, true));

            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.Null(item.outputFile);
        }

        [Theory]
        [InlineData(OutputFormat.Doc, false, "PdfToWord")]
        [InlineData(OutputFormat.Xlsx, false, "PdfToExcel")]
        [InlineData(OutputFormat.Pptx, false, "PdfToPpt")]
        [InlineData(OutputFormat.Jpeg, false, "PdfToImage")]
        [InlineData(OutputFormat.Docx, true, "PdfOcr")]
        public async Task EachFormatAsksForItsConvertType(OutputFormat format, bool ocr, string convertType)
        {
            // Only the request is checked, so the bad input failing does not matter here. With
            // OCR, a Docx asks for PdfOcr, and CompressMode is not sent for a conversion.
            var item = new ConvertFileItem(Bad("not a pdf"), "bad.pdf") { WithOCR = ocr };

            await _service.DoConvert(item, format, _files.Folder, true);

            var request = _server.Requests.Single();
            Assert.Equal(convertType, request.ConvertType);
            Assert.Equal(ocr, request.NeedOcr);
            Assert.Null(request.CompressMode);
        }

        /// <summary>
        /// Mode 0 is sent as level 2, and modes 1 and 2 both as level 1.
        /// </summary>
        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 1)]
        [InlineData(2, 1)]
        public async Task CompressAsksForLevelTwoOnlyForTheHighMode(int compressMode, int sent)
        {
            await _service.CompressPDFAsync(Bad("not a pdf"), _files.PathOf("out.pdf"), compressMode, null, true);

            Assert.Equal(sent, _server.Requests.Single().CompressMode);
        }

        [Fact]
        public async Task RequestsCarryTheKeptUuidAndTodaysCount()
        {
            // The stored date is yesterday with a count of 5, so the count restarts and the two
            // requests carry 1 and 2.
            ConfigManager.SetValue("OnlineConvertDate", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
            ConfigManager.SetValue("OnlineConvertCountToday", "5");
            var input = Bad("not a pdf");

            await _service.CompressPDFAsync(input, _files.PathOf("1.pdf"), 1, null, true);
            await _service.CompressPDFAsync(input, _files.PathOf("2.pdf"), 1, null, true);

            var requests = _server.Requests.ToArray();
            Assert.Equal(new[] { 1, 2 }, requests.Select(r => r.ConvertCountToday));
            // The uuid is a GUID, and the same one is sent with both requests.
            Assert.True(Guid.TryParse(requests[0].Uuid, out _));
            Assert.Equal(requests[0].Uuid, requests[1].Uuid);
        }

        [Fact]
        public async Task FeedbackWithAnAttachedFileArrivesWhole()
        {
            var attached = _files.MakePdf("report.pdf", "Merge failed");

            // The attachment must be stored byte for byte, and feedback.txt must hold exactly the
            // three labelled lines.
            Assert.True(await OnlineConvertClient.Default.SendFeedbackAsync("user@example.com", "It broke", "Convert", new[] { attached }));

            var stored = Directory.GetFiles(_server.FeedbackFolder, "*", SearchOption.AllDirectories);
            Assert.Equal(File.ReadAllBytes(attached), File.ReadAllBytes(stored.Single(f => Path.GetFileName(f) == "report.pdf")));
            Assert.Equal(new[] { "email: user@example.com", "detail: It broke", "source: Convert" },
                File.ReadAllLines(stored.Single(f => Path.GetFileName(f) == "feedback.txt")));
        }

        private string Bad(string content)
        {
            var path = _files.PathOf("bad.pdf");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A page holding a 600 px noise image in a 100 pt square: about 430 PPI.</summary>
        private string MakeImagePdf()
        {
            // A fixed seed and a random colour per pixel. 600 px across the 100 pt square below
            // gives 600 * 72 / 100 = 432 PPI.
            var random = new Random(1);
            using (var bitmap = new Bitmap(600, 600, PixelFormat.Format24bppRgb))
            using (var png = new MemoryStream())
            {
                for (var x = 0; x < 600; x++)
                for (var y = 0; y < 600; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                bitmap.Save(png, ImageFormat.Png);
                var builder = new PdfDocumentBuilder();
                builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddPng(png.ToArray(), new PdfRectangle(100, 600, 200, 700));
                var path = _files.PathOf("photo.pdf");
                File.WriteAllBytes(path, builder.Build());
                return path;
            }
        }
    }
}
