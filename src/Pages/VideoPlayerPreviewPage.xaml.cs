/*
 * Plays a list of videos one at a time in a full-page MediaPlayerElement, starting at the index
 * passed in the navigation parameter, with play/pause, ±10 s jumps, previous/next and a timeline
 * slider. Each load builds a new MediaPlayer, hooks its position, opened and ended events
 * (marshalled to the UI thread through DispatcherQueue), and swaps it into PlayerElement. Those
 * handlers compare against PlayerElement.MediaPlayer so a replaced player's late events are
 * dropped. Three fields coordinate the slider: _suppressScrubCallback blocks ValueChanged during
 * code-set values, _isScrubbing blocks position updates while the pointer is down, and
 * _lastReportedPos throttles updates. Leaving the page pauses and disposes the player.
 */
using MELLEBEX.ViewModels;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using Windows.System;

namespace MELLEBEX.Pages
{
    /// <summary>Args for <see cref="VideoPlayerPreviewPage"/>.</summary>
    public sealed class VideoPlayerPreviewRequest
    {
        /// <summary>
        /// Starts as null despite the non-nullable type; the page tolerates that by hiding Edit and
        /// ignoring Edit clicks.
        /// </summary>
        public MediaBrowserViewModel Owner { get; init; } = default!;
        /// <summary>
        /// The page keeps this same list reference as its playlist rather than copying it.
        /// </summary>
        public List<MediaItemViewModel> AllVideos { get; init; } = new();
        /// <summary>
        /// Not validated: an out-of-range value makes LoadCurrent return without loading a video.
        /// </summary>
        public int StartIndex { get; init; }
    }

    /// <summary>
    /// Dedicated full-window video player for DDock Companion.
    /// Uses <see cref="MediaPlayerElement"/> so the short playback controller can be a normal
    /// XAML <see cref="Slider"/>. Playback pauses while the pointer is down on the timeline and
    /// resumes on release; time label and slider thumb update from real playback position.
    /// </summary>
    public sealed partial class VideoPlayerPreviewPage : Page
    {
        private MediaBrowserViewModel? _owner;
        private List<MediaItemViewModel> _allVideos = new();
        /// <summary>
        /// Index into _allVideos; the Prev/Next handlers keep it within 0..Count-1.
        /// </summary>
        private int _currentIndex;
        // Last position reported by PositionChanged (avoid reacting to same second).
        private double _lastReportedPos = -1;
        /// <summary>
        /// True from pointer press until CommitScrub; while set, OnPositionChanged leaves the
        /// slider alone so the thumb does not jump back under the pointer.
        /// </summary>
        private bool _isScrubbing;
        // Ignore ValueChanged from code-behind (ScrubBar.Value = …).
        private bool _suppressScrubCallback;
        /// <summary>
        /// Captured on press so CommitScrub resumes only if the video was playing beforehand.
        /// </summary>
        private bool _wasPlayingBeforeScrub;
        private readonly ResourceLoader _resourceLoader = new();

