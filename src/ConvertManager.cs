using System.Windows.Forms;
using CommonLib.Common;

namespace pdfconverter
{
    /// <summary>The file and folder pickers, and the OCR language's display name.</summary>
    public static class ConvertManager
    {
        public const string OCRLanguageKey = "OCRLanguage";

        /// <summary>The OCR languages the conversion service takes, with their display names.</summary>
        public static readonly (string Code, string Name)[] OCRLanguages =
        {
            ("eng", "English"), ("chs", "Chinese (Simplified)"), ("jpn", "Japanese"), ("kor", "Korean")
        };

        /// <param name="extensions">The extensions after the first "*", as ".docx;*.doc".</param>
        public static string[] selectMultiFiles(string title, string extensions)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = $"{title}|*{extensions}"
            };
            return dialog.ShowDialog() == true ? dialog.FileNames : null;
        }

        public static string[] selectMultiPDFFiles() => selectMultiFiles("PDF Files", ".pdf");

        public static string selectFolder() => selectOutputFolder(null);

        public static string selectOutputFolder(string current)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = current ?? string.Empty })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>The chosen OCR language's code, English when none was chosen.</summary>
        public static string getOCRLanguage()
        {
            var code = ConfigManager.GetValue(OCRLanguageKey);
            foreach (var language in OCRLanguages)
                if (language.Code == code) return code;
            return OCRLanguages[0].Code;
        }

        public static string getOCRLanguageL10N()
        {
            var code = getOCRLanguage();
            foreach (var language in OCRLanguages)
                if (language.Code == code) return language.Name;
            return OCRLanguages[0].Name;
        }
    }
}
