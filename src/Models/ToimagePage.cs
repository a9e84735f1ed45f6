using System;
using System.ComponentModel;
using System.Drawing;
using PDFKit.GenerateImagePdf;

namespace pdfconverter.Models
{
    public class ToimagePage : INotifyPropertyChanged
    {
        private string _indexString;
        private int _rotate;
        private bool _isNeedEnabled = true;

        public ToimagePage(Bitmap bitmap, string filePath, string extension, string fileName)
        {
            ImageBitmap = bitmap;
            FilePath = filePath;
            Extension = extension;
            FileName = fileName;
        }

        public Bitmap ImageBitmap { get; }
        public string FilePath { get; }
        public string Extension { get; }
        public string FileName { get; }
        public bool IsSucceed { get; set; }

        public bool IsNeedEnabled
        {
            get => _isNeedEnabled;
            set
            {
                _isNeedEnabled = value;
                OnPropertyChanged(nameof(IsNeedEnabled));
            }
        }

        public string IndexString
        {
            get => _indexString;
            set
            {
                _indexString = value;
                OnPropertyChanged(nameof(IndexString));
            }
        }

        /// <summary>Clockwise turn in degrees: 0, 90, 180 or 270.</summary>
        public int Rotate
        {
            get => _rotate;
            set
            {
                _rotate = value;
                OnPropertyChanged(nameof(Rotate));
            }
        }

        public void UpdateThumbnail(Bitmap bitmap, ImagePdfGenerateSettings settings)
        {
            throw new NotImplementedException();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
