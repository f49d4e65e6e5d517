using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELLEBEX.Models;
using MELLEBEX.Services;
using MELLEBEX.Helpers;
using Microsoft.Windows.ApplicationModel.Resources;

namespace MELLEBEX.ViewModels;

/// <summary>
/// Browser for one management sidebar section — Photos, Videos, Background,
/// Music or Recording. Shows the currently connected device's matching folder,
/// and supports importing new media with a crop+trim preview/edit confirm step
/// before converting to the device's AVI/JPEG.
/// </summary>
public sealed class MediaBrowserViewModel : ViewModelBase
{
    private readonly ResourceLoader _resourceLoader = new ResourceLoader();

    public SidebarItem Section { get; }
    private readonly UsbDeviceManager _usb = UsbDeviceManager.Instance;
    private readonly ImportHistoryStore _history = ImportHistoryStore.Shared;

    /// <summary>Loaded file items for the device's folder.</summary>
    public ObservableCollection<MediaItemViewModel> Items { get; } = new();

    // Selection state (multi-select mode).
    private readonly HashSet<string> _selectedPaths = new();
    private string? _anchorPath; // for shift-range selection

    // Watcher: mirror newly-added device files into the browser automatically.
    private FileSystemWatcher? _watcher;
    // Cancels an in-flight LoadFilesAsync so a folder swap can't interleave two
    // enumerations and clear()+rebuild the Items collection against each other.
    private CancellationTokenSource? _loadCts;
    // Debounces the watcher so a create+rename of the same file coalesces into
    // a single reload instead of racing two overlapping rebuilds.
    private CancellationTokenSource? _reloadDebounceCts;
    // Items, the selection and _loadCts belong to the thread that created the view model (the
    // page's UI thread); reloads asked for from other threads are posted back to it.
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    public string? DeviceFolder => Section.GetDeviceFolder();

    public string PageTitle => Section.GetDisplayName(_resourceLoader) + _resourceLoader.GetString("Management");

    public IReadOnlyCollection<string> SelectedPaths => _selectedPaths;
    public int SelectedCount => _selectedPaths.Count;
    public bool HasSelection => _selectedPaths.Count > 0;

    /// <summary>
    /// A file is editable when it has no history record, or when its local original or its recorded
    /// source still exists on disk.
    /// </summary>
    public bool IsEditable(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        // With no device folder, the history is probed under an empty folder key.
        string folder = DeviceFolder ?? string.Empty;
        ImportMedia? rec;
        // A failing history lookup is treated as no record, which makes the file editable from the
        // device copy.
        try { rec = _history.Record(fileName, folder); }
        catch { rec = null; }
        // Files without a history record (added outside this app) can still be
        // edited from the device copy itself.
        if (rec == null) return true;
        string? lp = rec.LocalOriginalPath;
        if (lp != null && File.Exists(lp)) return true;
        if (!string.IsNullOrEmpty(rec.SourcePath) && File.Exists(rec.SourcePath)) return true;
        return false;
    }

    // Preview / tap-to-rename state.
    private MediaItemViewModel? _previewItem;
    public MediaItemViewModel? PreviewItem { get => _previewItem; set => SetField(ref _previewItem, value); }

    private string? _highlightedPath;
    public string? HighlightedPath { get => _highlightedPath; set => SetField(ref _highlightedPath, value); }

    private MediaItemViewModel? _renameTarget;
    public MediaItemViewModel? RenameTarget { get => _renameTarget; set => SetField(ref _renameTarget, value); }

    private string _renameText = string.Empty;
    public string RenameText { get => _renameText; set => SetField(ref _renameText, value); }

    // Import state.
    private bool _isImporting;
    public bool IsImporting
    {
        get => _isImporting;
        set
        {
            // The command re-reads IsImporting in its predicate, so it is re-queried only after
            // the field changes.
            SetField(ref _isImporting, value);
            ImportFromFilesCommand.RaiseCanExecuteChanged();
        }
    }

    private bool _isMediaPickerOpen;
    public bool IsMediaPickerOpen { get => _isMediaPickerOpen; set => SetField(ref _isMediaPickerOpen, value); }

    // Non-blocking import conversion state — drives the top-app-bar progress bar.
    private bool _isConverting;
    public bool IsConverting { get => _isConverting; set => SetField(ref _isConverting, value); }

    private int _convertingProgress;
    public int ConvertingProgress { get => _convertingProgress; set => SetField(ref _convertingProgress, value); }

    // A page-level convert failure surfaced as a red banner.
    private string? _importError;
    public string? ImportError { get => _importError; set => SetField(ref _importError, value); }

    public MediaEditRequest? PendingMediaEdit { get; private set; }
    public bool IsConnected => _usb.IsConnected;
    public bool HasMount => _usb.MountPoint != null;

    /// <summary>
    /// Import depends only on a mount point being present, not on IsConnected.
    /// </summary>
    public bool CanImport => HasMount;

    // Commands.
    public AsyncRelayCommand ImportFromFilesCommand { get; }
    public AsyncRelayCommand ImportFromPhotosCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand DeleteSelectedCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand CommitRenameCommand { get; }
    public RelayCommand CancelRenameCommand { get; }

