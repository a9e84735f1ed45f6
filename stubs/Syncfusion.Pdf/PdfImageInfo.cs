// Stand-in for Syncfusion.Pdf.Exporting.PdfImageInfo (Syncfusion's PDF library is not served
// here): only the members CompressPDFUtils calls.
using System.Drawing;

namespace Syncfusion.Pdf.Exporting
{
    public class PdfImageInfo
    {
        public RectangleF Bounds { get; set; }
        public Image Image { get; set; }
    }
}
