// Stand-in for Syncfusion.Pdf's page, compression and progress types (Syncfusion's PDF library is
// not served here): only the members CompressPDFUtils calls.
using System;
using Syncfusion.Pdf.Exporting;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
    public class PdfPageBase
    {
        public PdfImageInfo[] ImagesInfo => throw new NotImplementedException();
        public void ReplaceImage(int index, PdfBitmap image) => throw new NotImplementedException();
    }

    public enum PdfCompressionLevel { None, BestSpeed, Normal, Best }

    public class PdfCompressionOptions
    {
        public bool OptimizePageContents { get; set; }
        public bool RemoveMetadata { get; set; }
        public bool OptimizeFont { get; set; }
        public bool CompressImages { get; set; }
    }

    public class PdfFileStructure
    {
        public bool IncrementalUpdate { get; set; } = true;
    }

    public class ProgressEventArgs : EventArgs
    {
        public float Progress { get; set; }
    }
}
