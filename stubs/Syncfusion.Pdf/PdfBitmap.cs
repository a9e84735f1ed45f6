// Stand-in for Syncfusion.Pdf.Graphics.PdfBitmap (Syncfusion's PDF library is not served here):
// only the members CompressPDFUtils calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Syncfusion.Pdf.Graphics
{
    public class PdfBitmap : IDisposable
    {
        public PdfBitmap(Image image) => Image = image;

        public Image Image { get; private set; }

        /// <summary>JPEG quality, 0 to 100, used when the bitmap is written into a PDF.</summary>
        public long Quality { get; set; } = 100;

        public void Dispose() => Image = null;

        internal byte[] ToJpeg()
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
                Image.Save(stream, codec, parameters);
                return stream.ToArray();
            }
        }
    }
}
