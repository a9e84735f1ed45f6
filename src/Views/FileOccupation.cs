using System;
using System.Windows;

namespace pdfconverter.Views
{
    public class FileOccupation : Window
    {
        public FileOccupation(string path) => throw new NotImplementedException();
    }
}
