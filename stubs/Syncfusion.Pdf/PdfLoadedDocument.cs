// Stand-in for Syncfusion.Pdf.Parsing.PdfLoadedDocument (Syncfusion's PDF library is not served
// here): only the members CompressPDFUtils calls, done with PDFsharp.
using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument
    {
        private readonly PdfDocument _document;
        private PdfCompressionLevel _compression;

        /// <summary>
        /// Opens the file for changes with its open or owner password; a wrong password throws.
        /// PDFsharp changes a file in place only when it has no password or is given the owner one
        /// (and then saves it unprotected). Given the open password, only the pages are copied, into
        /// a new document saved under that password; bookmarks and forms stay behind.
        /// </summary>
        public PdfLoadedDocument(string file, string password)
        {
            _document = PdfReader.Open(file, password, PdfDocumentOpenMode.Modify, args => args.Abort = true) ?? CopyPages(file, password);
            Pages = new PdfLoadedPageCollection(_document);
        }

        /// <summary>PDFsharp always writes the whole file, so IncrementalUpdate changes nothing.</summary>
        public PdfFileStructure FileStructure { get; } = new PdfFileStructure();

        public PdfCompressionLevel Compression
        {
            get => _compression;
            set
            {
                _compression = value;
                _document.Options.FlateEncodeMode = value == PdfCompressionLevel.Best ? PdfFlateEncodeMode.BestCompression
                    : value == PdfCompressionLevel.BestSpeed ? PdfFlateEncodeMode.BestSpeed
                    : PdfFlateEncodeMode.Default;
            }
        }

        public PdfCompressionOptions CompressionOptions { get; set; }
        public PdfLoadedPageCollection Pages { get; }

        public event EventHandler<ProgressEventArgs> SaveProgress;

        /// <summary>
        /// Writes the document to <paramref name="stream"/> in steps, reporting progress after each;
        /// a handler that throws stops the save.
        /// </summary>
        public void Save(Stream stream)
        {
            if (CompressionOptions?.RemoveMetadata == true)
            {
                _document.Internals.Catalog.Elements.Remove("/Metadata");
                _document.Info.Elements.Clear();
            }

            if (CompressionOptions?.OptimizePageContents == true)
            {
                _document.Options.CompressContentStreams = true;
                foreach (var page in _document.Pages)
                {
                    foreach (PdfContent content in page.Contents)
                    {
                        content.Compressed = true;
                    }
                }
            }

            SaveProgress?.Invoke(this, new ProgressEventArgs { Progress = 0 });
            var buffer = new MemoryStream();
            _document.Save(buffer, false);
            var bytes = buffer.ToArray();
            const int step = 1 << 16;
            for (int offset = 0; offset < bytes.Length; offset += step)
            {
                int count = Math.Min(step, bytes.Length - offset);
                stream.Write(bytes, offset, count);
                SaveProgress?.Invoke(this, new ProgressEventArgs { Progress = (float)(offset + count) / bytes.Length });
            }
        }

        public void Close(bool completely) => _document.Dispose();

        private static PdfDocument CopyPages(string file, string password)
        {
            var copy = new PdfDocument();
            using (var source = PdfReader.Open(file, password, PdfDocumentOpenMode.Import))
            {
                foreach (var page in source.Pages)
                {
                    copy.AddPage(page);
                }
            }

            if (!string.IsNullOrEmpty(password))
            {
                // With no owner password set, PDFsharp gives the owner the open password too.
                copy.SecuritySettings.UserPassword = password;
            }

            return copy;
        }
    }

    public class PdfLoadedPageCollection
    {
        private readonly PdfDocument _document;

        internal PdfLoadedPageCollection(PdfDocument document) => _document = document;

        public int Count => _document.PageCount;
        public PdfPageBase this[int index] => new PdfPageBase(_document.Pages[index]);
    }
}
