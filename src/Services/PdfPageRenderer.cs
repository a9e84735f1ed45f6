using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace pdfconverter.Services
{
    /// <summary>
    /// Plain stand-in for a PDF rendering engine (none is to be had): draws a page's text (a cell of a line at a time) and
    /// images at their places on a white page at 200 DPI with System.Drawing; paths, colours and
    /// the PDF's own fonts are not drawn.
    /// </summary>
    public static class PdfPageRenderer
    {
        public const int Dpi = 200;

        public static void Save(PdfPageText page, string file, ImageFormat format)
        {
            var scale = Dpi / 72.0;
            using (var bitmap = new Bitmap((int)Math.Round(page.Width * scale), (int)Math.Round(page.Height * scale)))
            {
                bitmap.SetResolution(Dpi, Dpi);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    foreach (var (bounds, data) in page.Images)
                    {
                        try
                        {
                            using (var stream = new MemoryStream(data))
                            using (var image = Image.FromStream(stream))
                            {
                                graphics.DrawImage(image, (float)(bounds.Left * scale), (float)((page.Height - bounds.Top) * scale),
                                    (float)(bounds.Width * scale), (float)(bounds.Height * scale));
                            }
                        }
                        catch (ArgumentException)
                        {
                            // An image stored in a form System.Drawing cannot decode is left out.
                        }
                    }

                    foreach (var line in page.Lines)
                    {
                        using (var font = new Font(FontFamily.GenericSansSerif, (float)(line.FontSize * scale), GraphicsUnit.Pixel))
                        {
                            var ascent = font.Size * font.FontFamily.GetCellAscent(FontStyle.Regular) / font.FontFamily.GetEmHeight(FontStyle.Regular);
                            foreach (var (start, text) in line.Cells)
                            {
                                graphics.DrawString(text, font, Brushes.Black, (float)(start.X * scale),
                                    (float)((page.Height - start.Y) * scale) - ascent, StringFormat.GenericTypographic);
                            }
                        }
                    }
                }

                bitmap.Save(file, format);
            }
        }
    }
}
