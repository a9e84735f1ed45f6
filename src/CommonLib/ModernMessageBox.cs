using System.Windows;

namespace CommonLib.Common
{
    public static class ModernMessageBox
    {
        public static MessageBoxResult Show(string text, string caption,
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            var owner = Application.Current?.MainWindow;
            return owner != null && owner.IsVisible
                ? MessageBox.Show(owner, text, caption, buttons, image)
                : MessageBox.Show(text, caption, buttons, image);
        }
    }
}