    private readonly SemaphoreSlim _convertSemaphore = new(1, 1); // one conversion at a time

    public MediaBrowserViewModel(SidebarItem section)
    {
        Section = section;

        ImportFromFilesCommand = new AsyncRelayCommand(ImportFromFilesAsync, () => CanImport && !IsImporting);
        // This command has no IsImporting guard, unlike the files command.
        ImportFromPhotosCommand = new AsyncRelayCommand(ImportFromPhotosAsync, () => CanImport);
        RefreshCommand = new AsyncRelayCommand(LoadFilesAsync);
        DeleteSelectedCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => HasSelection);
        ClearSelectionCommand = new RelayCommand(ClearSelection);
        CommitRenameCommand = new RelayCommand(CommitRename);
        CancelRenameCommand = new RelayCommand(() => RenameTarget = null);

        // Read state fresh at event fire/command time throughout this: the
        // import pickers and drag-drop can fire seconds later, and the device
        // may have been switched or unplugged in between — a stale capture
        // would use the previous device's folder.
        _usb.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UsbDeviceManager.IsConnected) ||
                e.PropertyName == nameof(UsbDeviceManager.MountPoint))
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(HasMount));
                OnPropertyChanged(nameof(CanImport));
                ImportFromFilesCommand.RaiseCanExecuteChanged();
                ImportFromPhotosCommand.RaiseCanExecuteChanged();
                // The watcher is restarted first so that it points at the new folder before the
                // reload lists it.
                RestartWatcher();
                ReloadOnUiThread();
            }
        };

        RestartWatcher();
        _ = LoadFilesAsync();
    }

    private string GetLocalizedString(string key, string fallback = "")
    {
        string val = _resourceLoader.GetString(key);
        return string.IsNullOrEmpty(val) ? fallback : val;
    }

    // -------------------------------------------------------------------------
    // Device folder watcher
    // -------------------------------------------------------------------------
    private void RestartWatcher()
    {
        StopWatcher();

        string? mount = _usb.MountPoint;
        string? devFolder = DeviceFolder;
        // No watcher is created when there is no mount, when the section has no folder, or when
        // the folder doesn't exist yet.
        if (mount == null || devFolder == null) return;

        string fullPath = Path.Combine(mount, devFolder);
        if (!Directory.Exists(fullPath)) return;

        _watcher = new FileSystemWatcher(fullPath)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            // Only watch files directly in this folder — new imports always land
            // at its top level.
            IncludeSubdirectories = false,
            EnableRaisingEvents = true,
        };
        _watcher.Created  += OnWatcherChanged;
        _watcher.Deleted  += OnWatcherChanged;
        _watcher.Renamed  += OnWatcherChanged;
    }

    private void StopWatcher()
    {
        if (_watcher == null) return;
        // Events are disabled before the handlers are unhooked and the watcher is disposed.
        _watcher.EnableRaisingEvents = false;
        _watcher.Created  -= OnWatcherChanged;
        _watcher.Deleted  -= OnWatcherChanged;
        _watcher.Renamed  -= OnWatcherChanged;
        _watcher.Dispose();
        _watcher = null;
    }

    private void OnWatcherChanged(object sender, FileSystemEventArgs e)
    {
        // Debounce: a create+rename of the same file produces several events
        // in quick succession. Coalesce them into one reload after 400 ms of
        // quiet.
        _reloadDebounceCts?.Cancel();
        _reloadDebounceCts?.Dispose();
        var cts = _reloadDebounceCts = new CancellationTokenSource();
        // The token is taken from this call's own source, not from the field, which later events
        // replace. Each pending continuation therefore sees only its own cancellation.
        var token = cts.Token;
        // A cancelled Task.Delay still runs this continuation, because no continuation options are
        // given, so the token check inside is what drops superseded reloads. For example, events
        // at 0, 100 and 250 ms produce one reload at about 650 ms.
        _ = Task.Delay(400, token).ContinueWith(_ =>
        {
            if (token.IsCancellationRequested) return;
            ReloadOnUiThread();
        }, TaskScheduler.Default);
    }

    private void ReloadOnUiThread()
    {
        if (_uiContext == null || SynchronizationContext.Current == _uiContext) _ = LoadFilesAsync();
        else _uiContext.Post(_ => _ = LoadFilesAsync(), null);
    }

    // -------------------------------------------------------------------------
    // Loading
    // -------------------------------------------------------------------------
    public async Task LoadFilesAsync()
    {
        // Cancel any prior in-flight load before mutating Items — the latest
        // reload wins and earlier ones abort.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        // Items and the selection are cleared before any await, so the grid empties at once.
        // Selected paths may not survive the reload.
        Items.Clear();
        _selectedPaths.Clear();
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));

        var deviceFolder = DeviceFolder;
        if (deviceFolder == null || _usb.MountPoint == null) return;

        IReadOnlyList<string> files;
        try
        {
            // Enumerate off the UI thread so a slow/large folder can't hard-freeze
            // the app while the collection is being built.
            files = await Task.Run(() => _usb.ListFiles(deviceFolder), token);
        }
        catch (Exception ex)
        {
            // A device that can't be listed is reported, not shown as an empty folder.
            if (!token.IsCancellationRequested) ImportError = ex.Message;
            return;
        }

        // Each await can let a newer load clear and refill Items. Returning on cancellation keeps
        // this enumeration from appending stale tiles to the newer list.
        if (token.IsCancellationRequested) return;

        var folder = deviceFolder; // captured once for the per-file history probe below
        foreach (var path in files)
        {
            if (token.IsCancellationRequested) return;
            var name = Path.GetFileName(path);

            // Resolve provenance from the history store off the UI thread too.
            ImportMedia? record = null;
            try
            {
                if (_history != null && !string.IsNullOrEmpty(name))
                    record = await Task.Run(() => _history.Record(name, folder), token);
            }
            catch { }

            if (token.IsCancellationRequested) return;
            var item = new MediaItemViewModel
            {
                FilePath = path,
                FileName = name,
                SourcePath = record?.SourcePath,
                ImportedAt = record?.ImportedAt,
                HasLocalOrigin = record?.LocalOriginalPath is string lp && File.Exists(lp),
                IsVideo = IsVideoPath(path),
            };
            Items.Add(item);
        }
    }

    // -------------------------------------------------------------------------
    // Selection
    // -------------------------------------------------------------------------
    public void ToggleSelect(string path, bool shiftHeld)
    {
        var allPaths = Items.Select(i => i.FilePath).ToList();

        // Shift-click replaces the selection with the inclusive range between anchor and target in
        // Items order. For example, anchor index 2 and click at index 5 select four tiles. The
        // anchor stays, so repeated shift-clicks pivot on it. If either path is no longer in
        // Items, nothing changes.
        if (shiftHeld && _anchorPath != null)
        {
            int a = allPaths.IndexOf(_anchorPath);
            int c = allPaths.IndexOf(path);
            if (a >= 0 && c >= 0)
            {
                int lo = Math.Min(a, c), hi = Math.Max(a, c);
                _selectedPaths.Clear();
                for (int k = lo; k <= hi; k++) _selectedPaths.Add(allPaths[k]);
            }
        }
        else if (_selectedPaths.Contains(path))
        {
            _selectedPaths.Remove(path);
            // Deselecting the anchor drops it, so a later shift-click can't range from an
            // unselected tile.
            if (_anchorPath == path) _anchorPath = null;
        }
        else
        {
            _selectedPaths.Add(path);
            _anchorPath = path;
        }
        HighlightedPath = null;
        RefreshSelectionUI();
    }

    /// <summary>Called at the end of a canvas drag-select gesture. When additive
    /// it adds to the pre-existing set; otherwise it replaces the selection
    /// outright.</summary>
    public void RubberBandSelect(IEnumerable<string> intersectingPaths, bool additive, IEnumerable<string> preSelection)
    {
        // The caller supplies preSelection, so the result depends only on the gesture's inputs and
        // not on earlier calls. The HashSet removes paths that appear in both lists.
        _selectedPaths.Clear();
        if (additive) foreach (var p in preSelection) _selectedPaths.Add(p);
        foreach (var p in intersectingPaths) _selectedPaths.Add(p);
        _anchorPath = null;
        RefreshSelectionUI();
    }

    /// <summary>Tap on truly empty canvas: drop both selection and any pending
    /// tap-to-rename highlight. CommitRename first so tapping away from an
    /// in-flight rename textbox saves it like Enter.</summary>
    public void TapEmptyArea()
    {
        _selectedPaths.Clear();
        _anchorPath = null;
        HighlightedPath = null;
        CommitRename();
        RefreshSelectionUI();
    }

    public void ClearSelection()
    {
        _selectedPaths.Clear();
        _anchorPath = null;
        HighlightedPath = null;
        // Unlike TapEmptyArea, this discards an open rename without saving it.
        RenameTarget = null;
        RefreshSelectionUI();
    }

    public bool IsSelected(string path) => _selectedPaths.Contains(path);

    /// <summary>Select all, or clear when everything is already selected — the
    /// single button needs a second meaning once it reads "deselect all".
    /// Resets the shift-range anchor so a later shift+click can't range-select
    /// against a stale anchor from before the SelectAll.</summary>
    public void SelectAll()
    {
        if (IsAllSelected) { ClearSelection(); return; }
        _selectedPaths.Clear();
        foreach (var item in Items) _selectedPaths.Add(item.FilePath);
        _anchorPath = null;
        RefreshSelectionUI();
    }

    /// <summary>
    /// This is false for an empty folder, so SelectAll never takes the deselect branch there.
    /// </summary>
    public bool IsAllSelected => Items.Count > 0 && _selectedPaths.Count == Items.Count;

    private void RefreshSelectionUI()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        // Each tile tracks its own selection state for a visible indicator.
        foreach (var item in Items)
        {
            item.RaiseSelectionChanged();
        }
    }

    // -------------------------------------------------------------------------
    // Preview / tap-to-rename
    // -------------------------------------------------------------------------
    public void OpenPreview(MediaItemViewModel item) { HighlightedPath = null; PreviewItem = item; }

    public void HandleNameTap(MediaItemViewModel item)
    {
        // The first tap on a name highlights it, and a second tap on the same item opens rename.
        // The extension is left out of the editable text and added back on commit.
        if (HighlightedPath == item.FilePath)
        {
            HighlightedPath = null;
            RenameTarget = item;
            RenameText = Path.GetFileNameWithoutExtension(item.FileName);
        }
        else
        {
            HighlightedPath = item.FilePath;
        }
    }

    private void CommitRename()
    {
        if (RenameTarget == null) return;
        var item = RenameTarget;
        // The target is cleared before the move, so a re-entrant call returns at the null check.
        RenameTarget = null;

        var trimmed = RenameText.Trim();
        // A blank or whitespace-only name leaves the file unchanged.
        if (string.IsNullOrEmpty(trimmed)) return;

        var ext = Path.GetExtension(item.FileName);
        // The extension can't be changed this way. For example, typing "beach.jpg" for clip.avi
        // gives "beach.jpg.avi".
        var newName = string.IsNullOrEmpty(ext) ? trimmed : trimmed + ext;
        var newPath = Path.Combine(Path.GetDirectoryName(item.FilePath)!, newName);
        // The comparison is case-sensitive, so a case-only change still goes on to the move.
        if (newPath == item.FilePath) return;

        try
        {
            // This File.Move overload throws when the target exists, so a name clash ends up in
            // the error banner.
            File.Move(item.FilePath, newPath);
            // Selection is keyed by FilePath; a rename orphans the old key and
            // the tile silently drops out of "selected". Carry the selection across.
            if (_selectedPaths.Remove(item.FilePath)) _selectedPaths.Add(newPath);
            var selected = _selectedPaths.ToList();
            _ = LoadFilesAsync();
            // The reload clears the selection before its first await; it is put back, so the
            // rebuilt tiles show it.
            foreach (var p in selected) _selectedPaths.Add(p);
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelection));
        }
        catch (Exception ex)
        {
            ImportError = ex.Message;
        }
    }

    // -------------------------------------------------------------------------
    // Delete selected
    // -------------------------------------------------------------------------
    public async Task DeleteSelectedAsync()
    {
        var folder = DeviceFolder ?? string.Empty;
        // The selection is snapshotted because the loop awaits between files.
        var paths = _selectedPaths.ToList();
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            // Retry on transient/lock exceptions — a scanner can hold a
            // momentary handle on a freshly-imported file.
            bool deleted = false;
            // There are at most three attempts, with 200 ms between them, for IO or access errors.
            // The third failure, or any other error, falls to the last catch, which reports it and
            // ends the loop; the file's record is then kept. A file that is already gone counts as
            // deleted.
            for (int attempt = 0; attempt < 3 && !deleted; attempt++)
            {
                try { if (File.Exists(path)) File.Delete(path); deleted = true; }
                catch (IOException) when (attempt < 2) { await Task.Delay(200); }
                catch (UnauthorizedAccessException) when (attempt < 2) { await Task.Delay(200); }
                catch (Exception ex) { ImportError = ex.Message; break; }
            }
            if (deleted) _history.RemoveRecord(name, folder);
        }
        _selectedPaths.Clear();
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        _usb.NotifyStorageChanged();
        await LoadFilesAsync();
    }

    // -------------------------------------------------------------------------
    // Import
    // -------------------------------------------------------------------------
    private async Task ImportFromFilesAsync()
    {
        if (DeviceFolder == null || _usb.MountPoint == null) return;
        // Just flag that an import was requested; the view opens the file
        // picker in response.
        await Task.CompletedTask;
        // Setting this disables ImportFromFilesCommand through the setter until
        // HandleFileImportAsync resets it.
        IsImporting = true;
    }

    private async Task ImportFromPhotosAsync()
    {
        if (DeviceFolder == null || _usb.MountPoint == null) return;
        await Task.CompletedTask;
        IsMediaPickerOpen = true;
    }

    /// <summary>Called by the view once the user has picked files from disk.</summary>
    public async Task HandleFileImportAsync(IReadOnlyList<string> filePaths)
    {
        // This is reset first so that a cancelled or empty pick re-enables the files command.
        IsImporting = false;
        if (filePaths.Count == 0 || DeviceFolder == null || _usb.MountPoint == null) return;

        var destFolder = Path.Combine(_usb.MountPoint, DeviceFolder);
        Directory.CreateDirectory(destFolder);

        // Photos is the only page with a multi-image batch path. The other
        // sections route one file at a time through the edit sheet below.
        if (Section == SidebarItem.Photos && filePaths.Count > 1)
        {
            IsConverting = true;
            ConvertingProgress = 0;
            // Weighted across all images by byte size, not by image count.
            long totalBytes = 0;
            foreach (var p in filePaths) { try { totalBytes += new FileInfo(p).Length; } catch { } }
            long processedBytes = 0;
            int fail = 0;
            foreach (var src in filePaths)
            {
                try
                {
                    var originalData = await File.ReadAllBytesAsync(src);
                    var converted = await ImageHelpers.CenterCrop360JpegAsync(src);
                    var destName = Path.GetFileNameWithoutExtension(src) + ".jpg";
                    var destPath = Path.Combine(destFolder, destName);
                    // The output name keeps only the base name, so an existing device file of that
                    // name is replaced. Of two sources such as a.png and a.heic, the later one
                    // wins.
                    if (File.Exists(destPath)) File.Delete(destPath);
                    await File.WriteAllBytesAsync(destPath, converted);
                    // The original bytes go into the history, so a later re-edit works even after
                    // the source file is gone.
                    _history.Add(src, null, destName, DeviceFolder!, originalData, Path.GetExtension(src).TrimStart('.'));
                }
                catch { fail++; }
                finally
                {
                    try
                    {
                        processedBytes += new FileInfo(src).Length;
                        if (totalBytes > 0)
                            ConvertingProgress = (int)(processedBytes * 100 / totalBytes);
                    }
                    catch { }
                }
            }
            IsConverting = false;
            if (fail > 0)
                ImportError = string.Format(GetLocalizedString("MediaBrowser_ImportErrorMultiple", "{0} image(s) could not be imported."), fail);
            ScheduleDeviceCleanup();
            _usb.NotifyStorageChanged();
            // The page runs batch imports on the thread pool, so the reload is posted back.
            ReloadOnUiThread();
            return;
        }

        // Outside the Photos batch, only the first picked item is used.
        var source = filePaths[0];
        var name = Path.GetFileNameWithoutExtension(source);
        string? frame;
        if (IsVideoPath(source))
        {
            frame = await VideoHelpers.FirstFrameAsync(source);
            if (frame == null)
            {
                ImportError = GetLocalizedString("MediaBrowser_ErrorExtractFrame", "Could not extract a frame from the video.");
                return;
            }
            PendingMediaEdit = new MediaEditRequest
            {
                FrameImagePath = frame,
                Title = EditTitleFor(true),
                SourcePath = source,
                SourceBookmark = null,
                IsTempFile = false,
                OutputKind = Section == SidebarItem.Background ? MediaEditOutputKind.Background : MediaEditOutputKind.Video,
                DestFolder = destFolder,
                DestBaseName = name,
            };
        }
        else
        {
            frame = source; // already an image file on disk — view it directly
            PendingMediaEdit = new MediaEditRequest
            {
                FrameImagePath = frame,
                Title = EditTitleFor(false),
                SourcePath = source,
                SourceBookmark = null,
                IsTempFile = false,
                OutputKind = Section == SidebarItem.Background
                    ? MediaEditOutputKind.Background
                    : MediaEditOutputKind.Photo,
                DestFolder = destFolder,
                DestBaseName = name,
            };
        }
        // PendingMediaEdit's setter raises no change notification, so the view is notified here to
        // open the edit sheet.
        OnPropertyChanged(nameof(PendingMediaEdit));
    }

    /// <summary>Called by the view once the in-app multi-select photo picker has
    /// returned its chosen items. Mirrors HandleFileImportAsync above, but reads
    /// the picked items' data instead of disk paths.</summary>
    public async Task HandleMediaPickerItemsAsync(IReadOnlyList<MediaPickerItem> items)
    {
        IsMediaPickerOpen = false;
        if (items.Count == 0 || DeviceFolder == null || _usb.MountPoint == null) return;
        var destFolder = Path.Combine(_usb.MountPoint, DeviceFolder);
        Directory.CreateDirectory(destFolder);

        // Photos is the only page with a multi-image batch path. The other
        // sections route one item at a time through the edit sheet below.
        if (Section == SidebarItem.Photos && items.Count > 1)
        {
            IsConverting = true;
            int fail = 0;
            foreach (var photoItem in items)
            {
                try
                {
                    var data = await photoItem.LoadDataAsync();
                    if (data == null) { fail++; continue; }

                    var converted = await ImageHelpers.CenterCrop360JpegFromBytesAsync(data);
                    // A millisecond stamp is used in the batch so that successive items get
                    // distinct names.
                    var name = $"IMG_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.jpg";
                    var destPath = Path.Combine(destFolder, name);
                    if (File.Exists(destPath)) File.Delete(destPath);
                    await File.WriteAllBytesAsync(destPath, converted);

                    // There is no disk source here, so the stored bytes are the only copy of the
                    // original.
                    _history.Add(string.Empty, null, name, DeviceFolder!, data, photoItem.OriginalExtension ?? "jpg");
                }
                catch { fail++; }
            }
            IsConverting = false;
            if (fail > 0)
                ImportError = string.Format(GetLocalizedString("MediaBrowser_ImportErrorMultiple", "{0} image(s) could not be imported."), fail);
            ScheduleDeviceCleanup();
            _usb.NotifyStorageChanged();
            // The page runs batch imports on the thread pool, so the reload is posted back.
            ReloadOnUiThread();
            return;
        }

        var first = items[0];
        if (first.IsVideo)
        {
            IsConverting = true;
            var tempPath = await first.ExportToTempAsync();
            // Every exit path clears IsConverting, because it was set before the export started.
            if (tempPath == null) { IsConverting = false; ImportError = GetLocalizedString("MediaBrowser_ErrorLoadVideoPhotos", "Could not load the video from Photos."); return; }
            var name = $"VID_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var frame = await VideoHelpers.FirstFrameAsync(tempPath);
            // The exported temp file is deleted here because no edit request will take ownership
            // of it.
            if (frame == null) { IsConverting = false; try { File.Delete(tempPath); } catch { } ImportError = GetLocalizedString("MediaBrowser_ErrorExtractFrame", "Could not extract a frame from the video."); return; }

            IsConverting = false;
            PendingMediaEdit = new MediaEditRequest
            {
                FrameImagePath = frame,
                Title = EditTitleFor(true),
                SourcePath = tempPath,
                SourceBookmark = null,
                IsTempFile = true,
                OutputKind = Section == SidebarItem.Background ? MediaEditOutputKind.Background : MediaEditOutputKind.Video,
                DestFolder = destFolder,
                DestBaseName = name,
            };
        }
        else
        {
            var data = await first.LoadDataAsync();
            if (data == null) { ImportError = GetLocalizedString("MediaBrowser_ErrorLoadImagePhotos", "Could not load the image from Photos."); return; }
            var name = $"IMG_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var ext = first.OriginalExtension ?? "jpg";
            var outputKind = Section == SidebarItem.Background ? MediaEditOutputKind.Background : MediaEditOutputKind.Photo;

            PendingMediaEdit = new MediaEditRequest
            {
                // The editor shows and the crop reads the picked file itself; its bytes are also
                // kept as the local original.
                FrameImagePath = first.FilePath,
                OriginalData = data,
                OriginalExtension = ext,
                Title = EditTitleFor(false),
                SourcePath = first.FilePath,
                SourceBookmark = null,
                IsTempFile = false,
                OutputKind = outputKind,
                DestFolder = destFolder,
                DestBaseName = name,
            };
        }
        OnPropertyChanged(nameof(PendingMediaEdit));
    }

    /// <summary>Called by the view once the user has confirmed the crop in the edit sheet.</summary>
    public async Task ConfirmMediaEditAsync(MediaEditRequest edit, RectangleF cropRect, double? trimStart = null, double? trimEnd = null)
    {
        // The request is cleared before anything else, so the sheet closes even when the
        // conversion is refused or DeviceFolder is gone.
        PendingMediaEdit = null;
        OnPropertyChanged(nameof(PendingMediaEdit));
        if (DeviceFolder == null) return;

        // Progress lives on the page top app bar; a second confirm while a
        // conversion is running is ignored.
        if (!await _convertSemaphore.WaitAsync(0))
        {
            return;
        }
        ConvertingProgress = 0;
        IsConverting = true;
        ImportError = null;
        // Progress<int> posts reports to the synchronization context it was created on, which lets
        // converter callbacks update the bound property.
        var progress = new Progress<int>(pct => { ConvertingProgress = pct; });
        try
        {
            switch (edit.OutputKind)
            {
                case MediaEditOutputKind.Photo:
                    ConvertingProgress = 10;
                    var jpegData = await ImageHelpers.CropToJpegAsync(edit.SourcePath, cropRect);
                    ConvertingProgress = 70;
                    var outPath = Path.Combine(edit.DestFolder, edit.DestBaseName + ".jpg");
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // For example, a 200 KB JPEG is written in 64 KiB chunks and reports 76, 83,
                    // 89, then 90.
                    await WriteAllBytesWithProgressAsync(jpegData, outPath, 70, 90, progress);
                    _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".jpg", DeviceFolder!, edit.OriginalData, edit.OriginalExtension);
                    break;

                case MediaEditOutputKind.Video:
                    // Trimming applies when either bound is set. A missing start becomes 0 and a
                    // missing end is passed as null.
                    if (trimStart.HasValue || trimEnd.HasValue)
                        await VideoConverter.TrimConvertAsync(edit.SourcePath, edit.DestFolder, edit.DestBaseName, cropRect, edit.OutputKind, trimStart ?? 0.0, trimEnd, progress);
                    else
                        await VideoConverter.ConvertAsync(edit.SourcePath, edit.DestFolder, edit.DestBaseName, cropRect, edit.OutputKind, progress);
                    // A temp source was exported from the picker, so its path is recorded as the
                    // local original that later re-edits use. Other sources record none and fall
                    // back to the source path.
                    if (edit.IsTempFile) _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".avi", DeviceFolder!, null, null, edit.SourcePath);
                    else _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".avi", DeviceFolder!, null, null, null);
                    break;

                case MediaEditOutputKind.Background:
                    if (IsVideoPath(edit.SourcePath))
                    {
                        if (trimStart.HasValue || trimEnd.HasValue)
                            await VideoConverter.TrimConvertAsync(edit.SourcePath, edit.DestFolder, edit.DestBaseName, cropRect, MediaEditOutputKind.Background, trimStart ?? 0.0, trimEnd, progress);
                        else
                            await VideoConverter.ConvertAsync(edit.SourcePath, edit.DestFolder, edit.DestBaseName, cropRect, MediaEditOutputKind.Background, progress);
                        if (edit.IsTempFile) _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".avi", "Ani_bg", null, null, edit.SourcePath);
                        else _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".avi", "Ani_bg", null, null, null);
                    }
                    else
                    {
                        ConvertingProgress = 10;
                        var jpeg = await ImageHelpers.CropToJpegAsync(edit.SourcePath, cropRect);
                        ConvertingProgress = 60;
                        // A still background is written as a .avi too, so Background output always
                        // uses that extension.
                        var wallPath = Path.Combine(edit.DestFolder, edit.DestBaseName + ".avi");
                        if (File.Exists(wallPath)) File.Delete(wallPath);
                        VideoConverter.WriteImageAsAvi(jpeg, wallPath);
                        ConvertingProgress = 90;
                        _history.Add(edit.SourcePath, edit.SourceBookmark, edit.DestBaseName + ".avi", "Ani_bg", edit.OriginalData, edit.OriginalExtension);
                    }
                    break;
            }
            ConvertingProgress = 100;
            // The short pause lets the bar show 100 before IsConverting clears.
            await Task.Delay(100);
            ScheduleDeviceCleanup();
            _usb.NotifyStorageChanged();
            await LoadFilesAsync();
        }
        catch (Exception ex)
        {
            ImportError = ex.Message;
        }
        finally
        {
            IsConverting = false;
            // The early return above is outside this try, so Release only runs after a successful
            // acquire and the count never exceeds one.
            _convertSemaphore.Release();
        }
    }

    /// <summary>Streams bytes to disk in chunks, reporting a percentage between
    /// startPct and endPct as it goes.</summary>
    private static async Task WriteAllBytesWithProgressAsync(byte[] data, string path, int startPct, int endPct, IProgress<int> progress)
    {
        // With empty data the loop never runs. The file is created empty, nothing is reported, and
        // there is no division by zero.
        long total = data.Length;
        long written = 0;
        // FileMode.Create truncates any existing file. The 64 KiB buffer matches the chunk size
        // below.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        int offset = 0;
        while (offset < data.Length)
        {
            int count = Math.Min(65536, data.Length - offset);
            await fs.WriteAsync(data, offset, count);
            offset += count;
            written += count;
            progress.Report(startPct + (int)Math.Round((double)written / total * (endPct - startPct)));
        }
    }

    /// <summary>Re-edit an already-imported device file using its local original
    /// as the editing source when available. Probes the history store first,
    /// and if both the local original and the remembered source path are gone,
    /// asks the view to let the user locate the source.</summary>
    public async Task TriggerReEditAsync(MediaItemViewModel item)
    {
        if (item == null) return;
        if (string.IsNullOrEmpty(item.FileName)) return;
        var folder = DeviceFolder;
        if (folder == null || _usb.MountPoint == null) return;
        if (_history == null) return;

        var destFolder = Path.Combine(_usb.MountPoint, folder);
        var destBaseName = Path.GetFileNameWithoutExtension(item.FileName);
        ImportMedia? record;
        try { record = _history.Record(item.FileName, folder); }
        catch { record = null; }
        if (record == null)
        {
            // No provenance at all (file added to the device outside this app) —
            // the device copy itself is the only possible source.
            if (IsVideoPath(item.FilePath))
            {
                string temp;
                try
                {
                    var dir = Path.Combine(Path.GetTempPath(), "MELLEBEX_ReEdit");
                    Directory.CreateDirectory(dir);
                    // A GUID name keeps repeated re-edits of the same file from colliding in the
                    // temp folder.
                    temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + Path.GetExtension(item.FilePath));
                    File.Copy(item.FilePath, temp, overwrite: true);
                }
                catch (Exception ex) { ImportError = ex.Message; return; }
                PerformReEdit(temp, destFolder, destBaseName, isTempFile: true, sourceBookmark: null);
            }
            else
            {
                // Device images are used in place. CropToJpegAsync reads them into memory before
                // the output path is deleted and rewritten.
                PerformReEdit(item.FilePath, destFolder, destBaseName, isTempFile: false, sourceBookmark: null);
            }
            return;
        }
        var localOriginalPath = record.LocalOriginalPath;
        // The order of preference is local original, then resolved source path, then asking the
        // user.
        if (localOriginalPath != null && File.Exists(localOriginalPath))
        {
            PerformReEdit(localOriginalPath, destFolder, destBaseName, isTempFile: false, sourceBookmark: null);
            return;
        }
        var sourcePath = ImportHistoryStore.ResolvedSourcePath(record);
        if (sourcePath != null)
        {
            PerformReEdit(sourcePath, destFolder, destBaseName, isTempFile: false, sourceBookmark: null);
            return;
        }

        // Both the local original and the source path failed — ask the view
        // to let the user locate the source.
        PendingLocateRequest = new LocateSourceRequest
        {
            Record = record,
            DestFolder = destFolder,
            DestBaseName = destBaseName,
        };
        OnPropertyChanged(nameof(PendingLocateRequest));
        await Task.CompletedTask;
    }

    /// <summary>Called by the view once the user has picked a replacement source
    /// — finishes the re-edit that TriggerReEditAsync began.</summary>
    public void ResolveLocateRequest(string selectedPath)
    {
        if (PendingLocateRequest == null) return;
        var request = PendingLocateRequest;
        PendingLocateRequest = null;
        // A located file is always treated as a non-temp source.
        PerformReEdit(selectedPath, request.DestFolder, request.DestBaseName, isTempFile: false, sourceBookmark: null);
    }

    private void PerformReEdit(string sourcePath, string destFolder, string destBaseName, bool isTempFile, string? sourceBookmark)
    {
        string TitleFor(bool isVid)
        {
            if (Section == SidebarItem.Background)
                return GetLocalizedString("MediaEdit_BackgroundEditTitle", "BACKGROUND EDIT");
            return isVid 
                ? GetLocalizedString("MediaEdit_VideoEditTitle", "VIDEO EDIT") 
                : GetLocalizedString("MediaEdit_PhotoEditTitle", "PHOTO EDIT");
        }

        if (IsVideoPath(sourcePath))
        {
            var kind = Section == SidebarItem.Background
                ? MediaEditOutputKind.Background
                : MediaEditOutputKind.Video;
            _ = PerformReEditVideoAsync(
                sourcePath: sourcePath,
                destFolder: destFolder,
                destBaseName: destBaseName,
                isTempFile: isTempFile,
                sourceBookmark: sourceBookmark,
                title: TitleFor(true),
                outputKind: kind);
            return;
        }
        PendingMediaEdit = new MediaEditRequest
        {
            FrameImagePath = sourcePath,
            Title = TitleFor(false),
            SourcePath = sourcePath,
            SourceBookmark = sourceBookmark,
            IsTempFile = isTempFile,
            OutputKind = Section == SidebarItem.Background
                ? MediaEditOutputKind.Background
                : MediaEditOutputKind.Photo,
            DestFolder = destFolder,
            DestBaseName = destBaseName,
        };
        OnPropertyChanged(nameof(PendingMediaEdit));
    }

    private async Task PerformReEditVideoAsync(string sourcePath, string destFolder, string destBaseName, bool isTempFile, string? sourceBookmark, string title, MediaEditOutputKind outputKind = MediaEditOutputKind.Video)
    {
        // IsConverting also serves as the busy indicator while the first frame is extracted.
        IsConverting = true;
        var frame = await VideoHelpers.FirstFrameAsync(sourcePath);
        IsConverting = false;

        if (frame == null)
        {
            ImportError = GetLocalizedString("MediaBrowser_ErrorExtractFrame", "Could not extract a frame from the video.");
            return;
        }
        PendingMediaEdit = new MediaEditRequest
        {
            FrameImagePath = frame,
            Title = title,
            SourcePath = sourcePath,
            SourceBookmark = sourceBookmark,
            IsTempFile = isTempFile,
            OutputKind = outputKind,
            DestFolder = destFolder,
            DestBaseName = destBaseName,
        };
        OnPropertyChanged(nameof(PendingMediaEdit));
    }

    public LocateSourceRequest? PendingLocateRequest { get; private set; }

    // -------------------------------------------------------------------------
    // Crop-state persistence
    // -------------------------------------------------------------------------
    private static readonly CropStateStore _cropStates = CropStateStore.Shared;

    /// <summary>
    /// Crop state is keyed by base name and folder, so re-editing the same device file restores its
    /// previous crop.
    /// </summary>
    public void SaveCropState(string destBaseName, string folder, double userScale, double offsetX, double offsetY)
    {
        _cropStates.Save(destBaseName, folder, userScale, offsetX, offsetY);
    }

    public SavedCropState? GetCropState(string destBaseName, string folder)
    {
        return _cropStates.Load(destBaseName, folder);
    }

    /// <summary>Returns the path of the original source image before conversion,
    /// or null when no original is available.</summary>
    public string? GetOriginalPreviewPath(MediaItemViewModel item)
    {
        if (item == null || string.IsNullOrEmpty(item.FileName)) return null;
        var folder = DeviceFolder;
        if (folder == null) return null;

        ImportMedia? record = null;
        // Unlike IsEditable, a failing lookup here means no original is available.
        try { record = _history.Record(item.FileName, folder); }
        catch { return null; }
        // Without a record there is no original to show, even though the device copy could still
        // be edited.
        if (record == null) return null;

        string? localOriginalPath = record.LocalOriginalPath;
        if (localOriginalPath != null && File.Exists(localOriginalPath)) return localOriginalPath;

        var resolvedPath = ImportHistoryStore.ResolvedSourcePath(record);
        if (resolvedPath != null) return resolvedPath;

        return null;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------
    private void ScheduleDeviceCleanup()
    {
        _ = Task.Delay(1000).ContinueWith(_ =>
        {
            _usb.CleanDotFiles();
        });
    }

    /// <summary>
    /// The check ignores case. A path without an extension is never a video, and .avi counts as
    /// one.
    /// </summary>
    private static bool IsVideoPath(string path)
    {
        string[] exts = { ".mp4", ".mov", ".avi", ".mkv", ".m4v", ".wmv" };
        return exts.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    private string EditTitleFor(bool isVid)
    {
        if (Section == SidebarItem.Background)
            return GetLocalizedString("MediaEdit_BackgroundEditTitle", "BACKGROUND EDIT");
        return isVid 
            ? GetLocalizedString("MediaEdit_VideoEditTitle", "VIDEO EDIT") 
            : GetLocalizedString("MediaEdit_PhotoEditTitle", "PHOTO EDIT");
    }

}
