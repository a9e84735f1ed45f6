using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using CommonLib.Common;
using pdfconverter.Utils;

namespace pdfconverter.Views
{
    /// <summary>
    /// Sends the user's e-mail and problem, with the listed files when attaching is checked, to
    /// the online service's feedback address.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        /// <summary>The files offered as attachments.</summary>
        public List<string> flist = new List<string>();

        /// <summary>Where the window was opened from; sent with the feedback.</summary>
        public string source;

        public FeedbackWindow()
        {
            InitializeComponent();
        }

        public void HideFaq()
        {
            FaqText.Visibility = Visibility.Collapsed;
        }

        /// <summary>Shows or hides the attachment check box, which names the files of flist.</summary>
        public void showAttachmentCB(bool show)
        {
            AttachCheckBox.Content = string.Join(", ", flist.Select(Path.GetFileName));
            AttachCheckBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text.Trim();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                ModernMessageBox.Show(Properties.Resources.FeedbackWindowInvalidEmailMsgContent,
                    Properties.Resources.FeedbackWindowInvalidEmailMsgTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var detail = string.Format(Properties.Resources.FeedbackWindowDetailText, UtilManager.GetProductName(),
                GetType().Assembly.GetName().Version, DetailBox.Text, email);
            var attach = AttachCheckBox.Visibility == Visibility.Visible && AttachCheckBox.IsChecked == true;
            SendButton.IsEnabled = false;
            var sent = await OnlineConvertClient.Default.SendFeedbackAsync(email, detail, source, attach ? flist : new List<string>());
            SendButton.IsEnabled = true;
            if (sent)
            {
                ModernMessageBox.Show(Properties.Resources.FeedbackWindowSendSuccMsgContent,
                    Properties.Resources.FeedbackWindowSendSuccMsgTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            else
            {
                ModernMessageBox.Show(Properties.Resources.WinFeedBackSendTryagainMsg, UtilManager.GetProductName(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
