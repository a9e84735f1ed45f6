using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.Common;
using pdfconverter.Models.Image;

namespace pdfconverter.Views
{
    /// <summary>Lists an image to PDF run's outputs and failures and asks whether to open them.</summary>
    public partial class ImageToPDFSucceedMessageBox : Window
    {
        /// <param name="single">True when every image went into one PDF; the message then names that file, else its folder.</param>
        public ImageToPDFSucceedMessageBox(bool single, string failedCount, ImageToPDFStatusModel statusList)
        {
            InitializeComponent();
            Title = UtilManager.GetProductName();
            var output = statusList.FirstOrDefault(i => i.Status == ToPDFItemStatus.Succ)?.FilePath;
            if (output != null)
                MessageText.Text = string.Format(Properties.Resources.ImageToPDFSuccessContent, single ? output : Path.GetDirectoryName(output));
            FailedText.Text = Properties.Resources.WinConvertToPDFStatusFailed + ": " + failedCount;
            FailedText.Visibility = failedCount == "0" ? Visibility.Collapsed : Visibility.Visible;
            StatusListBox.ItemsSource = statusList;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
