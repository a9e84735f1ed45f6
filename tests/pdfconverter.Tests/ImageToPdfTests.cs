/*
 * Checks how ImagePdfGenerator lays images onto pages. Generate turns blank bitmaps of the given
 * pixel sizes into items, each with its own clone of one settings object, writes the PDF into a
 * memory stream, and reads back each page's size and its single image box with PdfPig. The tests
 * compare those boxes, in points, against the paper size, margin, orientation and stretch that
 * were asked for.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using PDFKit.GenerateImagePdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using Xunit;

namespace pdfconverter.Tests
{
    public class ImageToPdfTests
    {
        /// <summary>
        /// Generates one PDF from images of the given pixel sizes with settings made and cloned
        /// as MainViewModel makes them, and returns each page's size and image box.
        /// </summary>
        private static (double Width, double Height, PdfRectangle Image)[] Generate(SizeF? paper,
            ImagePdfGeneratePaperOrientation orientation, double marginPixels, ImagePdfGenerateImageStretch stretch,
            params Size[] images)
        {
            var settings = new ImagePdfGenerateSettings
            {
                PaperSize = paper,
                PaperOrientation = orientation,
                PaperMargin = new ImagePdfGeneratePaperMargin(LengthUnit.FromPixel(marginPixels)),
                ImageStretch = stretch
            };
            var items = images.Select(s => new ImagePdfGenerateItem(
                BitmapImageSource.CreateFromSystemDrawingBitmap(new Bitmap(s.Width, s.Height), false))
            {
                // Each item gets its own clone, so no two items share one settings instance.
                Settings = settings.Clone()
            }).ToArray();

            using (var stream = new MemoryStream())
            {
                new ImagePdfGenerator().GeneratePdfStreamAsync(stream, items).GetAwaiter().GetResult();
                // The generator must leave the stream open; this is checked on its own, because
                // ToArray below would also work on a closed MemoryStream.
                Assert.True(stream.CanWrite);
                using (var document = PdfDocument.Open(stream.ToArray()))
                {
                    // Single throws if a page carries no image or more than one.
                    return document.GetPages()
                        .Select(p => (p.Width, p.Height, p.GetImages().Single().BoundingBox))
                        .ToArray();
                }
            }
        }

        [Fact]
        public void TwoImagesOnA4WithMarginFitInsideTheMarginKeepingAspect()
        {
            var sizes = new[] { new Size(400, 200), new Size(100, 300) };
            var pages = Generate(ImagePdfGeneratePaperSize.A4, ImagePdfGeneratePaperOrientation.Portrait, 20,
                ImagePdfGenerateImageStretch.Uniform, sizes);

            Assert.Equal(2, pages.Length);
            for (var i = 0; i < pages.Length; i++)
            {
                var (width, height, image) = pages[i];
                // These are the A4 sizes in points. The 20 px margin is 15 pt at 96 px per inch,
                // so the box must lie at least 15 pt in from every edge, less a tenth for
                // rounding.
                Assert.Equal(595.28, width, 1);
                Assert.Equal(841.89, height, 1);
                Assert.True(image.Left >= 14.9 && image.Bottom >= 14.9);
                Assert.True(image.Right <= width - 14.9 && image.Top <= height - 14.9);
                // Uniform stretch fills the space inside the margins in at least one direction:
                // 595.28 - 30 wide or 841.89 - 30 high.
                Assert.True(image.Width > width - 30.1 || image.Height > height - 30.1);
                Assert.Equal((double)sizes[i].Width / sizes[i].Height, image.Width / image.Height, 2);
            }
        }

        /// <summary>
        /// A3 landscape turns the 841.89 x 1190.55 pt sheet on its side. Auto paper takes the 300 x
        /// 150 px image at 0.75 pt per pixel, 225 x 112.5 pt, and a 40 px margin adds 30 pt on each
        /// side, giving 285 x 172.5.
        /// </summary>
        [Theory]
        [InlineData(false, ImagePdfGeneratePaperOrientation.Landscape, 0, 1190.55, 841.89)]
        [InlineData(true, ImagePdfGeneratePaperOrientation.Auto, 0, 225, 112.5)]
        [InlineData(true, ImagePdfGeneratePaperOrientation.Auto, 40, 285, 172.5)]
        public void PageTakesTurnedPaperOrTheImageSizeWithMargins(bool auto,
            ImagePdfGeneratePaperOrientation orientation, double marginPixels, double width, double height)
        {
            var page = Generate(auto ? ImagePdfGeneratePaperSize.Auto : ImagePdfGeneratePaperSize.A3, orientation,
                marginPixels, ImagePdfGenerateImageStretch.Uniform, new Size(300, 150)).Single();

            Assert.Equal(width, page.Width, 1);
            Assert.Equal(height, page.Height, 1);
            Assert.Equal(width / 2, page.Image.Centroid.X, 1);
            Assert.Equal(height / 2, page.Image.Centroid.Y, 1);
        }

        [Fact]
        public void NoneKeepsASmallImageAtItsSizeCentred()
        {
            var (width, height, image) = Generate(ImagePdfGeneratePaperSize.A4,
                ImagePdfGeneratePaperOrientation.Portrait, 20, ImagePdfGenerateImageStretch.None,
                new Size(96, 48)).Single();

            // With no stretch, the 96 x 48 px image keeps its size of 72 x 36 pt, one inch by half
            // an inch, and is centred on the page.
            Assert.Equal(72, image.Width, 1);
            Assert.Equal(36, image.Height, 1);
            Assert.Equal(width / 2, image.Centroid.X, 1);
            Assert.Equal(height / 2, image.Centroid.Y, 1);
        }
    }
}
