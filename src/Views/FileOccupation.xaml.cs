using System.Windows;
using CommonLib.Common;
using pdfconverter.Utils;

namespace pdfconverter.Views
{
    /// <summary>
    /// Tells that another program holds the file; Retry closes it with DialogResult true once the
    /// file opens, Cancel with false.
    /// </summary>
    public partial class FileOccupation : Window
    {
        private readonly string _path;

        public FileOccupation(string path)
        {
            InitializeComponent();
            _path = path;
            PathText.Text = path;
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (ConToPDFUtils.CheckAccess((string)(LongPathFile)_path) != false) DialogResult = true;
        }
    }
}