        public VideoPlayerPreviewPage()
        {
            // Must run before ScrubBar is touched, since the named controls are created here.
            this.InitializeComponent();
            // Timecode tooltip while dragging (thumb hover), plus main time label above.
            ScrubBar.ThumbToolTipValueConverter = new SecondsToTimeConverter();

            // Pointer handlers need handledEventsToo: Slider already handles pointer events.
            ScrubBar.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ScrubBar_PointerPressed), true);
            ScrubBar.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(ScrubBar_PointerReleased), true);
            // Capture loss also commits so scrubbing cannot stay stuck on; CommitScrub's
            // _isScrubbing guard makes a second call after a release do nothing.
            ScrubBar.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(ScrubBar_PointerCaptureLost), true);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Without a proper request there is nothing to play, so the page returns to the
            // previous one.
            if (e.Parameter is not VideoPlayerPreviewRequest req)
            {
                Frame.GoBack();
                return;
            }

            _owner = req.Owner;
            _allVideos = req.AllVideos;
            _currentIndex = req.StartIndex;

            LoadCurrent();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Stops audio and frees the player when leaving, whether by Close, Escape, Edit or
            // external navigation.
            ReleaseMediaPlayer();
        }

        private void ReleaseMediaPlayer()
        {
            var p = PlayerElement.MediaPlayer; if (p == null) return;
            p.Pause();
            // Detach the source and the element before disposing, so the element no longer points
            // at a disposed player.
            PlayerElement.Source = null;
            PlayerElement.SetMediaPlayer(null);
            p.Dispose();
        }

        /// <summary>
        /// Attaches the new player before disposing the old one; once swapped, the old player's
        /// queued callbacks fail the PlayerElement.MediaPlayer check in the handlers.
        /// </summary>
        private void SwapMediaPlayer(Windows.Media.Playback.MediaPlayer newPlayer)
        {
            var oldPlayer = PlayerElement.MediaPlayer;
            if (oldPlayer != null) oldPlayer.Pause();
            PlayerElement.SetMediaPlayer(newPlayer);
            if (oldPlayer != null)
            {
                oldPlayer.Source = null;
                oldPlayer.Dispose();
            }
        }

        // ---------------------------------------------------------------
        // Current item
        // ---------------------------------------------------------------

        private void LoadCurrent()
        {
            // Out-of-range index: the current player and labels stay as they are.
            if (_currentIndex < 0 || _currentIndex >= _allVideos.Count) return;

            var item = _allVideos[_currentIndex];
            TxtFileName.Text = item.FileName;

            // Edit button — only for editable videos
            BtnEdit.Visibility = (_owner?.IsEditable(item.FileName) ?? false)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Fall back if string missing from resources.
            string editLabel = _resourceLoader.GetString("MediaBrowser_Edit/Text");
            TxtEditLabel.Text = string.IsNullOrEmpty(editLabel) ? "Edit" : editLabel;

            // Disables Prev on the first video and Next on the last; with one video both are off.
            BtnPrev.IsEnabled = _currentIndex > 0;
            BtnNext.IsEnabled = _currentIndex < _allVideos.Count - 1;

            _lastReportedPos = -1;
            // The reset runs before SwapMediaPlayer, so an unsuppressed ValueChanged would Seek
            // the old, still attached player.
            _suppressScrubCallback = true;
            ScrubBar.Value = 0;
            ScrubBar.Maximum = 1; // will be set properly once duration is known.
            _suppressScrubCallback = false;
            TxtCurrentTime.Text = "0:00";
            TxtDuration.Text = "0:00";
            // Shows play until the first position update reports Playing.
            ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png"));

            var player = new Windows.Media.Playback.MediaPlayer
            {
                AutoPlay = true,
            };
            // Uri needs an absolute path or URI here; a relative FilePath makes the constructor
            // throw.
            player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(item.FilePath));

            // Progress updates: UI only.
            player.PlaybackSession.PositionChanged += (session, _) =>
                DispatcherQueue.TryEnqueue(() => OnPositionChanged(session));

            // Natural duration (set the slider max accordingly).
            // If a different player already took over this one, bail so we don't update
            // the UI with the wrong video's info.
            player.MediaOpened += (p, _) =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    // A player swapped out by Prev/Next before opening is ignored.
                    if (PlayerElement.MediaPlayer != p) return;
                    var dur = p.PlaybackSession.NaturalDuration.TotalSeconds;
                    // Zero when the duration is unknown; the slider then keeps Maximum 1 and the
                    // label 0:00.
                    if (dur > 0)
                    {
                        TxtDuration.Text = FormatTime(dur);
                        ScrubBar.Maximum = dur;
                    }
                });

            // Reset play button when video finishes
            player.MediaEnded += (p, _) =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (PlayerElement.MediaPlayer != p) return;
                    ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png"));
                });

            SwapMediaPlayer(player);
        }

        // ---------------------------------------------------------------
        // Position update from player
        // ---------------------------------------------------------------

        private void OnPositionChanged(Windows.Media.Playback.MediaPlaybackSession session)
        {
            if (_isScrubbing) return;
            // If the player was swapped, ignore stale events.
            if (PlayerElement.MediaPlayer?.PlaybackSession != session) return;

            double pos = session.Position.TotalSeconds;
            // Skips near-identical positions: 12.30 then 12.33 differ by 0.03 and are ignored,
            // 12.30 then 12.40 update the UI.
            if (Math.Abs(pos - _lastReportedPos) < 0.05) return;
            _lastReportedPos = pos;

            TxtCurrentTime.Text = FormatTime(pos);
            // Suppression stops this programmatic move from re-seeking the player through
            // ValueChanged.
            _suppressScrubCallback = true;
            ScrubBar.Value = pos;
            _suppressScrubCallback = false;

            // Only update the play/pause icon when its state actually changes.
            string newIconUri = session.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing
                ? "ms-appx:///Assets/pause_normal.png"
                : "ms-appx:///Assets/play_normal.png";
            var current = ImgPlayPause.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage;
            // Comparing URIs avoids creating a new BitmapImage on every position tick.
            if (current?.UriSource?.ToString() == new Uri(newIconUri).ToString())
                return;
            ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(newIconUri));
        }

        // ---------------------------------------------------------------
        // Timeline scrubbing
        // ---------------------------------------------------------------

        private void ScrubBar_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            var p = PlayerElement.MediaPlayer;
            // Pausing during the drag lets continuous seeks from ValueChanged settle without
            // playback moving the position.
            _wasPlayingBeforeScrub = p?.PlaybackSession?.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing;
            if (_wasPlayingBeforeScrub) p?.Pause();
            _isScrubbing = true;
            // Shows the time where the thumb currently sits.
            TxtCurrentTime.Text = FormatTime(ScrubBar.Value);
        }

        private void ScrubBar_PointerReleased(object sender, PointerRoutedEventArgs e) => CommitScrub();
        private void ScrubBar_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => CommitScrub();

        private void CommitScrub()
        {
            // Ignores a second commit, e.g. capture loss following a release.
            if (!_isScrubbing) return;
            Seek(ScrubBar.Value);
            // Makes the next position report near the seek target fall under the 0.05 s threshold.
            _lastReportedPos = ScrubBar.Value;
            _isScrubbing = false;
            if (_wasPlayingBeforeScrub)
            {
                PlayerElement.MediaPlayer?.Play();
                ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
            }
        }

        /// <summary>Fires for every thumb move (keys, mouse). Updates the time label and seeks.</summary>
        private void ScrubBar_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Only user moves reach here; during a drag each move seeks the paused player.
            if (_suppressScrubCallback) return;
            TxtCurrentTime.Text = FormatTime(e.NewValue);
            Seek(e.NewValue);
            _lastReportedPos = e.NewValue;
        }

        private void Seek(double seconds)
        {
            var session = PlayerElement.MediaPlayer?.PlaybackSession;
            if (session == null) return;
            double dur = session.NaturalDuration.TotalSeconds;
            // Clamps to 0..duration: with duration 90, 120 seeks to 90 and -5 to 0; with unknown
            // duration only the lower bound applies.
            session.Position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, dur > 0 ? dur : seconds)));
        }

        // ---------------------------------------------------------------
        // Controls
        // ---------------------------------------------------------------

        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            var p = PlayerElement.MediaPlayer;
            var session = p?.PlaybackSession;
            if (p == null || session == null) return;

            if (session.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing)
            {
                p.Pause();
                ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/play_normal.png"));
            }
            else
            {
                double dur = session.NaturalDuration.TotalSeconds;
                // Within half a second of the end, play restarts from 0: duration 60 at 59.7 seeks
                // to 0 first.
                if (dur > 0 && session.Position.TotalSeconds >= dur - 0.5)
                    session.Position = TimeSpan.Zero;
                p.Play();
                ImgPlayPause.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/pause_normal.png"));
            }
        }

        private void BtnRewind10_Click(object sender, RoutedEventArgs e)
        {
            var session = PlayerElement.MediaPlayer?.PlaybackSession;
            if (session == null) return;
            // From 4 s, rewinding seeks to 0 rather than -6.
            Seek(Math.Max(session.Position.TotalSeconds - 10, 0));
        }

        private void BtnForward10_Click(object sender, RoutedEventArgs e)
        {
            var session = PlayerElement.MediaPlayer?.PlaybackSession;
            if (session == null) return;
            double dur = session.NaturalDuration.TotalSeconds;
            // Stops 0.1 s before the end: duration 30 at 25 s seeks to 29.9, not 35.
            Seek(Math.Min(session.Position.TotalSeconds + 10, Math.Max(dur - 0.1, 0)));
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Each step builds a fresh player through LoadCurrent.
            if (_currentIndex > 0) { _currentIndex--; LoadCurrent(); }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _allVideos.Count - 1) { _currentIndex++; LoadCurrent(); }
        }

        private async void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Same bounds check as LoadCurrent, guarding an empty or out-of-range list.
            if (_owner == null || _currentIndex < 0 || _currentIndex >= _allVideos.Count) return;
            var item = _allVideos[_currentIndex];

            // Pauses so playback does not continue behind the edit flow.
            PlayerElement.MediaPlayer?.Pause();

            try
            {
                // Awaited before navigating back, so the edit completes or fails first.
                await _owner.TriggerReEditAsync(item);
            }
            catch (Exception ex)
            {
                // Shown on the list page, which reports the view model's ImportError.
                _owner.ImportError = ex.Message;
            }
            finally
            {
                // Returns in both cases; OnNavigatedFrom then disposes the player.
                Frame.GoBack();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Frame.GoBack();

        /// <summary>
        /// Only Space and Escape are handled; other keys pass through to focused controls.
        /// </summary>
        private void Page_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case VirtualKey.Space:
                    // The key event args are passed as the click's RoutedEventArgs, which the
                    // handler does not read.
                    BtnPlayPause_Click(sender, e);
                    e.Handled = true;
                    break;
                case VirtualKey.Escape:
                    Frame.GoBack();
                    e.Handled = true;
                    break;
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static string FormatTime(double seconds)
        {
            // NaN, infinity or negative input shows 0:00.
            if (!double.IsFinite(seconds) || seconds < 0)
                return "0:00";
            int t = (int)seconds;
            // Fractions are truncated; 3725.9 gives 1:02:05, 65 gives 1:05.
            int h = t / 3600, m = t % 3600 / 60, s = t % 60;
            return h > 0 ? $"{h}:{m:D2}:{s:D2}" : $"{m}:{s:D2}";
        }
    }

    /// <summary>
    /// Formats the slider's double value for the thumb tooltip with the same rules as FormatTime;
    /// non-double values show 0:00.
    /// </summary>
    public sealed class SecondsToTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            double sec = value is double d2 ? d2 : 0;
            if (!double.IsFinite(sec) || sec < 0)
                return "0:00";
            int t = (int)sec;
            int h = t / 3600, m = t % 3600 / 60, s = t % 60;
            return h > 0 ? $"{h}:{m:D2}:{s:D2}" : $"{m}:{s:D2}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }
}
