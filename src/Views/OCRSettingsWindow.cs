using System;
using System.Windows;

namespace pdfconverter.Views
{
    public class OCRSettingsWindow : Window
    {
        public OCRSettingsWindow() => throw new NotImplementedException();
    }
}
