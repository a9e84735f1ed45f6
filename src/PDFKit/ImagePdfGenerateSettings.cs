/*
 * Turns System.Drawing bitmaps into a PDF with PDFsharp, one page an image. Each item pairs a
 * bitmap source with settings of paper size, orientation, margin and stretch. The generator walks
 * the items in order on a worker thread, asks PlaceImage for the page size and the image's box,
 * re-encodes and draws each bitmap, and then saves the document to the caller's stream.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PDFKit.GenerateImagePdf
{
    public enum ImagePdfGeneratePaperOrientation
    {
        Portrait,
        Landscape,
        Auto
    }

    public enum ImagePdfGenerateImageStretch
    {
        Uniform,
        None
    }

    /// <summary>A length in points (1/72 inch), the unit of the paper sizes too.</summary>
    public struct LengthUnit
    {
        public LengthUnit(double points) => Points = points;

        public double Points { get; }

        /// <summary>Pixels at 96 an inch.</summary>
        public static LengthUnit FromPixel(double pixels) => new LengthUnit(pixels * 72.0 / 96.0);
    }

    public static class ImagePdfGeneratePaperSize
    {
        /// <summary>
        /// Portrait sizes in points: 595.28 by 841.89 is 210 by 297 mm at 72 points an inch, and A3
        /// is 297 by 420 mm.
        /// </summary>
        public static readonly SizeF A4 = new SizeF(595.28f, 841.89f);
        public static readonly SizeF A3 = new SizeF(841.89f, 1190.55f);

        /// <summary>No paper size: each page takes its image's own size.</summary>
        public static readonly SizeF? Auto = null;
    }

    /// <summary>The same margin on each side of the paper.</summary>
    public class ImagePdfGeneratePaperMargin
    {
        public ImagePdfGeneratePaperMargin(LengthUnit margin) => Margin = margin;

        public LengthUnit Margin { get; }
    }

    public class ImagePdfGenerateSettings
    {
        public SizeF? PaperSize { get; set; }
        public ImagePdfGeneratePaperOrientation PaperOrientation { get; set; }
        public ImagePdfGeneratePaperMargin PaperMargin { get; set; } = new ImagePdfGeneratePaperMargin(new LengthUnit(0));
        public ImagePdfGenerateImageStretch ImageStretch { get; set; }

        /// <summary>
        /// A shallow copy: the clone shares the PaperMargin object, whose margin has only a getter,
        /// while the other settings are copied by value.
        /// </summary>
        public ImagePdfGenerateSettings Clone() => (ImagePdfGenerateSettings)MemberwiseClone();
    }

    public class ImagePdfGenerateItem
    {
        public ImagePdfGenerateItem(BitmapImageSource source) => Source = source;

        public BitmapImageSource Source { get; }
        /// <summary>
        /// Each item starts with default settings: no paper size, Portrait, a zero margin and
        /// Uniform stretch.
        /// </summary>
        public ImagePdfGenerateSettings Settings { get; set; } = new ImagePdfGenerateSettings();
    }

    /// <summary>A System.Drawing bitmap for the generator, disposed with it unless left open.</summary>
    public class BitmapImageSource : IDisposable
    {
        private readonly bool _leaveOpen;

        private BitmapImageSource(Bitmap bitmap, bool leaveOpen)
        {
            Bitmap = bitmap;
            _leaveOpen = leaveOpen;
        }

        public Bitmap Bitmap { get; }

        public static BitmapImageSource CreateFromSystemDrawingBitmap(Bitmap bitmap, bool leaveOpen) => new BitmapImageSource(bitmap, leaveOpen);

        public void Dispose()
        {
            if (!_leaveOpen) Bitmap.Dispose();
        }
    }

    public class ImagePdfGenerator
    {
        /// <summary>
        /// Writes a PDF of one page an item to <paramref name="stream"/>, which stays open, and
        /// disposes each item's source.
        /// </summary>
        public Task GeneratePdfStreamAsync(Stream stream, ImagePdfGenerateItem[] items) => Task.Run(() =>
        {
            using (var document = new PdfDocument())
            {
                foreach (var item in items)
                {
                    // Disposing the source here frees the bitmap after its page is drawn, unless
                    // the source was made with leaveOpen.
                    using (item.Source)
                    using (var data = new MemoryStream())
                    {
                        var bitmap = item.Source.Bitmap;
                        var box = PlaceImage(item.Settings, bitmap.Size, out var size);
                        var page = document.AddPage();
                        page.Width = XUnit.FromPoint(size.Width);
                        page.Height = XUnit.FromPoint(size.Height);
                        // The bitmap is re-encoded as PNG in memory, and the position is reset to
                        // 0 so that XImage reads it from the start.
                        bitmap.Save(data, ImageFormat.Png);
                        data.Position = 0;
                        using (var image = XImage.FromStream(data))
                        using (var graphics = XGraphics.FromPdfPage(page))
                        {
                            graphics.DrawImage(image, box.X, box.Y, box.Width, box.Height);
                        }
                    }
                }

                // The false argument leaves the caller's stream open after the save.
                document.Save(stream, false);
            }
        });

        /// <summary>
        /// The box, in points from the page's top left, of an image of <paramref name="pixels"/>
        /// (96 an inch) on its page, and the page's <paramref name="size"/>.
        /// </summary>
        public static RectangleF PlaceImage(ImagePdfGenerateSettings settings, Size pixels, out SizeF size)
        {
            var margin = (float)settings.PaperMargin.Margin.Points;
            var image = new SizeF((float)LengthUnit.FromPixel(pixels.Width).Points, (float)LengthUnit.FromPixel(pixels.Height).Points);
            if (settings.PaperSize is SizeF paper)
            {
                // Landscape swaps the paper's width and height; Portrait and Auto both keep the
                // size as given.
                size = settings.PaperOrientation == ImagePdfGeneratePaperOrientation.Landscape ? new SizeF(paper.Height, paper.Width) : paper;
            }
            else
            {
                // With no paper, a 960 by 480 pixel image at a margin of 10 is 720 by 360 points,
                // which gives a 740 by 380 page.
                size = new SizeF(image.Width + 2 * margin, image.Height + 2 * margin);
            }

            if (settings.ImageStretch == ImagePdfGenerateImageStretch.Uniform)
            {
                // Uniform scales both sides by the smaller ratio of free space to image, so it can
                // grow or shrink the image: 720 by 360 on portrait A4 with no margin scales by
                // min(595.28/720, 841.89/360) = 0.8268, to about 595.3 by 297.6.
                var scale = Math.Min((size.Width - 2 * margin) / image.Width, (size.Height - 2 * margin) / image.Height);
                image = new SizeF(image.Width * scale, image.Height * scale);
            }

            // The box is centred both ways; with None the image keeps its own point size, so an
            // image larger than the page starts at a negative offset.
            return new RectangleF((size.Width - image.Width) / 2, (size.Height - image.Height) / 2, image.Width, image.Height);
        }
    }
}
