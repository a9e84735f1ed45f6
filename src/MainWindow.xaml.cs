using System.Reflection;
using System.Windows;
using System.Windows.Input;
using CommonLib.Common;
using pdfconverter.Controls;
using pdfconverter.ViewModels;

namespace pdfconverter
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new MainViewModel();
            // A type change raises Files for the new list but not HasFiles, so both views of it
            // are read again then.
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName != nameof(MainViewModel.Files)) return;
                EmptyList.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
                FileArea.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
            };
            DataContext = viewModel;
        }

        /// <summary>
        ///     Hands the files to the view model as its own Add Files does; the add methods are
        ///     private, so they are reached by reflection as ImageFileListControl does.
        /// </summary>
        private void EmptyList_FilesAdded(object sender, FilesAddedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            var images = viewModel.CurrentConvertType == ConvertType.ImageToPDF;
            typeof(MainViewModel)
                .GetMethod(images ? "AddImageFiles" : "AddPDFFiles", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.Invoke(viewModel, images ? new object[] { e.Files } : new object[] { e.Files, null });
            CommandManager.InvalidateRequerySuggested();
        }

        private void EmptyList_FolderAdded(object sender, FolderAddedEventArgs e)
        {
            ModernMessageBox.Show(string.Format(Properties.Resources.FileConvertMsgFileAdded, e.FileCount),
                UtilManager.GetProductName());
        }
    }
}
