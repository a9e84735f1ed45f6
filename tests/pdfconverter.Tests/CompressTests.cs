/*
 * Exercises PDF compression end to end. MakePhotoPdf builds a one-page file holding three noisy
 * images, each drawn by NoisyImage through System.Drawing. The tests run that file through
 * PDFConversionService.CompressPDFAsync or CompressPDFUtils.CompressPDF, and PdfPig reads the
 * result back to measure each image's resolution. Other tests encrypt the same file to check
 * password handling, or cancel a run before it starts or from inside its progress reports to check
 * what is left at the output path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using pdfconverter.Services;
using pdfconverter.Utils;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using Xunit;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace pdfconverter.Tests
{
    public class CompressTests
    {
        /// <summary>
        /// Mode 0 caps images at 75 PPI and mode 2 at 220. pngPpi is where the 200 PPI PNG should
        /// end up, so in mode 2 that PNG is already under the cap and must pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData(0, 75, 75)]
        [InlineData(2, 220, 200)]
        public async Task ImagesAboveTheModesLimitAreScaledDownToIt(int mode, double limit, double pngPpi)
        {
            using (var files = new TestFiles())
            {
                var input = MakePhotoPdf(files);
                var output = files.PathOf("small.pdf");

                Assert.True(await new PDFConversionService().CompressPDFAsync(input, output, mode, "", false));

                Assert.True(new FileInfo(output).Length < new FileInfo(input).Length);
                using (var before = PigDocument.Open(input))
                using (var after = PigDocument.Open(output))
                {
                    var old = before.GetPage(1).GetImages().ToList();
                    var images = after.GetPage(1).GetImages().ToList();
                    // The indexes follow the drawing order in MakePhotoPdf: 0 is the 600 PPI JPEG
                    // and 2 is the 320 PPI chained PNG, and both are above either cap.
                    foreach (var image in new[] { images[0], images[2] })
                    {
                        // Samples times 72 over the box width in points gives PPI. The 144 pt wide
                        // JPEG at a 75 PPI cap becomes 150 samples, and 150 * 72 / 144 = 75; the
                        // range allows one below the cap for rounding down.
                        Assert.InRange(image.WidthInSamples * 72 / image.BoundingBox.Width, limit - 1, limit);
                        Assert.InRange(image.HeightInSamples * 72 / image.BoundingBox.Height, limit - 1, limit);
                    }

                    Assert.InRange(images[1].WidthInSamples * 72 / images[1].BoundingBox.Width, pngPpi - 1, pngPpi);
                    // In mode 2 the PNG's stored bytes must equal the input's, while in mode 0
                    // they must have changed.
                    Assert.Equal(pngPpi == 200, old[1].RawBytes.SequenceEqual(images[1].RawBytes));
                }
            }
        }

        // The open password is enough, and the output opens with it alone.
        [Theory]
        [InlineData("secret", true)]
        [InlineData("wrong", false)]
        public async Task OnlyTheRightPasswordOpensAProtectedFile(string password, bool opens)
        {
            using (var files = new TestFiles())
            {
                // The input needs the open password, so a wrong one must fail and write nothing.
                var input = files.Encrypt(MakePhotoPdf(files), "secret");
                var output = files.PathOf("small.pdf");

                Assert.Equal(opens, await new PDFConversionService().CompressPDFAsync(input, output, 1, password, false));

                Assert.Equal(opens, File.Exists(output));
                if (opens)
                {
                    // Opening without a password must throw, so the output keeps the same open
                    // password.
                    Assert.Throws<PdfReaderException>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import));
                    PdfReader.Open(output, password, PdfDocumentOpenMode.Import).Dispose();
                }
            }
        }

        [Fact]
        public async Task AnAlreadyCancelledTokenThrowsAndWritesNothing()
        {
            using (var files = new TestFiles())
            {
                var input = MakePhotoPdf(files);
                var output = files.PathOf("small.pdf");

                // A token cancelled before the call must throw before any output file appears.
                await Assert.ThrowsAsync<OperationCanceledException>(() => CompressPDFUtils.CompressPDF(input, 0, output, "", null, new CancellationToken(true)));

                Assert.False(File.Exists(output));
            }
        }

        // The output is written beside the target, so a run stopped during the image work leaves
        // a file already at the output path as it was.
        [Fact]
        public async Task ACancelledRunKeepsTheFileAlreadyAtTheOutputPath()
        {
            using (var files = new TestFiles())
            using (var cancellation = new CancellationTokenSource())
            {
                var input = MakePhotoPdf(files);
                var output = files.PathOf("small.pdf");
                File.WriteAllText(output, "kept");

                await Assert.ThrowsAsync<OperationCanceledException>(() => CompressPDFUtils.CompressPDF(input, 0, output, "", new CancelOnProgress(cancellation), cancellation.Token));

                Assert.Equal("kept", File.ReadAllText(output));
                // The pattern also matches any side file named after the output, so none may be
                // left beside it.
                Assert.Single(Directory.GetFiles(files.Folder, "small.pdf*"));
            }
        }

        /// <summary>
        /// Progress sink that cancels the run at its first report above zero, so cancellation lands
        /// after the work has begun; a report of 0 is let through.
        /// </summary>
        private sealed class CancelOnProgress : IProgress<double>
        {
            private readonly CancellationTokenSource _cancellation;

            public CancelOnProgress(CancellationTokenSource cancellation) => _cancellation = cancellation;

            public void Report(double value)
            {
                if (value > 0) _cancellation.Cancel();
            }
        }

        /// <summary>
        /// A page with a 600 PPI JPEG, then a 200 PPI PNG (stored Flate), each placed 2 x 1.5 inches,
        /// then a 320 PPI PNG placed 1 x 0.75 inches, stored as other libraries do: Flate, then ASCII85.
        /// </summary>
        private static string MakePhotoPdf(TestFiles files)
        {
            var document = new PdfSharp.Pdf.PdfDocument();
            using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
            {
                graphics.DrawImage(NoisyImage(1200, 900, ImageFormat.Jpeg), 50, 50, 144, 108);
                graphics.DrawImage(NoisyImage(400, 300, ImageFormat.Png), 250, 50, 144, 108);
                graphics.DrawImage(NoisyImage(320, 240, ImageFormat.Png), 450, 50, 72, 54);
            }

            // Finds the 320 px wide image's XObject and wraps its Flate stream in ASCII85 as well.
            // The filter array lists ASCII85Decode first because filters are undone in the order
            // listed.
            var xObjects = document.Pages[0].Resources.Elements.GetDictionary("/XObject").Elements;
            var chained = xObjects.Keys.Select(xObjects.GetDictionary).Single(x => x.Elements.GetInteger("/Width") == 320);
            chained.Stream.Value = Filtering.Ascii85Decode.Encode(chained.Stream.Value);
            chained.Elements["/Filter"] = new PdfArray(document, new PdfName("/ASCII85Decode"), new PdfName("/FlateDecode"));

            var path = files.PathOf("photo.pdf");
            document.Save(path);
            return path;
        }

        /// <summary>A left-to-right gradient with noise; width * 3 must be a multiple of 4 (no row padding).</summary>
        private static XImage NoisyImage(int width, int height, ImageFormat format)
        {
            // Seeding with the width makes each image the same on every run.
            var random = new Random(width);
            var pixels = new byte[width * height * 3];
            for (int i = 0; i < pixels.Length; i++)
            {
                // i / 3 % width is the pixel's column, since each pixel takes three bytes and rows
                // have no padding. Scaled to 0..199 and with noise up to 55 added, the value tops
                // out at 254, inside a byte; for width 400, byte 1197 is column 399, giving 199
                // plus noise.
                pixels[i] = (byte)(i / 3 % width * 200 / width + random.Next(56));
            }

            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // One block copy into Scan0 is right only when the bitmap's stride equals width *
                // 3, which is why the width rule above exists; widths of 1200, 400 and 320 all
                // meet it.
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                bitmap.UnlockBits(data);
                var stream = new MemoryStream();
                bitmap.Save(stream, format);
                stream.Position = 0;
                return XImage.FromStream(stream);
            }
        }
    }
}
