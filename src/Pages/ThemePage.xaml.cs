/*
 * Lets the user pick one of three home-screen themes for the connected HID device, previews it and
 * writes it to the device on Save. The page keeps two strings, the theme the device last reported
 * or accepted and the theme currently picked, and ApplySelection redraws the cards, previews and
 * Save/Cancel buttons from them. While loaded, it reads the device's home type on load, on
 * connection or readiness events and on each one-second timer tick. A reading updates the device's
 * theme but keeps an unsaved pick. Saving locks input, sends the chosen home type and shows a
 * result overlay for two seconds.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using MELLEBEX.Services;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.UI;

namespace MELLEBEX.Pages
{
    public sealed partial class ThemePage : Page
    {
        private readonly ResourceLoader _resourceLoader = new ResourceLoader();
        private static readonly TimeSpan ThemePollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ResultToastDuration = TimeSpan.FromSeconds(2);
        private static readonly Color SelectedCardColor = Color.FromArgb(0xFF, 0x3D, 0x2B, 0x22);
        private static readonly Color NormalCardColor = Color.FromArgb(0xFF, 0x2E, 0x2E, 0x2E);
        private static readonly Color HoverCardColor = Color.FromArgb(0xFF, 0x38, 0x38, 0x38);
        private static readonly Color AccentColor = Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00);
        private static readonly Color PreviewGlowColor = Color.FromArgb(0xFF, 0x50, 0x51, 0x55);
        /// <summary>
        /// Each pair is a blur radius and an opacity for one stacked drop-shadow layer of a glow
        /// disc, applied in this order.
        /// </summary>
        private static readonly (float Blur, float Opacity)[] PreviewGlowLayers =
        {
            (6, 1), (6, 1), (12, 1)
        };

        /// <summary>
        /// True only while a save is in flight; syncs, Cancel and card taps are blocked meanwhile
        /// so a device reading cannot overwrite the pending change.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Stops overlapping reads when a timer tick or event arrives while an earlier poll, which
        /// can take over four seconds with its retry, is still awaiting.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// The device's theme and the user's pick differ exactly when there is an unsaved change;
        /// both start as Light until the first reading arrives.
        /// </summary>
        private string _savedTheme = "Light";
        private string _selectedTheme = "Light";
        /// <summary>
        /// Kept in fields so the same delegate instances can be unsubscribed in Unloaded and
        /// re-added on a later load.
        /// </summary>
        private Action<bool> _onHidConnectionChanged;
        private Action<bool> _onHidReadyChanged;
        private DispatcherTimer _pollTimer;
        private DispatcherTimer _toastTimer;

        public ThemePage()
        {
            InitializeComponent();
            // Draws the Light state at once so the page is consistent before the device answers.
            ApplySelection();
            Loaded += ThemePage_Loaded;
            Unloaded += ThemePage_Unloaded;
        }

        private void ThemePage_Loaded(object sender, RoutedEventArgs e)
        {
            // ??= keeps one delegate per page across repeated loads. The handler enqueues the sync
            // onto the page's dispatcher rather than running it on the raising thread.
            _onHidConnectionChanged ??= connected =>
            {
                if (connected)
                {
                    DispatcherQueue.TryEnqueue(() => _ = SyncFromDeviceAsync());
                }
            };

            _onHidReadyChanged ??= ready =>
            {
                if (ready)
                {
                    DispatcherQueue.TryEnqueue(() => _ = SyncFromDeviceAsync());
                }
            };

            // Removing before adding leaves exactly one subscription even if Loaded fires twice
            // without an Unloaded in between.
            App.Hid.ConnectionChanged -= _onHidConnectionChanged;
            App.Hid.ConnectionChanged += _onHidConnectionChanged;
            MainPage.HidReadyChanged -= _onHidReadyChanged;
            MainPage.HidReadyChanged += _onHidReadyChanged;

            _ = SyncFromDeviceAsync();
            _pollTimer ??= new DispatcherTimer { Interval = ThemePollInterval };
            _pollTimer.Tick -= PollTimer_Tick;
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        private void ThemePage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_onHidConnectionChanged != null)
            {
                App.Hid.ConnectionChanged -= _onHidConnectionChanged;
            }

            if (_onHidReadyChanged != null)
            {
                MainPage.HidReadyChanged -= _onHidReadyChanged;
            }

            _pollTimer?.Stop();
            _toastTimer?.Stop();
            // Stopping the toast timer would otherwise leave the overlay visible for good when the
            // page returns.
            OverlayThemeResult.Visibility = Visibility.Collapsed;
        }

        private void PollTimer_Tick(object sender, object e)
        {
            var frame = Frame;
            // Polling pauses while the hosting frame is hidden; with no frame at all it still
            // polls.
            if (frame != null && frame.Visibility != Visibility.Visible)
            {
                return;
            }

            // No retry here, because the next tick a second later serves as one.
            _ = SyncFromDeviceAsync(false);
        }

        private async Task SyncFromDeviceAsync(bool retryOnce = true)
        {
            if (_syncing || _isBusy || !App.Hid.IsConnected)
            {
                return;
            }

            _syncing = true;
            try
            {
                // A null result is treated as no reading; the retry waits 500 ms first, so a
                // missed reply costs up to about 4.5 seconds.
                var info = await App.Hid.PollHomeTypeAsync(timeoutMs: 2000);
                if (info == null && retryOnce)
                {
                    await Task.Delay(500);
                    info = await App.Hid.PollHomeTypeAsync(timeoutMs: 2000);
                }

                if (info == null)
                {
                    return;
                }

                // A save may have started during the await; its outcome takes precedence over this
                // reading.
                if (_isBusy)
                {
                    return;
                }

                var home = ToTheme(info.HomeType);
                if (home == null)
                {
                    return;
                }

                if (home == _savedTheme)
                {
                    return;
                }

                // Example: device theme Light, pick Dark, device now reports Retro; the device
                // theme becomes Retro, the pick stays Dark and Save/Cancel stay visible. Had the
                // pick been Light, both would become Retro.
                var userChanged = _selectedTheme != _savedTheme;
                _savedTheme = home;
                if (!userChanged)
                {
                    _selectedTheme = home;
                }

                ApplySelection();
            }
            finally
            {
                _syncing = false;
            }
        }

        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            SaveButton.IsEnabled = !busy;
            CancelButton.IsEnabled = !busy;
            CardLight.IsHitTestVisible = !busy;
            CardDark.IsHitTestVisible = !busy;
            CardRetro.IsHitTestVisible = !busy;
        }

        /// <summary>
        /// Any name other than Dark or Retro, including Light, maps to 1.
        /// </summary>
        private static byte ToHomeType(string theme)
        {
            return theme switch
            {
                "Dark" => 2,
                "Retro" => 3,
                _ => 1,
            };
        }

        /// <summary>
        /// Unknown codes give null so the sync ignores the reading instead of selecting a card.
        /// </summary>
        private static string ToTheme(int homeType)
        {
            return homeType switch
            {
                1 => "Light",
                2 => "Dark",
                3 => "Retro",
                _ => null,
            };
        }

        /// <summary>
        /// Builds a glow behind a preview disc from shadows masked by the ellipse's own alpha,
        /// attached as the element's child visual.
        /// </summary>
        private void GlowDisc_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Ellipse ellipse)
            {
                return;
            }

            try
            {
                var compositor = ElementCompositionPreview.GetElementVisual(ellipse).Compositor;
                CompositionBrush mask = ellipse.GetAlphaMask();

                // Uses the ellipse's explicit Width and Height, so the disc needs them set in
                // markup.
                var size = new Vector2((float)ellipse.Width, (float)ellipse.Height);
                var root = compositor.CreateContainerVisual();
                root.Size = size;

                foreach (var (blur, opacity) in PreviewGlowLayers)
                {
                    var shadow = compositor.CreateDropShadow();
                    shadow.Color = PreviewGlowColor;
                    shadow.BlurRadius = blur;
                    shadow.Opacity = opacity;
                    shadow.Offset = Vector3.Zero;
                    shadow.Mask = mask;

                    var layer = compositor.CreateSpriteVisual();
                    layer.Size = size;
                    layer.Shadow = shadow;
                    // Each layer goes on top of the previous ones, so the last entry, blur 12,
                    // draws uppermost.
                    root.Children.InsertAtTop(layer);
                }

                ElementCompositionPreview.SetElementChildVisual(ellipse, root);
            }
            catch (Exception)
            {
            }
        }

        private void ThemeCard_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // The card's Tag must be one of the strings Light, Dark or Retro that SetCard and
            // ToHomeType compare against.
            if (sender is Border border && border.Tag is string theme)
            {
                _selectedTheme = theme;
                ApplySelection();
            }
        }

        private void ThemeCard_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // The selected card keeps its selected colour; hover shading applies only to the
            // others.
            if (sender is Border border
                && border.Tag is string theme
                && theme != _selectedTheme)
            {
                border.Background = new SolidColorBrush(HoverCardColor);
            }
        }

        private void ThemeCard_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border
                && border.Tag is string theme
                && theme != _selectedTheme)
            {
                border.Background = new SolidColorBrush(NormalCardColor);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // Discards the pick by returning to the device's theme, which also hides Save and
            // Cancel.
            _selectedTheme = _savedTheme;
            ApplySelection();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _selectedTheme == _savedTheme)
            {
                return;
            }

            // With no device the failure toast appears without anything being sent.
            if (!App.Hid.IsConnected)
            {
                ShowSwitchFailed();
                return;
            }

            SetBusy(true);
            // Only true counts as success; false and null both take the failure path.
            bool? switched;
            try
            {
                switched = await App.Hid.SwitchHomeTypeWithResultAsync(ToHomeType(_selectedTheme), 3000);
            }
            finally
            {
                // Input is unlocked here even if the call throws.
                SetBusy(false);
            }

            if (switched == true)
            {
                _savedTheme = _selectedTheme;
                // Only the buttons need refreshing because the cards already show the saved pick.
                UpdateActionButtons();
                ShowResultToast(true);
            }
            else
            {
                // On failure the page falls back to the device's theme so the cards match the
                // hardware.
                _selectedTheme = _savedTheme;
                ApplySelection();
                ShowSwitchFailed();
            }
        }

        private void ShowSwitchFailed()
        {
            ShowResultToast(false);
        }

        private void ShowResultToast(bool success)
        {
            ThemeResultImage.Source = new BitmapImage(
                new Uri(success
                    ? "ms-appx:///Assets/alert_v.png"
                    : "ms-appx:///Assets/alert_warning.png"));
            ThemeResultMessage.Text = _resourceLoader.GetString(
                success ? "ThemePage_SwitchSuccess" : "ThemePage_SwitchFailed");
            OverlayThemeResult.Visibility = Visibility.Visible;

            // Stopping before starting restarts the full two seconds, so a second result shown
            // quickly still stays up that long.
            _toastTimer ??= new DispatcherTimer { Interval = ResultToastDuration };
            _toastTimer.Stop();
            _toastTimer.Tick -= ToastTimer_Tick;
            _toastTimer.Tick += ToastTimer_Tick;
            _toastTimer.Start();
        }

        private void ToastTimer_Tick(object sender, object e)
        {
            _toastTimer?.Stop();
            OverlayThemeResult.Visibility = Visibility.Collapsed;
        }

        private void ApplySelection()
        {
            SetCard(CardLight, LabelLight, RadioLight, "Light");
            SetCard(CardDark, LabelDark, RadioDark, "Dark");
            SetCard(CardRetro, LabelRetro, RadioRetro, "Retro");
            UpdateActionButtons();

            // Preview files are named from the lowercase theme, for example Dark gives
            // index-dark.png and timer-dark.png.
            var theme = _selectedTheme.ToLowerInvariant();
            PreviewIndex.Source = new BitmapImage(new Uri($"ms-appx:///Assets/index-{theme}.png"));
            PreviewTimer.Source = new BitmapImage(new Uri($"ms-appx:///Assets/timer-{theme}.png"));
        }

        private void UpdateActionButtons()
        {
            // Save and Cancel are shown only while the pick differs from the device's theme.
            var hasUnsavedPick = _selectedTheme != _savedTheme;
            CancelButton.Visibility = hasUnsavedPick ? Visibility.Visible : Visibility.Collapsed;
            SaveButton.Visibility = hasUnsavedPick ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetCard(Border card, TextBlock label, RadioButton radio, string theme)
        {
            var selected = theme == _selectedTheme;
            card.Background = new SolidColorBrush(selected ? SelectedCardColor : NormalCardColor);
            // Unselected labels are white at alpha 0xCC, about 80 percent opacity.
            label.Foreground = new SolidColorBrush(selected ? AccentColor : Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
            radio.IsChecked = selected;
        }
    }
}
