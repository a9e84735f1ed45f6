// Stand-in for Syncfusion.Pdf.Parsing.PdfLoadedDocument (Syncfusion's PDF library is not served
// here): only the members CompressPDFUtils calls.
using System;
using System.IO;

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument
    {
        public PdfLoadedDocument(string file, string password) => throw new NotImplementedException();

        public PdfFileStructure FileStructure { get; } = new PdfFileStructure();
        public PdfCompressionLevel Compression { get; set; }
        public PdfCompressionOptions CompressionOptions { get; set; }
        public PdfLoadedPageCollection Pages => throw new NotImplementedException();

        public event EventHandler<ProgressEventArgs> SaveProgress;

        public void Save(Stream stream) => throw new NotImplementedException();
        public void Close(bool completely) => throw new NotImplementedException();
    }

    public class PdfLoadedPageCollection
    {
        public int Count => throw new NotImplementedException();
        public PdfPageBase this[int index] => throw new NotImplementedException();
    }
}
