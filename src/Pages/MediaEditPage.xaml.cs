/*
 * Lets the user frame a still image inside a fixed circular window by panning and zooming, and,
 * for video and background outputs, pick a trim range on a playing preview. OnNavigatedTo takes a
 * (view model, request) pair, loads the frame image, starts the video, then queues a layout pass
 * that either restores saved crop state or fits the image to the circle. Pan, pinch, wheel and
 * button zoom all update one shared scale and offset, and each update is clamped so the circle
 * stays covered by the image. The trim handles are stored as pixel positions. RefreshTrimUI
 * converts them into trim seconds, and Seek, the playhead and playback limits all use those
 * seconds as bounds. Confirm turns the framing into a crop rectangle in image pixels, saves the
 * crop state, runs the view model's conversion with progress shown on the parent MainPage, and
 * navigates back.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Linq;
using System.Runtime;
using System.Text;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.ApplicationModel.Resources;
using MELLEBEX.Models;
using MELLEBEX.Services;
using MELLEBEX.Helpers;
using MELLEBEX.ViewModels;
using H.NotifyIcon;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.UI.Popups;
using Windows.UI.Core;
using System.Diagnostics.CodeAnalysis;
using Windows.Foundation.Metadata;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace MELLEBEX.Pages
{
    public sealed partial class MediaEditPage : Page
    {
        /// <summary>
        /// Supplies saved crop state and runs the conversion. It is set together with _request in
        /// OnNavigatedTo, and Confirm does nothing while either one is null.
        /// </summary>
        private ViewModels.MediaBrowserViewModel? _owner;
        private Models.MediaEditRequest? _request;
        private MainPage? _dashboard;
        /// <summary>
        /// Multiplier applied on top of the cover scale, which is the scale at which the image just
        /// fills the view. It is kept between MinUserScale() and 10.
        /// </summary>
        private double _userScale = 1.0;
        /// <summary>
        /// Shift of the image centre from the view centre, in view pixels. ClampOffset limits it so
        /// the circle never leaves the image.
        /// </summary>
        private double _offsetX, _offsetY;
        private double _dragBaseX, _dragBaseY;
        /// <summary>
        /// Scale at which the current pinch began. Cumulative.Scale is relative to the start of the
        /// gesture, so the new scale is this value times it.
        /// </summary>
        private double _pinchBase = 1.0;
        /// <summary>
        /// Natural pixel size of the frame image. It stays 0 until the image loads, and every
        /// layout method treats a zero width as not ready.
        /// </summary>
        private double _imgNatW, _imgNatH;
        private Size _viewSize = new Size(0, 0);
        /// <summary>
        /// _isUserInteracted decides whether a resize keeps the user's framing (only re-clamped) or
        /// refits the image from scratch.
        /// </summary>
        private bool _imageLoaded, _isTransformInitialized, _isVideoMode, _isUserInteracted;
        /// <summary>
        /// Trim bounds in seconds, null until RefreshTrimUI derives them from the handle positions
        /// once the duration is known. A null start counts as 0 and a null end counts as the full
        /// duration.
        /// </summary>
        private double? _trimStart, _trimEnd;
        /// <summary>
        /// Last playhead position drawn. The initial -1 lets the first position event through, and
        /// later changes under 0.02 s are skipped.
        /// </summary>
        private double _lastReportedPos = -1;
        /// <summary>
        /// While true, position events leave the playhead alone so they do not fight the user's
        /// drag.
        /// </summary>
        private bool _isDraggingPlayhead = false;
        /// <summary>
        /// Playhead x in trim-canvas coordinates during a drag. It is the hit area's left edge plus
        /// PlayheadCenterOffset.
        /// </summary>
        private double _playheadX = 0;
        private string _loadedVideoPath = string.Empty;
        private readonly ResourceLoader _resourceLoader = new();

        /// <summary>
        /// The wheel handler is attached here in code. The clip starts as an empty rectangle and is
        /// sized to the view once CaptureViewSize or TryInitializeTransform runs.
        /// </summary>
        public MediaEditPage()
        {
            InitializeComponent();
            ImageArea.Clip = new RectangleGeometry();
            ImageArea.PointerWheelChanged += ImageArea_PointerWheelChanged;
        }

        /// <summary>
        /// Returns the fallback when the resource is missing or its text is empty.
        /// </summary>
        private string GetLocalizedString(string key, string fallback = "")
        {
            string val = _resourceLoader.GetString(key);
            return string.IsNullOrEmpty(val) ? fallback : val;
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The navigation parameter must be exactly this tuple. Anything else sends the page
            // straight back.
            if (e.Parameter is not (MediaBrowserViewModel owner, MediaEditRequest request)) { Frame.GoBack(); return; }
            _owner = owner; _request = request;
            _dashboard = FindParentDashboard();
            _dashboard?.HideSyncDoneToast();
            var backStack = Frame.BackStack;
            // The last back-stack entry is the page this one was opened from. If that page's type
            // name contains "Background" (case-insensitive), the localized background title is
            // shown instead of the request's title.
            if (backStack != null && backStack.Count > 0 && backStack[backStack.Count - 1].SourcePageType.Name.Contains("Background", System.StringComparison.OrdinalIgnoreCase))
                TxtTitle.Text = GetLocalizedString("MediaEdit_BackgroundEditTitle", "BACKGROUND EDIT");
            else
                TxtTitle.Text = request.Title;
            // Video mode needs both a Video or Background output kind and a non-empty source path.
            // Otherwise only the image is edited and the trim panel stays hidden.
            _isVideoMode = (request.OutputKind == MediaEditOutputKind.Video || request.OutputKind == MediaEditOutputKind.Background) && !string.IsNullOrEmpty(request.SourcePath);
            PanelTrim.Visibility = _isVideoMode ? Visibility.Visible : Visibility.Collapsed;
            // The image is awaited first so its natural size is known. The layout pass runs at low
            // priority so the page has been measured by then. If ImageArea still has no size,
            // ImageArea_SizeChanged retries later.
            await LoadImageAsync(request.FrameImagePath);
            if (_isVideoMode) SetupVideo(request.SourcePath);
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, InitialLayout);
            // Picks the sidebar entry to highlight while navigation is disabled. OnNavigatedFrom
            // turns navigation back on.
            var activeItem = request.OutputKind switch
            {
                MediaEditOutputKind.Video => SidebarItem.Videos,
                MediaEditOutputKind.Background => SidebarItem.Background,
                _ => SidebarItem.Photos // 照片或其他情况
            };
            _dashboard?.SetNavEnabled(false, activeItem);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Runs on every way out (Confirm, Cancel, Escape), so the preview stops whenever the
            // page is left.
            ReleaseMediaPlayer();
            // 离开编辑页时强制恢复侧边栏交互
            _dashboard?.SetNavEnabled(true);
        }

        /// <summary>
        /// Pauses the player, detaches its source and the player from the element, then disposes
        /// it. With no player attached it returns at once, so a second call does nothing.
        /// </summary>
        private void ReleaseMediaPlayer()
        {
            MediaPlayer? oldPlayer = VideoSource.MediaPlayer;
            if (oldPlayer == null) return;

            // 1. 停止播放
            oldPlayer.Pause();

            // 2. 断开与控件的连接
            VideoSource.Source = null;      // 解除媒体源引用
            VideoSource.SetMediaPlayer(null);  // 解除播放器引用

            // 3. 彻底释放播放器资源
            oldPlayer.Dispose();
        }

        /// <summary>
        /// Runs from the low-priority queue in OnNavigatedTo, after layout has given ImageArea an
        /// actual size.
        /// </summary>
        private void InitialLayout() { CaptureViewSize(); TryInitializeTransform(); }

        /// <summary>
        /// Runs its body at most once, and only after the image is loaded, has a natural width and
        /// the view has been measured. Saved crop state is looked up by destination base name and
        /// folder. A saved scale above 0 is restored and counts as user interaction, so resizes
        /// keep it. Otherwise the image is fitted to the circle.
        /// </summary>
        private void TryInitializeTransform()
        {
            if (_isTransformInitialized || !_imageLoaded || _viewSize.Width <= 0 || _imgNatW <= 0) return;
            _isTransformInitialized = true;
            if (ImageArea.Clip is RectangleGeometry clip) clip.Rect = new Windows.Foundation.Rect(0, 0, _viewSize.Width, _viewSize.Height);
            var saved = _request != null && _owner != null ? _owner.GetCropState(_request.DestBaseName, _request.DestFolder) : null;
            if (saved != null && saved.UserScale > 0) { RestoreTransform(saved.UserScale, saved.OffsetX, saved.OffsetY); _isUserInteracted = true; }
            else { ResetTransform(); _isUserInteracted = false; }
            DrawOverlay();
        }

        private void RestoreTransform(double scale, double ox, double oy)
        {
            // The saved scale and offsets are re-clamped against the current view, whose size may
            // differ from the one they were saved with.
            _userScale = Math.Max(MinUserScale(), Math.Min(10, scale));
            _pinchBase = _userScale;
            var clamped = ClampOffset(ox, oy, _userScale);
            _offsetX = clamped.x; _offsetY = clamped.y; _dragBaseX = _offsetX; _dragBaseY = _offsetY;
            ApplyTransform();
        }

        /// <summary>
        /// Decodes the file into a BitmapImage through StorageFile. An empty path or any failure
        /// leaves _imageLoaded false. The transform then never initializes and Confirm gets the 1×1
        /// fallback rectangle.
        /// </summary>
        private async Task LoadImageAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var bmp = new BitmapImage();
                using var stream = await file.OpenReadAsync();
                await bmp.SetSourceAsync(stream);
                _imgNatW = bmp.PixelWidth > 0 ? bmp.PixelWidth : 0;
                _imgNatH = bmp.PixelHeight > 0 ? bmp.PixelHeight : 0;
                _imageLoaded = true;
                ImgSource.Source = bmp;
            }
            catch { }
        }

        // ========== 视频播放与跳转 ==========
        private void SetupVideo(string path)
        {
            // The player autoplays, so the pause icon is shown from the start. MediaPlayer events
            // are marshalled to the UI thread through DispatcherQueue. Each handler checks that
            // its player or session is still the attached one, so events from a released player
            // are ignored. Any exception here leaves the page showing only the image.
            try {
                VideoSource.Visibility = Visibility.Visible;
                BtnPlayPause.Visibility = Visibility.Visible;
                _loadedVideoPath = path;
                _lastReportedPos = -1;
                ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
                var player = new Windows.Media.Playback.MediaPlayer { AutoPlay = true };
                // new Uri(path) needs an absolute path. A path it cannot parse throws into the
                // catch below.
                player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path));
                // The natural duration is known only once media opens. RefreshTrimUI converts
                // handle pixels to seconds only when the duration is above 0, so it runs again at
                // that point.
                player.MediaOpened += (p, _) => DispatcherQueue.TryEnqueue(RefreshTrimUI);
                player.PlaybackSession.PositionChanged += (session, _) => DispatcherQueue.TryEnqueue(() => OnPositionChanged(session));
                player.MediaEnded += (p, _) => DispatcherQueue.TryEnqueue(() => {
                    if (VideoSource.MediaPlayer != p) return;
                    ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png"));
                });
                VideoSource.SetMediaPlayer(player);
            } catch { }
        }

        /// <summary>
        /// Keeps playback inside the trim range and moves the playhead. Example: with the trim end
        /// at 8.0, a position of 7.96 is at least 7.95, so a playing video is paused, set to 8 and
        /// shows the play icon. With the trim start at 2.0, a position of 1.0 is sent to 2. The
        /// icon is replaced only when it differs from the current playback state.
        /// </summary>
        private void OnPositionChanged(MediaPlaybackSession session)
        {
            if (_isDraggingPlayhead) return;
            if (VideoSource.MediaPlayer?.PlaybackSession != session) return;
            var pos = session.Position.TotalSeconds;
            var min = GetTrimMinSeconds();
            var max = GetTrimMaxSeconds();
            if (max > 0 && pos >= max - 0.05)
            {
                if (session.PlaybackState == MediaPlaybackState.Playing) DispatcherQueue.TryEnqueue(() => { VideoSource.MediaPlayer?.Pause(); Seek(max); ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png")); });
                pos = max;
            }
            else if (pos < min - 0.05) { Seek(min); pos = min; }
            // Ignores changes smaller than 0.02 s, so frequent position events cause few layout
            // updates.
            if (Math.Abs(pos - _lastReportedPos) < 0.02) return;
            _lastReportedPos = pos;
            UpdatePlayheadPosition(pos);
            var targetUri = session.PlaybackState == MediaPlaybackState.Playing ? "ms-appx:///Assets/pause_normal.png" : "ms-appx:///Assets/play_normal.png";
            if (ImgPlayPause.Source is Microsoft.UI.Xaml.Media.Imaging.BitmapImage bi && bi.UriSource?.ToString() == new Uri(targetUri).ToString()) return;
            ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(targetUri));
        }

        /// <summary>
        /// Clamps a target time to the trim range and the duration. Example: duration 10, trim
        /// start 2, no trim end gives max 10, so Seek(12) lands at 10. If the trim end is below the
        /// start, max collapses to the start. With no duration and no trim, min and max are both 0,
        /// so every seek lands at 0.
        /// </summary>
        private void Seek(double seconds)
        {
            var session = VideoSource.MediaPlayer?.PlaybackSession;
            if (session == null) return;
            var dur = session.NaturalDuration.TotalSeconds;
            var min = GetTrimMinSeconds();
            var max = GetTrimMaxSeconds();
            if (dur > 0 && max <= 0) max = dur;
            if (max > 0 && max < min) max = min;
            double clamped = Math.Clamp(seconds, min, max > 0 ? max : dur);
            session.Position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(clamped, dur > 0 ? dur : clamped)));
        }

        /// <summary>
        /// Pressing play at the end of the range restarts from the trim start. Example: range 2–8
        /// at 7.95 is within 0.1 s of the end, so playback seeks to 2 and then plays. A position
        /// before the start is sent there as well.
        /// </summary>
        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (!_isVideoMode) return;
            var player = VideoSource.MediaPlayer; var session = player?.PlaybackSession;
            if (player == null || session == null) return;
            if (session.PlaybackState == MediaPlaybackState.Playing) { player.Pause(); ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png")); }
            else {
                var dur = session.NaturalDuration.TotalSeconds;
                var end = _trimEnd ?? dur;
                var start = _trimStart ?? 0;
                if (session.Position.TotalSeconds >= end - 0.1 || session.Position.TotalSeconds < start) Seek(start);
                player.Play(); ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
            }
        }

        // ==================== 视频关键帧裁剪控制 ====================

        private const double HandleW = 18;
        /// <summary>
        /// Width of the playhead line. Handle bounds keep at least this gap so the line fits
        /// between the handles.
        /// </summary>
        private const double PlayheadLineW = 3;
        /// <summary>
        /// Horizontal distance between PlayheadHitArea's left edge and the point tracked as the
        /// playhead x.
        /// </summary>
        private const double PlayheadCenterOffset = 11;

        /// <summary>
        /// DrawWaveform centres its height profile on bar 30, the middle of these 60 bars.
        /// </summary>
        private const int WaveformBarCount = 60;
        /// <summary>
        /// Handle positions are the left edges of each handle on the trim canvas. The selection
        /// runs from the start handle's right edge to the end handle's left edge. The track minus
        /// both handle widths maps linearly onto the whole duration.
        /// </summary>
        private double _trimTrackWidth = 0;
        private double _handleStartX = 0;
        private double _handleEndX = 0;
        /// <summary>
        /// Set on the first usable width, which places the handles at the two ends of the track.
        /// </summary>
        private bool _trimLayoutReady = false;
        private bool _isDraggingHandle = false;
        /// <summary>
        /// Shared by handle drags and playhead drags, so playback resumes only if it was running
        /// when the drag began.
        /// </summary>
        private bool _wasPlayingBeforeDrag = false;

        /// <summary>
        /// Widths no greater than two handles (36) are ignored. After the first sizing, the handles
        /// are rebuilt from the trim seconds so the range survives a resize. Example: width 400
        /// gives content 364. With duration 20 and trim 5–15, the start handle goes to 0.25·364 =
        /// 91 and the end handle to 18 + 0.75·364 = 291. RefreshTrimUI maps those back to 5 and 15.
        /// </summary>
        private void TrimContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _trimTrackWidth = e.NewSize.Width;
            if (_trimTrackWidth <= (HandleW * 2))
                return;

            if (!_trimLayoutReady)
            {
                _trimLayoutReady = true;
                _handleStartX = 0;
                _handleEndX = _trimTrackWidth - HandleW;
            }
            else
            {
                double total = VideoSource.MediaPlayer?.PlaybackSession?.NaturalDuration.TotalSeconds ?? 0;
                if (total > 0)
                {
                    double contentWidth = _trimTrackWidth - HandleW * 2;
                    double startFrac = _trimStart.HasValue ? _trimStart.Value / total : 0;
                    double endFrac = _trimEnd.HasValue ? _trimEnd.Value / total : 1.0;
                    _handleStartX = startFrac * contentWidth;
                    _handleEndX = HandleW + endFrac * contentWidth;
                }
            }

            RefreshTrimUI();
            DrawWaveform();
        }

        /// <summary>
        /// The first delta of a gesture starts the drag and pauses playback. After the clamp,
        /// RefreshTrimUI rewrites _trimStart, and the seek shows the frame at the new start.
        /// </summary>
        private void HandleStart_ManipulationDelta(object? sender, ManipulationDeltaRoutedEventArgs e)
        {
            if (!_isDraggingHandle)
                BeginHandleDrag();

            double newX = _handleStartX + e.Delta.Translation.X;
            // The gap of a handle plus the playhead line keeps the start handle left of the end
            // handle, so the trim start stays below the trim end. A narrower track maps the handles
            // closer than that gap, so the bound is kept at 0 or above: Math.Clamp throws when the
            // minimum exceeds the maximum.
            double maxX = _handleEndX - (HandleW + PlayheadLineW);
            _handleStartX = Math.Clamp(newX, 0, Math.Max(0, maxX));

            RefreshTrimUI();
            ShowTrimTooltip(true);
            if (_trimStart.HasValue)
                Seek(_trimStart.Value);

            e.Handled = true;
        }

        private void HandleStart_ManipulationCompleted(object? sender, ManipulationCompletedRoutedEventArgs e)
        {
            EndHandleDrag();
            // Playback resumes first, then the playhead is placed on the new trim start.
            SyncPlayheadToTrim(isStartHandleDrag: true, isEndHandleDrag: false);
            HideTrimTooltip();
        }

        /// <summary>
        /// Mirrors the start handle. The seek previews the frame at the new trim end.
        /// </summary>
        private void HandleEnd_ManipulationDelta(object? sender, ManipulationDeltaRoutedEventArgs e)
        {
            if (!_isDraggingHandle)
                BeginHandleDrag();

            double newX = _handleEndX + e.Delta.Translation.X;
            // Keeps the end handle strictly right of the start handle and inside the track; after
            // a narrowing resize the track end wins, so Math.Clamp's bounds stay ordered.
            double minX = _handleStartX + HandleW + PlayheadLineW;
            double maxX = _trimTrackWidth - HandleW;
            _handleEndX = Math.Clamp(newX, Math.Min(minX, maxX), maxX);

            RefreshTrimUI();
            ShowTrimTooltip(false);
            if (_trimEnd.HasValue)
                Seek(_trimEnd.Value);

            e.Handled = true;
        }

        private void HandleEnd_ManipulationCompleted(object? sender, ManipulationCompletedRoutedEventArgs e)
        {
            EndHandleDrag();
            // Places the playhead on the new trim end after the drag.
            SyncPlayheadToTrim(isStartHandleDrag: false, isEndHandleDrag: true);
            HideTrimTooltip();
        }

        /// <summary>
        /// Hides the playhead while a handle moves, and pauses playback, remembering whether it was
        /// playing.
        /// </summary>
        private void BeginHandleDrag()
        {
            _isDraggingHandle = true;
            SetPlayheadVisible(false);
            var player = VideoSource.MediaPlayer;
            _wasPlayingBeforeDrag = player?.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;
            if (_wasPlayingBeforeDrag)
                player?.Pause();
        }

        /// <summary>
        /// Restores the playhead and resumes playback only if it was playing before the drag.
        /// </summary>
        private void EndHandleDrag()
        {
            _isDraggingHandle = false;
            SetPlayheadVisible(true);
            if (_wasPlayingBeforeDrag)
            {
                VideoSource.MediaPlayer?.Play();
                ImgPlayPause.Source = new BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
            }
        }
        private void SetPlayheadVisible(bool visible)
        {
            PlayheadCanvas.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Trim bounds with defaults applied. The max is 0 while the duration is unknown and no
        /// trim end exists.
        /// </summary>
        private double GetTrimMinSeconds() => _trimStart ?? 0;
        private double GetTrimMaxSeconds()
        {
            var dur = VideoSource.MediaPlayer?.PlaybackSession?.NaturalDuration.TotalSeconds ?? 0;
            return _trimEnd ?? dur;
        }
        /// <summary>
        /// After a handle drag, the playhead sits on the boundary that moved. Otherwise it follows
        /// the current playback position, clamped into the trim range. It does nothing during a
        /// playhead drag or before the track has a width.
        /// </summary>
        private void SyncPlayheadToTrim(bool isStartHandleDrag = false, bool isEndHandleDrag = false)
        {
            if (_isDraggingPlayhead || _trimTrackWidth <= 0)
                return;
            double pos;
            if (isStartHandleDrag && _trimStart.HasValue)
                pos = _trimStart.Value;
            else if (isEndHandleDrag && _trimEnd.HasValue)
                pos = _trimEnd.Value;
            else
            {
                var session = VideoSource.MediaPlayer?.PlaybackSession;
                if (session == null) return;
                pos = session.Position.TotalSeconds;
            }
            var min = GetTrimMinSeconds();
            var max = GetTrimMaxSeconds();
            pos = Math.Clamp(pos, min, max);
            UpdatePlayheadPosition(pos);
        }

        private void Playhead_ManipulationStarted(object? sender, ManipulationStartedRoutedEventArgs e)
        {
            _isDraggingPlayhead = true;
            var player = VideoSource.MediaPlayer;
            _wasPlayingBeforeDrag = player?.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;
            if (_wasPlayingBeforeDrag)
                player?.Pause();
            // Canvas.GetLeft returns NaN if the hit area was never positioned, and that case is
            // treated as 0.
            double left = Microsoft.UI.Xaml.Controls.Canvas.GetLeft(PlayheadHitArea);
            if (double.IsNaN(left))
                left = 0;
            _playheadX = left + PlayheadCenterOffset;
        }

        private void Playhead_ManipulationDelta(object? sender, ManipulationDeltaRoutedEventArgs e)
        {
            if (!_isDraggingPlayhead) return;

            // The playhead moves only between the inner edges of the two handles, and that span
            // maps linearly onto the trim range. A narrowing resize can bring the handles closer
            // than the 3 px line; the span is then empty rather than reversed.
            var minX = _handleStartX + HandleW;
            var maxX = Math.Max(minX, _handleEndX - PlayheadLineW);
            _playheadX = Math.Clamp(_playheadX + e.Delta.Translation.X, minX, maxX);

            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(PlayheadHitArea, _playheadX - PlayheadCenterOffset);

            // Example: start handle at 91 gives minX 109, end handle at 291 gives maxX 288, a span
            // of 179. With trim 5–15, a playhead at 198.5 is fraction 0.5, so it seeks to 10 s.
            var minSec = GetTrimMinSeconds();
            var maxSec = GetTrimMaxSeconds();
            var contentW = maxX - minX;
            if (contentW > 0 && maxSec - minSec > 0)
            {
                var frac = (_playheadX - minX) / contentW;
                var sec = minSec + frac * (maxSec - minSec);
                Seek(sec);
            }

            e.Handled = true;
        }

        private void Playhead_ManipulationCompleted(object? sender, ManipulationCompletedRoutedEventArgs e)
        {
            // The flag is cleared first because SyncPlayheadToTrim returns while it is set.
            _isDraggingPlayhead = false;
            SyncPlayheadToTrim();
            if (_wasPlayingBeforeDrag)
            {
                VideoSource.MediaPlayer?.Play();
                ImgPlayPause.Source = new BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
            }
        }

        /// <summary>
        /// Shows the start or end time above the track. The start label sits 4 px right of the
        /// start handle's inner edge but no further than 48 px from the track end. The end label
        /// sits 52 px left of the end handle but not past 0.
        /// </summary>
        private void ShowTrimTooltip(bool isStart)
        {
            double secs = isStart
                ? (_trimStart ?? 0)
                : (_trimEnd ?? VideoSource.MediaPlayer?.PlaybackSession?.NaturalDuration.TotalSeconds ?? 0);
            TrimTooltipText.Text = FormatTime(secs);
            TrimTooltip.Visibility = Visibility.Visible;
            double leftMargin = isStart ? Math.Min(_handleStartX + HandleW + 4, _trimTrackWidth - 48) : Math.Max(_handleEndX - 48 - 4, 0);
            TrimTooltip.Margin = new Thickness(leftMargin, -24, 0, 0);
        }

        private void HideTrimTooltip()
        {
            TrimTooltip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Inverse of the playhead drag mapping: seconds in the trim range become an x between the
        /// handles' inner edges. Example: 10 s in 5–15 with handles at 91 and 291 gives x 198.5. It
        /// does nothing while the duration is unknown or the user is dragging.
        /// </summary>
        private void UpdatePlayheadPosition(double posSeconds)
        {
            if (_trimTrackWidth <= 0 || _isDraggingPlayhead)
                return;
            var total = VideoSource.MediaPlayer?.PlaybackSession?.NaturalDuration.TotalSeconds ?? 0;
            if (total <= 0)
                return;
            var minSec = GetTrimMinSeconds();
            var maxSec = GetTrimMaxSeconds();
            posSeconds = Math.Clamp(posSeconds, minSec, maxSec > 0 ? maxSec : total);

            var contentW = maxSec - minSec;
            var frac = contentW > 0 ? (posSeconds - minSec) / contentW : 0;
            double minX = _handleStartX + HandleW;
            double maxX = _handleEndX - PlayheadLineW;
            double playheadX = minX + frac * (maxX - minX);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(PlayheadHitArea, playheadX - PlayheadCenterOffset);
        }

        /// <summary>
        /// Positions both handles and rebuilds the overlay: dark masks outside the selection and 3
        /// px bars along its top and bottom. When the duration is known, it is where handle pixels
        /// are written back as _trimStart and _trimEnd seconds. Drag handlers call it before Seek
        /// so the seek uses the new bounds.
        /// </summary>
        private void RefreshTrimUI()
        {
            if (_trimTrackWidth <= 0) return;

            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(HandleStart, _handleStartX);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(HandleEnd, _handleEndX);

            double selStart = _handleStartX + HandleW;
            double selEnd = _handleEndX;
            double selW = Math.Max(0, selEnd - selStart);
            const double trackH = 52;

            // Every call clears and redraws the overlay, so rectangles never pile up across calls.
            TrimOverlayCanvas.Children.Clear();

            var maskBrush = new SolidColorBrush(ColorHelper.FromArgb(176, 0, 0, 0));
            var yellowBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 140, 0));

            AddTrimRect(0, 0, selStart, trackH, maskBrush);
            // The right mask starts past the end handle's width and runs to the track end.
            AddTrimRect(selEnd + HandleW, 0, _trimTrackWidth - selEnd - HandleW, trackH, maskBrush);
            AddTrimRect(selStart, 0, selW, 3, yellowBrush);
            AddTrimRect(selStart, trackH - 3, selW, 3, yellowBrush);

            var total = VideoSource.MediaPlayer?.PlaybackSession?.NaturalDuration.TotalSeconds ?? 0;
            if (total > 0)
            {
                double contentWidth = _trimTrackWidth - HandleW * 2;
                if (contentWidth > 0)
                {
                    double startFrac = _handleStartX / contentWidth;
                    double endFrac = (_handleEndX - HandleW) / contentWidth;
                    // Max and Min keep the seconds inside 0..total even when handle pixels fall
                    // outside the content width.
                    _trimStart = Math.Max(0, startFrac * total);
                    _trimEnd = Math.Min(total, endFrac * total);
                    UpdateTrimTimeLabels(total);
                }
            }
        }

        /// <summary>
        /// Skips rectangles with zero or negative size, for example the right mask when the end
        /// handle touches the track end.
        /// </summary>
        private void AddTrimRect(double x, double y, double w, double h, Microsoft.UI.Xaml.Media.Brush brush)
        {
            if (w <= 0 || h <= 0) return;
            var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, Fill = brush };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, x);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, y);
            TrimOverlayCanvas.Children.Add(rect);
        }

        // ========== 画布交互与视觉蒙版部分 ==========
        private void ImageArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Updates the view size. If the transform was never initialized, it tries now, which
            // covers a measure that arrives after InitialLayout. Without user interaction the
            // image is refitted to the new circle. Otherwise the scale is kept and the offsets are
            // re-clamped, because the circle size and the offset limits follow the view.
            CaptureViewSize();
            if (!_isTransformInitialized) { TryInitializeTransform(); return; }
            if (!_imageLoaded || _viewSize.Width <= 0 || _imgNatW <= 0) return;
            if (!_isUserInteracted) { ResetTransform(); DrawOverlay(); return; }
            var clamped = ClampOffset(_offsetX, _offsetY, _userScale);
            _offsetX = clamped.x; _offsetY = clamped.y; _dragBaseX = _offsetX; _dragBaseY = _offsetY;
            DrawOverlay(); ApplyTransform();
        }

        /// <summary>
        /// Zero sizes are ignored, so the last measured size and clip remain in use.
        /// </summary>
        private void CaptureViewSize()
        {
            double w = ImageArea.ActualWidth, h = ImageArea.ActualHeight;
            if (w > 0 && h > 0) { _viewSize = new Size(w, h); if (ImageArea.Clip is RectangleGeometry c) c.Rect = new Windows.Foundation.Rect(0, 0, w, h); }
        }

        /// <summary>
        /// Draws the crop circle at 78% of the shorter view side, centred, with four mask
        /// rectangles around its bounding square. Example: an 800×600 view gives a 468 circle at
        /// (166, 66), masks 800×66 above and below, and 166×468 on each side.
        /// </summary>
        private void DrawOverlay()
        {
            OverlayCanvas.Children.Clear();
            double vW = _viewSize.Width, vH = _viewSize.Height; if (vW <= 0 || vH <= 0) return;
            double circleSize = Math.Min(vW, vH) * 0.78; double circleX = (vW - circleSize) / 2; double circleY = (vH - circleSize) / 2;
            OverlayCanvas.Width = vW;
            OverlayCanvas.Height = vH;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(OverlayCanvas, 0);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(OverlayCanvas, 0);

            var maskBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(140, 0, 0, 0));
            void AddRect(double x, double y, double w, double h) { if (w <= 0 || h <= 0) return; var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, Fill = maskBrush }; Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, x); Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, y); OverlayCanvas.Children.Add(rect); }
            AddRect(0, 0, vW, circleY); AddRect(0, circleY + circleSize, vW, vH - circleY - circleSize); AddRect(0, circleY, circleX, circleSize); AddRect(circleX + circleSize, circleY, vW - circleX - circleSize, circleSize);
            var ring = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = circleSize, Height = circleSize, Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(255, 255, 140, 0)), StrokeThickness = 3.0, Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ring, circleX); Microsoft.UI.Xaml.Controls.Canvas.SetTop(ring, circleY); OverlayCanvas.Children.Add(ring);
        }

        /// <summary>
        /// Smallest scale at which the image's shorter side still spans the circle. Example: view
        /// 800×600 and image 1600×900 give cover scale max(0.5, 0.667) = 0.667 and circle 468. The
        /// shorter side shows at 600, so the minimum is 0.78. Before measurement it returns 0.1.
        /// </summary>
        private double MinUserScale() { if (_viewSize.Width <= 0 || _imgNatW <= 0) return 0.1; double circleSize = Math.Min(_viewSize.Width, _viewSize.Height) * 0.78; double uniformScale = Math.Max(_viewSize.Width / _imgNatW, _viewSize.Height / _imgNatH); return circleSize / (Math.Min(_imgNatW, _imgNatH) * uniformScale); }

        /// <summary>
        /// The offset on each axis may reach half the displayed image size minus half the circle,
        /// so the circle stays inside the image. Example: a 1067×600 display with circle 468 allows
        /// about ±299 horizontally and ±66 vertically. Offsets pass through unchanged before
        /// measurement.
        /// </summary>
        private (double x, double y) ClampOffset(double ox, double oy, double scale)
        {
            if (_viewSize.Width <= 0 || _imgNatW <= 0) return (ox, oy);
            double vW = _viewSize.Width, vH = _viewSize.Height; double circleSize = Math.Min(vW, vH) * 0.78;
            double uniformScale = Math.Max(vW / _imgNatW, vH / _imgNatH) * scale;
            double maxX = Math.Max(0, _imgNatW * uniformScale / 2 - circleSize / 2), maxY = Math.Max(0, _imgNatH * uniformScale / 2 - circleSize / 2);
            return (Math.Clamp(ox, -maxX, maxX), Math.Clamp(oy, -maxY, maxY));
        }

        /// <summary>
        /// Sizes the image to cover scale times user scale and centres it plus the offset. In video
        /// mode the video element gets the same geometry, so it covers the still frame exactly.
        /// </summary>
        private void ApplyTransform()
        {
            if (_viewSize.Width <= 0 || _imgNatW <= 0) return;
            double uniformScale = Math.Max(_viewSize.Width / _imgNatW, _viewSize.Height / _imgNatH) * _userScale;
            double imgPixW = _imgNatW * uniformScale, imgPixH = _imgNatH * uniformScale;
            double imgLeft = (_viewSize.Width - imgPixW) / 2 + _offsetX, imgTop = (_viewSize.Height - imgPixH) / 2 + _offsetY;
            ImgSource.Width = imgPixW;
            ImgSource.Height = imgPixH;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ImgSource, imgLeft);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(ImgSource, imgTop);
            if (_isVideoMode)
            {
                VideoSource.Width = imgPixW;
                VideoSource.Height = imgPixH;
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(VideoSource, imgLeft);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(VideoSource, imgTop);
            }
        }

        /// <summary>
        /// Sets the minimum scale with the image centred, and clears user interaction so later
        /// resizes refit.
        /// </summary>
        private void ResetTransform() { _isUserInteracted = false; _userScale = MinUserScale(); _pinchBase = _userScale; _offsetX = 0; _offsetY = 0; _dragBaseX = 0; _dragBaseY = 0; ApplyTransform(); }
        private void ImageArea_ManipulationDelta(object? sender, ManipulationDeltaRoutedEventArgs e)
        {
            _isUserInteracted = true;
            // Scaling the offsets by the same ratio as the scale keeps the same image point under
            // the view centre. The small thresholds ignore jitter in the pinch and pan deltas.
            if (Math.Abs(e.Delta.Scale - 1.0) > 0.0005) { double newScale = Math.Clamp(_pinchBase * e.Cumulative.Scale, MinUserScale(), 10); double ratio = newScale / _userScale; var clampedOff = ClampOffset(_offsetX * ratio, _offsetY * ratio, newScale); _offsetX = clampedOff.x; _offsetY = clampedOff.y; _dragBaseX = _offsetX; _dragBaseY = _offsetY; _userScale = newScale; }
            if (Math.Abs(e.Delta.Translation.X) > 0.001 || Math.Abs(e.Delta.Translation.Y) > 0.001) { var newOff = ClampOffset(_offsetX + e.Delta.Translation.X, _offsetY + e.Delta.Translation.Y, _userScale); _offsetX = newOff.x; _offsetY = newOff.y; }
            ApplyTransform(); e.Handled = true;
        }
        /// <summary>
        /// Stores the final scale as the base for the next pinch.
        /// </summary>
        private void ImageArea_ManipulationCompleted(object? sender, ManipulationCompletedRoutedEventArgs e) { _dragBaseX = _offsetX; _dragBaseY = _offsetY; _pinchBase = _userScale; }
        /// <summary>
        /// Only the sign of the wheel delta is used: each event zooms by 1.15 or 1/1.15.
        /// </summary>
        private void ImageArea_PointerWheelChanged(object sender, PointerRoutedEventArgs e) { _isUserInteracted = true; int delta = e.GetCurrentPoint(ImageArea).Properties.MouseWheelDelta; if (delta == 0) return; ZoomBy(delta > 0 ? 1.15 : 1.0 / 1.15); e.Handled = true; }
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e) { _isUserInteracted = true; ZoomBy(1.15); }
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e) { _isUserInteracted = true; ZoomBy(1.0 / 1.15); }
        private void BtnReset_Click(object sender, RoutedEventArgs e) { ResetTransform(); }
        /// <summary>
        /// Same centre-preserving zoom as the pinch. Example: scale 1 with offset (100, 0) and
        /// factor 1.15 becomes scale 1.15 with offset (115, 0), then clamped. It also sets
        /// _pinchBase so the next pinch starts from this scale.
        /// </summary>
        private void ZoomBy(double factor) { double newScale = Math.Clamp(_userScale * factor, MinUserScale(), 10); double ratio = newScale / _userScale; var clamped = ClampOffset(_offsetX * ratio, _offsetY * ratio, newScale); _offsetX = clamped.x; _offsetY = clamped.y; _dragBaseX = _offsetX; _dragBaseY = _offsetY; _userScale = newScale; _pinchBase = newScale; ApplyTransform(); }

        // ==================== 确认输出调用挂载 ====================

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The crop rectangle is taken from the current framing before anything else. The crop
            // state is saved so reopening the same destination restores it. Disabling Cancel also
            // blocks Escape. The progress subscription is removed in finally, and the page goes
            // back when the conversion returns.
            if (_owner == null || _request == null) return;
            VideoSource.MediaPlayer?.Pause(); var cropRect = ComputeCropRect();
            // Locals capture the request and owner at click time for the progress handler and the
            // awaited call.
            var request = _request;
            var owner = _owner;

            BtnConfirm.IsEnabled = false;
            BtnCancel.IsEnabled = false;

            owner.SaveCropState(request.DestBaseName, request.DestFolder,
                _userScale, _offsetX, _offsetY);

            var dashboard = FindParentDashboard();
            dashboard?.HideSyncDoneToast();

            string converting = string.Format(GetLocalizedString("ConvertingProgressLabel_Text", "Converting... {0}%"), 0);
            dashboard?.ShowConvertingOverlay(converting);

            // A named local function, so the very same delegate can be unsubscribed in finally. It
            // forwards only ConvertingProgress changes to the dashboard overlay.
            void OnProgressChanged(object? s, System.ComponentModel.PropertyChangedEventArgs ev)
            {
                if (ev.PropertyName == "ConvertingProgress")
                    dashboard?.UpdateConvertingProgress(owner.ConvertingProgress);
            }
            bool succeeded = false;
            owner.PropertyChanged += OnProgressChanged;
            try
            {
                await owner.ConfirmMediaEditAsync(request, cropRect, _trimStart, _trimEnd);
                // The view model reports a failed conversion in ImportError instead of throwing.
                succeeded = owner.ImportError == null;
            }
            finally
            {
                owner.PropertyChanged -= OnProgressChanged;
                dashboard?.HideConvertingOverlay();
            }
            // The done notice appears only when the conversion finished without an error.
            if (succeeded) dashboard?.ShowSyncDoneToast();

            Frame.GoBack();
        }

        /// <summary>
        /// Walks up from the logical Parent through visual-tree parents. It returns null when the
        /// page is not hosted under a MainPage.
        /// </summary>
        private MainPage? FindParentDashboard()
        {
            DependencyObject? parent = this.Parent;
            while (parent != null)
            {
                if (parent is MainPage page)
                    return page;
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Leaves without saving crop state. OnNavigatedFrom still releases the player and
        /// re-enables the sidebar.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Frame.GoBack();

        private void Page_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Escape acts as Cancel, so it too does nothing while Confirm's conversion runs.
            if (e.Key == Windows.System.VirtualKey.Escape) { if (BtnCancel.IsEnabled) Frame.GoBack(); e.Handled = true; }
            // Space toggles playback only in video mode.
            if (e.Key == Windows.System.VirtualKey.Space && _isVideoMode)
            {
                BtnPlayPause_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Maps the circle's bounding square into image pixels: (circle position − image position)
        /// / displayed scale. Example: view 800×600, image 1600×900, scale 1, no offset gives
        /// uniform 0.667 and image left −133.3. The circle at (166, 66) size 468 becomes x 449, y
        /// 99, size 702. Before measurement it returns a 1×1 rectangle at the origin.
        /// </summary>
        private System.Drawing.RectangleF ComputeCropRect()
        {
            double viewW = _viewSize.Width, viewH = _viewSize.Height;
            if (viewW <= 0 || viewH <= 0 || _imgNatW <= 0) return new System.Drawing.RectangleF(0, 0, 1, 1);
            double circleSize = Math.Min(viewW, viewH) * 0.78; double uniformScale = Math.Max(viewW / _imgNatW, viewH / _imgNatH) * _userScale;
            double imgLeft = (viewW - _imgNatW * uniformScale) / 2 + _offsetX, imgTop = (viewH - _imgNatH * uniformScale) / 2 + _offsetY;
            double circleLeft = (viewW - circleSize) / 2, circleTop = (viewH - circleSize) / 2;
            float relX = (float)((circleLeft - imgLeft) / uniformScale), relY = (float)((circleTop - imgTop) / uniformScale);
            float relSize = (float)(circleSize / uniformScale);
            return new System.Drawing.RectangleF(relX, relY, relSize, relSize);
        }

        /// <summary>
        /// Draws 60 bars across the content width, the track minus both handles. The seeded Random
        /// gives the same heights on every redraw. Heights taper toward the ends by 1 −
        /// 0.35·distance from bar 30, so bar 0 is scaled by 0.65. Each height is clamped to 10–100%
        /// of 42 and centred in the 52 px track. The gap between bars is 22% of the bar pitch.
        /// </summary>
        private void DrawWaveform()
        {
            WaveformCanvas.Children.Clear();
            var totalWidth = _trimTrackWidth - HandleW * 2;
            if (totalWidth <= 0) return;
            double barPitch = totalWidth / WaveformBarCount;
            double barGap = Math.Max(0, barPitch * 0.22);
            double barW = Math.Max(1, barPitch - barGap);
            var rnd = new Random(42);
            var barBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 58, 58, 58));
            for (int i = 0; i < WaveformBarCount; i++)
            {
                double dist = Math.Abs(i - 30) / 30.0;
                double barH = Math.Clamp((1 - dist * 0.35) * (0.3 + rnd.NextDouble() * 0.7), 0.1, 1.0) * 42;
                double yOff = (52 - barH) / 2.0;
                double x = i * barPitch + barGap / 2;
                var bar = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = barW,
                    Height = barH,
                    Fill = barBrush,
                    RadiusX = 1,
                    RadiusY = 1
                };
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(bar, x);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(bar, yOff);
                WaveformCanvas.Children.Add(bar);
            }
            WaveformCanvas.Width = totalWidth;
            WaveformCanvas.Height = 52;
        }

        /// <summary>
        /// The duration text is left blank when the selected range has zero length.
        /// </summary>
        private void UpdateTrimTimeLabels(double totalDuration)
        {
            double start = _trimStart ?? 0;
            double end = _trimEnd ?? totalDuration;
            double dur = Math.Max(0, end - start);
            TxtTrimStart.Text = FormatTime(start);
            TxtTrimEnd.Text = FormatTime(end);
            TxtTrimDuration.Text = dur > 0 ? FormatTime(dur) : string.Empty;
        }

        /// <summary>
        /// Truncates to whole seconds, and minutes are not capped. For example, 125.9 gives "2:05",
        /// 3725 gives "62:05", and negatives give "0:00".
        /// </summary>
        private static string FormatTime(double s)
        {
            int total = (int)Math.Max(0, s);
            return $"{total / 60}:{total % 60:D2}";
        }

    }
}
