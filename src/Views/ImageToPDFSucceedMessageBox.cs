using System;
using System.Windows;
using System.Windows.Controls;
using pdfconverter.Models.Image;

namespace pdfconverter.Views
{
    public class ImageToPDFSucceedMessageBox : Window
    {
        public CheckBox OpenExplorer;
        public CheckBox OpenFile;

        public ImageToPDFSucceedMessageBox(bool single, string failedCount, ImageToPDFStatusModel statusList) => throw new NotImplementedException();
    }
}
