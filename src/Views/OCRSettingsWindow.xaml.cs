/*
 * Shows ConvertManager's OCR languages in a list and, on OK, stores the selected value under the
 * OCR language settings key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.Common;

namespace pdfconverter.Views
{
    /// <summary>Lets the user pick the OCR language and saves it in the settings.</summary>
    public partial class OCRSettingsWindow : Window
    {
        public OCRSettingsWindow()
        {
            InitializeComponent();
            // Each item pairs a language's Code with its Name.
            LanguageBox.ItemsSource = ConvertManager.OCRLanguages
                .Select(language => new KeyValuePair<string, string>(language.Code, language.Name)).ToList();
            LanguageBox.SelectedValue = ConvertManager.getOCRLanguage();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.SetValue(ConvertManager.OCRLanguageKey, (string)LanguageBox.SelectedValue);
            DialogResult = true;
        }
    }
}
