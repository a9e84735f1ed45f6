using System.Windows;

namespace pdfconverter
{
    public partial class App : Application
    {
    }
}
