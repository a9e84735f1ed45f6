// Stand-in for Syncfusion.Pdf.Graphics.PdfBitmap (Syncfusion's PDF library is not served here):
// only the members CompressPDFUtils calls.
using System;
using System.Drawing;

namespace Syncfusion.Pdf.Graphics
{
    public class PdfBitmap : IDisposable
    {
        public PdfBitmap(Image image) => Image = image;

        public Image Image { get; private set; }
        public long Quality { get; set; } = 100;

        public void Dispose() => Image = null;
    }
}
