using System;
using System.Windows;
using pdfconverter.ViewModels;

namespace pdfconverter.Windows
{
    public class ImagePreview : Window
    {
        public ImagePreview(MainViewModel viewModel) => throw new NotImplementedException();
    }
}
