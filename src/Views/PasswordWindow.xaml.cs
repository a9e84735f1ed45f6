using System.Windows;

namespace pdfconverter.Views
{
    /// <summary>Asks for the password of an encrypted document; DialogResult is true on OK.</summary>
    public partial class PasswordWindow : Window
    {
        /// <param name="retry">True when the password given before did not open the document.</param>
        public PasswordWindow(bool retry)
        {
            InitializeComponent();
            if (retry) TipText.Text = Properties.Resources.WinPwdEnterTipContentFa;
        }

        public string Password => PasswordInput.Password;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
