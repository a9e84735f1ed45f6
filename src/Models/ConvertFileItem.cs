using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using pdfconverter.Utils;
using PdfSharp.Pdf.IO;

namespace pdfconverter.Models
{
    public class ConvertFileItem : INotifyPropertyChanged
    {
        private string _fileName;
        private bool? _fileSelected = true;
        private FileCovertStatus _convertStatus = FileCovertStatus.ConvertInit;
        private int _pageCount;
        private int _pageFrom;
        private int _pageTo;
        private int _pageSplitMode;
        private string _pageSplitModeStr;
        private int _compressMode = 1;
        private string _fileSize;
        private string _compressedSize;

        public ConvertFileItem(string path, string displayName)
        {
            convertFile = path;
            _fileName = displayName;
        }

        public string convertFile { get; }
        public string outputFile { get; set; }
        public bool outputFileIsDir { get; set; }
        public string PassWord { get; set; }
        public bool WithOCR { get; set; }
        public bool SingleSheet { get; set; }

        public string OutputFileBaseName => Path.GetFileNameWithoutExtension(convertFile);

        public string FileName
        {
            get => _fileName;
            set => SetField(ref _fileName, value, nameof(FileName));
        }

        public bool? FileSelected
        {
            get => _fileSelected;
            set => SetField(ref _fileSelected, value, nameof(FileSelected));
        }

        public FileCovertStatus ConvertStatus
        {
            get => _convertStatus;
            set => SetField(ref _convertStatus, value, nameof(ConvertStatus));
        }

        public int PageCount
        {
            get => _pageCount;
            set => SetField(ref _pageCount, value, nameof(PageCount));
        }

        public int PageFrom
        {
            get => _pageFrom;
            set => SetField(ref _pageFrom, value, nameof(PageFrom));
        }

        public int PageTo
        {
            get => _pageTo;
            set => SetField(ref _pageTo, value, nameof(PageTo));
        }

        /// <summary>0: custom page ranges, 1: a file every N pages.</summary>
        public int PageSplitMode
        {
            get => _pageSplitMode;
            set => SetField(ref _pageSplitMode, value, nameof(PageSplitMode));
        }

        public string PageSplitModeStr
        {
            get => _pageSplitModeStr;
            set => SetField(ref _pageSplitModeStr, value, nameof(PageSplitModeStr));
        }

        /// <summary>0: high, 1: medium, 2: low compression.</summary>
        public int CompressMode
        {
            get => _compressMode;
            set => SetField(ref _compressMode, value, nameof(CompressMode));
        }

        public string FileSize
        {
            get => _fileSize;
            set => SetField(ref _fileSize, value, nameof(FileSize));
        }

        public string CompressedSize
        {
            get => _compressedSize;
            set => SetField(ref _compressedSize, value, nameof(CompressedSize));
        }

        /// <summary>
        /// Reads the PDF's page count: PageFrom 1, PageTo PageCount and selected when it opens;
        /// ConvertLoadedFailed and deselected when it does not. When the PDF needs a password
        /// that <paramref name="password"/> is not, the user is asked for it.
        /// </summary>
        public void parseFile(string password)
        {
            ConvertStatus = FileCovertStatus.ConvertLoading;
            try
            {
                using (var document = PdfReader.Open(convertFile, password, PdfDocumentOpenMode.Import, args =>
                       {
                           args.Abort = !ConToPDFUtils.CheckPDFPassword(convertFile, out password,
                               Application.Current.MainWindow);
                           args.Password = password;
                       }))
                {
                    // A cancelled prompt leaves no document, which fails as a damaged file does.
                    PageCount = document.PageCount;
                }
            }
            catch (Exception)
            {
                ConvertStatus = FileCovertStatus.ConvertLoadedFailed;
                FileSelected = false;
                return;
            }

            PassWord = password;
            PageFrom = 1;
            PageTo = PageCount;
            ConvertStatus = FileCovertStatus.ConvertLoaded;
            FileSelected = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
