using System;
using System.IO;
using System.Windows;
using pdfconverter.Services;
using pdfconverter.Views;
using PdfSharp.Pdf.IO;

namespace pdfconverter.Utils
{
    /// <summary>The checks made when Word, Excel, PowerPoint, RTF, text or protected PDF files are added.</summary>
    public static class ConToPDFUtils
    {
        /// <summary>
        /// False when another program holds the file so that it cannot be read, true when it
        /// opens, null when that cannot be told (it is missing or access is denied).
        /// </summary>
        public static bool? CheckAccess(string path)
        {
            try
            {
                using (OfficeToPdfConverter.OpenShared(path))
                    return true;
            }
            catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException))
            {
                return false;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True with an empty password when the file is not encrypted; else asks for the
        /// password, again while it does not open the file, and is false when the user cancels.
        /// </summary>
        public static bool CheckWordPassword(string path, out string password, Window owner)
        {
            return AskPassword(CompoundFileText.IsEncrypted(path),
                p => OfficeToPdfConverter.PackagePasswordFits(path, p), owner, out password);
        }

        /// <summary>As <see cref="CheckWordPassword"/>, asking again while the password does not open the workbook.</summary>
        public static bool CheckExcelPassword(string path, out string password, Window owner)
        {
            return AskPassword(!OfficeToPdfConverter.ExcelPasswordFits(path, null),
                p => OfficeToPdfConverter.ExcelPasswordFits(path, p), owner, out password);
        }

        /// <summary>As <see cref="CheckWordPassword"/>: both are checked the same way.</summary>
        public static bool CheckPPTPassword(string path, out string password, Window owner)
        {
            return CheckWordPassword(path, out password, owner);
        }

        /// <summary>
        /// Asks for the password of a PDF that needs one, again while it does not open the PDF;
        /// false when the user cancels.
        /// </summary>
        public static bool CheckPDFPassword(string path, out string password, Window owner)
        {
            return AskPassword(true, p =>
            {
                try
                {
                    using (PdfReader.Open(path, p, PdfDocumentOpenMode.Import))
                        return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }, owner, out password);
        }

        private static bool AskPassword(bool encrypted, Func<string, bool> fits, Window owner, out string password)
        {
            password = "";
            if (!encrypted) return true;
            for (var retry = false;; retry = true)
            {
                var window = new PasswordWindow(retry) { Owner = owner };
                if (window.ShowDialog() != true) return false;
                password = window.Password;
                if (fits(password)) return true;
            }
        }
    }
}
