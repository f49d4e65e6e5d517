/*
 * Shows the media files of one section (photos, videos or backgrounds) on a connected device as a
 * grid of round thumbnail cells, and lets the user select, preview, rename, delete and import
 * them. Changes to the view model's Items collection are marshalled to the UI thread and mirrored
 * into _cells, which backs the grid, and cell bounds cached in _cellRects drive rubber-band
 * selection. Thumbnails load in the background through a four-slot throttle, must match an allowed
 * pixel size, are cached by path, and are cancelled as a group by swapping the cancellation source
 * on navigation, rebuild or device removal. Imports from the file picker, Explorer drops and
 * elevated drops pass shape, format and section-limit checks before ImportPaths hands them to the
 * view model. The view model is created on the first navigation and reused afterwards, while drop,
 * USB and window key handlers are attached and detached on each visit.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;
using MELLEBEX.Helpers;
using MELLEBEX.Services;
using MELLEBEX.Models;
using MELLEBEX.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace MELLEBEX.Pages
{
    public sealed partial class MediaBrowserPage : Page
    {
        // Media sizes accepted on the device.
        private static readonly (int width, int height)[] AllowedMediaSizes = new[]
        {
            (360, 360),
            (368, 368)
        };
        // File extensions supported for import.
        private static readonly HashSet<string> SupportedPhotoExts = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".heic", ".bmp", ".webp" };
        /// <summary>
        /// Compared case-insensitively like the photo set, so ".MP4" and ".mp4" match;
        /// IsDropFormatSupported accepts these for both the Videos and Background sections.
        /// </summary>
        private static readonly HashSet<string> SupportedVideoExts = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".avi", ".mkv", ".m4v", ".wmv" };

        /// <summary>
        /// Extra photo extensions recognised only when classifying a drop's shape; they are absent
        /// from SupportedPhotoExts, so a dropped ".gif" counts as a photo, passes the shape check
        /// and then fails the format check with the unsupported-format alert.
        /// </summary>
        private static readonly HashSet<string> OtherPhotoExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpe", ".jfif", ".heif", ".dib", ".gif", ".tif", ".tiff", ".ico", ".svg",
            ".avif", ".raw", ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".rw2", ".psd"
        };

        /// <summary>
        /// Video counterpart of OtherPhotoExts: a dropped ".webm" is classified as a video for the
        /// shape check but is then rejected by IsDropFormatSupported.
        /// </summary>
        private static readonly HashSet<string> OtherVideoExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".flv", ".webm", ".mpg", ".mpeg", ".3gp", ".3g2", ".mts", ".m2ts", ".rmvb",
            ".rm", ".vob", ".ogv", ".asf", ".divx"
        };

        /// <summary>
        /// Per-section caps, always compared against _cells.Count (the cells currently shown)
        /// rather than against the view model's item count, so cells removed for a wrong size free
        /// up room.
        /// </summary>
        private const int LimitPhotos = 1000;
        private const int LimitVideos = 100;
        private const int LimitBackground = 10;

        /// <summary>
        /// Created on the first navigation and kept for the page's lifetime; later visits reuse it,
        /// so a null value means the page has not yet been navigated to.
        /// </summary>
        private MediaBrowserViewModel? _vm;
        /// <summary>
        /// The photo currently shown in the preview overlay, read by the overlay's edit button and
        /// cleared when the overlay closes.
        /// </summary>
        private MediaItemViewModel? _pendingPreviewItem;
        private bool _isDragging;
        private Point _dragStart;
        /// <summary>
        /// Cached result of the drag-shape evaluation, valid only for the DataPackageView stored
        /// beside it; a different view means a new drag and triggers a fresh evaluation.
        /// </summary>
        private Task<bool>? _dragShapeTask;
        private DataPackageView? _dragShapeView;
        /// <summary>
        /// Set while the delete confirmation is open so a second Delete key press or icon tap
        /// cannot open another ContentDialog on top of it.
        /// </summary>
        private bool _isDeleteDialogOpen;

        public MediaBrowserViewModel? ViewModel => _vm;

        /// <summary>
        /// Photo-only snapshot taken when the preview opens; _previewIndex points into it and is -1
        /// while the overlay is closed.
        /// </summary>
        private List<MediaItemViewModel> _previewItems = new List<MediaItemViewModel>();
        private int _previewIndex = -1;
        /// <summary>
        /// Backs FileGrid. Each cell is a StackPanel whose Tag is its MediaItemViewModel, whose
        /// child 0 is the thumbnail Canvas and whose child 1 is the name area; the refresh methods
        /// below rely on this layout.
        /// </summary>
        private readonly ObservableCollection<UIElement> _cells = new ObservableCollection<UIElement>();
        /// <summary>
        /// Shared brushes installed as the button's background and foreground for both enabled and
        /// disabled states; UpdateFromFilesButton recolours them in place instead of replacing
        /// them.
        /// </summary>
        private readonly SolidColorBrush _btnFromFilesBg = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 77, 77, 77));
        private readonly SolidColorBrush _btnFromFilesFg = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 136, 136, 136));
        private readonly ResourceLoader _resourceLoader = new ResourceLoader();
        /// <summary>
        /// Selection captured at the press that starts a rubber band, handed to RubberBandSelect on
        /// every move so an additive drag keeps what was selected before.
        /// </summary>
        private HashSet<string> _preSelectionPaths = new HashSet<string>();
        /// <summary>
        /// Cell bounds in GridContainer coordinates, keyed by file path. Only RecomputeCellRects
        /// fills it, at a rubber-band press; other code only removes entries or clears it.
        /// </summary>
        private readonly Dictionary<string, Rect> _cellRects = new Dictionary<string, Rect>();
        /// <summary>
        /// uint.MaxValue means no rubber-band drag is active; otherwise it holds the id of the
        /// pointer that started the drag.
        /// </summary>
        private uint _activeDragPointerId = uint.MaxValue;
        /// <summary>
        /// Decoded thumbnails keyed by path, which lets rebuilt cells show an image instantly; it
        /// is cleared only when the device disconnects.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _thumbnailCache = new Dictionary<string, BitmapImage>();
        private readonly HashSet<string> _invalidSizeFiles = new HashSet<string>();
        /// <summary>
        /// At most four thumbnail loads pass this point at once; the rest wait in WaitAsync until a
        /// slot is released or their token is cancelled.
        /// </summary>
        private readonly SemaphoreSlim _thumbnailLoadThrottle = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Replaced, not reset, by CancelPendingThumbnailLoads; each cell reads the token current
        /// when it is built.
        /// </summary>
        private CancellationTokenSource _thumbnailLoadCts = new CancellationTokenSource();

        public MediaBrowserPage()
        {
            InitializeComponent();

            // Bound once; later inserts, removes and replacements in _cells flow into the
            // repeater.
            FileGrid.ItemsSource = _cells;

            GridScroller.Tapped += (_, e) =>
            {
                // Only taps whose source is the scroller or repeater itself count as empty-area
                // taps; taps on a cell's canvas are marked handled by that cell.
                if (e.OriginalSource is ScrollViewer or ItemsRepeater)
                    _vm?.TapEmptyArea();
            };

            // These four handlers drive rubber-band selection; presses on cells are filtered out
            // in OnGridPointerPressed.
            GridContainer.PointerPressed += OnGridPointerPressed;
            GridContainer.PointerMoved += OnGridPointerMoved;
            GridContainer.PointerReleased += OnGridPointerReleased;
            GridContainer.PointerCaptureLost += OnGridPointerCaptureLost;

            // Loaded can fire again whenever the page re-enters the visual tree, so its work must
            // tolerate repeats.
            Loaded += (_, __) =>
            {
                // Registers the main window handle with ElevatedFileDropHelper, whose FilesDropped
                // event OnNavigatedTo subscribes to.
                if (App.MainWindow != null)
                    ElevatedFileDropHelper.EnsureInstalled(WindowNative.GetWindowHandle(App.MainWindow));

                var root = App.MainWindow?.Content;
                if (root != null)
                {
                    // Removing before adding leaves exactly one handler however many times Loaded
                    // fires; OnNavigatedFrom removes it again.
                    root.KeyDown -= OnWindowKeyDown;
                    root.KeyDown += OnWindowKeyDown;
                }
            };
        }

        string GetLocalizedString(string key, string fallback = "")
        {
            // Missing and empty resources both fall back; for example, with no
            // MediaBrowser_DeleteFormat entry the delete label uses "Delete ({0})".
            var value = _resourceLoader.GetString(key);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        // Tears down the "Optimizing" overlay if the loaded view already has a mounted device.
        // The overlay is a shared singleton on the dashboard: switching pages or re-entering
        // this page can leave it up across a settled device.
        void HideOverlayIfMounted()
        {
            if (_vm == null || !_vm.HasMount) return;
            FindParentDashboard()?.HideConvertingOverlay();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Unsubscribe then subscribe so repeated navigations to this cached page never stack a
            // second handler on either static source.
            ElevatedFileDropHelper.FilesDropped -= OnElevatedFilesDropped;
            ElevatedFileDropHelper.FilesDropped += OnElevatedFilesDropped;

            UsbDeviceManager.Instance.PropertyChanged -= OnUsbPropertyChanged;
            UsbDeviceManager.Instance.PropertyChanged += OnUsbPropertyChanged;

            // Later visits take this branch. The view model's CollectionChanged and
            // PropertyChanged hookups from the first visit are still attached, so they are not
            // added again.
            if (_vm != null)
            {
                RefreshStatusPanels();
                UpdateFromFilesButton(_vm.CanImport);
                HideOverlayIfMounted();
                // Returning by Back from the edit or video pages keeps the current list without a
                // reload; its cells are rebuilt, so the thumbnail loads that OnNavigatedFrom
                // cancelled start again (loaded ones come from the cache).
                if (e.NavigationMode != NavigationMode.Back)
                    _ = _vm.LoadFilesAsync();
                else
                    RebuildGrid();
                return;
            }

            // Any parameter that is not a SidebarItem, null included, opens the Photos section.
            var item = e.Parameter switch
            {
                SidebarItem si => si,
                _              => SidebarItem.Photos
            };

            _vm = new MediaBrowserViewModel(item);
            TxtPageTitle.Text = _vm.PageTitle;
            RefreshCountLabel();

            // All four keys point at the two shared brushes, so enabled and disabled states look
            // identical and the colour comes only from UpdateFromFilesButton.
            BtnFromFiles.Resources["ButtonBackground"] = _btnFromFilesBg;
            BtnFromFiles.Resources["ButtonBackgroundDisabled"] = _btnFromFilesBg;
            BtnFromFiles.Resources["ButtonForeground"] = _btnFromFilesFg;
            BtnFromFiles.Resources["ButtonForegroundDisabled"] = _btnFromFilesFg;
            UpdateFromFilesButton(_vm.CanImport);

            // VM events fire from background threads. Marshal everything to the UI thread.
            _vm.Items.CollectionChanged += (_, e) => DispatcherQueue.TryEnqueue(() => OnItemsCollectionChanged(e));
            // Each handler re-reads the _vm field on the UI thread and bails out if it is null,
            // instead of using the sender.
            _vm.PropertyChanged         += (_, ev) => DispatcherQueue.TryEnqueue(() =>
            {
                if (_vm == null) return;
                switch (ev.PropertyName)
                {
                    case nameof(MediaBrowserViewModel.ImportError):
                        TxtError.Text = _vm.ImportError ?? string.Empty;
                        TxtError.Visibility = string.IsNullOrEmpty(_vm.ImportError) ? Visibility.Collapsed : Visibility.Visible;
                        break;
                    case nameof(MediaBrowserViewModel.IsConnected):
                    case nameof(MediaBrowserViewModel.HasMount):
                        RefreshStatusPanels();
                        UpdateFromFilesButton(_vm.CanImport);
                        // A disconnect also clears the selection, so no paths from the removed
                        // device stay selected.
                        if (!_vm.IsConnected) _vm.ClearSelection();
                        break;
                    case nameof(MediaBrowserViewModel.HasSelection):
                    case nameof(MediaBrowserViewModel.SelectedCount):
                        RefreshDeleteBtn();
                        break;
                    case nameof(MediaBrowserViewModel.IsImporting):
                        // The view model raising IsImporting is the cue to open the Win32 file
                        // dialog; OpenFilePickerAsync then always calls HandleFileImportAsync,
                        // with an empty list if nothing was picked.
                        if (_vm.IsImporting) _ = OpenFilePickerAsync();
                        break;
                    case nameof(MediaBrowserViewModel.IsMediaPickerOpen):
                        if (_vm.IsMediaPickerOpen) _ = OpenPhotoPickerAsync();
                        break;
                    case nameof(MediaBrowserViewModel.PendingMediaEdit):
                        if (_vm.PendingMediaEdit != null)
                            Frame.Navigate(typeof(MediaEditPage), (_vm, _vm.PendingMediaEdit));
                        break;
                    case nameof(MediaBrowserViewModel.PendingLocateRequest):
                        if (_vm.PendingLocateRequest != null) _ = OpenLocatePickerAsync(_vm.PendingLocateRequest);
                        break;
                    case nameof(MediaBrowserViewModel.HighlightedPath):
                        RefreshNameHighlights();
                        break;
                    case nameof(MediaBrowserViewModel.RenameTarget):
                        RefreshRenameCells();
                        break;
                    case nameof(MediaBrowserViewModel.IsConverting):
                    {
                        var dash = FindParentDashboard();
                        if (dash == null) break;
                        if (_vm.IsConverting)
                        {
                            // Progress is pushed right after showing the overlay so it opens with
                            // the current value rather than whatever it showed last.
                            dash.ShowConvertingOverlay();
                            dash.UpdateConvertingProgress(_vm.ConvertingProgress);
                        }
                        else dash.HideConvertingOverlay();
                        break;
                    }
                    case nameof(MediaBrowserViewModel.ConvertingProgress):
                        // Progress changes reach the overlay only while a conversion is flagged as
                        // running.
                        if (_vm.IsConverting) FindParentDashboard()?.UpdateConvertingProgress(_vm.ConvertingProgress);
                        break;
                }
            });

            RefreshStatusPanels();
            HideOverlayIfMounted();
            // First load of the device listing; its items arrive through the CollectionChanged
            // handler above as cells.
            _ = _vm.LoadFilesAsync();

        }

        /// <summary>
        /// Reacts only to connection and mount-point changes; other UsbDeviceManager properties are
        /// ignored before anything is queued.
        /// </summary>
        private void OnUsbPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // USB events come in on background threads; marshal to UI before touching any control.
            if (e.PropertyName != nameof(UsbDeviceManager.IsConnected) &&
                e.PropertyName != nameof(UsbDeviceManager.MountPoint)) return;

            DispatcherQueue.TryEnqueue(() =>
            {
                if (_vm == null) return;
                RefreshStatusPanels();
                UpdateFromFilesButton(_vm.CanImport);

                // A reload needs both a connection and a known mount point; the else branch covers
                // a disconnect as well as a connected device that has no mount yet.
                if (_vm.IsConnected && UsbDeviceManager.Instance.MountPoint != null)
                {
                    // Device just mounted - hide the overlay.
                    HideOverlayIfMounted();
                    _ = _vm.LoadFilesAsync();
                }
                else
                {
                    // Disconnected or unmounting - cancel any in-flight thumbnail loads now.
                    CancelPendingThumbnailLoads();

                    // A device that is connected but unmounted keeps its selection and cached
                    // thumbnails; only a real disconnect drops them.
                    if (!_vm.IsConnected)
                    {
                        _vm.ClearSelection();
                        // Drop cached thumbnail images of the removed device.
                        _thumbnailCache.Clear();
                    }
                }
            });
        }

        /// <summary>
        /// Undoes the subscriptions made in OnNavigatedTo and Loaded and stops queued thumbnail
        /// loads; _vm and its event hookups stay for the next visit.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            ElevatedFileDropHelper.FilesDropped -= OnElevatedFilesDropped;
            UsbDeviceManager.Instance.PropertyChanged -= OnUsbPropertyChanged;
            var root = App.MainWindow?.Content;
            if (root != null)
                root.KeyDown -= OnWindowKeyDown;
            CancelPendingThumbnailLoads();
        }

        /// <summary>
        /// For any state exactly one panel shows: no device, connected but not mounted, mounted
        /// with cells, or mounted and empty. The last two depend on _cells, so removing wrong-size
        /// cells can switch to the empty panel.
        /// </summary>
        void RefreshStatusPanels()
        {
            if (_vm == null) return;
            PanelNoDevice.Visibility  = !_vm.IsConnected         ? Visibility.Visible : Visibility.Collapsed;
            PanelMounting.Visibility  = (_vm.IsConnected && !_vm.HasMount) ? Visibility.Visible : Visibility.Collapsed;
            GridScroller.Visibility   = (_vm.IsConnected && _vm.HasMount && _cells.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            PanelEmpty.Visibility     = (_vm.IsConnected && _vm.HasMount && _cells.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        void RefreshDeleteBtn()
        {
            if (_vm == null) return;
            BtnDelete.Visibility = _vm.HasSelection ? Visibility.Visible : Visibility.Collapsed;
            // The count comes from the view model, not from the rings; for example, three selected
            // files show "Delete (3)".
            TxtDeleteLabel.Text  = string.Format(GetLocalizedString("MediaBrowser_DeleteFormat", "Delete ({0})"), _vm.SelectedCount);
        }

        // ------------------------------------------------------------------ cells

        void OnItemsCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_vm == null) return;
            switch (e.Action)
            {
                // Reset drops every cell and rect; new cells only appear through later Add events
                // or RebuildGrid.
                case NotifyCollectionChangedAction.Reset:
                    _cells.Clear();
                    _cellRects.Clear();
                    RefreshStatusPanels();
                    RefreshCountLabel();
                    break;
                case NotifyCollectionChangedAction.Add:
                {
                    if (e.NewItems == null) return;
                    // A negative NewStartingIndex means the position is unknown, so the items are
                    // appended; three items added at index 2 go to cells 2, 3 and 4.
                    int start = e.NewStartingIndex >= 0 ? e.NewStartingIndex : _cells.Count;
                    for (int k = 0; k < e.NewItems.Count; k++)
                    {
                        var item = (MediaItemViewModel)e.NewItems[k]!;
                        int targetIndex = start + k;
                        // _cells can be shorter than Items once wrong-size cells are removed, so
                        // an index past the end falls back to appending rather than throwing.
                        if (targetIndex >= 0 && targetIndex <= _cells.Count)
                            _cells.Insert(targetIndex, BuildCell(item));
                        else
                            _cells.Add(BuildCell(item));
                    }
                    RefreshStatusPanels();
                    RefreshCountLabel();
                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    if (e.OldItems == null) return;
                    // Cells are matched by FilePath rather than by index, because positions in
                    // _cells and Items drift apart after wrong-size removals.
                    var pathsToRemove = new HashSet<string>(e.OldItems.Cast<MediaItemViewModel>().Select(i => i.FilePath));
                    foreach (var panel in _cells.OfType<StackPanel>().Where(p => p.Tag is MediaItemViewModel vm && pathsToRemove.Contains(vm.FilePath)).ToList())
                        _cells.Remove(panel);
                    foreach (var path in pathsToRemove)
                        _cellRects.Remove(path);
                    RefreshStatusPanels();
                    RefreshCountLabel();
                    break;
                }
                case NotifyCollectionChangedAction.Replace:
                {
                    if (e.NewItems == null || e.OldItems == null) return;
                    // Old and new items are paired by position k; when the old item's cell is
                    // already gone, the replacement is appended.
                    for (int k = 0; k < e.OldItems.Count; k++)
                    {
                        var oldItem = (MediaItemViewModel)e.OldItems[k]!;
                        var newItem = (MediaItemViewModel)e.NewItems[k]!;
                        int index = -1;
                        for (int i = 0; i < _cells.Count; i++)
                        {
                            if (_cells[i] is StackPanel p && p.Tag is MediaItemViewModel vm && vm.FilePath == oldItem.FilePath)
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index >= 0)
                            _cells[index] = BuildCell(newItem);
                        else
                            _cells.Add(BuildCell(newItem));
                    }
                    RefreshStatusPanels();
                    RefreshCountLabel();
                    break;
                }
                // Move and any other action rebuild the whole grid from the current Items.
                default:
                    RebuildGrid();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds every cell from a snapshot of Items; it is used on Back navigation and for
        /// collection actions not handled one by one.
        /// </summary>
        void RebuildGrid()
        {
            if (_vm == null) return;
            // Cancelling first stops the loads of cells about to be discarded; the new cells pick
            // up the fresh token and are filled from the cache where possible.
            CancelPendingThumbnailLoads();
            _cells.Clear();
            _cellRects.Clear();
            // ToList() snapshot guards against a concurrent collection change
            // modifying _vm.Items while we enumerate it.
            foreach (var item in _vm.Items.ToList())
                _cells.Add(BuildCell(item));
            RefreshStatusPanels();
            RefreshCountLabel();
        }

        /// <summary>
        /// Builds one cell in the layout the refresh methods expect: Tag set to the item, child 0 a
        /// 170-pixel Canvas of tagged ellipses, child 1 the name Border added by BuildNameArea.
        /// </summary>
        UIElement BuildCell(MediaItemViewModel item)
        {
            // Only the root width uses this value (194 + 8 = 202); the circles inside are fixed at
            // 170.
            double size = 194;

            // Root panel - thumbnail + name stacked vertically
            var root = new StackPanel
            {
                Spacing             = 10,
                Width               = size + 8,
                Padding             = new Microsoft.UI.Xaml.Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag                 = item
            };

            // Thumbnail circle, black until the thumbnail has loaded
            var brush = new ImageBrush { Stretch = Stretch.UniformToFill };
            var noThumbBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
            var circle = new Ellipse
            {
                Width = 170,
                Height = 170,
                Fill = noThumbBrush
            };

            // Kick off async thumbnail decode
            // Fire-and-forget: the cell is returned before its thumbnail loads. The token is read
            // now, so a later CancelPendingThumbnailLoads stops the loads of cells built before
            // it.
            LoadThumbnailAsync(item.FilePath, item.IsVideo, brush, circle, root, _thumbnailLoadCts.Token);

            // Check if this item is selected
            var initVisibility = _vm!.IsSelected(item.FilePath) ? Visibility.Visible : Visibility.Collapsed;

            // Orange selection ring
            var glowColor = Windows.UI.Color.FromArgb(255, 255, 140, 0);
            // Both this ring and the glow disc have tags ending in "_ring", so
            // UpdateAllSelectionRings shows and hides them together.
            var ringCircle = new Ellipse
            {
                Width             = 170,
                Height            = 170,
                Stroke            = new SolidColorBrush(glowColor),
                StrokeThickness   = 3.0,
                Visibility        = initVisibility,
                Tag               = item.FilePath + "_ring"
            };

            // Black disc that hosts the glow as a child composition visual
            var glowDisc = new Ellipse
            {
                Width = 170,
                Height = 170,
                Fill = new SolidColorBrush(Microsoft.UI.Colors.Black),
                IsHitTestVisible = false,
                Visibility = initVisibility,
                Tag = item.FilePath + "_glowdisc_ring"
            };

            // Glow layers - created once, reused across all glow disc Visibility toggles
            (float Blur, float Opacity)[] glowLayers =
            {
                (8f, 1f), (14f, 1f), (24f, 0.9f)
            };
            // Per-cell flag captured by EnsureGlowSetup, so each cell builds its composition glow
            // at most once.
            bool glowReady = false;

            // Stacks three drop shadows masked by the disc's own alpha so the glow follows the
            // circle's outline; if any step throws, glowReady stays false and the next Loaded or
            // visibility change tries again.
            void EnsureGlowSetup()
            {
                if (glowReady) return;
                try
                {
                    var compositor = ElementCompositionPreview.GetElementVisual(glowDisc).Compositor;
                    // The mask is taken from the disc's alpha, so only the round shape casts the
                    // orange shadow.
                    var alphaMask = glowDisc.GetAlphaMask();
                    var gc = compositor.CreateContainerVisual();
                    gc.Size = new System.Numerics.Vector2(170, 170);
                    // Layers are inserted at the top in array order (blur 8, 14, 24), so the
                    // widest, 24-blur layer ends up drawn above the tighter ones.
                    foreach (var (blur, opacity) in glowLayers)
                    {
                        var shadow = compositor.CreateDropShadow();
                        shadow.Color = glowColor;
                        shadow.BlurRadius = blur;
                        shadow.Opacity = opacity;
                        shadow.Offset = System.Numerics.Vector3.Zero;
                        shadow.Mask = alphaMask;
                        var layer = compositor.CreateSpriteVisual();
                        layer.Size = new System.Numerics.Vector2(170, 170);
                        layer.Shadow = shadow;
                        gc.Children.InsertAtTop(layer);
                    }
                    // Attaches the container as the disc's child visual; it is shown and hidden
                    // along with the disc, so no teardown is needed on deselect.
                    ElementCompositionPreview.SetElementChildVisual(glowDisc, gc);
                    glowReady = true;
                }
                catch (Exception) { }
            }

            // Covers cells that are already selected when built, whose disc starts visible and so
            // never sees a visibility change.
            glowDisc.Loaded += (_, __) => EnsureGlowSetup();

            // When the glow disc becomes visible, set up the glow on the UI thread.
            glowDisc.RegisterPropertyChangedCallback(
                Microsoft.UI.Xaml.UIElement.VisibilityProperty,
                (_, __) =>
                {
                    // Only the change to Visible queues setup; hiding leaves the attached glow in
                    // place, hidden with its disc.
                    if (glowDisc.Visibility == Visibility.Visible)
                        DispatcherQueue.TryEnqueue(EnsureGlowSetup);
                });

            // Idle ring - static 2px white border, shown when not selected
            var idleVisibility = _vm.IsSelected(item.FilePath) ? Visibility.Collapsed : Visibility.Visible;
            // Shown exactly when the selection ring is hidden, so each circle has one border at a
            // time.
            var idleRing = new Ellipse
            {
                Width             = 170,
                Height            = 170,
                Stroke            = new SolidColorBrush(Microsoft.UI.Colors.White),
                StrokeThickness   = 2.0,
                Visibility        = idleVisibility,
                Tag               = item.FilePath + "_idle"
            };

            // Canvas holds: black disc + thumbnail + selection ring
            var canvas = new Canvas
            {
                Width               = 170,
                Height              = 170,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background          = new SolidColorBrush(Microsoft.UI.Colors.Transparent)
            };
            // Later children draw on top: disc and glow at the bottom, then the thumbnail, the
            // idle border, the selection ring, and finally the hover overlay.
            canvas.Children.Add(glowDisc);   // Black disc + glow
            canvas.Children.Add(circle);    // Thumbnail (on top)
            canvas.Children.Add(idleRing);  // Idle white border
            canvas.Children.Add(ringCircle);

            // Hover overlay - pen (edit) + delete icons, shown on pointer hover.
            var hoverOverlay = new Grid
            {
                Width = 170, Height = 170,
                Visibility = Visibility.Collapsed
            };
            // Semi-transparent black disc (alpha 153 of 255) that dims the thumbnail behind the
            // edit and delete icons.
            hoverOverlay.Children.Add(new Ellipse
            {
                Width = 170, Height = 170,
                Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(153, 0, 0, 0))
            });

            var iconsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Pen (edit): only for editable media.
            if (_vm.IsEditable(item.FileName))
            {
                // Each pointer enter or exit swaps in a new BitmapImage for the hover or normal
                // pen asset.
                var penIcon = new Microsoft.UI.Xaml.Controls.Image { Width = 36, Height = 36, Source = new BitmapImage(new Uri("ms-appx:///Assets/pen_normal.png")) };
                penIcon.PointerEntered += (_, __) => { penIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/pen_hover.png")); };
                penIcon.PointerExited  += (_, __) => { penIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/pen_normal.png")); };
                penIcon.Tapped += async (_, e) =>
                {
                    // Handled so the tap does not bubble up to the canvas and toggle the cell's
                    // selection as well.
                    e.Handled = true;
                    // A failed re-edit shows the exception message in the page's error text
                    // instead of escaping the async handler.
                    try { await _vm.TriggerReEditAsync(item); }
                    catch (Exception ex) { TxtError.Text = ex.Message; TxtError.Visibility = Microsoft.UI.Xaml.Visibility.Visible; }
                };
                iconsPanel.Children.Add(penIcon);
            }

            // Delete icon - always available.
            var deleteIcon = new Microsoft.UI.Xaml.Controls.Image { Width = 36, Height = 36, Source = new BitmapImage(new Uri("ms-appx:///Assets/delete_normal.png")) };
            deleteIcon.PointerEntered += (_, __) => { deleteIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/delete_hover.png")); };
            deleteIcon.PointerExited  += (_, __) => { deleteIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/delete_normal.png")); };
            deleteIcon.Tapped += (_, e) =>
            {
                e.Handled = true;
                // Deleting always acts on the whole selection. If the card being clicked isn't
                // already part of it (e.g. nothing selected yet, or a different card was), make
                // it the single selection first - otherwise the delete button is a dead click.
                if (_vm != null && !_vm.IsSelected(item.FilePath))
                {
                    _vm.ClearSelection();
                    _vm.ToggleSelect(item.FilePath, false);
                    UpdateAllSelectionRings();
                }
                // Goes through the same confirmation dialog and reentrancy guard as the toolbar
                // Delete button.
                BtnDelete_Click(this, e);
            };
            iconsPanel.Children.Add(deleteIcon);

            hoverOverlay.Children.Add(iconsPanel);
            canvas.Children.Add(hoverOverlay);

            // Pointer tracking - shared overlay for show/hide
            canvas.PointerEntered += (_, __) => { hoverOverlay.Visibility = Visibility.Visible; };
            canvas.PointerExited  += (_, __) => { hoverOverlay.Visibility = Visibility.Collapsed; };

            // Click: single = toggle select (shift = range); double = preview
            canvas.Tapped += (_, e) =>
            {
                // Shift is read at tap time; ToggleSelect receives it as its second argument,
                // which the click comment above calls a range select.
                bool shift = IsShiftDown();
                _vm?.ToggleSelect(item.FilePath, shift);
                UpdateAllSelectionRings();
                e.Handled = true;
            };
            // Photos open in the in-page overlay; videos navigate to the video preview page.
            canvas.DoubleTapped += (_, __) => OpenPreview(item);

            root.Children.Add(canvas);

            // Name area below circle
            BuildNameArea(root, item, 170);

            return root;
        }

        /// <summary>
        /// Measures each cell's offset relative to GridContainer at the moment of the press; the
        /// rubber band then compares against these cached rects for the rest of the drag.
        /// </summary>
        void RecomputeCellRects()
        {
            _cellRects.Clear();
            foreach (var cell in _cells)
            {
                if (cell is not FrameworkElement fe) continue;
                if (fe.Tag is not MediaItemViewModel vm) continue;
                try
                {
                    var pos = fe.TransformToVisual(GridContainer).TransformPoint(new Point(0, 0));
                    // Keyed by path, so if two cells share a path only the last one measured is
                    // kept.
                    _cellRects[vm.FilePath] = new Rect(pos.X, pos.Y, fe.ActualWidth, fe.ActualHeight);
                }
                catch { /* visual tree mid-update */ }
            }
        }

        void BuildNameArea(StackPanel root, MediaItemViewModel item, double width)
        {
            var nameText = new TextBlock
            {
                Text = item.FileName,
                FontSize = 11,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };

            // The "_nameborder" tag marks this Border for RefreshNameHighlights; cells in rename
            // mode hold a TextBox at this position instead.
            var nameBorder = new Border
            {
                Child = nameText,
                MaxWidth = width,
                CornerRadius = new CornerRadius(3),
                Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = null,
                Tag = item.FilePath + "_nameborder"
            };

            // What a name tap does (highlight or start a rename) is decided by the view model; the
            // page reacts to the resulting HighlightedPath and RenameTarget changes.
            nameBorder.Tapped += (_, __) => _vm?.HandleNameTap(item);

            root.Children.Add(nameBorder);
        }

        /// <summary>
        /// Recolours the existing name Border of every cell; cells whose child 1 is a rename
        /// TextBox fail the type checks and are skipped.
        /// </summary>
        void RefreshNameHighlights()
        {
            if (_vm == null) return;
            foreach (var cell in _cells)
            {
                if (cell is not StackPanel sp) continue;
                if (sp.Tag is not MediaItemViewModel item) continue;
                if (sp.Children.Count < 2) continue;
                if (sp.Children[1] is not Border border) continue;
                if (border.Tag is not string tag) continue;
                if (!tag.EndsWith("_nameborder")) continue;

                bool highlighted = _vm.HighlightedPath == item.FilePath;
                if (highlighted)
                {
                    // Same blue as the rename TextBox background, so a highlighted name and an
                    // active rename look alike.
                    border.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212));
                }
                else
                {
                    border.Background = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds child 1 of every cell, not only the target, so a previous rename box turns back
        /// into a TextBlock when RenameTarget changes or becomes null.
        /// </summary>
        void RefreshRenameCells()
        {
            if (_vm == null) return;
            foreach (var cell in _cells)
            {
                if (cell is not StackPanel sp) continue;
                if (sp.Tag is not MediaItemViewModel item) continue;
                if (sp.Children.Count < 2) continue;

                // Compared by path; a null RenameTarget yields null, which matches no cell, so
                // every cell gets a TextBlock.
                bool isRenaming = _vm.RenameTarget?.FilePath == item.FilePath;

                // Replace the name area (child index 1) with either a TextBox or an ordinary TextBlock
                sp.Children.RemoveAt(1);
                if (isRenaming)
                {
                    var tb = new TextBox
                    {
                        Text = _vm.RenameText,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                        TextAlignment = TextAlignment.Left,
                        MaxWidth = 170,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212)),
                        BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2)
                    };
                    // Every keystroke is pushed into RenameText, so the commit command sees the
                    // current text.
                    tb.TextChanged += (_, __) => { if (_vm != null) _vm.RenameText = tb.Text; };
                    tb.KeyDown += (_, e) =>
                    {
                        if (e.Key == Windows.System.VirtualKey.Enter)
                        {
                            _vm?.CommitRenameCommand.Execute(null);
                            e.Handled = true;
                        }
                        else if (e.Key == Windows.System.VirtualKey.Escape)
                        {
                            _vm?.CancelRenameCommand.Execute(null);
                            e.Handled = true;
                        }
                    };
                    // Clicking elsewhere commits whatever has been typed, but only while the view
                    // model still has a rename target.
                    tb.LostFocus += (_, __) =>
                    {
                        // Leaving focus while still renaming commits the rename
                        if (_vm?.RenameTarget != null)
                            _vm.CommitRenameCommand.Execute(null);
                    };

                    // BuildCell cells have exactly two children, so adding after RemoveAt(1) puts
                    // the new element back at index 1.
                    sp.Children.Add(tb);
                    // Focus is queued at low priority so the TextBox is added and laid out before
                    // it is asked to take focus.
                    DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => tb.Focus(FocusState.Programmatic));
                }
                else
                {
                    // Render as a TextBlock, preserving any highlight
                    bool hl = _vm.HighlightedPath == item.FilePath;
                    var tb = new TextBlock
                    {
                        Text = item.FileName,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                        TextAlignment = TextAlignment.Left,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 1
                    };
                    var border = new Border
                    {
                        Child = tb,
                        MaxWidth = 170,
                        CornerRadius = new CornerRadius(3),
                        Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Background = hl
                            ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212))
                            : null,
                        Tag = item.FilePath + "_nameborder"
                    };
                    border.Tapped += (_, __) => _vm?.HandleNameTap(item);
                    sp.Children.Add(border);
                }
            }
        }

        /// <summary>
        /// Cancels every load that holds the current token, both running decodes and those still
        /// waiting for a throttle slot.
        /// </summary>
        void CancelPendingThumbnailLoads()
        {
            // Cancel all in-flight thumbnail decodes and stop waiting for throttle slots.
            // Replacing the CTS creates a fresh token for new cells while the old one is cancelled.
            var old = _thumbnailLoadCts;
            // The fresh source is installed before the old one is cancelled and disposed, so cells
            // built from here on hold a live token.
            _thumbnailLoadCts = new CancellationTokenSource();
            old.Cancel();
            old.Dispose();
        }

        /// <summary>
        /// Records the path as wrong-sized and removes the cell from the grid; the item itself
        /// stays in the view model's Items.
        /// </summary>
        void RemoveInvalidSizeCell(UIElement cellRoot, string filePath)
        {
            // Record the path so later loads of the same file drop its cell straight away.
            _invalidSizeFiles.Add(filePath);

            // Called from a background thread - marshal to UI thread before touching the collection.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Removes by reference, so a cell already dropped by a rebuild or Reset is simply
                // not found.
                _cells.Remove(cellRoot);
                _cellRects.Remove(filePath);
                RefreshStatusPanels();
                RefreshCountLabel();
            });
        }

        /// <summary>
        /// Fills one cell's circle: known-bad check, cache, throttle, read bytes (a frame from an
        /// MJPEG AVI, an ffmpeg JPEG for other videos, the file itself for photos), header size
        /// check, then decode at 200 pixels wide and cache.
        /// </summary>
        async Task LoadThumbnailAsync(string filePath, bool isVideo, ImageBrush brush, Ellipse circle, UIElement cellRoot, CancellationToken cancellationToken)
        {
            // Checked before the cache so a known wrong-size file is removed again whenever its
            // cell is rebuilt. The set is never cleared, so a path stays
            // excluded for the life of the page.
            if (_invalidSizeFiles.Contains(filePath))
            {
                RemoveInvalidSizeCell(cellRoot, filePath);
                return;
            }

            // Return cached image instantly - skips throttle, decode, and size checks
            if (_thumbnailCache.TryGetValue(filePath, out var cachedBmp))
            {
                // Cache hits skip the size check because only images that passed it are ever
                // cached.
                brush.ImageSource = cachedBmp;
                circle.Fill = brush;
                return;
            }

            if (cancellationToken.IsCancellationRequested) return;

            // Records whether WaitAsync granted a slot; a wait cancelled before that throws first,
            // so finally never releases a slot it does not hold.
            bool acquired = false;
            try
            {
            try
            {
                // Awaits resume on the UI context BuildCell was called from, so the brush and
                // circle updates later in this method run on the UI thread.
                await _thumbnailLoadThrottle.WaitAsync(cancellationToken);
                acquired = true;

                // Cancelled by the CTS if the view is navigated away or a device is
                // removed while this decode is still queued.
                if (cancellationToken.IsCancellationRequested) return;

                // A load of the same path may have finished while this one waited, for example
                // when a cell was rebuilt during the wait.
                if (_thumbnailCache.TryGetValue(filePath, out var cachedAfterWait))
                {
                    brush.ImageSource = cachedAfterWait;
                    circle.Fill = brush;
                    return;
                }

                byte[]? data = null;
                uint pixelWidth = 0, pixelHeight = 0;

                if (isVideo)
                {
                    var extLower = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                    // Only AVIs recognised as MJPEG are read directly; every other video,
                    // including other AVIs, goes through ffmpeg.
                    if (extLower == ".avi" && MjpegAviParser.IsMjpegAvi(filePath))
                    {
                        try
                        {
                            // The target frame is the rounded frame rate, at least 1, so roughly
                            // one second in; a 24 fps file targets frame 24 and asks for 25
                            // chunks.
                            var fps = MjpegAviParser.GetFps(filePath);
                            int fpsInt = Math.Max(1, (int)Math.Round(fps));
                            int targetFrame = Math.Max(1, fpsInt);
                            var chunks = await Task.Run(() => MjpegAviParser.ExtractJpegChunks(filePath, targetFrame + 1), cancellationToken);
                            if (chunks.Count > 0)
                            {
                                // A shorter file uses its last frame; with 10 chunks and a target
                                // of 24, index 9 is used.
                                var idx = Math.Min(targetFrame, chunks.Count - 1);
                                data = chunks[idx];
                            }
                        }
                        catch (IOException) { }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { }
                    }
                    else
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // If the call with 1 returns null, it is retried once with 0; cancellation
                        // is checked between the awaits since these calls take no token.
                        var thumbPath = await FfmpegHelper.GetThumbnailJpegPathAsync(filePath, 1);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (thumbPath == null)
                            thumbPath = await FfmpegHelper.GetThumbnailJpegPathAsync(filePath, 0);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (thumbPath != null)
                        {
                            try
                            {
                                // The temporary JPEG is deleted in finally whether or not the read
                                // succeeded.
                                data = await Task.Run(() => File.ReadAllBytes(thumbPath), cancellationToken);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception) { }
                            finally { try { File.Delete(thumbPath); } catch { } }
                        }
                    }
                }
                else
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Photos read the whole file into memory, since both the size check and
                        // the decode work on this buffer.
                        data = await Task.Run(() => File.ReadAllBytes(filePath), cancellationToken);
                    }
                    catch (IOException) { }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { }
                }

                if (cancellationToken.IsCancellationRequested) return;

                // No data leaves the circle black and the cell in place; only undecodable or
                // wrong-size data removes the cell.
                if (data is not { Length: > 0 })
                    return;

                // Reject wrong-size media before decoding/caching, using the header-only BitmapDecoder.
                try
                {
                    // BitmapDecoder reads the header for the pixel size, so the full decode below
                    // happens only for accepted images.
                    using var sizeStream = new MemoryStream(data);
                    var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(sizeStream.AsRandomAccessStream());
                    pixelWidth = decoder.PixelWidth;
                    pixelHeight = decoder.PixelHeight;
                }
                catch (Exception)
                {
                    // Unreadable buffer -> bail before caching a blank BitmapImage.
                    RemoveInvalidSizeCell(cellRoot, filePath);
                    return;
                }

                // An exact width and height match is required: 360x360 and 368x368 pass, while a
                // 360x368 image is removed.
                if (!AllowedMediaSizes.Any(sz => sz.width == pixelWidth && sz.height == pixelHeight))
                {
                    RemoveInvalidSizeCell(cellRoot, filePath);
                    return;
                }

                // Decoding at 200 pixels wide keeps cached bitmaps small, since the circle is only
                // 170 pixels across.
                var bmp = new BitmapImage { DecodePixelWidth = 200 };
                using var dataStream = new MemoryStream(data);
                await bmp.SetSourceAsync(dataStream.AsRandomAccessStream());
                _thumbnailCache[filePath] = bmp;
                brush.ImageSource = bmp;
                circle.Fill = brush;

            }
            catch (OperationCanceledException) { /* ignore - cancelled intentionally */ }
            catch (Exception) { /* thumbnail failures are non-fatal */ }
            }
            finally
            {
                // Releases only a slot this call acquired; early returns after the wait also pass
                // through here.
                if (acquired) _thumbnailLoadThrottle.Release();
            }
        }

        /// <summary>
        /// Sets every cell's ring visibility from IsSelected; the cells have no binding to
        /// selection, so this runs after each selection change made on this page.
        /// </summary>
        void UpdateAllSelectionRings()
        {
            if(_vm == null) return;

            foreach (var cell in _cells)
            {
                if (cell is not StackPanel sp) continue;
                if (sp.Tag is not MediaItemViewModel item) continue;
                if (sp.Children.Count < 1) continue;
                if (sp.Children[0] is not Canvas canvas) continue;

                bool selected = _vm.IsSelected(item.FilePath);

                // Find the ring elements by their Tag suffix (the glow disc tag also ends with "_ring")
                foreach(var child in canvas.Children)
                {
                    if (child is not Ellipse e)
                        continue;

                    if (e.Tag is not string tag) 
                        continue;

                    // "_ring" is tested first and matches both the selection ring and the glow
                    // disc; "_idle" tags never end in "_ring", so each ellipse falls into one
                    // branch.
                    if (tag.EndsWith("_ring"))
                    {
                        // Making the glow disc visible fires its visibility callback, which builds
                        // the glow on first use.
                        e.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (tag.EndsWith("_idle"))
                    {
                        // Idle border shows only when NOT selected (avoids duplicate white border)
                        e.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
            }
        }

        // ------------------------------------------------------------------ preview

        async void OpenPreview(MediaItemViewModel item)
        {
            if (_vm == null) return;

            if (item.IsVideo)
            {
                // Videos get their own page with the list of all videos and a start index; an item
                // not found (-1) starts at 0.
                var videos = _vm.Items.Where(i => i.IsVideo).ToList();
                var idx = videos.IndexOf(item);
                if (idx < 0) idx = 0;
                Frame.Navigate(typeof(VideoPlayerPreviewPage), new VideoPlayerPreviewRequest
                {
                    Owner = _vm,
                    AllVideos = videos,
                    StartIndex = idx
                });
                return;
            }

            // The snapshot makes Prev and Next step through photos only, in Items order at open
            // time.
            _previewItems = _vm.Items.Where(i => !i.IsVideo).ToList();
            _previewIndex = _previewItems.IndexOf(item);
            if (_previewIndex < 0) _previewIndex = 0;

            // The overlay is shown after the first image attempt finishes, so it never opens
            // showing the previous image.
            await ShowPreviewAtIndexAsync();
            OverlayPreview.Visibility = Visibility.Visible;
        }

        async Task ShowPreviewAtIndexAsync()
        {
            // An index outside the snapshot does nothing, keeping whatever the overlay currently
            // shows.
            if (_vm == null || _previewIndex < 0 || _previewIndex >= _previewItems.Count) return;
            var item = _previewItems[_previewIndex];
            _pendingPreviewItem = item;
            TxtPreviewName.Text = item.FileName;
            // One-based display; index 0 of 5 items reads "1 / 5".
            TxtPreviewIndex.Text = $"{_previewIndex + 1} / {_previewItems.Count}";
            BtnPreviewPrev.IsEnabled = _previewIndex > 0;
            BtnPreviewNext.IsEnabled = _previewIndex < (_previewItems.Count - 1);
            BtnPreviewEdit.Visibility = _vm.IsEditable(item.FileName)
                ? Visibility.Visible : Visibility.Collapsed;

            // Prefers the path GetOriginalPreviewPath returns and uses the device file when it
            // returns null.
            var inputPath = _vm.GetOriginalPreviewPath(item) ?? item.FilePath;
            bool failed = false;
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(inputPath);
                var bmp = new BitmapImage();
                using (var stream = await file.OpenReadAsync())
                    await bmp.SetSourceAsync(stream);
                ImgPreview.Source = bmp;
            }
            catch { failed = true; }
            if (!failed) return;

            // Fall back to the file on the device when the original could not be opened.
            try
            {
                // A retry only makes sense when the first attempt used a different file; otherwise
                // the image is cleared.
                if (inputPath != item.FilePath)
                {
                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(item.FilePath);
                    var bmp = new BitmapImage();
                    using (var stream = await file.OpenReadAsync())
                        await bmp.SetSourceAsync(stream);
                    ImgPreview.Source = bmp;
                }
                else
                    ImgPreview.Source = null;
            }
            catch { ImgPreview.Source = null; }
        }

        private async void BtnPreviewPrev_Click(object sender, RoutedEventArgs e)
        {
            // Bounds are checked here as well as by the button's IsEnabled, because the Left arrow
            // key calls this handler directly.
            if (_previewIndex > 0)
            {
                _previewIndex--;
                await ShowPreviewAtIndexAsync();
            }
        }

        private async void BtnPreviewNext_Click(object sender, RoutedEventArgs e)
        {
            if (_previewIndex < _previewItems.Count - 1)
            {
                _previewIndex++;
                await ShowPreviewAtIndexAsync();
            }
        }

        /// <summary>
        /// Resets every piece of preview state, so the next OpenPreview starts from a fresh
        /// snapshot.
        /// </summary>
        private void BtnClosePreview_Click(object sender, RoutedEventArgs e)
        {
            OverlayPreview.Visibility = Visibility.Collapsed;
            ImgPreview.Source = null;
            _pendingPreviewItem = null;
            _previewItems.Clear();
            _previewIndex = -1;
        }

        private async void BtnPreviewEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingPreviewItem == null || _vm == null) return;
            // Copied to a local first because closing the overlay sets _pendingPreviewItem to
            // null.
            var item = _pendingPreviewItem;
            BtnClosePreview_Click(sender, e);
            try
            {
                await _vm.TriggerReEditAsync(item);
            }
            catch (Exception ex)
            {
                TxtError.Text = ex.Message;
                TxtError.Visibility = Visibility.Visible;
            }
        }

        // ------------------------------------------------------------------ import

        async Task OpenFilePickerAsync()
        {
            if (_vm == null) return;
            // The dialog runs on a thread-pool thread with the main window handle as owner,
            // keeping the UI thread free while it is open.
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow!);
            bool includeVideo = _vm.Section != SidebarItem.Photos;
            var filters = GetFileFilters(_vm.Section, includeVideo);
            List<string> paths;
            // Photos allow multiple files; other sections pick a single file.
            if (_vm.Section == SidebarItem.Photos)
                paths = (await Task.Run(() => Win32FileDialog.PickMultipleFiles(hwnd, filters))).ToList();
            else
            {
                var single = await Task.Run(() => Win32FileDialog.PickSingleFile(hwnd, filters));
                paths = single == null ? new List<string>() : new List<string> { single };
            }
            // A cancelled dialog still calls HandleFileImportAsync, with an empty list.
            if (paths.Count > 0)
                ImportPaths(paths);
            else
                _ = _vm.HandleFileImportAsync([]);
        }

        // Common entry point for the file picker and drops. Checks the section limit before
        // handing the paths to HandleFileImportAsync.
        void ImportPaths(IReadOnlyList<string> paths)
        {
            // Shared by the picker and both drop paths; an empty list does nothing here.
            if (_vm == null || paths.Count == 0) return;

            if (_vm.Section == SidebarItem.Photos)
            {
                // When over the limit the alert is shown and HandleFileImportAsync receives an
                // empty list instead of the paths.
                if (IsOverSectionLimitAndAlert(paths.Count)) { _ = _vm.HandleFileImportAsync([]); return; }
                FindParentDashboard()?.HideSyncDoneToast();
                // The import runs off the UI thread; the toast is queued back to the dispatcher
                // once it finishes.
                _ = Task.Run(async () =>
                {
                    if (_vm == null) return;
                    await _vm.HandleFileImportAsync(paths);
                    // Only multi-file imports end with the sync-done toast; importing one photo
                    // shows none.
                    if (paths.Count > 1)
                        DispatcherQueue.TryEnqueue(() => FindParentDashboard()?.ShowSyncDoneToast());
                });
            }
            else
            {
                // Non-photo sections import one file, so the limit is checked for 1 and any extra
                // paths are ignored.
                if (IsOverSectionLimitAndAlert(1)) { _ = _vm.HandleFileImportAsync([]); return; }
                var path = paths[0];
                _ = Task.Run(async () =>
                {
                    var importPath = path;
                    // Backgrounds turn still images into a short video first; a null result (a
                    // video, an unhandled extension or a failed conversion) imports the original
                    // path.
                    if (_vm?.Section == SidebarItem.Background)
                    {
                        var convertedPath = await ConvertImageToBackgroundVideoAsync(path);
                        if (convertedPath != null) importPath = convertedPath;
                    }
                    if (_vm != null)
                        await _vm.HandleFileImportAsync([importPath]);
                });
            }
        }

        // ------------------------------------------------------------------ drop from Explorer

        // What we read off each dropped item.
        readonly record struct DropEntry(string? Path, string? ContentType, bool IsFile);

        /// <summary>
        /// Coarse classification of a dropped item, used only for the shape check.
        /// </summary>
        enum DropKind { Other, Photo, Video }
        /// <summary>
        /// The extension decides first, then the content type: "a.gif" is a photo through
        /// OtherPhotoExts, and an extension-less file with a "video/" type is a video. Non-file
        /// items are always Other.
        /// </summary>
        static DropKind GetDropKind(DropEntry entry)
        {
            if (!entry.IsFile || string.IsNullOrEmpty(entry.Path)) return DropKind.Other;
            var ext = System.IO.Path.GetExtension(entry.Path);
            if (SupportedPhotoExts.Contains(ext) || OtherPhotoExts.Contains(ext)) return DropKind.Photo;
            if (SupportedVideoExts.Contains(ext) || OtherVideoExts.Contains(ext)) return DropKind.Video;
            var ct = entry.ContentType ?? string.Empty;
            if (ct.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return DropKind.Photo;
            if (ct.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return DropKind.Video;
            return DropKind.Other;
        }

        /// <summary>
        /// Photos accepts one or more items that are all photos; every other section needs exactly
        /// one photo or video, so a single photo dropped on Videos passes here and is rejected by
        /// the format check.
        /// </summary>
        static bool IsDropShapeAcceptable(SidebarItem section, IReadOnlyList<DropEntry> entries)
        {
            if (entries.Count == 0) return false;
            if (section == SidebarItem.Photos)
                return entries.All(en => GetDropKind(en) == DropKind.Photo);
            if (entries.Count != 1) return false;
            var kind = GetDropKind(entries[0]);
            return kind == DropKind.Photo || kind == DropKind.Video;
        }

        // True when entry's extension is in the section's supported set.
        static bool IsDropFormatSupported(SidebarItem section, DropEntry entry)
        {
            // Background takes supported videos plus supported photos except WebP, so "bg.webp"
            // fails here; a null path gives an empty extension, which no set contains.
            var ext = System.IO.Path.GetExtension(entry.Path ?? string.Empty);
            return section switch
            {
                SidebarItem.Videos     => SupportedVideoExts.Contains(ext),
                SidebarItem.Background => SupportedVideoExts.Contains(ext)
                                       || (SupportedPhotoExts.Contains(ext) && !ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)),
                _ /* Photos */          => SupportedPhotoExts.Contains(ext),
            };
        }

        /// <summary>
        /// Display lists matching the sets IsDropFormatSupported accepts for each section.
        /// </summary>
        static string GetSupportedFormatList(SidebarItem section) => section switch
        {
            SidebarItem.Videos     => "MP4, MOV, AVI, MKV, M4V, WMV",
            SidebarItem.Background => "JPG, JPEG, PNG, HEIC, BMP, MP4, MOV, AVI, MKV, M4V, WMV",
            _                      => "JPG, JPEG, PNG, HEIC, BMP, WEBP",
        };

        /// <summary>
        /// Drops are refused while importing, converting, the picker is open, the preview overlay
        /// is up, or the page is not its frame's visible content.
        /// </summary>
        bool CanAcceptDrop() =>
            _vm != null &&
            _vm.CanImport &&
            !_vm.IsImporting &&
            !_vm.IsConverting &&
            !_vm.IsMediaPickerOpen &&
            OverlayPreview.Visibility != Visibility.Visible &&
            IsHostFrameVisible();

        void ShowDropAlert(string message) =>
            FindParentDashboard()?.ShowWarningAlert(message, null, null);

        // Reads the data package. Hoisted out so DragOver and Drop can share.
        static async Task<List<DropEntry>> ReadDropEntriesAsync(DataPackageView view)
        {
            var items = await view.GetStorageItemsAsync();
            // Folders and other non-file items become entries with no path, which GetDropKind
            // classifies as Other.
            return items.Select(i => i is Windows.Storage.StorageFile f
                   ? new DropEntry(f.Path, f.ContentType, true)
                   : new DropEntry(null, null, false)).ToList();
        }

        static async Task<bool> EvaluateDragShapeAsync(SidebarItem section, DataPackageView view)
        {
            var entries = await ReadDropEntriesAsync(view);
            return IsDropShapeAcceptable(section, entries);
        }

        /// <summary>
        /// Enter and Over share one handler; the deferral inside keeps the drag event valid across
        /// its awaits.
        /// </summary>
        private async void Page_DragEnter(object sender, DragEventArgs e) => await UpdateDragFeedbackAsync(e);
        private async void Page_DragOver(object sender, DragEventArgs e)  => await UpdateDragFeedbackAsync(e);

        async Task UpdateDragFeedbackAsync(DragEventArgs e)
        {
            // The deferral lets AcceptedOperation and the caption set after the await still apply
            // to this event.
            var deferral = e.GetDeferral();
            try
            {
                bool canAccept = false;
                if (CanAcceptDrop() && e.DataView.Contains(StandardDataFormats.StorageItems))
                {
                    var section = _vm!.Section;
                    var view = e.DataView;
                    // Start evaluation on the first event of each drag - subsequent events of
                    // the same drag (the same data view) reuse the cached task instead of
                    // re-reading the data package.
                    if (_dragShapeTask == null || !ReferenceEquals(_dragShapeView, view))
                    {
                        // The same data view across DragOver events means the same drag, so the
                        // package is read once and the task reused.
                        _dragShapeTask = EvaluateDragShapeAsync(section, view);
                        _dragShapeView = view;
                    }
                    // Awaiting a task that has already completed returns its result immediately.
                    canAccept = await _dragShapeTask;
                }
                if (canAccept)
                {
                    e.AcceptedOperation = DataPackageOperation.Copy;
                    // The cursor caption reuses the drop hint text shown in the overlay.
                    e.DragUIOverride.Caption = TxtDropHint.Text;  // cursor bubble
                    e.DragUIOverride.IsGlyphVisible = false;   // hide the system copy glyph
                    OverlayDrop.Visibility = Visibility.Visible;
                }
                else
                {
                    e.AcceptedOperation = DataPackageOperation.None;
                    OverlayDrop.Visibility = Visibility.Collapsed;
                }
                e.Handled = true;
            }
            catch (Exception)
            {
                // Clearing the cache makes the next DragOver read the package again instead of
                // reusing a failed task.
                _dragShapeTask = null;  // reset on error so next DragOver recomputes
                e.AcceptedOperation = DataPackageOperation.None;
                OverlayDrop.Visibility = Visibility.Collapsed;
            }
            finally
            {
                deferral.Complete();
            }
        }

        void Page_DragLeave(object sender, DragEventArgs e)
        {
            // Only drop the cached shape when the pointer actually exited the page bounds - a
            // straight drag-leave fires every time a child control is entered.
            var p = e.GetPosition(this);
            // A cancelled drag also leaves with the pointer inside the page, so the overlay is
            // always hidden; after a crossing into a child the next DragEnter or DragOver shows it
            // again from the cached shape.
            OverlayDrop.Visibility = Visibility.Collapsed;
            // A position inside the page means the pointer crossed into a child element (or the
            // drag was cancelled there). The cached shape is kept so the next DragOver does not
            // read the package again; a new drag brings a new data view and is evaluated anew.
            if (p.X >= 0 && p.Y >= 0 && p.X < ActualWidth && p.Y < ActualHeight) return;

            // The pointer really left the page, so the next entry evaluates the drag from scratch.
            _dragShapeTask = null;
        }

        async void Page_Drop(object sender, DragEventArgs e)
        {
            // Clears the cached shape first so the next drag is always evaluated anew.
            _dragShapeTask = null;
            OverlayDrop.Visibility = Visibility.Collapsed;
            // State is checked again because an import, conversion or picker may have started
            // since the drag began.
            if (_vm == null || !CanAcceptDrop()) return;
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.Handled = true;

            // Only need the deferral for the storage-items read itself.
            var deferral = e.GetDeferral();
            List<DropEntry> entries;
            // A read failure drops silently without an alert.
            try { entries = await ReadDropEntriesAsync(e.DataView); }
            catch (Exception) { return; }
            finally { deferral.Complete(); }

            // Validation, alerts and import run after the deferral is completed, so the drag
            // operation itself is already over.
            ProcessDropEntries(entries);
        }

        // Entry point for drops from elevated/admin apps. UIPI hides the shell-level drag from
        // our non-elevated target window, so the WndProc hook delivers a synthetic WM_DROPFILES
        // instead.
        void OnElevatedFilesDropped(IReadOnlyList<string> paths)
        {
            // File.Exists decides IsFile and no content type is known, so classification relies on
            // the extension; a dropped folder path becomes a non-file entry and fails the shape
            // check.
            var entries = paths.Select(p => new DropEntry(p, null, File.Exists(p))).ToList();
            // Queued to the dispatcher before touching the overlay or the view model.
            DispatcherQueue.TryEnqueue(() =>
            {
                OverlayDrop.Visibility = Visibility.Collapsed;
                if (!CanAcceptDrop()) return;
                ProcessDropEntries(entries);
            });
        }

        /// <summary>
        /// Checks run in this order: shape, then format, then duplicate removal, then the section
        /// limit, and only then the import.
        /// </summary>
        void ProcessDropEntries(IReadOnlyList<DropEntry> entries)
        {
            if (_vm == null) return;
            var section = _vm.Section;

            // Section / item-count validation happens here (shape + format) before any import.
            if (!IsDropShapeAcceptable(section, entries))
            {
                ShowDropAlert(GetLocalizedString("MediaBrowser_DropNotAccepted", "These files can't be added to this page."));
                return;
            }
            if (entries.Any(en => !IsDropFormatSupported(section, en)))
            {
                ShowDropAlert(string.Format(GetLocalizedString("MediaBrowser_DropUnsupportedFormat", "This file format is not supported. Supported formats: {0}"), GetSupportedFormatList(section)));
                return;
            }

            // Path is non-null here because the shape check accepted only file entries with a
            // path; duplicates are removed ignoring case, so one file dropped twice counts once.
            var paths = entries.Select(en => en.Path!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // ImportPaths repeats the limit check with the same numbers, so a drop that passes
            // here also passes there.
            if (IsOverSectionLimitAndAlert(paths.Count, useWarningImage: true)) return;

            ImportPaths(paths);
        }

        /// <summary>
        /// Compares the requested count with the room left. For Photos with 998 cells and 5
        /// requested, remaining is 2 and the message offers 2 more; with 1000 or more cells
        /// remaining clamps to 0 and the full-storage message is used.
        /// </summary>
        bool IsOverSectionLimitAndAlert(int selectedCount, bool useWarningImage = false)
        {
            if (_vm == null) return false;
            var limit = GetSectionLimit(_vm.Section);
            var remaining = Math.Max(0, limit - _cells.Count);
            if (selectedCount <= remaining) return false;

            var limitLabel = _vm.Section switch
            {
                SidebarItem.Videos     => string.Format(GetLocalizedString("MediaBrowser_LimitVideos", "{0} videos"), limit),
                SidebarItem.Background => string.Format(GetLocalizedString("MediaBrowser_LimitBackgrounds", "{0} backgrounds"), limit),
                _                      => string.Format(GetLocalizedString("MediaBrowser_LimitPhotos", "{0} photos"), limit),
            };
            var message = remaining <= 0
                ? string.Format(GetLocalizedString("MediaBrowser_LimitReachedFull", "Storage limit reached. You can only have up to {0} on the device."), limitLabel)
                : string.Format(GetLocalizedString("MediaBrowser_LimitReachedRemaining", "Storage limit reached. You can only have up to {0} on the device. You can sync {1} more."), limitLabel, remaining);

            // Drops show the warning alert; picker imports show the info alert.
            if (useWarningImage)
                FindParentDashboard()?.ShowWarningAlert(message);
            else
                FindParentDashboard()?.ShowInfoAlert(message);
            return true;
        }

        // Converts a still image (JPG, JPEG, PNG, BMP, HEIC) to a 2-second MJPEG AVI with ffmpeg
        // (cover-fit + crop to 360x360) so it can be imported as a background. Each conversion
        // writes a uniquely-named temp file.
        static async Task<string?> ConvertImageToBackgroundVideoAsync(string sourcePath)
        {
            // Other extensions, including WebP and all videos, are not converted and return null
            // so the caller imports the file unchanged.
            var bitmapExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { ".jpg", ".jpeg", ".png", ".bmp", ".heic" };
            var ext = System.IO.Path.GetExtension(sourcePath);
            if (!bitmapExts.Contains(ext))
                return null;

            // A new GUID per call keeps concurrent conversions from writing to the same temp file.
            var tempOutput = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid()}.avi");

            // 360x360 cover-fit + center crop: scale so the smaller dimension fills 360,
            // then crop to exactly 360x360.
            var filter = $"scale={360}:{360}:force_original_aspect_ratio=increase," +
                         $"crop={360}:{360}";

            // Encoder: MJPEG at 24 fps, yuvj420p, quality level 5, no audio.
            var args = new[]
            {
                "-loop", "1", "-i", sourcePath, "-t", "2", "-r", "24",
                "-vf", filter,
                "-vcodec", "mjpeg", "-pix_fmt", "yuvj420p", "-q:v", "5", "-an", "-y",
                tempOutput
            };

            // The executable path comes from FfmpegHelper; no console window is shown and output
            // is not captured.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = FfmpegHelper.FfmpegPath,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };
            // ArgumentList passes each value as its own argument, so source paths with spaces need
            // no manual quoting.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            try
            {
                using var proc = new System.Diagnostics.Process { StartInfo = psi };
                proc.Start();
                // The wait runs on the thread pool and has no timeout.
                await Task.Run(() => proc.WaitForExit());

                // Success requires exit code 0 and an output file on disk; anything else falls
                // through to cleanup.
                if (proc.ExitCode == 0 && File.Exists(tempOutput))
                    return tempOutput;
            }
            catch (Exception)
            {
                // Conversion failure - drop out, caller falls back to importing the bitmap unchanged.
            }

            // Removes any partial output left by a failed run before returning null.
            try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { /* temp cleanup */ }
            return null;
        }

        async Task OpenPhotoPickerAsync()
        {
            if (_vm == null) return;
            var hwnd    = WindowNative.GetWindowHandle(App.MainWindow!);
            var filters = GetFileFilters(_vm.Section, true);

            // The extension is lower-cased without its dot, and only the six listed video
            // extensions count as video; "clip.MOV" becomes "mov" with IsVideo true.
            static MediaPickerItem ToPickerItem(string p)
            {
                var ext = System.IO.Path.GetExtension(p).TrimStart('.').ToLowerInvariant();
                var isVideo = new[] { "mp4", "mov", "avi", "mkv", "m4v", "wmv" }.Contains(ext);
                return new MediaPickerItem { IsVideo = isVideo, OriginalExtension = ext, FilePath = p };
            }

            if (_vm.Section == SidebarItem.Photos)
            {
                var paths = await Task.Run(() => Win32FileDialog.PickMultipleFiles(hwnd, filters));
                if (paths.Count > 0)
                {
                    // Over the limit, the alert is shown and the view model receives an empty list
                    // rather than the picked items.
                    if (IsOverSectionLimitAndAlert(paths.Count)) { _ = _vm.HandleMediaPickerItemsAsync([]); return; }
                    var dash = FindParentDashboard();
                    dash?.HideSyncDoneToast();
                    // The converting overlay is shown before processing starts; it is hidden again
                    // by the IsConverting and mount handlers.
                    dash?.ShowConvertingOverlay();
                    _ = Task.Run(async () =>
                    {
                        var items = paths.Select(ToPickerItem).ToList();
                        if (_vm != null)
                            await _vm.HandleMediaPickerItemsAsync(items);
                    });
                }
                else
                    _ = _vm.HandleMediaPickerItemsAsync([]);
            }
            else
            {
                var path = await Task.Run(() => Win32FileDialog.PickSingleFile(hwnd, filters));
                if (path != null)
                {
                    var dash = FindParentDashboard();
                    dash?.HideSyncDoneToast();
                    dash?.ShowConvertingOverlay();
                    _ = Task.Run(async () =>
                    {
                        var items = new List<MediaPickerItem> { ToPickerItem(path) };
                        if (_vm != null)
                            await _vm.HandleMediaPickerItemsAsync(items);
                    });
                }
                else
                    _ = _vm.HandleMediaPickerItemsAsync([]);
            }
        }

        /// <summary>
        /// Offers one filter with every photo and video extension regardless of section; a
        /// cancelled dialog leaves the locate request unresolved.
        /// </summary>
        async Task OpenLocatePickerAsync(LocateSourceRequest req)
        {
            if (_vm == null) return;
            var hwnd    = WindowNative.GetWindowHandle(App.MainWindow!);
            var bothLbl = GetLocalizedString("MediaBrowser_FilterImagesVideos", "Images & Videos");
            var filters = new List<(string label, string ext)>
            {
                (bothLbl, "*.jpg;*.jpeg;*.png;*.heic;*.bmp;*.webp;*.mp4;*.mov;*.avi;*.mkv;*.m4v;*.wmv")
            };
            var path = await Task.Run(() => Win32FileDialog.PickSingleFile(hwnd, filters));
            if (path != null)
                _vm.ResolveLocateRequest(path);
        }

        /// <summary>
        /// Each entry pairs a localised label with semicolon-separated patterns; Background leaves
        /// out WebP, in line with IsDropFormatSupported.
        /// </summary>
        List<(string label, string ext)> GetFileFilters(SidebarItem section, bool includeVideo)
        {
            var bothLbl  = GetLocalizedString("MediaBrowser_FilterImagesVideos", "Images & Videos");
            var videoLbl = GetLocalizedString("MediaBrowser_FilterVideos", "Videos");
            var photoLbl = GetLocalizedString("MediaBrowser_FilterImages", "Images");

            return section switch
            {
                SidebarItem.Videos     => new()
                {
                    (videoLbl, "*.mp4;*.mov;*.avi;*.mkv;*.m4v;*.wmv")
                },
                SidebarItem.Background => new()
                {
                    (bothLbl, "*.jpg;*.jpeg;*.png;*.heic;*.bmp;*.mp4;*.mov;*.avi;*.mkv;*.m4v;*.wmv"),
                    (photoLbl, "*.jpg;*.jpeg;*.png;*.heic;*.bmp"),
                    (videoLbl, "*.mp4;*.mov;*.avi;*.mkv;*.m4v;*.wmv")
                },
                _ => new()
                {
                    (photoLbl, "*.jpg;*.jpeg;*.png;*.heic;*.bmp;*.webp")
                }
            };
        }

        // ------------------------------------------------------------------ delete

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The guard and its reset in finally cover the dialog and the delete that follows, so
            // a second request is ignored until both finish.
            if (_vm == null || _isDeleteDialogOpen) return;
            _isDeleteDialogOpen = true;
            try
            {
            var dialog = new ContentDialog
            {
                Title             = string.Format(GetLocalizedString("MediaBrowser_DeleteConfirmTitle", "Delete {0} items?"), _vm.SelectedCount),
                Content           = GetLocalizedString("MediaBrowser_DeleteConfirmContent", "These files will be permanently removed from the device."),
                PrimaryButtonText = GetLocalizedString("MediaBrowser_DeleteBtn", "Delete"),
                CloseButtonText   = GetLocalizedString("MediaBrowser_CancelBtn", "Cancel"),
                XamlRoot          = XamlRoot
            };

            // Only the Primary button deletes; Cancel, closing the dialog or Escape leave the
            // selection untouched.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await _vm.DeleteSelectedAsync();
                // Refreshes the delete button directly after the deletion, in addition to any
                // selection property changes the view model raises.
                RefreshDeleteBtn();
            }
            }
            finally { _isDeleteDialogOpen = false; }
        }

        // ------------------------------------------------------------------ count

        void UpdateFromFilesButton(bool canImport)
        {
            // Recolours the shared brushes in place; because they back both enabled and disabled
            // resources, the button updates without a template change.
            _btnFromFilesBg.Color = canImport ? Microsoft.UI.ColorHelper.FromArgb(255, 255, 140, 0) : Microsoft.UI.ColorHelper.FromArgb(255, 77, 77, 77);
            _btnFromFilesFg.Color = canImport ? Microsoft.UI.Colors.White : Microsoft.UI.ColorHelper.FromArgb(255, 136, 136, 136);
            BtnFromFiles.IsEnabled = canImport;
        }

        private void BtnFromFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            
            var limit = GetSectionLimit(_vm.Section);
            // Only a completely full section is blocked here; partial room is checked against the
            // picked count later in the import path.
            if (_cells.Count >= limit)
            {
                var limitLabel = _vm.Section switch
                {
                    SidebarItem.Videos     => string.Format(GetLocalizedString("MediaBrowser_LimitVideos", "{0} videos"), limit),
                    SidebarItem.Background => string.Format(GetLocalizedString("MediaBrowser_LimitBackgrounds", "{0} backgrounds"), limit),
                    _                      => string.Format(GetLocalizedString("MediaBrowser_LimitPhotos", "{0} photos"), limit),
                };
                FindParentDashboard()?.ShowInfoAlert(string.Format(GetLocalizedString("MediaBrowser_LimitReachedFull", "Storage limit reached. You can only have up to {0} on the device."), limitLabel));
                return;
            }
            
            // The command is what raises IsImporting, which opens the file dialog through the
            // PropertyChanged handler.
            _vm.ImportFromFilesCommand.Execute(null);
        }

        private int GetSectionLimit(SidebarItem section) => section switch
        {
            SidebarItem.Videos     => LimitVideos,
            SidebarItem.Background => LimitBackground,
            _                      => LimitPhotos
        };

        /// <summary>
        /// Counts cells, not files; a Background section with 10 cells shows "10/10" in red, while
        /// 9 shows "9/10" in translucent white.
        /// </summary>
        void RefreshCountLabel()
        {
            if (_vm == null) return;
            var count = _cells.Count;
            var limit = GetSectionLimit(_vm.Section);
            bool atLimit = count >= limit;
            TxtCountLabel.Text = $"{count}/{limit}";
            TxtCountLabel.Foreground = atLimit
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(204, 255, 255, 255));
        }

        // ------------------------------------------------------------------ keyboard

        void OnWindowKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (_vm == null) return;
            // The handler is attached to the whole window content, so it ignores keys while
            // another page is showing.
            if (!IsHostFrameVisible()) return;   // only handle when this page is the visible frame

            // Ctrl+A selects everything and redraws the rings at once.
            if (e.Key == VirtualKey.A && IsCtrlDown())
            {
                _vm.SelectAll();
                UpdateAllSelectionRings();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Escape)
            {
                // Escape closes the preview first; only when no preview is open does it clear the
                // selection.
                if (OverlayPreview.Visibility == Visibility.Visible)
                {
                    BtnClosePreview_Click(sender, e);
                    e.Handled = true;
                }
                else if (_vm.HasSelection)
                {
                    _vm.ClearSelection();
                    UpdateAllSelectionRings();
                    e.Handled = true;
                }
            }
            else if (e.Key == VirtualKey.Delete && _vm.HasSelection && OverlayPreview.Visibility != Visibility.Visible)
            {
                // Delete is ignored while the preview is open so it cannot remove files the user
                // is only viewing.
                BtnDelete_Click(sender, e);
                e.Handled = true;
            }
            else if (OverlayPreview.Visibility == Visibility.Visible)
            {
                // Arrow keys page through the preview only while it is open and no earlier branch
                // took the key.
                if (e.Key == VirtualKey.Left)
                {
                    BtnPreviewPrev_Click(sender, e);
                    e.Handled = true;
                }
                else if (e.Key == VirtualKey.Right)
                {
                    BtnPreviewNext_Click(sender, e);
                    e.Handled = true;
                }
            }
        }



        // ------------------------------------------------------------------ rubber-band drag selection
        //
        // A press on empty grid space starts a rubber band; every cell whose rect overlaps the
        // band is selected (Shift/Ctrl keeps the selection that existed before the press).

        bool IsBackgroundElement(object src) =>
            src == GridContainer ||
            src == FileGrid ||
            src == GridScroller ||
            src == DragSelectionCanvas ||
            src == DragSelectionRect;

        void OnGridPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Only a left-button press that lands on the grid background starts a band; presses on
            // cells go to the cell handlers.
            if (!e.GetCurrentPoint(GridContainer).Properties.IsLeftButtonPressed) return;
            if (!IsBackgroundElement(e.OriginalSource)) return;

            // The band does not appear until the pointer has moved 4 pixels; see
            // OnGridPointerMoved.
            _isDragging = false;
            _dragStart  = e.GetCurrentPoint(GridContainer).Position;
            // Snapshot of the selection at press time, so a drag that shrinks can deselect cells
            // it added without losing earlier picks.
            _preSelectionPaths = new HashSet<string>(_vm?.SelectedPaths ?? Enumerable.Empty<string>());
            // Rects are measured once here, at the press, and reused for every move of this drag.
            RecomputeCellRects();

            _activeDragPointerId = e.Pointer.PointerId;
            // Capture keeps move and release events coming to GridContainer even when the pointer
            // leaves it.
            GridContainer.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        void OnGridPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            // Moves from other pointers, or after the drag has ended, are ignored.
            if (e.Pointer.PointerId != _activeDragPointerId) return;
            if (GridContainer.PointerCaptures?.Any(p => p.PointerId == e.Pointer.PointerId) != true) return;

            var pos = e.GetCurrentPoint(GridContainer).Position;
            double dx = pos.X - _dragStart.X;
            double dy = pos.Y - _dragStart.Y;

            // Ignore tiny movements so a slightly moved click does not start a band.
            if (!_isDragging && Math.Sqrt(dx * dx + dy * dy) < 4)
                return;

            // Once past 4 pixels the drag stays active until EndDrag, even if the pointer returns
            // near the start; a first move of (3, 3) is about 4.24 pixels and starts the band.
            _isDragging = true;

            // Taking min and abs normalises the rectangle, so dragging up or left draws the band
            // correctly.
            double left = Math.Min(_dragStart.X, pos.X);
            double top  = Math.Min(_dragStart.Y, pos.Y);
            double w    = Math.Abs(pos.X - _dragStart.X);
            double h    = Math.Abs(pos.Y - _dragStart.Y);

            var dragRect = new Rect(left, top, w, h);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(DragSelectionRect, left);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(DragSelectionRect,  top);
            DragSelectionRect.Width      = w;
            DragSelectionRect.Height     = h;
            DragSelectionRect.Visibility = Visibility.Visible;

            // Strict comparisons mean a cell that only touches the band's edge is not hit.
            var hits = _cellRects
                .Where(kv =>
                {
                    var c = kv.Value;
                    return c.Left < dragRect.Right && c.Right > dragRect.Left &&
                           c.Top  < dragRect.Bottom && c.Bottom > dragRect.Top;
                })
                .Select(kv => kv.Key);

            // Shift and Ctrl are read on every move, so pressing one mid-drag switches to additive
            // mode from that move on.
            bool additive = IsShiftDown() || IsCtrlDown();
            _vm?.RubberBandSelect(hits, additive, _preSelectionPaths);

            UpdateAllSelectionRings();   // reflect new IsSelected bools in rings immediately
            e.Handled = true;
        }

        void OnGridPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _activeDragPointerId) return;
            bool wasDragging = _isDragging;
            EndDrag(e.Pointer);
            // Marked handled only after a real drag, so a plain click on the background still acts
            // as a normal click.
            e.Handled = wasDragging;
        }

        void OnGridPointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _activeDragPointerId) return;
            // Capture already lost, so EndDrag only resets the band and state without releasing.
            EndDrag(null);
        }

        void EndDrag(Pointer? pointer)
        {
            if (pointer != null)
            {
                // Releasing can throw if capture is already gone; the reset below must run
                // regardless.
                try { GridContainer.ReleasePointerCapture(pointer); } catch { }
            }

            DragSelectionRect.Visibility = Visibility.Collapsed;
            DragSelectionRect.Width      = 0;
            DragSelectionRect.Height     = 0;

            _isDragging    = false;
            // Back to the no-drag sentinel so stray moves and releases are ignored.
            _activeDragPointerId = uint.MaxValue;
            _preSelectionPaths.Clear();
        }

        /// <summary>
        /// Reads Shift's state for the current thread at the moment of the call, not the state
        /// recorded with the input event.
        /// </summary>
        static bool IsShiftDown() =>
            (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) &
             Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

        static bool IsCtrlDown() =>
            (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) &
             Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

        /// <summary>
        /// Walks Parent first and then the visual tree upward until a MainPage is found; null when
        /// the page is not hosted under one, and every caller uses ?. on the result.
        /// </summary>
        MainPage? FindParentDashboard()
        {
            DependencyObject? current = Parent;
            while (current != null)
            {
                if (current is MainPage host)
                    return host;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        // True when this page is the visible content of its frame - gates hotkeys and drops on that.
        bool IsHostFrameVisible()
        {
            var f = Frame;
            // With no frame the page counts as visible; otherwise it must be the frame's current
            // content and the frame must be visible.
            if (f == null) return true;
            return f.Visibility == Visibility.Visible && f.Content == this;
        }
    }
}
