/*
 * Gives each test its own temporary folder and writes PDFs with known text into it, along with
 * password-protected copies on request. Disposing deletes the folder and everything the
 * conversions wrote there.
 */
using System;
using System.IO;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace pdfconverter.Tests
{
    /// <summary>Files the tests make: a temporary folder, and PDFs with known text.</summary>
    public sealed class TestFiles : IDisposable
    {
        public TestFiles()
        {
            // The GUID in N format gives each instance a folder of its own, so tests do not share
            // files.
            Folder = Path.Combine(Path.GetTempPath(), "pdfconverter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>An A4 PDF with a page for each text, each line of it written from the top.</summary>
        public string MakePdf(string name, params string[] pageTexts)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var text in pageTexts)
            {
                var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
                // PDF y runs up from the bottom, so on an 842pt A4 page the first baseline sits
                // 62pt below the top, and each later line is 18pt lower.
                var y = 780.0;
                foreach (var line in text.Split('\n'))
                {
                    page.AddText(line, 12, new UglyToad.PdfPig.Core.PdfPoint(60, y), font);
                    y -= 18;
                }
            }

            var path = PathOf(name);
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        /// <summary>The PDF at <paramref name="path"/> saved again with a user password.</summary>
        public string Encrypt(string path, string password)
        {
            // For two.pdf, this gives two-protected.pdf in the same folder.
            var encrypted = Path.Combine(Folder, Path.GetFileNameWithoutExtension(path) + "-protected.pdf");
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                document.SecuritySettings.UserPassword = password;
                document.SecuritySettings.OwnerPassword = password + "-owner";
                document.Save(encrypted);
            }

            return encrypted;
        }

        public void Dispose()
        {
            try
            {
                // The recursive delete removes the sources and all output, and an IOException here
                // is ignored so that cleanup does not fail a test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
