/*
 * Holds one source image and its file details for an image to PDF list, and raises PropertyChanged
 * when its enabled flag, index text, rotation or thumbnail changes so that a bound view refreshes.
 * The bitmap, path, extension and name are set once in the constructor, while IsSucceed changes
 * without any notification.
 */
using System.ComponentModel;
using System.Drawing;
using PDFKit.GenerateImagePdf;
using pdfconverter.Utils.Image;

namespace pdfconverter.Models
{
    public class ToimagePage : INotifyPropertyChanged
    {
        private string _indexString;
        private int _rotate;
        /// <summary>
        /// Starts true, so a new page counts as enabled until something clears it.
        /// </summary>
        private bool _isNeedEnabled = true;
        private Bitmap _thumbnail;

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
                // The event is raised on every set, even when the new value equals the old one.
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

        /// <summary>The small copy of the image that the list shows.</summary>
        public Bitmap Thumbnail
        {
            get => _thumbnail;
            private set
            {
                _thumbnail = value;
                OnPropertyChanged(nameof(Thumbnail));
            }
        }

        /// <summary>
        /// Makes <see cref="Thumbnail"/> from <paramref name="bitmap"/>. The list's template places it
        /// on its paper from the view model's current settings, so <paramref name="settings"/> is not kept.
        /// </summary>
        public void UpdateThumbnail(Bitmap bitmap, ImagePdfGenerateSettings settings)
        {
            // The private setter raises PropertyChanged, so the bound list shows the new
            // thumbnail; 240 is passed to the helper as its size argument.
            Thumbnail = ThumbnailHelper.CreateThumbnail(bitmap, 240);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call makes a raise with no subscribers do nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
