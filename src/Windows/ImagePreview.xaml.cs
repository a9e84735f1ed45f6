using System.Windows;
using pdfconverter.ViewModels;

namespace pdfconverter.Windows
{
    /// <summary>Shows the view model's PreviewPage large, with paging, zoom, rotation and delete.</summary>
    public partial class ImagePreview : Window
    {
        public ImagePreview(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
