using System.Windows;
using pdfconverter.ViewModels;

namespace pdfconverter
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
