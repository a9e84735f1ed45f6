/*
 * Runs one converter window across many conversion types, each of which keeps its own file list,
 * converting flag and cached online, OCR and single-sheet options. Setting CurrentConvertType
 * saves the old type's state and swaps in the new type's. Files come in through AddPDFFiles or
 * AddImageFiles, where they are checked and given unique display names. ExecuteStartConvert then
 * sends the selected items down one of five paths: image-to-PDF generation, merge, split,
 * compress, or a concurrent per-file conversion through PDFConversionService. Image-to-PDF works
 * on PageList and SelectedPageItems instead of Files, with a tri-state select-all, a preview page
 * kept in step with PageNumber, and drag reordering through DropHandler.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonLib.Common;
using CommonLib.Views;
using PDFKit.GenerateImagePdf;
using pdfconverter.Controls;
using pdfconverter.Models;
using pdfconverter.Models.Image;
using pdfconverter.Properties;
using pdfconverter.Services;
using pdfconverter.Utils;
using pdfconverter.Utils.Image;
using pdfconverter.Views;
using pdfconverter.Windows;
using ConfigManager = CommonLib.Common.ConfigManager;
using GAManager = CommonLib.Common.GAManager;
using ModernMessageBox = CommonLib.Common.ModernMessageBox;
using TransactionalFileStream = CommonLib.Common.TransactionalFileStream;
using OutputFormat = pdfconverter.OutputFormat;

namespace pdfconverter.ViewModels
{
    /// <summary>
    /// View model bound by the window. All state lives in instance fields and is read and written
    /// from the UI thread, except where conversion tasks run off it and send status changes through
    /// the application dispatcher.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Single service instance shared by every conversion path that needs it: the general
        /// per-file conversion, OCR setup and compression.
        /// </summary>
        private readonly PDFConversionService _conversionService;
        /// <summary>
        /// Converting flag per conversion type. A missing key counts as "not converting", so no
        /// type needs an entry until its first batch starts.
        /// </summary>
        private readonly Dictionary<ConvertType, bool> _convertingStates = new Dictionary<ConvertType, bool>();
        private ConvertType _currentConvertType;
        /// <summary>
        /// Starting value for the PDFToPPT online option. It is read by the constructor and by
        /// OnConvertTypeChanged when the cache has no entry for that type.
        /// </summary>
        private bool _defaultOnlineForPPT = true;

        /// <summary>
        /// Tri-state backing for the file list's select-all box: true when every file is selected,
        /// false when none is, null when only some are.
        /// </summary>
        private bool? _isAllFilesSelected;
        private string _outputPath;
        /// <summary>
        /// 0 means each output goes next to its source file, 1 means all outputs go to OutputPath.
        /// IsCustomPathMode and GetOutputFolder both test for 1.
        /// </summary>
        private int _outputPathMode;
        private bool _enableOCR;
        private string _ocrLanguage;
        private string _outputFormat;
        private bool _useOnlineMode;
        private bool _enableAdvancedMode;
        private bool _viewFileInExplore = true;
        private bool _singleSheet;
        /// <summary>
        /// Backing value for UIStatus. SetConvertingState moves it to Working, and each conversion
        /// path sets it to Init, Succ or Fail when done.
        /// </summary>
        private WorkQueenState _uiStatus;

        /// <summary>
        /// One file collection per ConvertType value, all created in the constructor. Files always
        /// refers to one of these same instances, so a type's list survives while the user works in
        /// another type.
        /// </summary>
        private readonly
            Dictionary<ConvertType, ObservableCollection<ConvertFileItem>> _fileListCache;

        /// <summary>
        /// Per-type copies of EnableAdvancedMode. They are written by the CurrentConvertType setter
        /// before a switch and read back by OnConvertTypeChanged.
        /// </summary>
        private readonly Dictionary<ConvertType, bool> _advancedModeCache;
        /// <summary>
        /// Per-type copies of EnableOCR, saved and restored the same way as the advanced-mode
        /// cache, but only for types where SupportsOCR is true.
        /// </summary>
        private readonly Dictionary<ConvertType, bool> _ocrModeCache;
        /// <summary>
        /// Single-sheet option cache. Only the PDFToExcel key is ever written or read.
        /// </summary>
        private readonly Dictionary<ConvertType, bool> _singleSheetCache;

        /// <summary>
        /// Image list for ImageToPDF. It is assigned only through the PageList setter so that its
        /// CollectionChanged handler follows the instance.
        /// </summary>
        private ObservableCollection<ToimagePage> _pageList;
        /// <summary>
        /// Selected pages as handed over by the view. Change events are only observed when the list
        /// is an ObservableCollection&lt;object&gt;; any other IList gets no live recount.
        /// </summary>
        private IList _selectedPageItems;
        /// <summary>
        /// True while UpdateAllPagesSelection rewrites SelectedPageItems, so the per-item change
        /// events do not recompute the tri-state in the middle of the bulk edit.
        /// </summary>
        private bool _inPageCheckedAll;
        private bool? _isAllPagesSelected = false;
        private ToimagePage _previewPage;

        /// <summary>
        /// One-based position of PreviewPage in PageList. Values outside 1..PageList.Count are
        /// stored but do not move the preview.
        /// </summary>
        private int _pageNumber = 1;

        private PDFPageSize _pdfPageSize = PDFPageSize.A4_Portrait;
        private ContentMargin _contentMargin;
        private bool _autoScale;
        private int _saveAsMode;

        private List<PageSizeItem> _pageSizeItems;
        private List<PageMarginItem> _pageMarginItems;
        /// <summary>
        /// Default merge output name. AddPDFFiles replaces it from the first merged file's name,
        /// and ExecuteStartConvert writes back the cleaned-up final name.
        /// </summary>
        private string _mergeOutputFileName = "Merged.pdf";

        private ConvertFileItem _selectedFileItem;

        /// <summary>
        ///     手动实现的 DropHandler，用于处理图片拖拽排序
        /// </summary>
        public class DropHandler : GongSolutions.Wpf.DragDrop.DefaultDropHandler
        {
            /// <summary>
            /// Owning view model, kept so Drop can renumber its pages after the move.
            /// </summary>
            private readonly MainViewModel viewModel;

            public DropHandler(MainViewModel viewModel)
            {
                this.viewModel = viewModel;
            }

            /// <summary>
            /// Allows a drag only when the payload is a ToimagePage or a sequence made up entirely
            /// of ToimagePage items. Any other payload never reaches base.DragOver, which leaves
            /// the drop target without an accepted effect.
            /// </summary>
            public override void DragOver(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
            {
                // 只允许拖拽图片页面
                if (dropInfo.Data is ToimagePage)
                {
                    base.DragOver(dropInfo);
                }
                else if (dropInfo.Data is System.Collections.IEnumerable items)
                {
                    // A single non-page item in a multi-item drag rejects the whole drag, and the
                    // loop stops at the first one.
                    var allValid = true;
                    foreach (var item in items)
                        if (!(item is ToimagePage))
                        {
                            allValid = false;
                            break;
                        }

                    if (allValid) base.DragOver(dropInfo);
                }
            }

            /// <summary>
            /// base.Drop reorders PageList in place, and the page labels are renumbered only after
            /// that. Calling them the other way round would number the pages in their old order.
            /// </summary>
            public override void Drop(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
            {
                // 先执行父类的拖拽逻辑（移动图片集合）
                base.Drop(dropInfo);

                // 拖拽完成后，更新所有图片的索引号
                viewModel.UpdatePageIndexStrings();
            }
        }

        /// <summary>
        /// Parameterless entry point for designers and XAML; it starts on PDFToWord.
        /// </summary>
        public MainViewModel()
            : this(ConvertType.PDFToWord)
        {
        }

        /// <summary>
        /// The order matters here. Every per-type cache and file list exists before Files,
        /// OutputPath, output format and commands are set up, because later steps read
        /// CurrentConvertType and Files. The final PDFToPPT block reapplies the online default,
        /// since the setters run earlier do not touch it.
        /// </summary>
        public MainViewModel(ConvertType convertType)
        {
            // All four caches are created before the loop that fills the file-list cache with an
            // empty collection for each enum value. The PDFToExcel single-sheet entry is seeded
            // from _singleSheet, which is still false here. Because that entry already exists,
            // OnConvertTypeChanged never falls back to its true default for PDFToExcel.
            _fileListCache = new Dictionary<ConvertType, ObservableCollection<ConvertFileItem>>();
            _advancedModeCache = new Dictionary<ConvertType, bool>();
            _ocrModeCache = new Dictionary<ConvertType, bool>();
            _singleSheetCache = new Dictionary<ConvertType, bool>();

            // 初始化所有转换类型的文件列表
            foreach (ConvertType type in Enum.GetValues(typeof(ConvertType)))
                _fileListCache[type] = new ObservableCollection<ConvertFileItem>();

            // 设置 PDF 转 PPT 为默认开启在线转换
            _advancedModeCache[ConvertType.PDFToPPT] = _defaultOnlineForPPT;
            // PDFToExcel 的单工作表选项初始值
            _singleSheetCache[ConvertType.PDFToExcel] = _singleSheet;

            // The field is written directly and not through the CurrentConvertType setter, so none
            // of the save-and-switch logic runs during construction.
            _currentConvertType = convertType;
            // Files is the cached collection itself, not a copy, so items added now are still
            // there when the user switches back to this type later.
            Files = _fileListCache[convertType];
            PageList = new ObservableCollection<ToimagePage>();
            _conversionService = new PDFConversionService();
            // Uses the last saved convert path when it still exists on disk, otherwise a fixed
            // subfolder under the Personal folder.
            OutputPath = GetDefaultOutputPath();
            // Restores the persisted path mode. The OutputPathMode setter writes it straight back
            // to config only if it differs from the field's default of 0.
            OutputPathMode = ConfigManager.GetConvertOutputPathMode();
            _ocrLanguage = ConvertManager.getOCRLanguageL10N();

            // 根据当前转换类型加载对应的文件夹展示设置
            _viewFileInExplore = GetViewFileInExploreByConvertType(_currentConvertType);

            // Sets _outputFormat for the starting type and raises OutputFormat.
            InitializeOutputFormat();

            // 监听文件列表变化
            Files.CollectionChanged += Files_CollectionChanged;

            // 初始化拖拽处理器
            DropTarget = new DropHandler(this);

            // 初始化命令
            AddFilesCommand = new RelayCommand(ExecuteAddFiles);
            // Commands built without a CanExecute delegate are always enabled. The others re-query
            // the private predicates further down.
            AddFolderCommand = new RelayCommand(ExecuteAddFolder);
            ClearAllCommand = new RelayCommand(ExecuteClearAll, CanExecuteClearAll);
            DeleteFileCommand = new RelayCommand<ConvertFileItem>(ExecuteDeleteFile);
            StartConvertCommand = new RelayCommand(ExecuteStartConvert, CanExecuteStartConvert);
            BrowseOutputPathCommand = new RelayCommand(ExecuteBrowseOutputPath);
            SelectOCRLanguageCommand = new RelayCommand(ExecuteSelectOCRLanguage);
            OpenFileCommand = new RelayCommand<ConvertFileItem>(ExecuteOpenFile);
            OpenFolderCommand = new RelayCommand<ConvertFileItem>(ExecuteOpenFolder);

            // 初始化批量操作命令
            RotateImageCommand = new RelayCommand<string>(ExecuteRotateImage, CanExecuteRotateImage);
            // Delete and rotate for images both require a non-empty SelectedPageItems.
            DeleteImageCommand = new RelayCommand(ExecuteDeleteImage, CanExecuteDeleteImage);

            // 初始化预览画面相关命令
            PreviousPageCommand = new RelayCommand(ExecutePreviousPage, CanExecutePreviousPage);
            // Preview navigation commands take their enabled state from PreviewPage's index in
            // PageList.
            NextPageCommand = new RelayCommand(ExecuteNextPage, CanExecuteNextPage);
            RotatePreviewCommand = new RelayCommand<string>(ExecuteRotatePreview, CanExecuteRotatePreview);
            DeletePreviewCommand = new RelayCommand(ExecuteDeletePreview, CanExecuteDeletePreview);

            // 初始化文件排序命令
            MoveUpFileCommand = new RelayCommand<ConvertFileItem>(ExecuteMoveUpFile, CanExecuteMoveUpFile);
            // Move commands receive the row's ConvertFileItem as parameter and are disabled at the
            // list ends.
            MoveDownFileCommand = new RelayCommand<ConvertFileItem>(ExecuteMoveDownFile, CanExecuteMoveDownFile);

            // 初始化压缩相关命令
            SetLowCompressCommand = new RelayCommand(ExecuteSetLowCompress);
            // Compression presets write a CompressMode value onto every file in the current list.
            SetMediumCompressCommand = new RelayCommand(ExecuteSetMediumCompress);
            SetHighCompressCommand = new RelayCommand(ExecuteSetHighCompress);

            // 初始化文件操作命令
            OpenMergedFileCommand = new RelayCommand(ExecuteOpenMergedFile, CanExecuteOpenMergedFile);
            // Open-merged commands rebuild the output path from OutputPath and MergeOutputFileName
            // each time they run.
            OpenMergedFolderCommand = new RelayCommand(ExecuteOpenMergedFolder, CanExecuteOpenMergedFolder);

            // 初始化全选复选框状态
            UpdateSelectAllCheckBoxState();

            // 如果当前是 PDF 转 PPT，确保应用默认的在线转换状态
            if (convertType == ConvertType.PDFToPPT)
            {
                // Applies the PPT online default to both the advanced flag and UseOnlineMode. The
                // EnableAdvancedMode setter is bypassed because the field is assigned directly.
                _enableAdvancedMode = _defaultOnlineForPPT;
                UseOnlineMode = _enableAdvancedMode;
            }
        }

        /// <summary>
        /// Switching type saves the old type's online, OCR, single-sheet, view-in-explorer and
        /// file-list state while _currentConvertType still holds the old value, because
        /// SupportsOnlineMode and SupportsOCR read the current type. Only then does it change the
        /// type, load the new list and restore the new type's options. Setting the same value again
        /// does nothing.
        /// </summary>
        public ConvertType CurrentConvertType
        {
            get => _currentConvertType;
            set
            {
                if (_currentConvertType != value)
                {
                    // 保存当前类型的设置
                    if (SupportsOnlineMode()) _advancedModeCache[_currentConvertType] = _enableAdvancedMode;

                    // OCR state is cached only for types that support it, so switching from an
                    // unsupported type leaves the other types' entries untouched.
                    if (SupportsOCR()) _ocrModeCache[_currentConvertType] = _enableOCR;

                    // 保存 PDFToExcel 的单工作表选项
                    if (_currentConvertType == ConvertType.PDFToExcel)
                        _singleSheetCache[_currentConvertType] = _singleSheet;

                    // 切换类型前先保存当前类型的查看文件设置
                    SaveViewFileInExploreByConvertType(_currentConvertType, _viewFileInExplore);

                    // 保存当前类型的文件列表
                    SaveCurrentFileList();

                    // From this point on every helper that reads CurrentConvertType sees the new
                    // type, including LoadFileListForConvertType and OnConvertTypeChanged.
                    _currentConvertType = value;
                    OnPropertyChanged(nameof(CurrentConvertType));
                    OnPropertyChanged(nameof(CanViewFileInExplore)); // 类型切换时触发更新

                    // 切换文件列表
                    LoadFileListForConvertType(value);

                    // 类型改变时的处理
                    OnConvertTypeChanged();
                }
            }
        }

        /// <summary>
        /// Always one of the _fileListCache collections. The setter is private so only the
        /// constructor and LoadFileListForConvertType can repoint it.
        /// </summary>
        public ObservableCollection<ConvertFileItem> Files { get; private set; }

        /// <summary>
        /// Replacing the collection moves the CollectionChanged handler from the old instance to
        /// the new one and raises every property that depends on the page count.
        /// </summary>
        public ObservableCollection<ToimagePage> PageList
        {
            get => _pageList;
            private set
            {
                if (_pageList != value)
                {
                    if (_pageList != null) _pageList.CollectionChanged -= PageList_CollectionChanged;

                    _pageList = value;

                    if (_pageList != null) _pageList.CollectionChanged += PageList_CollectionChanged;

                    OnPropertyChanged(nameof(PageList));
                    OnPropertyChanged(nameof(PageCount));
                    OnPropertyChanged(nameof(HasImages));
                    OnPropertyChanged(nameof(HasFiles));
                }
            }
        }

        /// <summary>
        /// Zero when PageList is null, otherwise the raw count including pages whose image failed
        /// to load.
        /// </summary>
        public int PageCount => PageList?.Count ?? 0;

        /// <summary>
        /// True with any page at all, even a disabled one that failed to load. HasFiles uses this
        /// for ImageToPDF.
        /// </summary>
        public bool HasImages => PageList != null && PageList.Count > 0;

        /// <summary>
        /// Swapping the list moves the change subscription. The old collection is unsubscribed
        /// first so a list the view discards no longer drives the tri-state.
        /// </summary>
        public IList SelectedPageItems
        {
            get => _selectedPageItems;
            set
            {
                if (_selectedPageItems != value)
                {
                    if (_selectedPageItems is ObservableCollection<object> oldObs)
                        oldObs.CollectionChanged -= SelectedPageItems_CollectionChanged;

                    _selectedPageItems = value;

                    if (_selectedPageItems is ObservableCollection<object> newObs)
                        newObs.CollectionChanged += SelectedPageItems_CollectionChanged;

                    OnPropertyChanged(nameof(SelectedPageItems));
                    OnPropertyChanged(nameof(SelectedPageCount));
                }
            }
        }

        /// <summary>
        /// Counts only selected pages that IsSelectablePage accepts. For example, three selected
        /// pages where one has no bitmap gives 2.
        /// </summary>
        public int SelectedPageCount
        {
            get
            {
                var items = SelectedPageItems;
                if (items == null) return 0;
                return items.OfType<ToimagePage>().Count(IsSelectablePage);
            }
        }

        /// <summary>
        /// Setting this from the view applies the choice through UpdateAllPagesSelection. That
        /// method then recomputes the real state, so a null written by the view ends as false after
        /// the clear.
        /// </summary>
        public bool? IsAllPagesSelected
        {
            get => _isAllPagesSelected;
            set
            {
                if (_isAllPagesSelected != value)
                {
                    _isAllPagesSelected = value;
                    OnPropertyChanged(nameof(IsAllPagesSelected));
                    UpdateAllPagesSelection();
                }
            }
        }

        /// <summary>
        /// Keeps PageNumber in step. A page not found in PageList gives IndexOf -1 and so
        /// PageNumber 0, which the PageNumber setter treats as out of range and ignores.
        /// </summary>
        public ToimagePage PreviewPage
        {
            get => _previewPage;
            set
            {
                if (_previewPage != value)
                {
                    _previewPage = value;
                    OnPropertyChanged(nameof(PreviewPage));

                    // 同步当前页码
                    if (_previewPage != null && PageList != null) PageNumber = PageList.IndexOf(_previewPage) + 1;
                }
            }
        }

        /// <summary>
        /// Writes _previewPage directly and not through PreviewPage. Going through the setter would
        /// run its IndexOf sync back into this property.
        /// </summary>
        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                if (_pageNumber != value)
                {
                    _pageNumber = value;
                    OnPropertyChanged(nameof(PageNumber));

                    // 同步更新预览图片
                    if (PageList != null && value > 0 && value <= PageList.Count)
                    {
                        // Converts the one-based number to a list index; for example, PageNumber 3
                        // shows PageList[2].
                        var page = PageList[value - 1];
                        if (_previewPage != page)
                        {
                            _previewPage = page;
                            OnPropertyChanged(nameof(PreviewPage));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Page size used both for the generated PDF and for each imported image's thumbnail,
        /// through ConvertPDFPageSizeToPdfKitSize.
        /// </summary>
        public PDFPageSize PDFPageSize
        {
            get => _pdfPageSize;
            set
            {
                if (_pdfPageSize != value)
                {
                    _pdfPageSize = value;
                    OnPropertyChanged(nameof(PDFPageSize));
                }
            }
        }


        /// <summary>
        /// Margin choice, turned into a pixel margin by ConvertContentMarginToPdfKitMargin.
        /// </summary>
        public ContentMargin ContentMargin
        {
            get => _contentMargin;
            set
            {
                if (_contentMargin != value)
                {
                    _contentMargin = value;
                    OnPropertyChanged(nameof(ContentMargin));
                }
            }
        }

        /// <summary>
        /// True maps to uniform image stretch in both generation and preview settings, false to no
        /// stretch.
        /// </summary>
        public bool AutoScale
        {
            get => _autoScale;
            set
            {
                if (_autoScale != value)
                {
                    _autoScale = value;
                    OnPropertyChanged(nameof(AutoScale));
                }
            }
        }

        /// <summary>
        /// 0 writes all selected images into one PDF; any other value writes one PDF per image.
        /// ConvertImagesToPDFAsync and ShowSuccessMessageBox branch on it.
        /// </summary>
        public int SaveAsMode
        {
            get => _saveAsMode;
            set
            {
                if (_saveAsMode != value)
                {
                    _saveAsMode = value;
                    OnPropertyChanged(nameof(SaveAsMode));
                }
            }
        }

        /// <summary>
        /// Built on first read and then reused, so the resource strings are read once per instance.
        /// </summary>
        public List<PageSizeItem> PageSizeItems
        {
            get
            {
                if (_pageSizeItems == null)
                    _pageSizeItems = new List<PageSizeItem>
                    {
                        new PageSizeItem(Resources.MainWinImageToPDFPageSizeMatchSource, PDFPageSize.MatchSource),
                        new PageSizeItem(Resources.MainWinImageToPDFPageSizeA4Portrait, PDFPageSize.A4_Portrait),
                        new PageSizeItem(Resources.MainWinImageToPDFPageSizeA4Landscape, PDFPageSize.A4_Landscape),
                        new PageSizeItem(Resources.MainWinImageToPDFPageSizeA3Portrait, PDFPageSize.A3_Portrait),
                        new PageSizeItem(Resources.MainWinImageToPDFPageSizeA3Landscape, PDFPageSize.A3_Landscape)
                    };
                return _pageSizeItems;
            }
        }

        /// <summary>
        /// Same lazy build as PageSizeItems, with one entry for each ContentMargin choice.
        /// </summary>
        public List<PageMarginItem> PageMarginItems
        {
            get
            {
                if (_pageMarginItems == null)
                    _pageMarginItems = new List<PageMarginItem>
                    {
                        new PageMarginItem(Resources.MainWinImageToPDFPageMarginsNoMargin, ContentMargin.NoMargin),
                        new PageMarginItem(Resources.MainWinImageToPDFPageMarginsSmallMargin, ContentMargin.SmallMargin),
                        new PageMarginItem(Resources.MainWinImageToPDFPageMarginsBigMargin, ContentMargin.BigMargin)
                    };
                return _pageMarginItems;
            }
        }

        /// <summary>
        /// ImageToPDF counts images, every other type counts Files, so the empty-list view works
        /// for both modes.
        /// </summary>
        public bool HasFiles
        {
            get
            {
                if (CurrentConvertType == ConvertType.ImageToPDF) return HasImages;

                return Files != null && Files.Count > 0;
            }
        }

        /// <summary>
        /// Built once per instance from the descriptions of PageZoomLevel, keyed by the enum value.
        /// </summary>
        public List<KeyValuePair<PageZoomLevel, string>> ZoomList { get; } =
            new List<KeyValuePair<PageZoomLevel, string>>(EnumHelper.GetDescriptionDictionary<PageZoomLevel>());

        /// <summary>
        /// Set by the view's select-all box. UpdateSelectAllCheckBoxState writes the field directly
        /// so that recomputing the state does not push it back onto the files.
        /// </summary>
        public bool? IsAllFilesSelected
        {
            get => _isAllFilesSelected;
            set
            {
                if (_isAllFilesSelected != value)
                {
                    _isAllFilesSelected = value;
                    OnPropertyChanged(nameof(IsAllFilesSelected));
                    UpdateAllFilesSelection();
                }
            }
        }

        public string OutputPath
        {
            get => _outputPath;
            set
            {
                if (_outputPath != value)
                {
                    _outputPath = value;
                    OnPropertyChanged(nameof(OutputPath));
                }
            }
        }

        /// <summary>
        /// The new mode is persisted at once, and both IsCustomPathMode and CanViewFileInExplore
        /// are raised because they depend on it.
        /// </summary>
        public int OutputPathMode
        {
            get => _outputPathMode;
            set
            {
                if (_outputPathMode != value)
                {
                    _outputPathMode = value;
                    OnPropertyChanged(nameof(OutputPathMode));
                    OnPropertyChanged(nameof(IsCustomPathMode));
                    OnPropertyChanged(nameof(CanViewFileInExplore)); // 模式改变时触发更新
                    ConfigManager.SetConvertOutputPathMode(value);
                }
            }
        }

        /// <summary>
        /// True only for mode 1 (output folder). Mode 0 and any other value count as not custom.
        /// </summary>
        public bool IsCustomPathMode => OutputPathMode == 1;

        /// <summary>
        /// A change is copied onto every file's WithOCR at once, so files added earlier follow the
        /// window setting.
        /// </summary>
        public bool EnableOCR
        {
            get => _enableOCR;
            set
            {
                if (_enableOCR != value)
                {
                    _enableOCR = value;
                    OnPropertyChanged(nameof(EnableOCR));
                    SyncOCRSettingToAllFiles();
                }
            }
        }

        public string OCRLanguage
        {
            get => _ocrLanguage;
            set
            {
                if (_ocrLanguage != value)
                {
                    _ocrLanguage = value;
                    OnPropertyChanged(nameof(OCRLanguage));
                }
            }
        }

        /// <summary>
        /// Lower-case extension string. GetOutputFormatEnum maps it to the OutputFormat enum when a
        /// conversion starts.
        /// </summary>
        public string OutputFormat
        {
            get => _outputFormat;
            set
            {
                if (_outputFormat != value)
                {
                    _outputFormat = value;
                    OnPropertyChanged(nameof(OutputFormat));
                }
            }
        }
        /// <summary>
        /// False while the current type is converting. PDF tools always allow it; other types allow
        /// it only in output-folder mode, for example WordToPDF with OutputPathMode 0 gives false.
        /// </summary>
        public bool CanViewFileInExplore
        {
            get
            {
                // 转换中时禁用查看
                if (IsConverting)
                    return false;

                // PDF 工具类型（合并、拆分、压缩）默认启用查看
                if (CurrentConvertType == ConvertType.MergePDF ||
                    CurrentConvertType == ConvertType.SplitPDF ||
                    CurrentConvertType == ConvertType.CompressPDF)
                    return true;

                // 其他格式转换：根据输出路径模式决定
                // 模式1：指定文件夹 - 启用；模式0：原文件夹 - 禁用
                return OutputPathMode == 1;
            }
        }

        public bool IsNotConverting => !IsConverting;

        /// <summary>
        /// Reads and writes the flag for the current type only. A batch started under another type
        /// keeps that type's flag set while the user looks elsewhere.
        /// </summary>
        public bool IsConverting
        {
            get => _convertingStates.TryGetValue(CurrentConvertType, out var isConverting) && isConverting;
            set => SetConvertingState(CurrentConvertType, value);
        }

        /// <summary>
        /// Changes the stored flag for the given type, but raises the bound properties only when
        /// that type is on screen. A batch finishing after the user has switched away therefore
        /// updates its own entry without disturbing the visible buttons.
        /// </summary>
        private void SetConvertingState(ConvertType convertType, bool value)
        {
            // A missing entry is treated as false. For example, setting false on a type never run
            // changes nothing and raises nothing.
            if ((_convertingStates.TryGetValue(convertType, out var current) && current) != value)
            {
                _convertingStates[convertType] = value;

                if (convertType == CurrentConvertType)
                {
                    OnPropertyChanged(nameof(IsConverting));
                    OnPropertyChanged(nameof(CanViewFileInExplore));
                    OnPropertyChanged(nameof(IsNotConverting));    // 同步“非转换中”状态
                    OnPropertyChanged(nameof(CanConvert));         // 刷新转换按钮可用性

                    // Only the start of a run moves UIStatus here. Each conversion path sets it
                    // again when the run ends.
                    if (value) UIStatus = WorkQueenState.Working;
                }
            }
        }

        public WorkQueenState UIStatus
        {
            get => _uiStatus;
            set
            {
                if (_uiStatus != value)
                {
                    _uiStatus = value;
                    OnPropertyChanged(nameof(UIStatus));
                }
            }
        }

        /// <summary>
        /// ImageToPDF needs at least one selected page that has a bitmap and is enabled. The other
        /// types need at least one file with FileSelected true. Both give false while the current
        /// type is converting.
        /// </summary>
        public bool CanConvert
        {
            get
            {
                if (IsConverting) return false;

                if (CurrentConvertType == ConvertType.ImageToPDF)
                    return SelectedPageItems != null && SelectedPageItems.OfType<ToimagePage>().Any(IsSelectablePage);

                return Files.Any(f => f.FileSelected == true);
            }
        }


        /// <summary>
        /// Only for types where SupportsOnlineMode is true is the value mirrored into
        /// UseOnlineMode. For other types the flag changes alone.
        /// </summary>
        public bool EnableAdvancedMode
        {
            get => _enableAdvancedMode;
            set
            {
                if (_enableAdvancedMode != value)
                {
                    _enableAdvancedMode = value;
                    OnPropertyChanged(nameof(EnableAdvancedMode));

                    // 同步到 UseOnlineMode，两个属性保持一致
                    if (SupportsOnlineMode())
                        UseOnlineMode = value;
                }
            }
        }

        /// <summary>
        /// Online flag that conversion calls actually read. ExecuteStartConvert and
        /// CompressPDFFilesAsync copy it once before their tasks begin.
        /// </summary>
        public bool UseOnlineMode
        {
            get => _useOnlineMode;
            set
            {
                if (_useOnlineMode != value)
                {
                    _useOnlineMode = value;
                    OnPropertyChanged(nameof(UseOnlineMode));
                }
            }
        }

        /// <summary>
        /// A change is pushed onto every file's SingleSheet only while PDFToExcel is current.
        /// OnConvertTypeChanged does the same when switching to that type.
        /// </summary>
        public bool SingleSheet
        {
            get => _singleSheet;
            set
            {
                if (_singleSheet != value)
                {
                    _singleSheet = value;
                    OnPropertyChanged(nameof(SingleSheet));

                    // 同步设置到所有文件
                    if (CurrentConvertType == ConvertType.PDFToExcel) SyncSingleSheetSettingToAllFiles();
                }
            }
        }

        /// <summary>
        /// These computed values do not raise their own change events. OnConvertTypeChanged raises
        /// them after each type switch.
        /// </summary>
        public string WindowTitle => GetWindowTitle();
        public bool ShowOCROptions => SupportsOCR();
        public bool ShowOnlineModeOption => SupportsOnlineMode();
        public bool ShowSingleSheetOption => CurrentConvertType == ConvertType.PDFToExcel;
        public bool ShowAdvancedModeOption => SupportsOnlineMode();

        /// <summary>
        /// Each type persists this under its own config key, chosen by
        /// GetViewFileInExploreConfigKey.
        /// </summary>
        public bool ViewFileInExplore
        {
            get => _viewFileInExplore;
            set
            {
                if (_viewFileInExplore != value)
                {
                    _viewFileInExplore = value;
                    OnPropertyChanged(nameof(ViewFileInExplore));

                    // 根据业务区分保存 ViewFileInExplore
                    SaveViewFileInExploreByConvertType(CurrentConvertType, value);
                }
            }
        }

        /// <summary>
        /// Editable merge name. It may hold any text until a merge runs and cleans it.
        /// </summary>
        public string MergeOutputFileName
        {
            get => _mergeOutputFileName;
            set
            {
                if (_mergeOutputFileName != value)
                {
                    _mergeOutputFileName = value;
                    OnPropertyChanged(nameof(MergeOutputFileName));
                }
            }
        }

        /// <summary>
        /// Row to highlight. The move commands set it so the moved file stays selected.
        /// </summary>
        public ConvertFileItem SelectedFileItem
        {
            get => _selectedFileItem;
            set
            {
                if (_selectedFileItem != value)
                {
                    _selectedFileItem = value;
                    OnPropertyChanged(nameof(SelectedFileItem));
                }
            }
        }

        /// <summary>
        /// Every command is created once in the constructor and never replaced, so bindings made at
        /// load stay valid.
        /// </summary>
        public ICommand AddFilesCommand { get; }
        public ICommand AddFolderCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand DeleteFileCommand { get; }
        public ICommand StartConvertCommand { get; }
        public ICommand BrowseOutputPathCommand { get; }
        public ICommand SelectOCRLanguageCommand { get; }
        public ICommand OpenFileCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand RotateImageCommand { get; }
        public ICommand DeleteImageCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand RotatePreviewCommand { get; }
        public ICommand DeletePreviewCommand { get; }
        public ICommand MoveUpFileCommand { get; }
        public ICommand MoveDownFileCommand { get; }
        public ICommand SetLowCompressCommand { get; }
        public ICommand SetMediumCompressCommand { get; }
        public ICommand SetHighCompressCommand { get; }
        public ICommand OpenMergedFileCommand { get; }
        public ICommand OpenMergedFolderCommand { get; }

        /// <summary>
        ///     用于拖拽排序的 DropHandler
        /// </summary>
        public DropHandler DropTarget { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region 文件操作



        /// <summary>
        /// Picks a file dialog filter from the current type. Only the to-PDF types use their own
        /// filters; the tools and PDF-source conversions all open the PDF picker. Chosen files go
        /// to AddImageFiles for ImageToPDF and to AddPDFFiles for everything else.
        /// </summary>
        private void ExecuteAddFiles()
        {
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "AddFileBtn", "Count", 1);

            string[] files;

            // 根据当前转换类型选择文件过滤器
            if (IsConvertToPDF())
                switch (CurrentConvertType)
                {
                    case ConvertType.WordToPDF:
                        files = ConvertManager.selectMultiFiles("Word Documents", ".docx;*.doc");
                        break;
                    case ConvertType.ExcelToPDF:
                        files = ConvertManager.selectMultiFiles("Excel Workbooks", ".xlsx;*.xls");
                        break;
                    case ConvertType.PPTToPDF:
                        files = ConvertManager.selectMultiFiles("PowerPoint Presentations",
                            ".pptx;*.pptm;*.potx;*.potm");
                        break;
                    case ConvertType.RTFToPDF:
                        files = ConvertManager.selectMultiFiles("Rich Text Format", ".rtf");
                        break;
                    case ConvertType.TXTToPDF:
                        files = ConvertManager.selectMultiFiles("Text Files", ".txt");
                        break;
                    case ConvertType.ImageToPDF:
                        files = ConvertManager.selectMultiFiles("Images",
                            ".jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif;*.emf;*.exif");
                        break;
                    default:
                        files = ConvertManager.selectMultiPDFFiles();
                        break;
                }
            else if (IsPDFTool())
                // 合并、拆分、压缩只能选择 PDF 文件
                files = ConvertManager.selectMultiPDFFiles();
            else
                files = ConvertManager.selectMultiPDFFiles();

            // A cancelled dialog gives null or an empty array, and either one ends the command
            // without changes.
            if (files != null && files.Length > 0)
            {
                if (CurrentConvertType == ConvertType.ImageToPDF)
                    AddImageFiles(files);
                else
                    AddPDFFiles(files);
            }
        }

        /// <summary>
        /// Collects every file under the chosen folder and its subfolders whose extension is
        /// allowed for the current type, then adds them like picked files. If nothing matches, a
        /// message is shown; access errors show their own message and any other exception ends the
        /// command with no message.
        /// </summary>
        private void ExecuteAddFolder()
        {
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "AddFolderBtn", "Count", 1);

            var folderPath = ConvertManager.selectFolder();

            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
            {
                try
                {
                    var allowedExtensions = GetAllowedExtensions();
                    string[] files;

                    List<string> allFiles = new List<string>();
                    // One directory search runs per allowed extension. For example, WordToPDF
                    // searches for ".docx" and then ".doc".
                    foreach (string ext in allowedExtensions)
                    {
                        string[] extensionFiles = Directory.GetFiles(folderPath, "*" + ext, SearchOption.AllDirectories);
                        // On Windows "*.doc" also finds ".docx", so only the exact extension is kept.
                        allFiles.AddRange(extensionFiles.Where(f => string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)));
                    }

                    // Files from different extensions are appended in extension order, not sorted
                    // by path.
                    files = allFiles.ToArray();

                    if (files.Length > 0)
                    {
                        if (CurrentConvertType == ConvertType.ImageToPDF)
                            AddImageFiles(files);
                        else
                            AddPDFFiles(files);
                    }
                    else
                    {
                        ModernMessageBox.Show(Resources.WinFolderMisMatchFileTypeMessage,
                            UtilManager.GetProductName());
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    ModernMessageBox.Show(Resources.OpenFolderAccessDeniedMessgae,
                        UtilManager.GetProductName());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// ImageToPDF clears images and the other types clear files, so the button's enabled state
        /// follows whichever list is on screen.
        /// </summary>
        private bool CanExecuteClearAll()
        {
            if (CurrentConvertType == ConvertType.ImageToPDF) return PageList != null && PageList.Count > 0;
            return Files.Count > 0;
        }

        /// <summary>
        /// Clears only after a Yes. The image branch also empties the selection so no removed page
        /// stays selected.
        /// </summary>
        private void ExecuteClearAll()
        {
            if (ModernMessageBox.Show(Resources.WinDeleteAllFilesMessage, UtilManager.GetProductName(),
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (CurrentConvertType == ConvertType.ImageToPDF)
                {
                    PageList.Clear();
                    if (SelectedPageItems != null) SelectedPageItems.Clear();
                    OnPropertyChanged(nameof(PageList));
                    OnPropertyChanged(nameof(PageCount));
                }
                else
                {
                    Files.Clear();
                    OnPropertyChanged(nameof(Files));
                }

                OnPropertyChanged(nameof(CanConvert));
                OnPropertyChanged(nameof(HasFiles));
            }
        }

        /// <summary>
        /// A null parameter from the view is ignored. Removal raises CollectionChanged, which
        /// unhooks the item and refreshes CanConvert and select-all.
        /// </summary>
        private void ExecuteDeleteFile(ConvertFileItem file)
        {
            if (file != null) Files.Remove(file);
        }

        #endregion

        #region 转换操作

        /// <summary>
        /// Same rule as CanConvert, evaluated when the command manager asks.
        /// </summary>
        private bool CanExecuteStartConvert()
        {
            return CanConvert;
        }

        /// <summary>
        /// Entry point for every conversion. The current type picks one of five paths: images to
        /// PDF, merge, split, compress, or the general per-file path. Each path validates first and
        /// returns without starting if something is missing, then marks the type converting, runs
        /// its work, and clears the flag in finally. It is async void, so exceptions that escape a
        /// path's own handlers are not returned to the caller.
        /// </summary>
        private async void ExecuteStartConvert()
        {
            // Captured before any await, so the converting flag is set and cleared on the type the
            // run started on even if the user switches type meanwhile.
            var convertType = CurrentConvertType;
            GAManager.SendEvent($"Converter_{CurrentConvertType}", "ConvertBtnClick", "Count", 1);

            // 如果是图片转PDF，使用图片转换逻辑
            if (CurrentConvertType == ConvertType.ImageToPDF)
            {
                // 获取选中的图片
                var selectedPages = PageList.Where(page => IsSelectablePage(page)
                        && SelectedPageItems != null && SelectedPageItems.Contains(page))
                    .ToList();

                // 检查是否设置了输出路径
                if (string.IsNullOrWhiteSpace(OutputPath))
                {
                    ModernMessageBox.Show(Resources.WinConvertSetOutputFolderText, UtilManager.GetProductName());
                    return;
                }

                // When only part of the list is selected, the user confirms the count first; "XXX"
                // in the resource text is replaced by it. For example, 3 of 5 images gives a
                // prompt with 3, and Cancel stops the run.
                if (selectedPages.Count != PageList.Count && PageList.Count != 0)
                    if (ModernMessageBox.Show(
                            Resources.CreatePDFSelectedCreateContent.Replace("XXX", selectedPages.Count.ToString()),
                            UtilManager.GetProductName(), MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        return;

                // 检查输出目录是否存在，不存在则创建
                try
                {
                    // A failure to create the output folder ends the run silently, before any
                    // converting state is set.
                    if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
                }
                catch (Exception)
                {
                    return;
                }

                // Marked only after every check has passed, so an early return never leaves the
                // type stuck in converting.
                SetConvertingState(convertType, true);

                try
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Start");
                    // Generation and its result dialog happen inside ConvertImagesToPDFAsync; only
                    // the analytics event depends on whether it throws.
                    await ConvertImagesToPDFAsync(selectedPages);

                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Success");
                }
                catch (Exception)
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Exception");
                }
                finally
                {
                    SetConvertingState(convertType, false);
                    // Returns the status to Init whatever the outcome, unlike the merge path,
                    // which keeps Succ or Fail.
                    UIStatus = WorkQueenState.Init;
                }

                return;
            }

            // 如果是 PDF 合并，使用合并逻辑
            if (CurrentConvertType == ConvertType.MergePDF)
            {
                // Merge needs at least two selected files. Order follows the Files list, which the
                // move commands let the user change.
                var selectedFiles = Files.Where(f => f.FileSelected == true).ToList();

                // 检查文件数量（至少两个）
                if (selectedFiles.Count < 2)
                {
                    ModernMessageBox.Show(Resources.WinMergeSplitMergeFileCheckEmptyFileMsg,
                        UtilManager.GetProductName());
                    return;
                }

                // 检查输出路径
                if (string.IsNullOrWhiteSpace(OutputPath))
                {
                    ModernMessageBox.Show(Resources.WinMergeSplitMergeFileCheckEmptyFilenameMsg,
                        UtilManager.GetProductName());
                    return;
                }

                // 检查输出目录是否存在，不存在则创建
                try
                {
                    if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
                }
                catch (Exception)
                {
                    return;
                }

                SetConvertingState(convertType, true);

                try
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Start");

                    // 确定输出文件名
                    var mergeFileName = string.IsNullOrWhiteSpace(MergeOutputFileName)
                        ? "Merged.pdf"
                        : MergeOutputFileName;

                    // 确保文件名有 .pdf 后缀
                    var extension = ".pdf";

                    // Drops a trailing ".pdf" in any letter case before cleaning. For example,
                    // "Report.PDF" gives "Report", and the extension is added back below.
                    var baseName = mergeFileName;
                    if (mergeFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        baseName = mergeFileName.Substring(0, mergeFileName.Length - 4);

                    // 清理文件名中的非法字符
                    var sanitizedBaseName = SanitizeFileName(baseName);
                    var finalFileName = string.IsNullOrWhiteSpace(sanitizedBaseName)
                        ? "Merged.pdf"
                        : sanitizedBaseName + extension;
                    // Writes the final name back so the text box shows exactly what will be
                    // written.
                    MergeOutputFileName = finalFileName;

                    // 提取不含扩展名的文件名用于生成带序号的路径
                    var fileNameWithoutExt = Path.GetFileNameWithoutExtension(finalFileName);
                    // Names are unique against the disk only. For example, if "Report.pdf" exists
                    // the loop tries "Report_0.pdf", then "Report_1.pdf", and takes the first
                    // missing one.
                    var outputFile = Path.Combine(OutputPath, finalFileName);

                    // 如果输出文件已存在，在文件名末尾添加序号
                    var fileIndex = 0;
                    while (File.Exists((string)(LongPathFile)outputFile))
                    {
                        outputFile = Path.Combine(OutputPath, $"{fileNameWithoutExt}_{fileIndex}.pdf");
                        fileIndex++;
                    }

                    // 异步执行合并，避免阻塞UI
                    var result = await Task.Run(() =>
                    {
                        // MergePDFFiles waits synchronously on the PDFium merge, so it runs on a
                        // pool thread to keep the UI responsive.
                        return MergePDFFiles(selectedFiles, outputFile);
                    });

                    // Returns to the UI context after the await, so item status changes here run
                    // on the dispatcher thread.
                    if (result)
                    {
                        // 更新 FileItem 状态
                        foreach (var f in selectedFiles)
                        {
                            f.ConvertStatus = FileCovertStatus.ConvertSucc;
                            // Every merged source points at the same output file, so opening any
                            // row opens the merged result.
                            f.outputFile = outputFile;
                            f.outputFileIsDir = false;
                        }

                        UIStatus = WorkQueenState.Succ;

                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Success");

                        // 根据设置打开文件或文件夹
                        if (ViewFileInExplore)
                            if (CurrentConvertType == ConvertType.MergePDF ||
                                CurrentConvertType == ConvertType.SplitPDF ||
                                CurrentConvertType == ConvertType.CompressPDF ||
                                OutputPathMode == 1)
                                UtilsManager.OpenFileInExplore(outputFile, true);
                    }
                    else
                    {
                        // 更新所有选中文件的状态为失败
                        foreach (var f in selectedFiles)
                        {
                            // On failure the sources are unselected, so the next click does not
                            // repeat the same merge until the user selects them again.
                            f.ConvertStatus = FileCovertStatus.ConvertFail;
                            f.FileSelected = false; // 取消文件选择
                        }

                        UIStatus = WorkQueenState.Fail;
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Fail");

                        // 使用 ModernMessageBox 提供反馈入口
                        if (ModernMessageBox.Show(Resources.WinMergeSplitMergeFileFailMsg,
                                UtilManager.GetProductName(), MessageBoxButton.OKCancel,
                                MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                            Application.Current?.Dispatcher.Invoke(() => ShowFeedbackWindow(selectedFiles));
                    }
                }
                catch (Exception)
                {
                    // 更新所有选中文件的状态为失败
                    foreach (var f in selectedFiles)
                    {
                        f.ConvertStatus = FileCovertStatus.ConvertFail;
                        f.FileSelected = false; // 取消文件选择
                    }

                    UIStatus = WorkQueenState.Fail;
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Exception");
                }
                finally
                {
                    SetConvertingState(convertType, false);
                }

                return;
            }

            // 如果是 PDF 拆分，使用拆分逻辑
            if (CurrentConvertType == ConvertType.SplitPDF)
            {
                // Split runs only on selected files. Each one must pass the range check below
                // before any of them is unselected.
                var selectedFiles = Files.Where(f => f.FileSelected == true).ToList();

                // 检查是否有文件被选中
                if (selectedFiles.Count == 0)
                {
                    ModernMessageBox.Show(Resources.WinMergeSplitSplitFileCheckEmptyFileMsg,
                        UtilManager.GetProductName());
                    return;
                }

                // 检查输出路径
                if (string.IsNullOrWhiteSpace(OutputPath))
                {
                    ModernMessageBox.Show(Resources.WinConvertSetOutputFolderText, UtilManager.GetProductName());
                    return;
                }

                // 检查拆分页码范围是否有效
                foreach (var f in selectedFiles)
                {
                    // An empty range string fails the check whichever split mode the file uses.
                    if (string.IsNullOrWhiteSpace(f.PageSplitModeStr))
                    {
                        ModernMessageBox.Show(Resources.WinMergeSplitSplitFileCheckpageRangeMsg,
                            UtilManager.GetProductName());
                        return;
                    }

                    // Mode 0 takes a page-range expression and mode 1 a page count per part. Range
                    // indexes are compared against PageCount - 1, so they are zero-based; for
                    // example, a 10-page file allows indexes 0..9.
                    if (f.PageSplitMode == 0)
                    {
                        // 页码范围模式：校验页码范围格式
                        if (PageRangeHelper.TryParsePageRange(f.PageSplitModeStr, out var indexes, out var max) &&
                            CheckPageRange(indexes, f.PageCount - 1))
                        {
                            /* 页码范围有效 */
                        }
                        else
                        {
                            ModernMessageBox.Show(Resources.WinMergeSplitSplitFileCheckModeMsg,
                                UtilManager.GetProductName());
                            return;
                        }
                    }
                    else if (f.PageSplitMode == 1)
                    {
                        // 固定页数模式：必须小于总页数才有拆分意义
                        if (!new Regex(@"^\d+$").IsMatch(f.PageSplitModeStr))
                        {
                            ModernMessageBox.Show(Resources.WinMergeSplitSplitFileCheckpageRangeMsg,
                                UtilManager.GetProductName());
                            return;
                        }

                        // Only reached after the digit-only regex passes. The count must lie
                        // strictly between 0 and PageCount; for example, "10" on a 10-page file is
                        // rejected because it would give a single part.
                        var max = Convert.ToInt32(f.PageSplitModeStr);
                        if (max <= 0 || max >= f.PageCount)
                        {
                            ModernMessageBox.Show(Resources.WinMergeSplitSplitFileCheckpageRangeMsg,
                                UtilManager.GetProductName());
                            return;
                        }
                    }
                }

                // The files are deselected only once all of them pass checking, so a return above
                // keeps the user's selection.
                foreach (var f in selectedFiles) f.FileSelected = false;

                // 检查输出目录是否存在，不存在则创建
                try
                {
                    // Split writes into subfolders of OutputPath, so OutputPath itself must exist
                    // first.
                    if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
                }
                catch (Exception)
                {
                    return;
                }

                SetConvertingState(convertType, true);

                try
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Start");
                    // Returns how many files split successfully. Each file's status is set inside
                    // the method.
                    var success = await SplitPDFFilesAsync(selectedFiles);

                    // With at least one success, the folder of the first successful file is
                    // opened. For split, outputFile holds that file's subfolder, so the subfolder
                    // is what opens.
                    if (success > 0)
                    {
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Success");

                        // 根据设置打开输出文件夹
                        if (ViewFileInExplore &&
                            (CurrentConvertType == ConvertType.MergePDF ||
                             CurrentConvertType == ConvertType.SplitPDF ||
                             CurrentConvertType == ConvertType.CompressPDF ||
                             OutputPathMode == 1) && success > 0)
                        {
                            // 找到第一个成功的文件
                            var firstSuccessFile = selectedFiles.FirstOrDefault(f =>
                                f.ConvertStatus == FileCovertStatus.ConvertSucc);
                            if (firstSuccessFile != null && !string.IsNullOrWhiteSpace(firstSuccessFile.outputFile))
                                UtilsManager.OpenFolderInExplore(firstSuccessFile.outputFile);
                            else
                                UtilsManager.OpenFolderInExplore(OutputPath);
                        }
                    }
                    else if (success != selectedFiles.Count)
                    {
                        // Reached only with zero successes. It sends PartialSuccess when the count
                        // differs from the number of selected files, and Failed otherwise.
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "PartialSuccess");
                    }
                    else
                    {
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Failed");
                    }
                }
                catch (Exception)
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Exception");
                }
                finally
                {
                    SetConvertingState(convertType, false);
                    UIStatus = WorkQueenState.Init;
                }

                return;
            }

            // 如果是 PDF 压缩，使用压缩逻辑
            if (CurrentConvertType == ConvertType.CompressPDF)
            {
                // Compress has no empty-selection check of its own; the command's CanConvert gate
                // keeps it from starting with nothing selected.
                var selectedFiles = Files.Where(f => f.FileSelected == true).ToList();

                // 检查输出路径
                if (string.IsNullOrWhiteSpace(OutputPath))
                {
                    ModernMessageBox.Show(Resources.WinConvertSetOutputFolderText, UtilManager.GetProductName());
                    return;
                }

                // 检查输出目录是否存在，不存在则创建
                try
                {
                    if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
                }
                catch (Exception)
                {
                    return;
                }

                SetConvertingState(convertType, true);

                try
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Start");
                    // Files are compressed one at a time, and the count of successes comes back.
                    var success = await CompressPDFFilesAsync(selectedFiles);

                    if (success > 0)
                    {
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Success");

                        // 根据设置打开文件或文件夹
                        if (ViewFileInExplore &&
                            (CurrentConvertType == ConvertType.MergePDF ||
                             CurrentConvertType == ConvertType.SplitPDF ||
                             CurrentConvertType == ConvertType.CompressPDF ||
                             OutputPathMode == 1) && success > 0)
                        {
                            // 找到第一个成功的文件
                            var firstSuccessFile = selectedFiles.FirstOrDefault(f =>
                                f.ConvertStatus == FileCovertStatus.ConvertSucc);
                            // Compress outputs are single files, so explorer opens with the first
                            // successful output selected. The output folder is the fallback.
                            if (firstSuccessFile != null && !string.IsNullOrWhiteSpace(firstSuccessFile.outputFile))
                                // 打开文件或文件夹
                                UtilsManager.OpenFileInExplore(firstSuccessFile.outputFile, true);
                            else
                                UtilsManager.OpenFolderInExplore(OutputPath);
                        }
                    }
                    else if (success != selectedFiles.Count)
                    {
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "PartialSuccess");
                    }
                    else
                    {
                        GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Fail");
                    }


                    // 清除所有选中文件
                    foreach (var f in selectedFiles) f.FileSelected = false;
                }
                catch (Exception)
                {
                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Exception");
                }
                finally
                {
                    SetConvertingState(convertType, false);
                    UIStatus = WorkQueenState.Init;
                }

                return;
            }

            // 常规 PDF 转换逻辑
            var filesToConvert = Files.Where(f => f.FileSelected == true).ToList();

            // General path for every remaining type, that is, conversions to and from PDF that run
            // per file.
            if (filesToConvert.Count == 0)
            {
                ModernMessageBox.Show(Resources.FileConvertMsgAddFileOneFile, UtilManager.GetProductName());
                return;
            }

            // 检查输出目录（仅在需要输出到指定目录时检查）
            if (IsConvertToPDF())
            {
                // PDF 输出转换：如果选择了自定义路径，需要创建目录
                if (OutputPathMode == 1)
                {
                    // 指定文件夹模式：检查输出目录是否已指定
                    if (string.IsNullOrWhiteSpace(OutputPath))
                    {
                        // To-PDF conversions need OutputPath only in folder mode. In source-folder
                        // mode each output is placed next to its source and no folder check runs
                        // here.
                        ModernMessageBox.Show(Resources.WinConvertSetOutputFolderText, UtilManager.GetProductName());
                        return;
                    }

                    // 检查输出目录是否存在，不存在则创建
                    try
                    {
                        if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
                // 原文件夹模式：不需要检查输出目录
            }
            else
            {
                // 其他格式转换：只在指定输出文件夹模式下创建目录
                var outputFolder = GetOutputFolder();

                // GetOutputFolder is null in source-folder mode, so no directory is created then.
                if (!string.IsNullOrWhiteSpace(outputFolder))
                {
                    try
                    {
                        if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }

                // 初始化 OCR（如果启用）
                if (EnableOCR && SupportsOCR()) _conversionService.InitializeOCR(UseOnlineMode);
            }

            // Everything below runs inside try/finally, so the flag is cleared however the batch
            // ends.
            SetConvertingState(convertType, true);

            try
            {
                // 统计转换模式偏好
                GAManager.SendEvent($"Converter_{CurrentConvertType}", "IsOnlineConvert", $"{UseOnlineMode}", 1);
                GAManager.SendEvent($"Converter_{CurrentConvertType}", "IsOCR",
                    filesToConvert[0]?.WithOCR.ToString(), 1);
                GAManager.SendEvent($"Converter_{CurrentConvertType}", "FileCount", $"{filesToConvert.Count}", 1);
                // Shared by the concurrent tasks and changed only through Interlocked, then read
                // after WhenAll.
                int successCount = 0;
                int failCount = 0;

                // The tasks read the type and its settings as they are now, since the user may
                // switch type while the batch runs.
                var isConvertToPDF = IsConvertToPDF();
                // Copied into locals that the task lambdas capture, so a type switch or option
                // change during the batch cannot change the settings mid-run.
                var useOnlineMode = UseOnlineMode;
                var formatEnum = GetOutputFormatEnum();

                // 预计算每个文件的输出路径，使用 HashSet 跟踪已使用的名称以避免同批次文件重名覆盖
                // 提前由主线程计算文件名，避免并发任务争抢 File.Exists 检查
                Dictionary<ConvertFileItem, string> pdfOutputFiles = new Dictionary<ConvertFileItem, string>();
                // Output paths are chosen on this thread, one file after another, before any task
                // starts. Two sources with the same base name in one batch, such as "a.docx" and
                // "a.doc" in one folder, get "a.pdf" and "a (1).pdf" through the shared set.
                if (isConvertToPDF)
                {
                    // Compares case-insensitively, so "A.pdf" and "a.pdf" count as the same
                    // reserved path.
                    HashSet<string> usedOutputFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in filesToConvert)
                    {
                        // Folder mode returns OutputPath; source-folder mode returns the directory
                        // holding the source file.
                        var dir = GetEffectiveOutputDir(file.convertFile);
                        pdfOutputFiles[file] =
                            GetUniquePDFOutputFile(dir, file.OutputFileBaseName, usedOutputFiles);
                    }
                }

                // 创建所有转换任务（每个任务独立捕获异常）
                List<Task> conversionTasks = new List<Task>();
                foreach (var file in filesToConvert)
                {
                    // To-PDF conversions do not use OCR or single-sheet, so only PDF-source
                    // conversions get the window's settings copied onto each file.
                    if (!isConvertToPDF) SyncSettingsToFileItem(file);

                    // Every file gets its own pool task and the tasks run at the same time. Each
                    // catches its own exceptions, so one failure marks only that file and the
                    // others carry on.
                    var conversionTask = Task.Run(TaskExceptionHelper.ExceptionBoundary(async () =>
                    {
                        try
                        {
                            GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Start");
                            // The status change is sent to the UI dispatcher because this code
                            // runs on a pool thread.
                            Application.Current?.Dispatcher.Invoke(() => file.ConvertStatus =
                                FileCovertStatus.ConvertCoverting);

                            bool convertSuccess = false;

                            // 统计 Office 源文件大小（以 5M 为单位）
                            if (CurrentConvertType == ConvertType.WordToPDF ||
                                CurrentConvertType == ConvertType.ExcelToPDF ||
                                CurrentConvertType == ConvertType.PPTToPDF)
                            {
                                var sourceInfo = new FileInfo(file.convertFile);
                                if (sourceInfo != null && sourceInfo.Exists && sourceInfo.Length > 0)
                                {
                                    // Whole 5 MB steps by integer division. For example, 12 MB
                                    // gives 12 / 5 = 2, and anything under 5 MB gives 0.
                                    var sizeIn5M = (int)(sourceInfo.Length / 1024 / 1024 / 5);
                                    GAManager.SendEvent("FileSize", "ConvertToPDF_5M", sizeIn5M.ToString());
                                }
                            }

                            string outputFile = null;

                            // PDF 输出：使用专门的方法
                            if (isConvertToPDF)
                            {
                                // An empty path means no free name was found among the eleven
                                // candidates, so the file fails without any conversion being
                                // tried.
                                if (!pdfOutputFiles.TryGetValue(file, out outputFile) ||
                                    string.IsNullOrWhiteSpace(outputFile))
                                {
                                    file.FileSelected = false;
                                    Application.Current?.Dispatcher.Invoke(() => file.ConvertStatus =
                                        FileCovertStatus.ConvertFail);
                                    Interlocked.Increment(ref failCount);
                                    GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Fail");
                                    return;
                                }

                                // Switches on the captured type, so the converter matches the
                                // names chosen before the tasks started. A type not listed here
                                // leaves convertSuccess false.
                                switch (convertType)
                                {
                                    case ConvertType.WordToPDF:
                                        convertSuccess = await _conversionService.WordToPDFAsync(
                                            file.convertFile, outputFile, 0, 0, file.PassWord, useOnlineMode,
                                            file.FileName);
                                        if (convertSuccess)
                                        {
                                            file.outputFile = outputFile;
                                            file.outputFileIsDir = false;
                                            FileWatcherHelper.Instance.TryShowNotify(outputFile);
                                        }

                                        break;
                                    case ConvertType.ExcelToPDF:
                                        convertSuccess = await _conversionService.ExcelToPDFAsync(
                                            file.convertFile, outputFile, 0, 0, file.PassWord, useOnlineMode,
                                            file.FileName);
                                        if (convertSuccess)
                                        {
                                            file.outputFile = outputFile;
                                            file.outputFileIsDir = false;
                                            FileWatcherHelper.Instance.TryShowNotify(outputFile);
                                        }

                                        break;
                                    case ConvertType.PPTToPDF:
                                        convertSuccess = await _conversionService.PPTToPDFAsync(
                                            file.convertFile, outputFile, 0, 0, file.PassWord, useOnlineMode,
                                            file.FileName);
                                        if (convertSuccess)
                                        {
                                            file.outputFile = outputFile;
                                            file.outputFileIsDir = false;
                                            FileWatcherHelper.Instance.TryShowNotify(outputFile);
                                        }

                                        break;
                                    case ConvertType.RTFToPDF:
                                        convertSuccess =
                                            await _conversionService.RTFToPDFAsync(file.convertFile, outputFile, 0,
                                                0,
                                                file.PassWord);
                                        if (convertSuccess)
                                        {
                                            file.outputFile = outputFile;
                                            file.outputFileIsDir = false;
                                            FileWatcherHelper.Instance.TryShowNotify(outputFile);
                                        }

                                        break;
                                    case ConvertType.TXTToPDF:
                                        convertSuccess =
                                            await _conversionService.TXTToPDFAsync(file.convertFile, outputFile,
                                                0,
                                                0,
                                                file.PassWord);
                                        if (convertSuccess)
                                        {
                                            file.outputFile = outputFile;
                                            file.outputFileIsDir = false;
                                            FileWatcherHelper.Instance.TryShowNotify(outputFile);
                                        }

                                        break;
                                }
                            }
                            else
                            {
                                // 其他格式转换：使用原来的方法
                                var outputFolder = GetOutputFolder();
                                if (string.IsNullOrWhiteSpace(outputFolder))
                                    outputFolder = Path.GetDirectoryName(file.convertFile);

                                // The service call is wrapped in another Task.Run, so its
                                // synchronous part also runs off the calling task.
                                convertSuccess = await Task.Run(async () =>
                                    await _conversionService.DoConvert(file, formatEnum,
                                        outputFolder,
                                        useOnlineMode));
                            }

                            // Processed files are unselected whatever the outcome, so a second
                            // click converts only files the user selects again.
                            file.FileSelected = false;

                            if (convertSuccess)
                            {
                                Application.Current?.Dispatcher.Invoke(() => file.ConvertStatus =
                                    FileCovertStatus.ConvertSucc);
                                Interlocked.Increment(ref successCount);
                                GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Success");
                            }
                            else
                            {
                                Application.Current?.Dispatcher.Invoke(() => file.ConvertStatus =
                                    FileCovertStatus.ConvertFail);
                                Interlocked.Increment(ref failCount);
                                GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Fail");
                            }
                        }
                        catch (Exception)
                        {
                            // 确保单个文件的异常处理，防止导致整个批处理失败
                            Application.Current?.Dispatcher.Invoke(() =>
                                file.ConvertStatus = FileCovertStatus.ConvertFail);
                            Interlocked.Increment(ref failCount);
                            GAManager.SendEvent("DoConvert", $"{CurrentConvertType}", "Exception");
                        }
                    }));

                    conversionTasks.Add(conversionTask);
                }

                // 使用 ConfigureAwait(true) 来在 UI 上下文中继续执行
                await Task.WhenAll(conversionTasks).ConfigureAwait(true);

                // 如果是PDF转换且全部成功了，打开文件所在位置
                if (IsConvertToPDF() && ViewFileInExplore &&
                    (CurrentConvertType == ConvertType.MergePDF ||
                     CurrentConvertType == ConvertType.SplitPDF ||
                     CurrentConvertType == ConvertType.CompressPDF ||
                     OutputPathMode == 1) &&
                    successCount > 0 && failCount == 0)
                {
                    // Explorer opens only when every file succeeded, and it shows the first
                    // successful output.
                    var firstSuccessFile = filesToConvert.FirstOrDefault(f =>
                        f.ConvertStatus == FileCovertStatus.ConvertSucc);
                    if (firstSuccessFile != null && !string.IsNullOrWhiteSpace(firstSuccessFile.outputFile))
                        // 打开文件或文件夹
                        UtilsManager.OpenFileInExplore(firstSuccessFile.outputFile, true);
                }
            }
            finally
            {
                // Returns UIStatus to Init after the batch, so per-file statuses carry the outcome
                // and no overall Succ or Fail is left.
                SetConvertingState(convertType, false);
                UIStatus = WorkQueenState.Init;
            }
        }

        /// <summary>
        /// Opens a modal feedback dialog that lists the failed source paths as attachments, centred
        /// on the main window. A failure while filling the list is ignored and the dialog still
        /// opens.
        /// </summary>
        private void ShowFeedbackWindow(List<ConvertFileItem> files)
        {
            var win = new FeedbackWindow();
            if (win != null)
            {
                try
                {
                    foreach (var f in files) win.flist.Add(f.convertFile);
                }
                catch
                {
                }

                win.source = "Convert";
                win.Owner = Application.Current.MainWindow;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.HideFaq();
                win.showAttachmentCB(true);
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Lower-case extensions with a leading dot for each type. Both the folder search and
        /// IsValidFileForCurrentType use them, and any type not listed falls back to ".pdf".
        /// </summary>
        private string[] GetAllowedExtensions()
        {
            switch (CurrentConvertType)
            {
                case ConvertType.WordToPDF:
                    return new[] { ".docx", ".doc" };
                case ConvertType.ExcelToPDF:
                    return new[] { ".xlsx", ".xls" };
                case ConvertType.PPTToPDF:
                    return new[] { ".pptx", ".pptm", ".potx", ".potm" };
                case ConvertType.ImageToPDF:
                    return new[]
                    {
                        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif",
                        ".emf", ".exif"
                    };
                case ConvertType.TXTToPDF:
                    return new[] { ".txt" };
                case ConvertType.RTFToPDF:
                    return new[] { ".rtf" };
                case ConvertType.MergePDF:
                case ConvertType.SplitPDF:
                case ConvertType.CompressPDF:
                    return new[] { ".pdf" };
                default:
                    return new[] { ".pdf" };
            }
        }

        /// <summary>
        ///     获取文件的显示名称，处理重名情况
        /// </summary>
        private string GetUniqueDisplayFileName(string filePath, HashSet<string> reservedNames = null)
        {
            // Returns the bare file name when it is free among the current Files names, otherwise
            // a numbered variant. An empty or whitespace name is returned unchanged.
            string fileName = Path.GetFileName(filePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            // Built from the names in the list at the time of each call, so names given earlier in
            // the same batch count as used once their items are in Files.
            var usedNames = new HashSet<string>(
                Files.Select(f => f.FileName),
                StringComparer.OrdinalIgnoreCase);

            return GetUniqueName(fileName, usedNames, reservedNames);
        }

        /// <summary>
        ///     获取图片文件的显示名称，处理重名情况（用于图片转PDF场景）
        /// </summary>
        private string GetUniqueImageDisplayFileName(string filePath, HashSet<string> reservedNames = null)
        {
            string fileName = Path.GetFileName(filePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            // Image variant of the Files check: names are compared against the display names
            // already in PageList.
            var usedNames = new HashSet<string>(
                PageList.Select(f => f.FileName),
                StringComparer.OrdinalIgnoreCase);

            return GetUniqueName(fileName, usedNames, reservedNames);
        }

        /// <summary>
        /// Returns fileName if usedNames does not yet hold it. Otherwise it tries "base (1).ext",
        /// "base (2).ext" and so on, skipping any name reserved for the current batch. For example,
        /// with "a.png" listed and the batch holding "a.png" and "a (1).png", the first file gets
        /// "a (2).png" and the second keeps "a (1).png".
        /// </summary>
        private string GetUniqueName(string fileName, HashSet<string> usedNames, HashSet<string> reservedNames = null)
        {
            if (usedNames == null)
            {
                return fileName;
            }

            // HashSet.Add returns false for a name already present, so this one call both tests
            // the name and records it.
            if (usedNames.Add(fileName))
            {
                return fileName;
            }

            // Path.GetExtension keeps the dot, so the suffix lands before it: "scan.jpg" becomes
            // "scan (1).jpg".
            var extension = Path.GetExtension(fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            long index = 1;

            while (true)
            {
                var candidateName = $"{baseName} ({index}){extension}";
                // A reserved candidate is skipped but not added to usedNames, so the batch file
                // that owns that name can still take it.
                if (reservedNames != null && reservedNames.Contains(candidateName))
                {
                    // Stops with an exception before index++ would overflow past long.MaxValue.
                    if (index == long.MaxValue)
                    {
                        throw new InvalidOperationException("Unable to generate a unique file name.");
                    }
                }
                else if (usedNames.Add(candidateName))
                {
                    return candidateName;
                }
                else
                {
                    if (index == long.MaxValue)
                    {
                        throw new InvalidOperationException("Unable to generate a unique file name.");
                    }
                }

                index++;
            }
        }

        private bool IsValidFileForCurrentType(string filePath)
        {
            // Lower-cases before comparing against the lower-case allowed list, so "PHOTO.JPG" is
            // accepted for ImageToPDF.
            var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            var allowedExtensions = GetAllowedExtensions();
            return allowedExtensions.Contains(extension);
        }

        /// <summary>
        ///     判断当前转换类型是否为 PDF 输出转换
        /// </summary>
        private bool IsConvertToPDF()
        {
            // True for the six types whose output is PDF. This drives the file filters, the access
            // check when adding, and the to-PDF branch of the general conversion path.
            return CurrentConvertType == ConvertType.WordToPDF ||
                   CurrentConvertType == ConvertType.ExcelToPDF ||
                   CurrentConvertType == ConvertType.PPTToPDF ||
                   CurrentConvertType == ConvertType.RTFToPDF ||
                   CurrentConvertType == ConvertType.TXTToPDF ||
                   CurrentConvertType == ConvertType.ImageToPDF;
        }

        /// <summary>
        ///     判断当前转换类型是否为 PDF 工具（合并、拆分、压缩）
        /// </summary>
        private bool IsPDFTool()
        {
            // Merge, split and compress. They take PDFs in and parse each one as it is added.
            return CurrentConvertType == ConvertType.MergePDF ||
                   CurrentConvertType == ConvertType.SplitPDF ||
                   CurrentConvertType == ConvertType.CompressPDF;
        }

        /// <summary>
        /// Filters the paths, showing a message for each file of the wrong type, then loads the
        /// rest on a pool thread behind a cancellable progress bar. Each image becomes a
        /// ToimagePage appended to PageList and added to the selection. Files that fail to load
        /// still get a disabled page with no bitmap.
        /// </summary>
        private void AddImageFiles(string[] files)
        {
            if (files == null || files.Length == 0)
            {
                return;
            }

            var validFiles = new List<string>();
            foreach (var filePath in files)
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    continue;
                }

                // The message repeats for every rejected file, and it lists the allowed
                // extensions.
                if (!IsValidFileForCurrentType(filePath))
                {
                    var allowedExts = string.Join(", ", GetAllowedExtensions());
                    ModernMessageBox.Show(
                        Resources.WinDropOtherFilesTips + allowedExts,
                        UtilManager.GetProductName());
                    continue;
                }

                validFiles.Add(filePath);
            }

            if (validFiles.Count == 0)
            {
                return;
            }

            // 为此批次添加的图片预分配唯一的显示名称，避免并发线程争抢
            var reservedDisplayNames = new HashSet<string>(
                validFiles.Select(f => Path.GetFileName(f)),
                StringComparer.OrdinalIgnoreCase);

            // ShowProgressBar is handed the callback and the window texts; the callback itself
            // does the loading and calls Complete at the end.
            ProgressUtils.ShowProgressBar(async c =>
            {
                c.IsIndeterminate = false;

                var total = validFiles.Count;
                var count = 0;

                await Task.Run(async () =>
                {
                    foreach (var filePath in validFiles)
                    {
                        // Cancelling stops before the next file. Pages already added stay in the
                        // list.
                        if (c.CancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            // The copy is made inside the using block, so the source Image, and
                            // with it the file, is released when the block ends while the page
                            // keeps its own bitmap.
                            using (var image = System.Drawing.Image.FromFile(filePath))
                            {
                                var clonedBitmap = new Bitmap(image);
                                var extension = Path.GetExtension(filePath);

                                // Pages and the selection are bound to the UI, so they are created
                                // and added on the dispatcher, one file at a time.
                                await Application.Current?.Dispatcher.InvokeAsync(() =>
                                {
                                    var page = new ToimagePage(clonedBitmap,
                                        filePath,
                                        extension,
                                        GetUniqueImageDisplayFileName(filePath, reservedDisplayNames));
                                    // The label is the one-based position at the time of adding;
                                    // for example, the fourth page gets "4". Deleting or
                                    // reordering later relabels pages.
                                    page.IndexString = (PageList.Count + 1).ToString();
                                    page.IsSucceed = true;
                                    PageList.Add(page);
                                    // The thumbnail follows the page size, margin and stretch
                                    // settings in effect when the image is imported.
                                    page.UpdateThumbnail(page.ImageBitmap, CreateImagePreviewGenerateSettings());

                                    if (SelectedPageItems != null) SelectedPageItems.Add(page);
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // A file that cannot be decoded still gets a row so the user can see
                            // it. It has no bitmap, is disabled and is not added to the selection.
                            await Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                var page = new ToimagePage(null,
                                    filePath,
                                    null,
                                    GetUniqueImageDisplayFileName(filePath, reservedDisplayNames));
                                page.IndexString = (PageList.Count + 1).ToString();
                                page.IsSucceed = false;
                                page.IsNeedEnabled = false;
                                PageList.Add(page);
                            });
                        }

                        // Reports progress as a fraction; for example, after the second of three
                        // files it is 2/3, about 0.67. Failed files count too.
                        c.Report(++count / (double)total);
                    }
                });

                c.Complete();
            }, Resources.WinListHeaderImageToPDFText,
                Resources.ImageToPDFWinImportContent, false, Application.Current?.MainWindow, 0);
        }

        /// <summary>
        /// A page counts for selection, conversion and select-all only when it is enabled and has a
        /// bitmap, so failed imports are left out everywhere.
        /// </summary>
        private bool IsSelectablePage(ToimagePage page)
        {
            return page != null && page.IsNeedEnabled && page.ImageBitmap != null;
        }

        /// <summary>
        /// Works out the tri-state from what is actually selected, skipping pages that cannot be
        /// selected, and raises SelectedPageCount every time. Missing lists reset the state to
        /// false.
        /// </summary>
        private void RefreshAllPagesSelectedState()
        {
            if (PageList == null || SelectedPageItems == null)
            {
                _isAllPagesSelected = false;
                OnPropertyChanged(nameof(IsAllPagesSelected));
                OnPropertyChanged(nameof(SelectedPageCount));
                return;
            }

            // For example, 5 pages with one broken and 4 selected gives 4 of 4, so the state is
            // true.
            var totalSelectable = PageList.Count(IsSelectablePage);
            var checkedSelectable = SelectedPageItems.OfType<ToimagePage>().Count(IsSelectablePage);

            bool? newState;
            // No selectable pages, or none selected, gives false; all selected gives true;
            // anything in between gives null.
            if (totalSelectable == 0 || checkedSelectable == 0)
                newState = false;
            else if (checkedSelectable == totalSelectable)
                newState = true;
            else
                newState = null;

            if (_isAllPagesSelected != newState)
            {
                _isAllPagesSelected = newState;
                OnPropertyChanged(nameof(IsAllPagesSelected));
            }

            OnPropertyChanged(nameof(SelectedPageCount));
        }

        /// <summary>
        /// Applies the select-all box to SelectedPageItems. True selects every selectable page and
        /// false or null clears the selection. The guard flag keeps per-item events quiet, and the
        /// state is recomputed once at the end.
        /// </summary>
        private void UpdateAllPagesSelection()
        {
            // Also stops re-entry: while the flag is set, a nested call through the property
            // setter returns straight away.
            if (_inPageCheckedAll || PageList == null || PageList.Count == 0 || SelectedPageItems == null) return;

            _inPageCheckedAll = true;
            try
            {
                // Null counts as false, so a box cycling into its middle state clears the
                // selection.
                var targetValue = _isAllPagesSelected ?? false;
                if (targetValue)
                {
                    SelectedPageItems.Clear();
                    foreach (var page in PageList)
                        if (IsSelectablePage(page))
                            SelectedPageItems.Add(page);
                }
                else
                {
                    SelectedPageItems.Clear();
                }
            }
            finally
            {
                _inPageCheckedAll = false;
            }

            // 从当前状态精确推导三态值，避免直接覆盖底层值导致中间态归一化
            RefreshAllPagesSelectedState();
        }

        /// <summary>
        /// Pushes the select-all value onto each file, except files that failed to load or are
        /// unsupported, which are always unselected. Each change fires FileItem_PropertyChanged,
        /// which recomputes the box.
        /// </summary>
        private void UpdateAllFilesSelection()
        {
            if (Files == null || Files.Count == 0) return;

            // Null from the box counts as false, as it does for pages.
            var targetValue = _isAllFilesSelected ?? false;
            foreach (var file in Files)
                if (file.ConvertStatus != FileCovertStatus.ConvertLoadedFailed &&
                    file.ConvertStatus != FileCovertStatus.ConvertUnsupport)
                    file.FileSelected = targetValue;
                else
                    // 对于异常状态的文件，强制取消选中
                    file.FileSelected = false;
        }

        /// <summary>
        /// Recomputes the file select-all state from FileSelected. The field is written directly so
        /// that UpdateAllFilesSelection does not run.
        /// </summary>
        private void UpdateSelectAllCheckBoxState()
        {
            if (Files == null || Files.Count == 0)
            {
                _isAllFilesSelected = false;
                OnPropertyChanged(nameof(IsAllFilesSelected));
                return;
            }

            // The total counts every file, including ones that cannot be selected. For example, 3
            // files with 2 selected gives null.
            var total = Files.Count;
            var selected = Files.Count(f => f.FileSelected == true);

            bool? newState;
            if (selected == 0)
                newState = false;
            else if (selected == total)
                newState = true;
            else
                newState = null;

            if (_isAllFilesSelected != newState)
            {
                _isAllFilesSelected = newState;
                OnPropertyChanged(nameof(IsAllFilesSelected));
            }
        }

        #endregion

        #region 浏览

        /// <summary>
        /// Saves the chosen folder to config as well, so GetDefaultOutputPath returns it next time.
        /// </summary>
        private void ExecuteBrowseOutputPath()
        {
            var folder = ConvertManager.selectOutputFolder(OutputPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                OutputPath = folder;
                CommonLib.Common.ConfigManager.SetConvertPath(folder);
            }
        }

        /// <summary>
        /// The displayed language is read again only when the dialog closes with true; a cancelled
        /// dialog leaves it as it was.
        /// </summary>
        private void ExecuteSelectOCRLanguage()
        {
            if (ShowOCRSettingsWindow())
            {
                // 更新 OCR 语言显示
                OCRLanguage = ConvertManager.getOCRLanguageL10N();
            }
        }

        /// <summary>
        /// Does nothing without an output path. Any exception from Process.Start is ignored.
        /// </summary>
        private void ExecuteOpenFile(ConvertFileItem file)
        {
            if (file == null || string.IsNullOrWhiteSpace(file.outputFile)) return;

            try
            {
                Process.Start(file.outputFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     打开文件所在文件夹
        /// </summary>
        private void ExecuteOpenFolder(ConvertFileItem file)
        {
            // Split results store a folder and everything else a file. A folder opens directly; a
            // file opens its folder with the file selected through explorer's /select switch.
            if (file == null || string.IsNullOrWhiteSpace(file.outputFile)) return;

            try
            {
                string folderPath;
                // For a file, the folder is its parent directory, and explorer opens only if that
                // directory still exists.
                if (file.outputFileIsDir)
                    folderPath = file.outputFile;
                else
                    folderPath = Path.GetDirectoryName(file.outputFile);

                if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
                {
                    if (file.outputFileIsDir)
                        Process.Start("explorer.exe", folderPath);
                    else
                        Process.Start("explorer.exe", $"/select,\"{file.outputFile}\"");
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Adds each path as a ConvertFileItem after the duplicate, extension and access checks.
        /// Items then go one of two ways: PDF-source files are parsed with their password, while
        /// to-PDF sources get a support and password check that decides their starting status.
        /// Failed checks still add the item, showing a failed or unsupported status.
        /// </summary>
        private void AddPDFFiles(string[] files, string[] passwords = null)
        {
            // 批量加载时，为此批次的文件预分配好的显示名称，避免并发线程争抢
            var reservedDisplayNames = new HashSet<string>(
                files.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => Path.GetFileName(f)),
                StringComparer.OrdinalIgnoreCase);

            // passwords is optional and matched by position. A shorter array, or an empty entry,
            // leaves that file with a null password.
            for (var fileIndex = 0; fileIndex < files.Length; fileIndex++)
            {
                var filePath = files[fileIndex];
                var filePassword = passwords != null && fileIndex < passwords.Length ? passwords[fileIndex] : null;
                if (string.IsNullOrEmpty(filePassword))
                    filePassword = null;

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // 精确检查文件是否已经存在于列表中（基于文件路径）
                    var fileExists = Files.Any(f =>
                        string.Equals(f.convertFile, filePath, StringComparison.OrdinalIgnoreCase));

                    // Merge allows the same file more than once so it can appear several times in
                    // the result. Every other type rejects a path already in the list, with a
                    // message naming it; "XXX" in the text is replaced by the path.
                    if (fileExists && CurrentConvertType != ConvertType.MergePDF)
                    {
                        ModernMessageBox.Show(
                            Resources.WinMergeSplitAddFileCheckMsg.Replace("XXX", filePath),
                            UtilManager.GetProductName());
                        continue;
                    }

                    // 检查文件格式是否匹配
                    if (!IsValidFileForCurrentType(filePath))
                    {
                        var allowedExts = string.Join(", ", GetAllowedExtensions());
                        ModernMessageBox.Show(
                            Resources.WinDropOtherFilesTips + allowedExts,
                            UtilManager.GetProductName());
                        continue;
                    }

                    // 转换类型的文件添加时，检查文件是否可访问
                    if (IsConvertToPDF())
                    {
                        // Only to-PDF sources are checked here. A false result opens the
                        // FileOccupation dialog, and the file is skipped when that dialog returns
                        // false; a null result counts as accessible.
                        var result = ConToPDFUtils.CheckAccess((string)(LongPathFile)filePath);
                        if (result != null && result == false)
                        {
                            var fileOccupationWin = new FileOccupation(filePath);
                            if (fileOccupationWin.ShowDialog() == false)
                            {
                                continue;
                            }
                        }
                    }

                    // The display name is unique against the list and the batch's own names, while
                    // convertFile keeps the real path.
                    var fileItem = new ConvertFileItem(filePath, GetUniqueDisplayFileName(filePath, reservedDisplayNames));

                    // 合并模式：如果当前文件列表为空（说明是第一个合并文件），自动设置输出文件名
                    if (CurrentConvertType == ConvertType.MergePDF && Files.Count == 0)
                    {
                        // Only the first file added to an empty merge list names the output. For
                        // example, "Q3 report.pdf" gives "Q3 report_merge.pdf", and a name that
                        // cleans down to nothing gives "Merged.pdf".
                        var firstFileName = Path.GetFileNameWithoutExtension(filePath);
                        if (!string.IsNullOrWhiteSpace(firstFileName))
                        {
                            // 清理非法字符并添加后缀
                            var sanitized = SanitizeFileName(firstFileName);
                            if (string.IsNullOrWhiteSpace(sanitized))
                                MergeOutputFileName = "Merged.pdf";
                            else
                                MergeOutputFileName = sanitized + "_merge.pdf";
                        }
                    }

                    // 同步所有设置到新文件
                    SyncSettingsToFileItem(fileItem);

                    // PDF 工具（合并、拆分、压缩）使用 PDF 解析逻辑
                    if (IsPDFTool())
                    {
                        // The item is added before parsing, so it shows in the list while
                        // parseFile fills in its pages and status.
                        Files.Add(fileItem);
                        fileItem.parseFile(filePassword);

                        // 如果是PDF压缩类型，设置文件大小
                        if (CurrentConvertType == ConvertType.CompressPDF) SetFileSizeForCompression(fileItem);
                    }
                    else if (!IsConvertToPDF())
                    {
                        // PDF-source conversions follow the same add-then-parse order as the
                        // tools, without the compression size step.
                        Files.Add(fileItem);
                        fileItem.parseFile(filePassword);
                    }
                    else // 对于转换类型的文件，使用专门的初始化逻辑
                    {
                        // 转换类型文件初始化
                        var isSuccess = true;
                        // Receives the password the check returns. On success it becomes the
                        // item's PassWord, so the converter can open protected files.
                        var outputPasswd = "";
                        if (CurrentConvertType == ConvertType.WordToPDF)
                        {
                            // Word, Excel and PPT sources need the format check and then a
                            // password check that may prompt over the main window. Failing the
                            // first marks the file unsupported; failing the second marks it
                            // load-failed.
                            if (UtilsManager.IsnotSupportFile(filePath, UtilManager.WordExtentions))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertUnsupport;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else if (!ConToPDFUtils.CheckWordPassword(filePath, out outputPasswd,
                                         Application.Current.MainWindow))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertLoadedFailed;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else
                            {
                                fileItem.PassWord = outputPasswd;
                            }
                        }
                        else if (CurrentConvertType == ConvertType.ExcelToPDF)
                        {
                            if (UtilsManager.IsnotSupportFile(filePath, UtilManager.ExcelExtentions))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertUnsupport;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else if (!ConToPDFUtils.CheckExcelPassword(filePath, out outputPasswd,
                                         Application.Current.MainWindow))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertLoadedFailed;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else
                            {
                                fileItem.PassWord = outputPasswd;
                            }
                        }
                        else if (CurrentConvertType == ConvertType.PPTToPDF)
                        {
                            if (UtilsManager.IsnotSupportFile(filePath, UtilManager.PPTExtentions))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertUnsupport;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else if (!ConToPDFUtils.CheckPPTPassword(filePath, out outputPasswd,
                                         Application.Current.MainWindow))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertLoadedFailed;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                            else
                            {
                                fileItem.PassWord = outputPasswd;
                            }
                        }
                        else if (CurrentConvertType == ConvertType.RTFToPDF)
                        {
                            // RTF and TXT sources only get the format check, because no password
                            // check applies to them.
                            if (UtilsManager.IsnotSupportFile(filePath, UtilManager.RtfExtentions))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertUnsupport;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                        }
                        else if (CurrentConvertType == ConvertType.TXTToPDF)
                        {
                            if (UtilsManager.IsnotSupportFile(filePath, UtilManager.TxtExtentions))
                            {
                                fileItem.ConvertStatus = FileCovertStatus.ConvertUnsupport;
                                fileItem.FileSelected = false;
                                isSuccess = false;
                            }
                        }

                        // The item is added whatever the checks gave, so failed files stay visible
                        // with their status and unselected.
                        Files.Add(fileItem);
                        if (isSuccess)
                        {
                            // Page range fields are zero for to-PDF sources, which are converted
                            // whole.
                            fileItem.PageCount = 0;
                            fileItem.PageFrom = 0;
                            fileItem.PageTo = 0;
                            fileItem.ConvertStatus = FileCovertStatus.ConvertLoaded;
                            fileItem.FileSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns OutputPath only in folder mode and only when it is set; otherwise null, which
        /// callers read as "next to the source".
        /// </summary>
        private string GetOutputFolder()
        {
            // OutputPathMode 1 = 指定文件夹, 0 = 原文件夹
            if (OutputPathMode == 1 && !string.IsNullOrWhiteSpace(OutputPath)) return OutputPath;

            return null;
        }

        /// <summary>
        /// For example, "C:\in\a.docx" in source-folder mode gives "C:\in".
        /// </summary>
        private string GetEffectiveOutputDir(string sourceFile)
        {
            var outputDir = GetOutputFolder();
            if (string.IsNullOrWhiteSpace(outputDir))
                outputDir = Path.GetDirectoryName(sourceFile);
            return outputDir;
        }

        /// <summary>
        /// Picks a free "name.pdf" in outputDir, trying "name.pdf", then "name (1).pdf" up to "name
        /// (10).pdf". A candidate is skipped when a file or folder of that name exists or the batch
        /// set already holds it. If all eleven are taken, or either argument is empty, it returns
        /// an empty string.
        /// </summary>
        private string GetUniquePDFOutputFile(string outputDir, string fileNameWithoutExt, HashSet<string> reservedOutputFiles = null)
        {
            // Empty inputs return empty without touching the disk, and callers treat that as a
            // failed file.
            if (string.IsNullOrWhiteSpace(outputDir) || string.IsNullOrWhiteSpace(fileNameWithoutExt))
                return string.Empty;

            // 确保输出目录存在，然后再检查文件是否存在
            if (!Directory.Exists((string)(LongPathDirectory)outputDir))
                Directory.CreateDirectory((string)(LongPathDirectory)outputDir);

            // suffix 0 adds nothing, so the plain name is tried first. For example, with
            // "Report.pdf" on disk and "Report (1).pdf" reserved by an earlier file in the batch,
            // the result is "Report (2).pdf".
            for (long suffix = 0; suffix <= 10; suffix++)
            {
                var baseSuffix = (suffix == 0) ? string.Empty : $" ({suffix})";
                var candidate = Path.Combine(outputDir, $"{fileNameWithoutExt}{baseSuffix}.pdf");
                var candidateLong = (LongPathFile)candidate;
                // The key is the full path without the long-path prefix. It is what gets reserved
                // and returned, so the set and the converters use the same form.
                var candidateKey = candidateLong.FullPathWithoutPrefix;

                // 检查同名文件或目录是否已存在
                if (!File.Exists((string)candidateLong) && !Directory.Exists((string)(LongPathDirectory)candidate))
                {
                    // With no set, the first free name on disk wins. With a set, Add fails for a
                    // name already taken in this batch and the loop moves on.
                    if (reservedOutputFiles == null || reservedOutputFiles.Add(candidateKey))
                    {
                        return candidateKey;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the saved convert path only if it is non-empty and still exists; otherwise it
        /// builds a fixed folder under the Personal special folder. That folder is not created
        /// here.
        /// </summary>
        private string GetDefaultOutputPath()
        {
            var saved = CommonLib.Common.ConfigManager.GetConvertPath();
            if (string.IsNullOrEmpty(saved) || !Directory.Exists(saved))
                saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarvaNor");
            return saved;
        }


        /// <summary>
        /// Modal OCR settings dialog centred on the main window. Only a true dialog result counts
        /// as confirmed.
        /// </summary>
        private bool ShowOCRSettingsWindow()
        {
            var win = new OCRSettingsWindow
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            return win.ShowDialog() == true;
        }

        /// <summary>
        ///     将主窗口的 OCR 和 SingleSheet 设置同步到文件项
        /// </summary>
        private void SyncSettingsToFileItem(ConvertFileItem file)
        {
            // 同步 OCR 设置：如果主窗口启用了 OCR，所有文件项都继承该设置
            file.WithOCR = EnableOCR;

            // 同步 SingleSheet 设置（仅限 PDF 转 Excel）
            if (CurrentConvertType == ConvertType.PDFToExcel) file.SingleSheet = SingleSheet;
        }

        /// <summary>
        ///     当主窗口的 OCR 设置改变时，同步到所有文件项
        /// </summary>
        private void SyncOCRSettingToAllFiles()
        {
            // Called when EnableOCR changes and after a type switch, so every listed file follows
            // the window's OCR choice.
            if (Files == null || Files.Count == 0) return;

            foreach (var file in Files) file.WithOCR = EnableOCR;
        }

        /// <summary>
        ///     当主窗口的 SingleSheet 设置改变时，同步到所有文件项
        /// </summary>
        private void SyncSingleSheetSettingToAllFiles()
        {
            // Called only when PDFToExcel is current, from the SingleSheet setter and after
            // switching to that type.
            if (Files == null || Files.Count == 0) return;

            foreach (var file in Files) file.SingleSheet = SingleSheet;
        }

        /// <summary>
        ///     根据业务类型获取 ViewFileInExplore 的配置键
        /// </summary>
        private string GetViewFileInExploreConfigKey(ConvertType convertType)
        {
            // The three PDF tools and the five to-PDF document types each have their own key.
            // PDF-source conversions and ImageToPDF all share the plain key, so one setting covers
            // them.
            switch (convertType)
            {
                // PDF 工具（合并、拆分、压缩）使用独立的键
                case ConvertType.MergePDF:
                    return "ConvertViewFileInExplore.MergePDF";
                case ConvertType.SplitPDF:
                    return "ConvertViewFileInExplore.SplitPDF";
                case ConvertType.CompressPDF:
                    return "ConvertViewFileInExplore.CompressPDF";

                // 其他格式转换按子功能区分
                case ConvertType.WordToPDF:
                    return "ConvertViewFileInExplore.WordToPDF";
                case ConvertType.ExcelToPDF:
                    return "ConvertViewFileInExplore.ExcelToPDF";
                case ConvertType.PPTToPDF:
                    return "ConvertViewFileInExplore.PPTToPDF";
                case ConvertType.RTFToPDF:
                    return "ConvertViewFileInExplore.RTFToPDF";
                case ConvertType.TXTToPDF:
                    return "ConvertViewFileInExplore.TXTToPDF";

                // 其他功能共用一个键
                default:
                    return "ConvertViewFileInExplore";
            }
        }

        /// <summary>
        ///     根据业务类型获取 ViewFileInExplore 的配置值
        /// </summary>
        private bool GetViewFileInExploreByConvertType(ConvertType convertType)
        {
            // Reads the per-type flag through ConfigManager, under the key chosen above.
            return ConfigManager.GetConvertViewFileInExplore(GetViewFileInExploreConfigKey(convertType));
        }

        /// <summary>
        ///     保存 ViewFileInExplore 到对应的配置（根据业务区分）
        /// </summary>
        private void SaveViewFileInExploreByConvertType(ConvertType convertType, bool value)
        {
            // Written on every change and before each type switch, so the setting survives
            // restarts for each type.
            ConfigManager.SetConvertViewFileInExplore(value,
                GetViewFileInExploreConfigKey(convertType));
        }

        /// <summary>
        ///     获取图片转PDF的文件名（不含扩展名）
        ///     用于单个 PDF 模式的输出文件名
        /// </summary>
        private string GetImageToPdfBaseName(string fileName)
        {
            // A null or extension-only name gives "Converted". For example, "scan (1).png" gives
            // "scan (1)".
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            if (!string.IsNullOrWhiteSpace(baseName)) return baseName;

            return "Converted";
        }

        /// <summary>
        ///     获取单个 PDF 模式的唯一输出文件路径
        /// </summary>
        private string GetUniqueSingleImageToPdfOutputFile(string baseName)
        {
            // Tries "name.pdf", then "name_0.pdf", "name_1.pdf" and so on in OutputPath until one
            // is free.
            var outputFile = Path.Combine(OutputPath, $"{baseName}.pdf");

            if (!File.Exists(outputFile)) return outputFile;

            var index = 0;
            while (true)
            {
                outputFile = Path.Combine(OutputPath, $"{baseName}_{index}.pdf");
                if (!File.Exists(outputFile)) return outputFile;
                index++;
            }
        }

        /// <summary>
        ///     创建图片转PDF的唯一输出文件夹
        /// </summary>
        private string CreateUniqueImageToPdfOutputFolder()
        {
            // The folder name carries the current time to the second. A second run in the same
            // second gets "_1", "_2" and so on appended, and the folder is created before being
            // returned.
            var folderName = $"ImageToPDF_{DateTime.Now:yyyyMMdd_HHmmss}";
            var folderPath = Path.Combine(OutputPath, folderName);

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
                return folderPath;
            }

            var index = 1;
            while (true)
            {
                folderPath = Path.Combine(OutputPath, $"{folderName}_{index}");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    return folderPath;
                }

                index++;
            }
        }

        /// <summary>
        ///     获取多个 PDF 模式的唯一输出文件路径
        ///     使用字典缓存文件名计数器
        /// </summary>
        private string GetUniqueMultiImageToPdfOutputFile(string outputFolder, string baseName,
            Dictionary<string, int> fileNameIndexes)
        {
            // Resumes from the next index stored for this base name, so repeated names skip the
            // File.Exists checks they already passed. For example, "a.png" then "a.jpg" give
            // "a.pdf" and then "a (1).pdf".
            var index = 0;
            if (fileNameIndexes.TryGetValue(baseName, out var value)) index = value;

            while (true)
            {
                // Index 0 gives the bare name and later indexes a " (n)" suffix before ".pdf".
                var fileName = index == 0 ? $"{baseName}.pdf" : $"{baseName} ({index}).pdf";

                var outputFile = Path.Combine(outputFolder, fileName);
                if (!File.Exists(outputFile))
                {
                    // 更新计数器为下一个可用索引
                    fileNameIndexes[baseName] = index + 1;
                    return outputFile;
                }

                index++;
            }
        }

        /// <summary>
        ///     图片批量转换为 PDF
        /// </summary>
        private async Task<bool> ConvertImagesToPDFAsync(List<ToimagePage> selectedPages)
        {
            // Image-to-PDF generation inside a progress dialog. Mode 0 writes every usable page
            // into one PDF, any other SaveAsMode writes one PDF per page. Both go into a new
            // timestamped folder under OutputPath. Failed pages and written files are collected
            // into statusList for the result dialog.
            var totalCount = selectedPages.Count;
            var failedCount = 0;
            var success = false;
            var statusList = new ImageToPDFStatusModel();

            // success and the counters are written by this callback and read after ShowProgressBar
            // returns.
            ProgressUtils.ShowProgressBar(async c =>
            {
                try
                {
                    // 创建 PDF 生成器
                    var generator = new ImagePdfGenerator();

                    // 配置 PDF 生成设置
                    var settings = new ImagePdfGenerateSettings();
                    // Every page in a run uses the same settings object, cloned for each item.
                    var (paperSize, orientation) = ConvertPDFPageSizeToPdfKitSize(PDFPageSize);
                    settings.PaperSize = paperSize;
                    settings.PaperOrientation = orientation;
                    settings.PaperMargin = ConvertContentMarginToPdfKitMargin(ContentMargin);
                    settings.ImageStretch =
                        AutoScale ? ImagePdfGenerateImageStretch.Uniform : ImagePdfGenerateImageStretch.None;

                    // Mode 0 cannot report progress per page before writing, so the bar is set
                    // indeterminate.
                    if (SaveAsMode == 0)
                    {
                        // ========== 模式1：合并为一个 PDF ==========
                        GAManager.SendEvent("ImageToPDF", "Mode", "SinglePDF");

                        c.IsIndeterminate = true;

                        // The output is named after the first selected page's display name, and
                        // inside a fresh folder it needs no uniqueness check.
                        var baseName = GetImageToPdfBaseName(selectedPages.FirstOrDefault()?.FileName);
                        var outputFolder = CreateUniqueImageToPdfOutputFolder();
                        var outputFile = Path.Combine(outputFolder, $"{baseName}.pdf");

                        // 准备所有页面的生成项
                        var pdfGenerateItems = new List<ImagePdfGenerateItem>();

                        foreach (var page in selectedPages)
                        {
                            if (c.CancellationToken.IsCancellationRequested) break;

                            // A page without a bitmap counts as failed and is left out of the PDF,
                            // but the rest of the pages are still written.
                            if (page.ImageBitmap == null)
                            {
                                failedCount++;
                                var toError = new ToPDFFileItem(page.FileName, ConvToPDFType.askTypeImageToPDF);
                                toError.Status = ToPDFItemStatus.Fail;
                                statusList.Add(toError);
                                continue;
                            }

                            // 克隆位图并应用旋转
                            var bitmap = (Bitmap)page.ImageBitmap.Clone();

                            // Rotation is applied to a clone so the page's own bitmap, which the
                            // preview shows, is left unturned. Only 90, 180 and 270 rotate; any
                            // other value is used as is.
                            if (page.Rotate == 90)
                                bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            else if (page.Rotate == 180)
                                bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            else if (page.Rotate == 270) bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);

                            // Each item gets its own copy of the settings.
                            var item =
                                new ImagePdfGenerateItem(BitmapImageSource.CreateFromSystemDrawingBitmap(bitmap,
                                    false))
                                {
                                    Settings = settings.Clone()
                                };

                            pdfGenerateItems.Add(item);
                        }

                        // 生成合并的 PDF
                        if (pdfGenerateItems.Count > 0 && !c.CancellationToken.IsCancellationRequested)
                        {
                            // Nothing is written if cancelled or if no page had a bitmap. Commit
                            // runs only after generation finishes, so an exception skips it.
                            using (var mergedSaveStream = new TransactionalFileStream(outputFile, false, true))
                            {
                                await generator.GeneratePdfStreamAsync(mergedSaveStream, pdfGenerateItems.ToArray());
                                mergedSaveStream.Commit();
                            }

                            var item = new ToPDFFileItem(outputFile, ConvToPDFType.askTypeImageToPDF);
                            item.Status = ToPDFItemStatus.Succ;
                            statusList.Add(item);
                        }
                    }
                    else
                    {
                        // ========== 模式2：分别导出为多个 PDF ==========
                        GAManager.SendEvent("ImageToPDF", "Mode", "MultiplePDFs");

                        c.IsIndeterminate = false;

                        // Mode 1 reports progress per page, and the counter map is created for
                        // this run only.
                        var outputFolder = CreateUniqueImageToPdfOutputFolder();
                        // 使用 Dictionary 缓存文件名计数器（包含基本名和下一个可用索引）
                        var fileNameIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        var processedCount = 0;

                        foreach (var page in selectedPages)
                        {
                            if (c.CancellationToken.IsCancellationRequested) break;

                            // A missing bitmap still advances progress, so the bar reaches 1.0
                            // when every page has been handled.
                            if (page.ImageBitmap == null)
                            {
                                failedCount++;
                                var toError = new ToPDFFileItem(page.FileName, ConvToPDFType.askTypeImageToPDF);
                                toError.Status = ToPDFItemStatus.Fail;
                                statusList.Add(toError);
                                processedCount++;
                                c.Report(processedCount / (double)totalCount);
                                continue;
                            }

                            var baseName = GetImageToPdfBaseName(page.FileName);
                            // The name comes from the page's display name and is made unique
                            // inside the run's folder.
                            var outputFile = GetUniqueMultiImageToPdfOutputFile(outputFolder, baseName, fileNameIndexes);

                            try
                            {
                                // 克隆位图并应用旋转
                                var bitmap = (Bitmap)page.ImageBitmap.Clone();

                                if (page.Rotate == 90)
                                    bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                else if (page.Rotate == 180)
                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                else if (page.Rotate == 270) bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);

                                var item =
                                    new ImagePdfGenerateItem(BitmapImageSource.CreateFromSystemDrawingBitmap(bitmap,
                                        false))
                                    {
                                        Settings = settings.Clone()
                                    };

                                // 生成单个 PDF
                                using (var singleSaveStream = new TransactionalFileStream(outputFile, false, true))
                                {
                                    await generator.GeneratePdfStreamAsync(singleSaveStream, new[] { item });
                                    singleSaveStream.Commit();
                                }

                                var status = new ToPDFFileItem(outputFile, ConvToPDFType.askTypeImageToPDF);
                                status.Status = ToPDFItemStatus.Succ;
                                statusList.Add(status);
                            }
                            catch (Exception)
                            {
                                failedCount++;
                                var item = new ToPDFFileItem(page.FileName,
                                    ConvToPDFType.askTypeImageToPDF);
                                item.Status = ToPDFItemStatus.Fail;
                                statusList.Add(item);
                            }

                            processedCount++;
                            c.Report(processedCount / (double)totalCount);
                        }
                    }

                    // Reached only when nothing threw outside the per-page handlers; failed pages
                    // alone still count as success here.
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                }
                finally
                {
                    c.Complete();
                }
            }, Resources.WinListHeaderImageToPDFText,
                Resources.ImageToPDFWinCreateContent, false, Application.Current?.MainWindow, 0);

            // The result dialog appears only on success, and ShowSuccessMessageBox itself skips it
            // when nothing was written.
            if (success) ShowSuccessMessageBox(statusList, totalCount, failedCount);

            return success;
        }

        /// <summary>
        ///     显示生成成功的消息框
        /// </summary>
        private void ShowSuccessMessageBox(ImageToPDFStatusModel statusList, int totalCount, int failedCount)
        {
            // Returns without a dialog when nothing succeeded or there is no status entry at all,
            // as after a cancel before the first item.
            if (totalCount - failedCount <= 0 || statusList.Count <= 0) return;

            // Shows a notification for the first status entry's path.
            FileWatcherHelper.Instance.TryShowNotify(statusList[0].FilePath);

            // The dialog is told whether one PDF or several were written, and how many images
            // failed.
            var dialog = new ImageToPDFSucceedMessageBox(SaveAsMode == 0, failedCount.ToString(),
                statusList)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() == true)
            {
                // With the explorer box ticked, only the first successful entry is shown: selected
                // in explorer for a single PDF, or its folder opened for several. If that throws,
                // its folder is opened instead.
                if (dialog.OpenExplorer.IsChecked == true)
                    foreach (var item in statusList)
                        if (item.Status == ToPDFItemStatus.Succ)
                        {
                            try
                            {
                                if (SaveAsMode == 0)
                                    // Single PDF Mode - Show in Explorer to allow user verification
                                    ExplorerUtils.SelectItemInExplorerAsync(item.FilePath, default(CancellationToken));
                                else
                                    // Multiple PDFs Mode - Open Folder containing the PDFs
                                    UtilsManager.OpenFolderInExplore(Path.GetDirectoryName(item.FilePath));
                                break;
                            }
                            catch
                            {
                                // Fallback
                                UtilsManager.OpenFolderInExplore(Path.GetDirectoryName(item.FilePath));
                                break;
                            }
                        }

                // With the open box ticked, every successful output is opened, one by one. Errors
                // are ignored for each file.
                if (dialog.OpenFile.IsChecked == true)
                    foreach (var item in statusList)
                        if (item.Status == ToPDFItemStatus.Succ)
                            try
                            {
                                Process.Start(item.FilePath);
                            }
                            catch (Exception)
                            {
                            }
            }
        }

        /// <summary>
        ///     将 PDFPageSize 枚举转换为 PdfKit.GenerateImagePdf 的页面尺寸和方向
        /// </summary>
        private (SizeF? paperSize, ImagePdfGeneratePaperOrientation orientation) ConvertPDFPageSizeToPdfKitSize(
            PDFPageSize pageSize)
        {
            // Landscape and portrait pass the same paper size and differ only in orientation.
            // MatchSource and any unknown value use Auto for both, which follows each image's own
            // size.
            switch (pageSize)
            {
                case PDFPageSize.A3_Portrait:
                    return (
                        new SizeF(ImagePdfGeneratePaperSize.A3.Width, ImagePdfGeneratePaperSize.A3.Height),
                        ImagePdfGeneratePaperOrientation.Portrait);
                case PDFPageSize.A3_Landscape:
                    return (
                        new SizeF(ImagePdfGeneratePaperSize.A3.Width, ImagePdfGeneratePaperSize.A3.Height),
                        ImagePdfGeneratePaperOrientation.Landscape);
                case PDFPageSize.A4_Portrait:
                    return (
                        new SizeF(ImagePdfGeneratePaperSize.A4.Width, ImagePdfGeneratePaperSize.A4.Height),
                        ImagePdfGeneratePaperOrientation.Portrait);
                case PDFPageSize.A4_Landscape:
                    return (
                        new SizeF(ImagePdfGeneratePaperSize.A4.Width, ImagePdfGeneratePaperSize.A4.Height),
                        ImagePdfGeneratePaperOrientation.Landscape);
                case PDFPageSize.MatchSource:
                default:
                    // Auto 表示自动匹配源图大小
                    return (ImagePdfGeneratePaperSize.Auto, ImagePdfGeneratePaperOrientation.Auto);
            }
        }

        /// <summary>
        ///     将 ContentMargin 枚举转换为 PdfKit.GenerateImagePdf 的边距
        /// </summary>
        private ImagePdfGeneratePaperMargin ConvertContentMarginToPdfKitMargin(ContentMargin margin)
        {
            // Small is 20 pixels, big is 40. NoMargin and any unknown value give 0.
            switch (margin)
            {
                case ContentMargin.SmallMargin:
                    return new ImagePdfGeneratePaperMargin(LengthUnit.FromPixel(20));
                case ContentMargin.BigMargin:
                    return new ImagePdfGeneratePaperMargin(LengthUnit.FromPixel(40));
                case ContentMargin.NoMargin:
                default:
                    return new ImagePdfGeneratePaperMargin(LengthUnit.FromPixel(0));
            }
        }

        /// <summary>
        ///     创建用于图片预览缩略图的 ImagePdfGenerateSettings 配置
        /// </summary>
        private ImagePdfGenerateSettings CreateImagePreviewGenerateSettings()
        {
            // 获取用户选择的页面尺寸和方向设置
            var (paperSize, orientation) = ConvertPDFPageSizeToPdfKitSize(PDFPageSize);

            // Same mapping as the generation settings, so thumbnails match the layout of the PDF.
            return new ImagePdfGenerateSettings
            {
                PaperSize = paperSize,
                PaperOrientation = orientation,
                PaperMargin = ConvertContentMarginToPdfKitMargin(ContentMargin),
                ImageStretch = AutoScale
                    ? ImagePdfGenerateImageStretch.Uniform
                    : ImagePdfGenerateImageStretch.None
            };
        }

        /// <summary>
        ///     合并 PDF 文件
        /// </summary>
        private bool MergePDFFiles(List<ConvertFileItem> files, string outputFile)
        {
            // Builds one PDFium range per source and merges them into outputFile, waiting for the
            // merge to finish. Every failure returns false rather than throwing: a path that
            // cannot be removed, no usable sources, a merge exception, or a missing output
            // afterwards.
            try
            {
                // Wrapping the path lets paths longer than the normal limit be checked and
                // deleted.
                var outputFileLong = (LongPathFile)outputFile;

                // 检查输出文件是否已存在
                if (File.Exists((string)outputFileLong))
                {
                    // 尝试删除，如果失败则返回 false
                    try
                    {
                        // A file left at the target is removed first; if it cannot be removed, the
                        // merge fails.
                        File.Delete((string)outputFileLong);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // 准备合并任务列表，使用 PdfiumNetHelper
                var mergeTasks = new List<PdfiumPdfRange>();

                // Missing sources, and ones that throw while their range is built, are skipped.
                // The merge goes ahead with the rest.
                foreach (var file in files)
                {
                    try
                    {
                        var fileLong = (LongPathFile)file.convertFile;

                        // 检查源文件是否存在
                        if (!fileLong.IsExists) continue;

                        // PDFium范围要求0-based，PageFrom/To是1-based
                        var pageFrom = file.PageFrom > 0 ? file.PageFrom - 1 : 0;
                        // PageFrom and PageTo are one-based and PDFium takes zero-based indexes.
                        // For example, pages 3 to 5 become 2 to 4, and 0 or less in PageFrom
                        // starts at the first page.
                        var pageTo = file.PageTo > 0 ? file.PageTo - 1 : -1; // -1表示到最后一页

                        var task = new PdfiumPdfRange((string)fileLong,
                            pageFrom, pageTo, file.PassWord);
                        mergeTasks.Add(task);
                    }
                    catch (Exception)
                    {
                    }
                }

                // 如果没有任何有效文件则返回失败
                if (mergeTasks.Count == 0)
                {
                    return false;
                }

                // 执行合并 - 使用同步等待
                var result = false;
                try
                {
                    // Waits on the async merge synchronously. Callers run this method on a pool
                    // thread.
                    var mergeTask = PdfiumNetHelper.MergeAsync(mergeTasks, (string)outputFileLong);
                    mergeTask.Wait(); // 使用同步等待而不是直接获取Result
                    result = mergeTask.Result;
                }
                catch (AggregateException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

                // 验证输出文件是否已创建
                if (result && File.Exists((string)outputFileLong))
                {
                    // The merge result alone is not enough: the output file must also exist.
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // 捕获所有异常并返回失败，防止导致崩溃
                return false;
            }
        }

        /// <summary>
        ///     拆分 PDF 文件（异步，逐个处理每个文件）
        /// </summary>
        private async Task<int> SplitPDFFilesAsync(List<ConvertFileItem> files)
        {
            // Splits the files one after another. Each goes into its own subfolder of OutputPath,
            // by page ranges (mode 0) or by a page count per part (mode 1). Each file's status is
            // set on the dispatcher, empty subfolders from failed splits are removed, and the
            // number of successes is returned.
            int successCount = 0;

            try
            {
                // 逐个处理每个文件的拆分
                foreach (var file in files)
                {
                    bool fileSuccess = false;
                    string outputFolder = null;

                    try
                    {
                        // 标记开始
                        Application.Current?.Dispatcher.Invoke(() => { file.ConvertStatus = FileCovertStatus.ConvertCoverting; });

                        // 获取并创建以文件名命名的子目录，防止混淆输出
                        var baseName = file.OutputFileBaseName;
                        // The subfolder name comes from getValidFolder, called with OutputPath and
                        // the file's base name.
                        var validFolder = UtilsManager.getValidFolder(OutputPath, baseName);
                        // Cast through the long-path wrapper, so deep output paths still work with
                        // the directory calls below.
                        outputFolder = (string)(LongPathDirectory)Path.Combine(OutputPath, validFolder);
                        if (!Directory.Exists(outputFolder))
                        {
                            Directory.CreateDirectory(outputFolder);
                        }

                        var cancellationToken = default(CancellationToken);

                        // Any split mode other than 0 or 1 leaves fileSuccess false, and the file
                        // is marked failed.
                        if (file.PageSplitMode == 0) // 页码范围
                        {
                            // 记录GA事件
                            GAManager.SendEvent("SplitPDF", "PageSplitMode", "CustomRange");

                            // 按页码范围拆分
                            var splitResult = await PdfiumNetHelper.SplitByRangeAsync(
                                file.convertFile,
                                file.PassWord,
                                outputFolder,
                                file.PageSplitModeStr,
                                null,
                                cancellationToken);
                            fileSuccess = splitResult.Success;
                        }
                        else if (file.PageSplitMode == 1) // 每N页一个
                        {
                            GAManager.SendEvent("SplitPDF", "PageSplitMode", "FixedRange");

                            int splitSize = Convert.ToInt32(file.PageSplitModeStr);
                            // Checks the count again, the same rule as before the run. A count
                            // outside the range skips the split and fails the file.
                            if (splitSize > 0 && splitSize < file.PageCount)
                            {
                                var splitResult = await PdfiumNetHelper.SplitByMaxPageCountAsync(
                                    file.convertFile,
                                    file.PassWord,
                                    outputFolder,
                                    splitSize,
                                    null,
                                    cancellationToken);
                                fileSuccess = splitResult.Success;
                            }
                        }

                        // The subfolder, not a file, is stored as the output, so opening the row
                        // shows the folder of parts.
                        if (fileSuccess)
                        {
                            // 标记该文件拆分成功
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                file.ConvertStatus = FileCovertStatus.ConvertSucc;
                                file.outputFile = outputFolder;
                                file.outputFileIsDir = true;
                            });
                            successCount++;
                        }
                        else
                        {
                            // 拆分失败，删除留下的空文件夹（如果没有文件）
                            TryDeleteEmptyDirectory(outputFolder);

                            // 标记该文件拆分失败
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                file.ConvertStatus = FileCovertStatus.ConvertFail;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        TryDeleteEmptyDirectory(outputFolder);
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            file.ConvertStatus = FileCovertStatus.ConvertFail;
                        });

                        // 统计拆分失败
                        GAManager.SendEvent("ConvertDebug", "Exception_SplitPDF", ex.Message);
                    }
                }
            }
            catch (Exception)
            {
            }

            return successCount;
        }

        /// <summary>
        /// Removes the folder only when it is empty and not recursively, so parts written before a
        /// failure stay on disk. Errors are ignored.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return;
            }

            try
            {
                // Stops at the first entry, so the contents are not listed in full.
                if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    Directory.Delete(directoryPath, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        ///     压缩 PDF 文件（异步）
        /// </summary>
        private async Task<int> CompressPDFFilesAsync(List<ConvertFileItem> files)
        {
            // Compresses the files one at a time into OutputPath under unique names, and returns
            // the number of successes. An output larger than its input counts as a failure and is
            // deleted, so a success always means a file no bigger than the source.
            int successCount = 0;
            // Read once, as switching type during the batch changes it.
            var useOnlineMode = UseOnlineMode;

            try
            {
                foreach (var file in files)
                {
                    bool fileSuccess = false;

                    string outputFileName = null;

                    try
                    {
                        // 标记开始
                        Application.Current?.Dispatcher.Invoke(() => { file.ConvertStatus = FileCovertStatus.ConvertCoverting; });

                        // 使用唯一且避免覆盖的输出文件名
                        outputFileName = GetUniquePDFOutputFile(OutputPath, file.OutputFileBaseName);
                        // No reservation set is passed: each output is written before the next
                        // name is chosen, so File.Exists already sees it.
                        if (string.IsNullOrWhiteSpace(outputFileName))
                        {
                            Application.Current?.Dispatcher.Invoke(() => { file.ConvertStatus = FileCovertStatus.ConvertFail; });
                            continue;
                        }

                        // Measured before compressing, so the check afterwards compares against
                        // the original size.
                        var inputFileSize = new FileInfo(file.convertFile).Length;

                        // 执行压缩操作
                        if (file.PassWord == null) file.PassWord = "";

                        fileSuccess = await _conversionService.CompressPDFAsync(file.convertFile, outputFileName,
                            file.CompressMode, file.PassWord, useOnlineMode);

                        if (fileSuccess)
                        {
                            var outputInfo = new FileInfo(outputFileName);
                            // For example, a 2 MB input giving a 2.1 MB output is rejected and the
                            // output deleted. An equal size is kept.
                            if (outputInfo.Exists && outputInfo.Length > inputFileSize)
                            {
                                fileSuccess = false;
                                outputInfo.Delete();

                                GAManager.SendEvent("CompressPDF", "NoCompressionBenefit", "OutputLargerThanInput");
                            }
                        }

                        if (fileSuccess)
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // The size shown uses the same formatting as the original size
                                // column.
                                file.CompressedSize = GetCompressedFileSize(outputFileName);
                                file.ConvertStatus = FileCovertStatus.ConvertSucc;
                                file.outputFile = outputFileName;
                                file.outputFileIsDir = false;
                            });
                            successCount++;

                            // 记录压缩级别的GA事件
                            GAManager.SendEvent("CompressPDF", "CompressPDFLevel_Local", $"{file.CompressMode}");
                        }
                        else
                        {
                            Application.Current?.Dispatcher.Invoke(() => { file.ConvertStatus = FileCovertStatus.ConvertFail; });
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current?.Dispatcher.Invoke(() => { file.ConvertStatus = FileCovertStatus.ConvertFail; });

                        // 统计转换失败
                        GAManager.SendEvent("ConvertDebug", "Exception_CompressPDF", ex.Message);
                    }
                }

                // 执行一次垃圾回收以释放内存
                GC.Collect();
            }
            catch (Exception)
            {
            }

            return successCount;
        }

        /// <summary>
        ///     获取压缩后的文件大小
        /// </summary>
        private string GetCompressedFileSize(string filePath)
        {
            // Returns an empty string when the file is missing or cannot be read.
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    return FormatFileSize(fileInfo.Length);
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        ///     清理文件名中的非法字符
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            // Removes every character that the platform does not allow in file names, then trims
            // the ends. For example, "Q3: plan?" becomes "Q3 plan" on Windows.
            if (string.IsNullOrEmpty(fileName)) return string.Empty;

            var invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (var c in fileName)
                if (Array.IndexOf(invalidChars, c) < 0)
                    sb.Append(c);
            return sb.ToString().Trim();
        }

        /// <summary>
        ///     打开合并后的文件
        /// </summary>
        private void ExecuteOpenMergedFile()
        {
            // The path is rebuilt from the current OutputPath and name, so it may point at a
            // different file if either changed after the merge.
            if (string.IsNullOrWhiteSpace(OutputPath) || string.IsNullOrWhiteSpace(MergeOutputFileName))
                return;

            // ".pdf" is appended when missing. For example, "Merged" opens "Merged.pdf".
            var outputFile = Path.Combine(OutputPath, MergeOutputFileName);

            // 确保文件有正确的后缀
            if (!outputFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                outputFile = outputFile + ".pdf";

            if (File.Exists(outputFile))
                try
                {
                    Process.Start(outputFile);
                }
                catch (Exception)
                {
                }
        }

        /// <summary>
        ///     检查是否能打开合并后的文件
        /// </summary>
        private bool CanExecuteOpenMergedFile()
        {
            // Disabled while the name holds a character not allowed in file names, since
            // Path.Combine would then not give a usable path.
            if (string.IsNullOrWhiteSpace(OutputPath) || string.IsNullOrWhiteSpace(MergeOutputFileName))
                return false;

            // 检查文件名是否包含非法字符
            try
            {
                // Checked before Path.Combine, and any exception from it also disables the
                // command.
                var invalidChars = Path.GetInvalidFileNameChars();
                foreach (var c in MergeOutputFileName)
                    if (Array.IndexOf(invalidChars, c) >= 0)
                        return false;

                var outputFile = Path.Combine(OutputPath, MergeOutputFileName);
                if (!outputFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    outputFile = outputFile + ".pdf";

                return File.Exists(outputFile);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     打开合并后的文件夹
        /// </summary>
        private void ExecuteOpenMergedFolder()
        {
            // Selects the merged file in explorer when it exists, otherwise opens OutputPath.
            // Nothing happens if OutputPath is missing.
            if (!string.IsNullOrWhiteSpace(OutputPath))
                try
                {
                    if (Directory.Exists(OutputPath))
                    {
                        // 首先尝试选中文件（如果文件存在）
                        var outputFile = Path.Combine(OutputPath, MergeOutputFileName);
                        if (!outputFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            outputFile = outputFile + ".pdf";

                        if (File.Exists(outputFile))
                            UtilsManager.OpenFileInExplore(outputFile, true);
                        else
                            // 如果文件不存在，打开文件夹
                            UtilsManager.OpenFolderInExplore(OutputPath);
                    }
                }
                catch (Exception)
                {
                }
        }

        /// <summary>
        ///     检查文件夹是否存在
        /// </summary>
        private bool CanExecuteOpenMergedFolder()
        {
            // Enabled only when the output folder exists.
            return !string.IsNullOrWhiteSpace(OutputPath) && Directory.Exists(OutputPath);
        }

        #endregion

        #region 文件列表管理

        /// <summary>
        ///     保存当前转换类型的文件列表
        /// </summary>
        private void SaveCurrentFileList()
        {
            // Unhooks the list and its items from this view model but keeps the collection in the
            // cache. Edits made while another type is active therefore cannot fire handlers, and
            // the list's contents stay as they are.
            if (_fileListCache != null && _fileListCache.ContainsKey(_currentConvertType) &&
                Files != null)
            {
                // 不再创建副本，直接保持对原列表的引用，确保数据实时同步
                // 这样切换回来时可以直接获取最新的数据
                Files.CollectionChanged -= Files_CollectionChanged;
                // 取消对每个文件项的属性变更监听
                foreach (var file in Files) file.PropertyChanged -= FileItem_PropertyChanged;
            }
        }

        /// <summary>
        ///     加载指定转换类型的文件列表
        /// </summary>
        private void LoadFileListForConvertType(ConvertType convertType)
        {
            // Points Files at the cached list for the new type and hooks the list and each item
            // again, reversing SaveCurrentFileList. Then it refreshes the select-all box and
            // CanConvert for that list.
            if (_fileListCache != null && _fileListCache.ContainsKey(convertType))
            {
                // 直接使用缓存的集合引用（不创建副本），确保数据实时同步
                // 这样用户在合并界面的修改会直接反映在缓存中
                Files = _fileListCache[convertType];
                Files.CollectionChanged += Files_CollectionChanged;

                // 为新集合中的每个文件添加属性变更监听
                foreach (var file in Files) file.PropertyChanged += FileItem_PropertyChanged;

                OnPropertyChanged(nameof(Files));

                // 更新全选复选框状态
                UpdateSelectAllCheckBoxState();
                OnPropertyChanged(nameof(CanConvert));
            }
        }

        /// <summary>
        ///     转换类型改变时的处理
        /// </summary>
        private void OnConvertTypeChanged()
        {
            // Runs after the type has changed. It resets the status, reloads the output format,
            // raises the computed properties, then restores the online, OCR, single-sheet and
            // view-in-explorer settings for the new type.
            UIStatus = WorkQueenState.Init;

            // 初始化输出格式
            InitializeOutputFormat();

            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(IsConverting));
            OnPropertyChanged(nameof(CanConvert));
            OnPropertyChanged(nameof(ShowOCROptions));
            OnPropertyChanged(nameof(ShowOnlineModeOption));
            OnPropertyChanged(nameof(ShowSingleSheetOption));
            OnPropertyChanged(nameof(ShowAdvancedModeOption));

            // 恢复当前类型的设置
            if (SupportsOnlineMode())
            {
                // A type seen for the first time gets the default, which is on only for PDFToPPT
                // when _defaultOnlineForPPT is true, and the default is stored so later switches
                // reuse it.
                if (!_advancedModeCache.TryGetValue(CurrentConvertType, out var advMode))
                {
                    // 如果缓存中没有该值，设置默认值
                    advMode = CurrentConvertType == ConvertType.PDFToPPT && _defaultOnlineForPPT;
                    // Stored so that what the user sees now and what is cached stay the same.
                    _advancedModeCache[CurrentConvertType] = advMode;
                }

                _enableAdvancedMode = advMode;
                OnPropertyChanged(nameof(EnableAdvancedMode));

                // 同步到 UseOnlineMode，确保两个属性一致
                UseOnlineMode = advMode;
            }
            else
            {
                // Types without online mode are forced offline, so no online setting carries over
                // from the last type.
                _enableAdvancedMode = false;
                OnPropertyChanged(nameof(EnableAdvancedMode));
                UseOnlineMode = false;
            }

            if (SupportsOCR())
            {
                // OCR defaults to off for a type seen for the first time, and the restored value
                // is pushed onto every listed file.
                if (!_ocrModeCache.TryGetValue(CurrentConvertType, out var ocrMode))
                {
                    // 如果缓存中没有该值，设置默认值为 false
                    ocrMode = false;
                    _ocrModeCache[CurrentConvertType] = ocrMode;
                }

                _enableOCR = ocrMode;
                OnPropertyChanged(nameof(EnableOCR));

                // 同步设置到所有文件
                SyncOCRSettingToAllFiles();
            }
            else
            {
                _enableOCR = false;
                OnPropertyChanged(nameof(EnableOCR));
            }

            // 处理 PDFToExcel 的单工作表设置
            if (CurrentConvertType == ConvertType.PDFToExcel)
            {
                // The true default applies only when the cache has no PDFToExcel entry.
                if (!_singleSheetCache.TryGetValue(CurrentConvertType, out var singleSheetMode))
                {
                    // 如果缓存中没有该值，设置默认值为 true
                    singleSheetMode = true;
                    _singleSheetCache[CurrentConvertType] = singleSheetMode;
                }

                _singleSheet = singleSheetMode;
                OnPropertyChanged(nameof(SingleSheet));

                // 同步设置到所有文件
                SyncSingleSheetSettingToAllFiles();
            }

            // 切换回该类型时重新加载文件查看设置
            _viewFileInExplore = GetViewFileInExploreByConvertType(CurrentConvertType);
            // Reloaded from config, since each type keeps its own view-in-explorer setting.
            OnPropertyChanged(nameof(ViewFileInExplore));
        }

        /// <summary>
        ///     初始化输出格式
        /// </summary>
        private void InitializeOutputFormat()
        {
            // The field is written directly and OutputFormat is raised once at the end. Types
            // without a case, including every to-PDF type and the tools, get "docx".
            switch (CurrentConvertType)
            {
                case ConvertType.PDFToWord:
                    _outputFormat = "docx";
                    break;
                case ConvertType.PDFToExcel:
                    _outputFormat = "xlsx";
                    break;
                case ConvertType.PDFToPPT:
                    _outputFormat = "pptx";
                    break;
                case ConvertType.PDFToImage:
                    // Config index 0 gives png, and any other index gives jpeg.
                    _outputFormat = ConfigManager.GetPDFToImageOutputFormatIndex() == 0 ? "png" : "jpeg";
                    break;
                case ConvertType.PDFToPNG:
                    _outputFormat = "png";
                    break;
                case ConvertType.PDFToJPEG:
                    _outputFormat = "jpeg";
                    break;
                case ConvertType.PDFToText:
                    _outputFormat = "txt";
                    break;
                case ConvertType.PDFToHTML:
                    _outputFormat = "html";
                    break;
                case ConvertType.PDFToXML:
                    _outputFormat = "xml";
                    break;
                case ConvertType.PDFToRTF:
                    _outputFormat = "rtf";
                    break;
                default:
                    _outputFormat = "docx";
                    break;
            }

            OnPropertyChanged(nameof(OutputFormat));
        }

        /// <summary>
        ///     获取窗口标题
        /// </summary>
        private string GetWindowTitle()
        {
            // Resource text for each type's title, with a fixed English fallback for any type not
            // listed.
            switch (CurrentConvertType)
            {
                case ConvertType.PDFToWord:
                    return Resources.PDFtoWordText;
                case ConvertType.PDFToExcel:
                    return Resources.PDFtoExcelText;
                case ConvertType.PDFToPPT:
                    return Resources.PDFtoPPTText;
                case ConvertType.PDFToImage:
                    return Resources.PDFtoImageText;
                case ConvertType.PDFToText:
                    return Resources.PDFtoTextText;
                case ConvertType.PDFToHTML:
                    return Resources.PDFtoWebText;
                case ConvertType.PDFToXML:
                    return Resources.PDFtoXMLText;
                case ConvertType.PDFToRTF:
                    return Resources.PDFtoRTFText;
                case ConvertType.WordToPDF:
                    return Resources.WinListHeaderWordToPDFText;
                case ConvertType.ExcelToPDF:
                    return Resources.WinListHeaderExcelToPDFText;
                case ConvertType.PPTToPDF:
                    return Resources.WinListHeaderPPTToPDFText;
                case ConvertType.RTFToPDF:
                    return Resources.WinListHeaderRTFToPDFText;
                case ConvertType.TXTToPDF:
                    return Resources.WinListHeaderTXTToPDFText;
                case ConvertType.ImageToPDF:
                    return Resources.WinListHeaderImageToPDFText;
                case ConvertType.MergePDF:
                    return Resources.WinMergeSplitLeftMergeTile;
                case ConvertType.SplitPDF:
                    return Resources.WinMergeSplitLeftSplitTile;
                case ConvertType.CompressPDF:
                    return Resources.CompressPDFText;
                default:
                    return "PDF Converter";
            }
        }

        #endregion

        #region UI 更新辅助方法

        /// <summary>
        ///     检查当前转换类型是否支持 OCR
        /// </summary>
        private bool SupportsOCR()
        {
            // Only PDFToWord, PDFToHTML and PDFToRTF show OCR options, and only they have OCR
            // state saved and restored.
            return CurrentConvertType == ConvertType.PDFToWord ||
                   CurrentConvertType == ConvertType.PDFToHTML ||
                   CurrentConvertType == ConvertType.PDFToRTF;
        }

        /// <summary>
        ///     检查当前转换类型是否支持在线转换
        /// </summary>
        private bool SupportsOnlineMode()
        {
            // PDF → Word、Excel、PPT、Image
            // Word、Excel、PPT → PDF
            // PDF 压缩
            return CurrentConvertType == ConvertType.PDFToWord ||
                   CurrentConvertType == ConvertType.PDFToExcel ||
                   CurrentConvertType == ConvertType.PDFToPPT ||
                   CurrentConvertType == ConvertType.PDFToImage ||

                   CurrentConvertType == ConvertType.WordToPDF ||
                   CurrentConvertType == ConvertType.ExcelToPDF ||
                   CurrentConvertType == ConvertType.PPTToPDF ||

                   // PDF 工具
                   CurrentConvertType == ConvertType.CompressPDF;
        }

        /// <summary>
        ///     获取当前输出格式的枚举
        /// </summary>
        private OutputFormat GetOutputFormatEnum()
        {
            // Turns the current type and format string into the enum the service takes. For Word,
            // Excel and PPT any string other than the modern extension picks the older format, and
            // types without a case give Docx.
            switch (CurrentConvertType)
            {
                case ConvertType.PDFToWord:
                    return _outputFormat == "docx" ? pdfconverter.OutputFormat.Docx : pdfconverter.OutputFormat.Doc;
                case ConvertType.PDFToExcel:
                    return _outputFormat == "xlsx" ? pdfconverter.OutputFormat.Xlsx : pdfconverter.OutputFormat.Xls;
                case ConvertType.PDFToPPT:
                    return _outputFormat == "pptx" ? pdfconverter.OutputFormat.Pptx : pdfconverter.OutputFormat.Ppt;
                case ConvertType.PDFToImage:
                    return _outputFormat == "png" ? pdfconverter.OutputFormat.Png : pdfconverter.OutputFormat.Jpeg;
                case ConvertType.PDFToPNG:
                    return pdfconverter.OutputFormat.Png;
                case ConvertType.PDFToJPEG:
                    return pdfconverter.OutputFormat.Jpeg;
                case ConvertType.PDFToText:
                    return pdfconverter.OutputFormat.Text;
                case ConvertType.PDFToHTML:
                    return pdfconverter.OutputFormat.Html;
                case ConvertType.PDFToXML:
                    return pdfconverter.OutputFormat.Xml;
                case ConvertType.PDFToRTF:
                    return pdfconverter.OutputFormat.Rtf;
                default:
                    return pdfconverter.OutputFormat.Docx;
            }
        }

        /// <summary>
        ///     设置文件大小用于压缩功能
        /// </summary>
        private void SetFileSizeForCompression(ConvertFileItem fileItem)
        {
            // Does nothing for a null item or an empty path. A missing file leaves FileSize as it
            // was, and a read error sets "Unknown".
            if (fileItem == null || string.IsNullOrEmpty(fileItem.convertFile)) return;

            try
            {
                var fileInfo = new FileInfo(fileItem.convertFile);
                if (fileInfo.Exists)
                {
                    fileItem.FileSize = FormatFileSize(fileInfo.Length);
                    // 压缩后的大小在转换完成后更新
                    fileItem.CompressedSize = string.Empty;
                }
            }
            catch (Exception)
            {
                fileItem.FileSize = "Unknown";
            }
        }

        /// <summary>
        ///     格式化文件大小用于显示
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or the largest unit is reached, then
            // shows up to two decimals. For example, 1536 bytes gives "1.5 KB" and 1048576 gives
            // "1 M".
            if (bytes == 0) return "0 B";

            string[] sizes = { "B", "KB", "M", "GB", "TB" };
            int order = 0;
            double size = bytes;

            // The unit index stops at the last entry, so very large sizes stay in TB and never
            // index past the array.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size = size / 1024;
            }

            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        ///     设置低压缩模式
        /// </summary>
        private void ExecuteSetLowCompress()
        {
            // The presets act only in the compress view. Low writes 2 onto every file, medium 1
            // and high 0.
            if (CurrentConvertType != ConvertType.CompressPDF) return;

            // 应用到所有文件
            foreach (var file in Files) file.CompressMode = 2;
        }

        /// <summary>
        ///     设置中等压缩模式
        /// </summary>
        private void ExecuteSetMediumCompress()
        {
            if (CurrentConvertType != ConvertType.CompressPDF) return;

            // 应用到所有文件
            foreach (var file in Files) file.CompressMode = 1;
        }

        /// <summary>
        ///     设置高压缩模式
        /// </summary>
        private void ExecuteSetHighCompress()
        {
            if (CurrentConvertType != ConvertType.CompressPDF) return;

            // 应用到所有文件
            foreach (var file in Files) file.CompressMode = 0;
        }

        /// <summary>
        /// Hooks each added item's PropertyChanged and unhooks each removed one, then refreshes
        /// CanConvert, HasFiles and the select-all box.
        /// </summary>
        private void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (ConvertFileItem item in e.NewItems)
                    item.PropertyChanged += FileItem_PropertyChanged;

            if (e.OldItems != null)
                foreach (ConvertFileItem item in e.OldItems)
                    item.PropertyChanged -= FileItem_PropertyChanged;

            OnPropertyChanged(nameof(CanConvert));
            OnPropertyChanged(nameof(HasFiles));

            // 更新全选复选框状态
            UpdateSelectAllCheckBoxState();
        }

        /// <summary>
        /// Reacts only to FileSelected, the one item property that changes the select-all box and
        /// CanConvert.
        /// </summary>
        private void FileItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConvertFileItem.FileSelected))
            {
                // 当文件的FileSelected属性改变时，更新全选复选框状态
                UpdateSelectAllCheckBoxState();
                OnPropertyChanged(nameof(CanConvert));
            }
        }

        /// <summary>
        /// Refreshes the count-based properties, then both selection states, whenever images are
        /// added, removed, moved or cleared.
        /// </summary>
        private void PageList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(HasImages));
            OnPropertyChanged(nameof(HasFiles));

            // 同步选中状态
            UpdateSelectAllCheckBoxState();
            RefreshAllPagesSelectedState();
        }

        /// <summary>
        /// Ignored during bulk select-all, which recomputes once when it finishes.
        /// </summary>
        private void SelectedPageItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_inPageCheckedAll) return;
            RefreshAllPagesSelectedState();
        }

        #endregion

        #region 工具方法实现

        /// <summary>
        /// Rotates each selected page by 90 degrees, keeping the angle within 0..359. The selection
        /// is copied first so changes it triggers cannot break the loop. Any direction other than
        /// "left" or "right" does nothing.
        /// </summary>
        private void ExecuteRotateImage(string direction)
        {
            if (!CanExecuteRotateImage(direction)) return;

            foreach (var item in SelectedPageItems.Cast<ToimagePage>().ToArray())
                if (direction == "left")
                {
                    // For example, a page at 0 turned left becomes -90 and then 270; a page at 270
                    // turned right becomes 360 and then 0.
                    var rot = item.Rotate - 90;
                    if (rot < 0) rot += 360;
                    item.Rotate = rot;
                }
                else if (direction == "right")
                {
                    var rot = item.Rotate + 90;
                    if (rot >= 360) rot -= 360;
                    item.Rotate = rot;
                }
        }

        private bool CanExecuteRotateImage(string direction)
        {
            return SelectedPageItems != null && SelectedPageItems.Count > 0;
        }

        /// <summary>
        /// Removes every selected page after confirmation, clears the selection and renumbers the
        /// remaining pages from 1.
        /// </summary>
        private void ExecuteDeleteImage()
        {
            if (!CanExecuteDeleteImage()) return;
            // 弹窗确认删除
            if (ModernMessageBox.Show(Resources.WinImageDeleteTips, UtilManager.GetProductName(),
                    MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

            // Copied to a list first, because removing pages may change SelectedPageItems while it
            // is being read.
            foreach (var item in SelectedPageItems.Cast<ToimagePage>().ToList()) PageList.Remove(item);
            SelectedPageItems.Clear();

            // 重建索引号
            for (var i = 0; i < PageList.Count; i++) PageList[i].IndexString = (i + 1).ToString();
        }

        private bool CanExecuteDeleteImage()
        {
            return SelectedPageItems != null && SelectedPageItems.Count > 0;
        }

        /// <summary>
        /// Moves the preview one page back. At the first page, or when the preview is not in the
        /// list, it stays where it is.
        /// </summary>
        private void ExecutePreviousPage()
        {
            if (PreviewPage == null || PageList == null || PageList.Count == 0) return;

            var currentIndex = PageList.IndexOf(PreviewPage);
            if (currentIndex > 0) PreviewPage = PageList[currentIndex - 1];
        }

        private bool CanExecutePreviousPage()
        {
            if (PreviewPage == null || PageList == null || PageList.Count == 0) return false;

            return PageList.IndexOf(PreviewPage) > 0;
        }

        /// <summary>
        /// Moves forward one page, but never past the last one.
        /// </summary>
        private void ExecuteNextPage()
        {
            if (PreviewPage == null || PageList == null || PageList.Count == 0) return;

            var currentIndex = PageList.IndexOf(PreviewPage);
            if (currentIndex >= 0 && currentIndex < PageList.Count - 1)
                PreviewPage = PageList[currentIndex + 1];
        }

        private bool CanExecuteNextPage()
        {
            if (PreviewPage == null || PageList == null || PageList.Count == 0) return false;

            var currentIndex = PageList.IndexOf(PreviewPage);
            return currentIndex >= 0 && currentIndex < PageList.Count - 1;
        }

        /// <summary>
        /// Rotates only the previewed page, using the same wrap-around as the batch rotate.
        /// </summary>
        private void ExecuteRotatePreview(string direction)
        {
            if (!CanExecuteRotatePreview(direction)) return;

            if (direction == "left")
            {
                var rot = PreviewPage.Rotate - 90;
                if (rot < 0) rot += 360;
                PreviewPage.Rotate = rot;
            }
            else if (direction == "right")
            {
                var rot = PreviewPage.Rotate + 90;
                if (rot >= 360) rot -= 360;
                PreviewPage.Rotate = rot;
            }
        }

        private bool CanExecuteRotatePreview(string direction)
        {
            return PreviewPage != null;
        }

        /// <summary>
        /// Deletes the previewed page after confirmation, renumbers the rest, and shows the page
        /// that took its place or the new last page. When no pages remain, the preview window bound
        /// to this view model is closed.
        /// </summary>
        private void ExecuteDeletePreview()
        {
            if (!CanExecuteDeletePreview()) return;

            // 弹窗确认删除
            if (ModernMessageBox.Show(Resources.ImageToPDFWinDeletePreview, UtilManager.GetProductName(),
                    MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

            // Taken before removal, so after the delete the same index points at the page that
            // followed.
            var currentIndex = PageList.IndexOf(PreviewPage);
            PageList.Remove(PreviewPage);

            // 重排号码
            for (var i = 0; i < PageList.Count; i++) PageList[i].IndexString = (i + 1).ToString();

            // 自动切换到相邻页面
            if (PageList.Count > 0)
            {
                // For example, deleting the last of 5 pages leaves 4, so the index is moved back
                // from 4 to 3.
                if (currentIndex >= PageList.Count) currentIndex = PageList.Count - 1;
                PreviewPage = PageList[currentIndex];
            }
            else
            {
                // 如果没有图片了，关闭窗口
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Only the preview window whose DataContext is this instance is closed, and at
                    // most one.
                    foreach (var win in Application.Current.Windows.OfType<ImagePreview>())
                        if (win.DataContext == this)
                        {
                            win.Close();
                            break;
                        }
                });
            }
        }

        private bool CanExecuteDeletePreview()
        {
            return PreviewPage != null && PageList != null && PageList.Count > 0;
        }

        /// <summary>
        /// Moves the file up one place and keeps it selected. The first row and files not in the
        /// list are ignored.
        /// </summary>
        private void ExecuteMoveUpFile(ConvertFileItem file)
        {
            if (file == null || Files == null || Files.Count == 0) return;

            var currentIndex = Files.IndexOf(file);
            if (currentIndex > 0)
            {
                // ObservableCollection.Move raises a Move change, which the handler treats like
                // any other change.
                Files.Move(currentIndex, currentIndex - 1);
                // 选中移动后的文件
                SelectedFileItem = file;
            }
        }

        private bool CanExecuteMoveUpFile(ConvertFileItem file)
        {
            if (file == null || Files == null || Files.Count == 0) return false;

            return Files.IndexOf(file) > 0;
        }

        /// <summary>
        /// Moves the file down one place, but not past the last row.
        /// </summary>
        private void ExecuteMoveDownFile(ConvertFileItem file)
        {
            if (file == null || Files == null || Files.Count == 0) return;

            var currentIndex = Files.IndexOf(file);
            if (currentIndex >= 0 && currentIndex < Files.Count - 1)
            {
                Files.Move(currentIndex, currentIndex + 1);
                // 选中移动后的文件
                SelectedFileItem = file;
            }
        }

        private bool CanExecuteMoveDownFile(ConvertFileItem file)
        {
            if (file == null || Files == null || Files.Count == 0) return false;

            var currentIndex = Files.IndexOf(file);
            return currentIndex >= 0 && currentIndex < Files.Count - 1;
        }

        /// <summary>
        /// True when every non-empty group lies within 0..max. For example, with max 9, [0, 9]
        /// passes and [3, 10] fails. Empty groups are skipped.
        /// </summary>
        private bool CheckPageRange(int[][] pageIndexes, int max)
        {
            foreach (var item in pageIndexes)
            {
                if (item.Length == 0) continue;

                var pageIndexMax = item.Max();
                var pageIndexMin = item.Min();
                if (pageIndexMax > max || pageIndexMin < 0) return false;
            }

            return true;
        }

        /// <summary>
        ///     更新所有页面的索引号
        /// </summary>
        private void UpdatePageIndexStrings()
        {
            // Labels pages from 1 in their current order. Drop calls it after a drag reorder.
            if (PageList == null) return;

            for (var i = 0; i < PageList.Count; i++) PageList[i].IndexString = (i + 1).ToString();
        }

        #endregion
    }
}
