/*
 * Presents the starting surface of the converter, shown while the file list is empty, and turns
 * three user actions into file lists for the host: a file dialog, a folder picker that scans the
 * folder recursively, and drag and drop of files or folders. Which files are acceptable depends on
 * CurrentConvertType, through dialog filters in one place and GetAllowedExtensions in another.
 * Results leave the control only through the FilesAdded and FolderAdded events. Each action also
 * sends an analytics event first, and the drag handlers show and hide an overlay while files hover
 * over the control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pdfconverter.ViewModels;
using pdfconverter.Properties;
using CommonLib.Common;

namespace pdfconverter.Controls
{
    public partial class EmptyFileListControl : UserControl
    {
        /// <summary>
        /// Occurs when files are added to the list.
        /// </summary>
        public event EventHandler<FilesAddedEventArgs> FilesAdded;
        /// <summary>
        /// Raised only by the Add Folder button, right after FilesAdded, with the chosen folder and
        /// the number of files collected from it; dropped folders raise FilesAdded alone.
        /// </summary>
        public event EventHandler<FolderAddedEventArgs> FolderAdded;

        /// <summary>
        /// Gets or sets the current conversion type.
        /// </summary>
        public ConvertType CurrentConvertType
        {
            // Values go through the dependency property, so a binding or setter on
            // CurrentConvertTypeProperty changes the type seen by every filter below; unset, it
            // reads PDFToWord.
            get => (ConvertType)GetValue(CurrentConvertTypeProperty);
            set => SetValue(CurrentConvertTypeProperty, value);
        }

        /// <summary>
        /// Identifies the CurrentConvertType dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentConvertTypeProperty =
            DependencyProperty.Register(
                nameof(CurrentConvertType),
                typeof(ConvertType),
                typeof(EmptyFileListControl),
                new PropertyMetadata(ConvertType.PDFToWord));

        public EmptyFileListControl()
        {
            // InitializeComponent creates the named elements DragOverlay and DropZoneBorder, which
            // the overlay helpers use, so it must run before any drag event can reach them.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Add Files button click event.
        /// </summary>
        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            // 打点
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "AddFileBtn", "Count", 1);

            // The dialog filters here are written separately from GetAllowedExtensions, so a
            // format added to only one list is accepted by only one of the button and the drop
            // paths. Any type outside the six creation types ends up with PDF selection, whether
            // or not IsPDFTool matches it.
            string[] files;

            // Select files based on conversion type
            if (IsConvertToPDF())
            {
                // Creation tools: filter by source format
                files = CurrentConvertType switch
                {
                    ConvertType.WordToPDF => ConvertManager.selectMultiFiles("Word Documents", ".docx;*.doc"),
                    ConvertType.ExcelToPDF => ConvertManager.selectMultiFiles("Excel Workbooks", ".xlsx;*.xls"),
                    ConvertType.PPTToPDF => ConvertManager.selectMultiFiles("PowerPoint Presentations", ".pptx;*.pptm;*.potx;*.potm"),
                    ConvertType.RTFToPDF => ConvertManager.selectMultiFiles("Rich Text Format", ".rtf"),
                    ConvertType.TXTToPDF => ConvertManager.selectMultiFiles("Text Files", ".txt"),
                    ConvertType.ImageToPDF => ConvertManager.selectMultiFiles("Images", ".jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif;*.emf;*.exif"),
                    _ => ConvertManager.selectMultiPDFFiles()
                };
            }
            else if (IsPDFTool())
            {
                // PDF tools: select PDF files
                files = ConvertManager.selectMultiPDFFiles();
            }
            else
            {
                // Fallback
                files = ConvertManager.selectMultiPDFFiles();
            }

            // A null or empty selection raises nothing.
            if (files != null && files.Length > 0)
            {
                FilesAdded?.Invoke(this, new FilesAddedEventArgs(files));
            }
        }

        private void AddFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // 打点
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "AddFolderBtn", "Count", 1);

            // A blank result or a path that no longer exists ends the handler without a message.
            var folderPath = ConvertManager.selectFolder();
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return;
            // Exceptions thrown by FilesAdded or FolderAdded subscribers are caught here as well.
            // Apart from UnauthorizedAccessException, they are dropped silently.
            try
            {
                // 过滤当前转换类型允许的文件类型
                var filterExtensions = GetAllowedExtensions();
                // 包含所有层级的子文件夹
                var allFiles = CollectFilesFromFolder(folderPath, filterExtensions);

                // FilesAdded fires before FolderAdded, so by the time the folder notice arrives,
                // subscribers have already received the files.
                if (allFiles.Length > 0)
                {
                    // Invoke FilesAdded with the files
                    FilesAdded?.Invoke(this, new FilesAddedEventArgs(allFiles));

                    // Invoke FolderAdded with the folder info
                    FolderAdded?.Invoke(this, new FolderAddedEventArgs(folderPath, allFiles.Length));
                }
                else
                {
                    // Show message if no compatible files found
                    ModernMessageBox.Show(
                        pdfconverter.Properties.Resources.WinFolderMisMatchFileTypeMessage,
                        UtilManager.GetProductName(),
                        MessageBoxButton.OK
                    );
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Scanning catches its own enumeration errors, so this message appears only for an
                // access failure thrown elsewhere in the try block.
                ModernMessageBox.Show(pdfconverter.Properties.Resources.OpenFolderAccessDeniedMessgae, UtilManager.GetProductName(), MessageBoxButton.OK);
            }
            catch (Exception)
            {
                // Ignore other access errors
            }
        }
        #region Drag and Drop Events

        /// <summary>
        /// Only file-drop data shows the overlay and gets the Copy effect. Setting None tells the
        /// drag source that other data is refused.
        /// </summary>
        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                ShowDragOverlay();
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// DragOver is raised repeatedly while the pointer moves, so the same effect is set again
        /// to keep the cursor in line with the DragEnter decision.
        /// </summary>
        private void UserControl_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            // The overlay is hidden even if DragEnter never showed it, which is harmless because
            // it only collapses it.
            HideDragOverlay();
            e.Handled = true;
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            // The overlay is removed before filtering, so it is gone before any message box opens.
            HideDragOverlay();

            // 打点
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "DropFiles", "Count", 1);

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The file-drop payload is an array of paths, and any entry may be a file or a
                // directory.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Filter files based on conversion type
                    var validFiles = new List<string>();
                    var filterExtensions = GetAllowedExtensions();
                    var filterExtensionsSet = new HashSet<string>(filterExtensions, StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files)
                    {
                        if (File.Exists(file))
                        {
                            // For example, "Report.DOCX" gives ".docx", which matches under
                            // WordToPDF. A name with no extension gives an empty string and is
                            // skipped.
                            var extension = Path.GetExtension(file)?.ToLowerInvariant();
                            if (!string.IsNullOrWhiteSpace(extension) && filterExtensionsSet.Contains(extension))
                            {
                                validFiles.Add(file);
                            }
                        }
                        else if (Directory.Exists(file))
                        {
                            // Dropped folders are scanned with the same filter. Dropping a folder
                            // together with a file inside it can therefore list that file twice.
                            validFiles.AddRange(CollectFilesFromFolder(file, filterExtensions));
                        }
                    }
                    // The comparison ignores case, so "C:\A\x.pdf" and "c:\a\X.PDF" collapse to
                    // the first one seen. Different spellings of the same file, such as a relative
                    // path, still survive.
                    validFiles = validFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (validFiles.Count > 0)
                    {
                        FilesAdded?.Invoke(this, new FilesAddedEventArgs(validFiles.ToArray()));
                    }
                    else
                    {
                        // The message ends with the accepted extensions in array order, for
                        // example ".docx, .doc" for WordToPDF.
                        var validExtensions = string.Join(", ", filterExtensions);
                        ModernMessageBox.Show(pdfconverter.Properties.Resources.WinDropOtherFilesTips + validExtensions, UtilManager.GetProductName(), MessageBoxButton.OK);
                    }
                }
            }
            // The event is marked handled even when the data was not a file drop.
            e.Handled = true;
        }

        private void ShowDragOverlay()
        {
            DragOverlay.Visibility = Visibility.Visible;
            // The border gets a local brush while the drag lasts, and HideDragOverlay undoes this.
            DropZoneBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4")); // Accent color
        }

        private void HideDragOverlay()
        {
            DragOverlay.Visibility = Visibility.Collapsed;
            // SetResourceReference restores the dynamic link to the "MainViewRectangle" resource,
            // so theme changes apply again. Assigning a brush directly would leave the border
            // fixed.
            DropZoneBorder.SetResourceReference(Border.BorderBrushProperty, "MainViewRectangle");
        }

        /// <summary>
        /// Gets allowed file extensions based on the current conversion type.
        /// </summary>
        private string[] GetAllowedExtensions()
        {
            // The array order only matters for the drop error message. The Merge, Split and
            // Compress arm returns the same array as the default, so every other type, PDFToWord
            // included, accepts only ".pdf".
            return CurrentConvertType switch
            {
                ConvertType.WordToPDF => new[] { ".docx", ".doc" },
                ConvertType.ExcelToPDF => new[] { ".xlsx", ".xls" },
                ConvertType.PPTToPDF => new[] { ".pptx", ".pptm", ".potx", ".potm" },
                ConvertType.RTFToPDF => new[] { ".rtf" },
                ConvertType.TXTToPDF => new[] { ".txt" },
                ConvertType.ImageToPDF => new[] { ".bmp", ".emf", ".exif", ".gif", ".jpg", ".jpeg", ".png", ".tiff", ".tif" },
                ConvertType.MergePDF or ConvertType.SplitPDF or ConvertType.CompressPDF => new[] { ".pdf" },
                _ => new[] { ".pdf" }
            };
        }

        /// <summary>
        /// Checks if the current conversion type converts to PDF (creation tools).
        /// </summary>
        private bool IsConvertToPDF()
        {
            // These are the six types that have their own dialog filter in AddFilesButton_Click.
            return CurrentConvertType == ConvertType.WordToPDF ||
                   CurrentConvertType == ConvertType.ExcelToPDF ||
                   CurrentConvertType == ConvertType.PPTToPDF ||
                   CurrentConvertType == ConvertType.RTFToPDF ||
                   CurrentConvertType == ConvertType.TXTToPDF ||
                   CurrentConvertType == ConvertType.ImageToPDF;
        }

        /// <summary>
        /// Checks if the current conversion type is a PDF tool.
        /// </summary>
        private bool IsPDFTool()
        {
            return CurrentConvertType == ConvertType.MergePDF ||
                   CurrentConvertType == ConvertType.SplitPDF ||
                   CurrentConvertType == ConvertType.CompressPDF;
        }

        /// <summary>
        /// Collects files from folder based on allowed extensions.
        /// </summary>
        private string[] CollectFilesFromFolder(string rootFolder, string[] allowedExtensions)
        {
            // A blank root or an empty extension list yields no files, which AddFolderButton_Click
            // reports as a type mismatch.
            if (string.IsNullOrWhiteSpace(rootFolder) || allowedExtensions == null || allowedExtensions.Length == 0)
                return Array.Empty<string>();

            // The root is pushed in this normalized form, so the equality test in the reparse
            // check compares like with like.
            var normalizedRootFolder = Path.GetFullPath(rootFolder);

            // Path.GetExtension returns the dot, so entries must include it, as in ".pdf". Blank
            // entries are dropped and case is ignored.
            var allowedSet = new HashSet<string>(
                allowedExtensions.Where(ext => !string.IsNullOrWhiteSpace(ext)),
                StringComparer.OrdinalIgnoreCase
            );
            var result = new List<string>();
            // An explicit stack walks the tree depth first without recursion, so deep trees do not
            // grow the call stack. Results come out in traversal order, not sorted.
            var stack = new Stack<string>();
            var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            stack.Push(normalizedRootFolder);

            while (stack.Count > 0)
            {
                var currentDirectory = stack.Pop();

                // Add returns false for a path already processed, so no directory path is scanned
                // twice.
                if (!visitedDirectories.Add(currentDirectory))
                {
                    continue;
                }

                try
                {
                    var directoryInfo = new DirectoryInfo(currentDirectory);

                    // Junctions and symbolic-link directories below the root are skipped, so a
                    // link back to an ancestor cannot loop and linked trees are not scanned. The
                    // root itself is scanned even if it is a link.
                    if (
                        (directoryInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint &&
                        !string.Equals(currentDirectory, normalizedRootFolder, StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        continue;
                    }
                }
                catch
                {
                    // If the directory's attributes cannot be read, the whole directory is
                    // skipped.
                    continue;
                }

                try
                {
                    // Files and subdirectories are listed in separate try blocks, so failing to
                    // list one still lets the other proceed. Errors are swallowed here and never
                    // reach the caller.
                    foreach (var file in Directory.EnumerateFiles(currentDirectory))
                    {
                        var extension = Path.GetExtension(file);

                        if (!string.IsNullOrWhiteSpace(extension) && allowedSet.Contains(extension))
                        {
                            result.Add(file);
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    foreach (var subDirectory in Directory.EnumerateDirectories(currentDirectory))
                    {
                        stack.Push(subDirectory);
                    }
                }
                catch
                {
                }
            }

            // Entries can already differ only by case, and Distinct keeps the first occurrence.
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }



        #endregion
    }

    /// <summary>
    /// Event arguments for files added event.
    /// </summary>
    public class FilesAddedEventArgs : EventArgs
    {
        public string[] Files { get; }

        public FilesAddedEventArgs(string[] files)
        {
            // Files keeps the caller's array reference as given.
            Files = files;
        }
    }

    public class FolderAddedEventArgs : EventArgs
    {
        public string FolderPath { get; }
        public int FileCount { get; }

        public FolderAddedEventArgs(string folderPath, int fileCount)
        {
            FolderPath = folderPath;
            // In the button path, FileCount equals the length of the array sent with the matching
            // FilesAdded.
            FileCount = fileCount;
        }
    }
}
