/*
 * Keeps a WPF list box of page thumbnails in step with a MainViewModel. The list box's selection
 * and the view model's SelectedPageItems collection are mirrored both ways, and one shared flag
 * stops each side's write from bouncing back. The control follows the view model's PageList
 * collection to scroll newly added pages into view, and re-binds the list when page size, margin
 * or auto scale change so that items render again. Double-clicking a page opens a modal preview.
 * Files or folders dropped onto the list are filtered by extension and passed to the view model's
 * AddImageFiles method through reflection.
 */
using CommonLib.Common;
using pdfconverter.ViewModels;
using pdfconverter.Models;
using pdfconverter.Windows;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace pdfconverter.Controls
{
    public partial class ImageFileListControl : UserControl
    {
        /// <summary>
        /// Set while one side of the selection mirror is writing to the other. Both the
        /// SelectionChanged handler and the SelectedPageItems handler return early while it is
        /// true, which breaks the Clear/Add loop between them.
        /// </summary>
        private bool _isUpdatingSelection = false;
        private DateTime _lastClickTime = DateTime.MinValue;
        private ToimagePage _lastClickedPage = null;
        /// <summary>
        /// Holds the exact PageList instance the handler is attached to, so it can be detached from
        /// that instance even after the view model's PageList property points at a new collection.
        /// </summary>
        private INotifyCollectionChanged _pageListObservable;

        public ImageFileListControl()
        {
            InitializeComponent();
            
            // Subscribe to ViewModel changes
            this.Loaded += ImageFileListControl_Loaded;
            this.DataContextChanged += ImageFileListControl_DataContextChanged;
        }

        private void ImageFileListControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sync from ViewModel to UI when control is loaded
            if (DataContext is MainViewModel viewModel)
            {
                // Creates the collection when the view model has none yet, so the selection mirror
                // always has a target.
                if (viewModel.SelectedPageItems == null)
                    viewModel.SelectedPageItems = new ObservableCollection<object>();
                    
                // The handler never reads its event args, so passing null is enough. This pushes
                // any existing view-model selection into the list box before change events are
                // listened to.
                SelectedPageItems_CollectionChanged(viewModel.SelectedPageItems, null);
                
                // Subscribe to ViewModel collection change events
                if (viewModel.SelectedPageItems is INotifyCollectionChanged observableCollection)
                {
                    observableCollection.CollectionChanged += SelectedPageItems_CollectionChanged;
                }

                // Subscribe to PageList changes
                SubscribePageList(viewModel);
                
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
            
            // Listen for Unloaded, once however often the control is loaded
            this.Unloaded -= ImageFileListControl_Unloaded;
            this.Unloaded += ImageFileListControl_Unloaded;
        }
        
        /// <summary>
        /// Detaches only from the view model that is the DataContext at unload time.
        /// </summary>
        private void ImageFileListControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from events
            if (DataContext is MainViewModel viewModel)
            {
                if (viewModel.SelectedPageItems is INotifyCollectionChanged observableCollection)
                {
                    observableCollection.CollectionChanged -= SelectedPageItems_CollectionChanged;
                }
                UnsubscribePageList();
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// The PageList subscription is dropped before anything else, so a control whose new
        /// context is not a MainViewModel follows no list.
        /// </summary>
        private void ImageFileListControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleanup old ViewModel events
            if (e.OldValue is MainViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            UnsubscribePageList();
            
            // Setup new ViewModel events
            if (e.NewValue is MainViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
                SubscribePageList(newViewModel);
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // When size, margin, or auto scale changes, re-bind ItemsSource to ensure rendering updates immediately
            if (e.PropertyName == nameof(MainViewModel.PDFPageSize) || 
                e.PropertyName == nameof(MainViewModel.ContentMargin) ||
                e.PropertyName == nameof(MainViewModel.AutoScale))
            {
                // Queued on the dispatcher, so the re-bind runs after the current property-change
                // notification has finished rather than inside it.
                Dispatcher.InvokeAsync(() =>
                {
                    if (DataContext is MainViewModel vm && vm.PageList != null)
                    {
                        // Save current selection
                        var selectedItems = ImageListBox.SelectedItems.Cast<object>().ToList();
                        
                        var pageList = vm.PageList;
                        // Setting ItemsSource to null and back makes the ListBox regenerate every
                        // item container, which evaluates the templates again with the new values.
                        // Clearing ItemsSource also clears the selection, which is why the
                        // selection was copied first. Each step raises SelectionChanged, so the
                        // view model's selection is emptied and then rebuilt along with it.
                        ImageListBox.ItemsSource = null;
                        ImageListBox.ItemsSource = pageList;
                        
                        // Restore selection
                        ImageListBox.SelectedItems.Clear();
                        foreach (var item in selectedItems)
                        {
                            // Only items still present in the list are selected again.
                            if (pageList.Cast<object>().Contains(item))
                            {
                                ImageListBox.SelectedItems.Add(item);
                            }
                        }
                    }
                });
            }
            else if (e.PropertyName == nameof(MainViewModel.PageList))
            {
                // When PageList itself is replaced, the collection-changed handler moves to the
                // new collection. SubscribePageList detaches from the old one first.
                if (sender is MainViewModel viewModel)
                {
                    SubscribePageList(viewModel);
                }
            }
        }

        /// <summary>
        /// Keeps at most one PageList subscription. Any previous one is dropped, and a null view
        /// model or a null PageList leaves none.
        /// </summary>
        private void SubscribePageList(MainViewModel viewModel)
        {
            // Unsubscribe old list
            UnsubscribePageList();
            
            // Subscribe to new PageList
            var newObservable = viewModel?.PageList;
            if (newObservable != null)
            {
                _pageListObservable = newObservable;
                _pageListObservable.CollectionChanged += PageList_CollectionChanged;
            }
        }

        /// <summary>
        /// Does nothing when no list is held, so it can be called any number of times.
        /// </summary>
        private void UnsubscribePageList()
        {
            if (_pageListObservable != null)
            {
                _pageListObservable.CollectionChanged -= PageList_CollectionChanged;
                _pageListObservable = null;
            }
        }

        private void PageList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only handle Add action
            if (e.Action != NotifyCollectionChangedAction.Add || 
                e.NewItems == null || 
                e.NewItems.Count == 0)
            {
                // Removes, moves, replaces and resets are ignored. Only additions scroll the list.
                return;
            }

            // Get the last added item
            var lastAddedItem = e.NewItems[e.NewItems.Count - 1];
            
            // For a batch of three added pages, NewItems has Count 3 and index 2 is picked, so the
            // view ends on the last page of the batch.
            if (lastAddedItem == null)
                return;

            // After UI refresh completes, scroll to the position of the last added item (do not change selection state)
            Dispatcher.InvokeAsync(() =>
            {
                // Use ScrollIntoView to scroll to the specified item position
                ImageListBox.UpdateLayout();
                // Background priority runs after pending layout and render work. UpdateLayout then
                // makes sure the new item's container is measured, so that ScrollIntoView can find
                // its position.
                ImageListBox.ScrollIntoView(lastAddedItem);
            }, DispatcherPriority.Background);
        }

        private void ImageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes that the control caused itself while copying the view model's
            // selection into SelectedItems.
            if (_isUpdatingSelection)
                return;

            // Sync UI selection state back to ViewModel
            SyncSelectionToViewModel();
        }

        /// <summary>
        /// Rebuilds the view model's selection wholesale. Observers of SelectedPageItems see one
        /// Clear followed by one Add per selected item, in the list box's SelectedItems order.
        /// </summary>
        private void SyncSelectionToViewModel()
        {
            if (DataContext is MainViewModel viewModel)
            {
                if (viewModel.SelectedPageItems != null)
                {
                    // Each Clear and Add raises SelectedPageItems_CollectionChanged. The flag
                    // makes that handler return instead of writing back into the list box.
                    _isUpdatingSelection = true;
                    try
                    {
                        viewModel.SelectedPageItems.Clear();
                        foreach (var item in ImageListBox.SelectedItems)
                        {
                            viewModel.SelectedPageItems.Add(item);
                        }
                    }
                    finally
                    {
                        _isUpdatingSelection = false;
                    }
                }
            }
        }

        /// <summary>
        /// Any change, whatever its kind, rebuilds the whole list box selection from the
        /// collection. The event args are not read.
        /// </summary>
        private void SelectedPageItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Flag to avoid circular updates
            if (_isUpdatingSelection)
                return;

            _isUpdatingSelection = true;
            try
            {
                if (DataContext is MainViewModel viewModel)
                {
                    // Clears even when SelectedPageItems is null, which leaves nothing selected.
                    ImageListBox.SelectedItems.Clear();
                    if (viewModel.SelectedPageItems != null)
                    {
                        foreach (var item in viewModel.SelectedPageItems)
                        {
                            ImageListBox.SelectedItems.Add(item);
                        }
                    }
                }
            }
            finally
            {
                _isUpdatingSelection = false;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double click detection
            if (e.ClickCount == 2)
            {
                if (sender is FrameworkElement element && element.DataContext is ToimagePage page)
                {
                    // ContainerFromItem returns null when no container exists for the page, for
                    // example while it is virtualized. The selection then stays as it is, but the
                    // preview still opens.
                    var listBoxItem = ImageListBox.ItemContainerGenerator.ContainerFromItem(page) as ListBoxItem;
                    if (listBoxItem != null)
                    {
                        listBoxItem.IsSelected = !listBoxItem.IsSelected;
                    }
                    OpenPreviewWindow(page);
                    // Marks the double click as handled so it does not bubble on to parent
                    // elements.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Open preview window for the specified page
        /// </summary>
        private void OpenPreviewWindow(ToimagePage page)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // ShowDialog blocks until the preview closes, so PreviewPage holds the page only
                // while the modal window is open and is cleared afterwards.
                viewModel.PreviewPage = page;
                var previewWindow = new ImagePreview(viewModel);
                previewWindow.Owner = Window.GetWindow(this);
                previewWindow.ShowDialog();
                viewModel.PreviewPage = null;
            }
        }

        // Helper for replicating ViewModel file extension logic 
        private string[] GetCurrentAllowedExtensions()
        {
            // Looks up a non-public instance method named GetAllowedExtensions on the view model's
            // runtime type and returns its string array. If no such method is found, or the
            // DataContext is not a MainViewModel, the fixed list below is used.
            if (DataContext is MainViewModel viewModel)
            {
                // GetAllowedExtensions is private in the ViewModel, so it is called via reflection
                var method = viewModel.GetType().GetMethod("GetAllowedExtensions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (method != null)
                {
                    return (string[])method.Invoke(viewModel, null);
                }
            }
            // Each entry includes the leading dot, matching the form Path.GetExtension returns.
            return new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".emf", ".exif" };
        }

        private void ImageListBox_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Other data leaves the event unhandled with its
            // default effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void ImageListBox_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void ImageListBox_DragLeave(object sender, DragEventArgs e)
        {
            // Handles the event only for file drops, matching the enter and over handlers.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
            }
        }

        private void ImageListBox_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Each entry can be a file or a folder path. The two cases are told apart below by
                // checking the disk.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    if (DataContext is MainViewModel viewModel)
                    {
                        // Filter files using the known extensions
                        var allowedFiles = new List<string>();
                        var allowedExts = GetCurrentAllowedExtensions();
                        // The comparison ignores case, so ".PNG" on disk matches ".png" in the
                        // list.
                        var allowedExtSet = new HashSet<string>(allowedExts, StringComparer.OrdinalIgnoreCase);

                        // Handle both files and directories
                        foreach (var file in files)
                        {
                            // 1. Handle File
                            if (File.Exists(file))
                            {
                                var ext = Path.GetExtension(file)?.ToLowerInvariant();
                                // A name without an extension yields an empty string and is
                                // skipped. For example, "scan.JPG" yields ".jpg" and is kept.
                                if (!string.IsNullOrWhiteSpace(ext) && allowedExtSet.Contains(ext))
                                {
                                    allowedFiles.Add(file);
                                }
                            }
                            // 2. Handle Directory
                            else if (Directory.Exists(file))
                            {
                                // Recursive search for valid images, one pattern per extension
                                try
                                {
                                    foreach (var ext in allowedExts)
                                    {
                                        // A file can match more than one pattern. On Windows, a
                                        // three-letter pattern such as "*.tif" also matches
                                        // "a.tiff", so the same path can be collected twice.
                                        var subFiles = Directory.GetFiles(file, "*" + ext, SearchOption.AllDirectories);
                                        allowedFiles.AddRange(subFiles);
                                    }
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // A subfolder that cannot be read stops the drop, as it stops Add Folder.
                                    ModernMessageBox.Show(Properties.Resources.OpenFolderAccessDeniedMessgae, UtilManager.GetProductName());
                                    // The whole drop is abandoned, including files already
                                    // collected from earlier entries.
                                    e.Handled = true;
                                    return;
                                }
                            }
                        }

                        // Distinct still needed for multi-file + directory overlap
                        allowedFiles = allowedFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                        // Calls AddImageFiles only when at least one file passed the filter. If no
                        // such method exists on the view model, the null-conditional Invoke does
                        // nothing.
                        if (allowedFiles.Count > 0)
                        {
                            // AddImageFiles is private in the ViewModel, so it is invoked via reflection
                            viewModel.GetType().GetMethod("AddImageFiles", 
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                ?.Invoke(viewModel, new object[] { allowedFiles.ToArray() });
                            
                            // Asks bound commands to check CanExecute again now that pages may
                            // have been added.
                            CommandManager.InvalidateRequerySuggested();
                        }
                        else
                        {
                            // Show message that no valid files were found
                            var extList = string.Join(", ", allowedExts);
                            // The allowed extensions are appended to the resource text, for
                            // example ".jpg, .jpeg, .png".
                            ModernMessageBox.Show(Properties.Resources.WinDropOtherFilesTips + extList, UtilManager.GetProductName(), MessageBoxButton.OK, MessageBoxImage.None);
                        }
                    }
                }
                // Every file drop is marked handled, even when no file was added.
                e.Handled = true;
            }
        }
    }
}
