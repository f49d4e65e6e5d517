/*
 * Collects feedback text, a single category and up to two JPEG or PNG images, and submits them
 * with device details through FeedbackApiClient. Text edits update a character counter and whether
 * Submit is enabled; category buttons are kept to one checked at a time. The attachment row is
 * rebuilt from _attachedFilePaths after every change, and its dashed placeholder slot opens the
 * file picker. Submitting checks the login token, maps the checked category to an API type, locks
 * the page, sends the request and then resets the form or shows an error. All messages go through
 * ShowAlert, which prefers AlertOverride when it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELLEBEX.Helpers;
using MELLEBEX.Services;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using Windows.UI;

namespace MELLEBEX.Pages;

public sealed partial class FeedbackPage : Page
{
    /// <summary>
    /// In this code the limit only drives the counter text and its warning color; nothing here
    /// trims the text.
    /// </summary>
    private const int MaxFeedbackLength = 1000;
    /// <summary>
    /// Caps both what the picker may add and the row; at two attachments the upload placeholder is
    /// no longer shown.
    /// </summary>
    private const int MaxAttachments = 2;
    /// <summary>
    /// Width and height of every thumbnail and placeholder slot.
    /// </summary>
    private const double AttachmentSlotSize = 96;

    /// <summary>
    /// Tags on the category toggle buttons map to the API "type" values.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryTagToApiType =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Suggestion"] = "suggestion",
            ["Bug"] = "issue",
            ["Other"] = "other",
        };

    /// <summary>
    /// White at alpha 102 of 255, about 40% opaque.
    /// </summary>
    private static readonly SolidColorBrush CounterNormalBrush =
        new(Color.FromArgb(102, 255, 255, 255));
    private static readonly SolidColorBrush CounterWarningBrush =
        new(Color.FromArgb(255, 255, 162, 0));

    /// <summary>
    /// Static so the static helpers TryValidateAttachment and BuildErrorMessage can read strings;
    /// each constructor replaces it with a new loader.
    /// </summary>
    private static ResourceLoader _resourceLoader = new ResourceLoader();
    /// <summary>
    /// A property, so a new list and a freshly loaded filter name are built on each access; the
    /// pattern separates extensions with semicolons.
    /// </summary>
    private static List<(string Name, string Pattern)> AttachmentFileFilters => new()
    {
        (_resourceLoader.GetString("FeedbackPage_AttachmentFileFilterName"), "*.jpg;*.jpeg;*.png"),
    };

    /// <summary>
    /// Order here is the display order of thumbnails. Duplicates are not filtered, and Remove drops
    /// only the first match.
    /// </summary>
    private readonly List<string> _attachedFilePaths = new();
    /// <summary>
    /// Empty until the constructor fills it, because the named buttons exist only after
    /// InitializeComponent.
    /// </summary>
    private ToggleButton[] _categoryButtons = Array.Empty<ToggleButton>();

    /// <summary>
    /// Blocks re-entry into SubmitBtn_Click and keeps Submit disabled while a request is running.
    /// </summary>
    private bool _isSubmitting;

    public FeedbackPage()
    {
        _resourceLoader = new ResourceLoader();
        InitializeComponent();
        _categoryButtons = new[] { CategorySuggestionBtn, CategoryBugBtn, CategoryOtherBtn };
        // With no attachments yet, the row starts with only the placeholder slot.
        RefreshAttachmentRow();
    }

    private void FeedbackTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var length = FeedbackTextBox.Text.Length;
        // For example, 1000 characters shows "1000/1000" and switches to the warning brush.
        CharCountLabel.Text = $"{length}/{MaxFeedbackLength}";
        CharCountLabel.Foreground = length >= MaxFeedbackLength
            ? CounterWarningBrush
            : CounterNormalBrush;

        UpdateSubmitButtonEnabled();
    }

    private void FeedbackTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
    }

    private void FeedbackTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
    }

    private void CategoryToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton clicked)
        {
            return;
        }

        // Enforce single selection. The clicked one stays checked after IsChecked has been toggled
        // by the click; everything else is force-unchecked.
        foreach (var button in _categoryButtons)
        {
            // Clicking the already-checked button unchecks it, and this loop checks it again, so
            // the selection can never become empty through a click.
            button.IsChecked = button == clicked;
        }
    }

    private void OpenAttachmentPicker()
    {
        try
        {
            // For example, with one image attached, one slot remains.
            var remaining = MaxAttachments - _attachedFilePaths.Count;
            if (remaining <= 0)
            {
                return;
            }

            var picked = Win32FileDialog.PickMultipleFiles(
                WindowNative.GetWindowHandle(App.MainWindow),
                AttachmentFileFilters);

            if (picked.Count == 0)
            {
                return;
            }

            // The alert does not stop the flow; the loop below still adds files until the cap is
            // reached.
            if (picked.Count > remaining)
            {
                ShowAlert(
                    "ms-appx:///Assets/alert_information.png",
                    string.Format(_resourceLoader.GetString("FeedbackPage_TooManyImagesFormat"), MaxAttachments, remaining),
                    _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
            }

            var rejectedNames = new List<string>();
            foreach (var path in picked)
            {
                // Once the cap is hit, the remaining picked files are neither added nor reported
                // as rejected. A rejected file does not use a slot, so a later valid file can
                // still fill it.
                if (_attachedFilePaths.Count >= MaxAttachments)
                {
                    break;
                }

                if (!TryValidateAttachment(path, out var reason))
                {
                    // The reason is wrapped in full-width parentheses after the file name.
                    rejectedNames.Add($"{Path.GetFileName(path)}（{reason}）");
                    continue;
                }

                _attachedFilePaths.Add(path);
            }

            if (rejectedNames.Count > 0)
            {
                ShowAlert(
                    "ms-appx:///Assets/alert_information.png",
                    $"{_resourceLoader.GetString("FeedbackPage_RejectedFilesHeader")}\n" + string.Join("\n", rejectedNames),
                    _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
            }

            RefreshAttachmentRow();
        }
        catch (Exception)
        {
        }
    }

    private static bool TryValidateAttachment(string path, out string reason)
    {
        // A path with no extension fails this check and is reported as an unsupported format.
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        if (ext is not (".jpg" or ".jpeg" or ".png"))
        {
            reason = _resourceLoader.GetString("FeedbackPage_ValidationUnsupportedFormat");
            return false;
        }

        // Existence is checked only when the file is picked, not again at submit time.
        if (!File.Exists(path))
        {
            reason = _resourceLoader.GetString("FeedbackPage_ValidationFileNotFound");
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private void RemoveAttachment(string path)
    {
        _attachedFilePaths.Remove(path);
        RefreshAttachmentRow();
    }

    private void RefreshAttachmentRow()
    {
        // The row is fully rebuilt rather than patched, so it always mirrors _attachedFilePaths.
        AttachmentRow.Children.Clear();

        foreach (var path in _attachedFilePaths)
        {
            AttachmentRow.Children.Add(BuildThumbnailSlot(path));
        }

        if (_attachedFilePaths.Count < MaxAttachments)
        {
            AttachmentRow.Children.Add(BuildUploadPlaceholderSlot());
        }
    }

    /// <summary>
    /// When set, all alert messages are routed to this delegate instead of
    /// <see cref="MainPage.ShowSingleButtonOverlay"/>.
    /// Args: image path, message text, confirm button text.
    /// </summary>
    public System.Action<string, string, string>? AlertOverride { get; set; }

    private void ShowAlert(string imagePath, string message, string confirmText)
    {
        // When an override is set, the main page overlay is never used.
        if (AlertOverride is not null)
        {
            AlertOverride(imagePath, message, confirmText);
            return;
        }

        // If there is no current MainPage, the message is dropped without any output.
        MainPage.Current?.ShowSingleButtonOverlay(imagePath, message, confirmText);
    }

    /// <summary>
    /// Stacks a rounded image and a hover overlay in one slot-sized grid; tapping the overlay
    /// removes this path.
    /// </summary>
    private FrameworkElement BuildThumbnailSlot(string path)
    {
        var canvas = new Grid { Width = AttachmentSlotSize, Height = AttachmentSlotSize };

        var imageBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(255, 42, 42, 46)),
        };

        try
        {
            // The absolute local path becomes a file URI. Exceptions thrown while building it
            // leave the dark background in place.
            imageBorder.Child = new Microsoft.UI.Xaml.Controls.Image
            {
                Stretch = Stretch.UniformToFill,
                Source = new BitmapImage(new Uri(path)),
            };
        }
        catch (Exception)
        {
            // If a thumbnail can't be decoded, just leave the placeholder dark background.
        }

        canvas.Children.Add(imageBorder);

        // Hover overlay with delete label.
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(179, 0, 0, 0)),
            CornerRadius = new CornerRadius(10),
            Visibility = Visibility.Collapsed,
        };

        var overlayStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };

        var trashCircle = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = "\uE711",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 42, 42, 46)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var deleteLabel = new TextBlock
        {
            Text = _resourceLoader.GetString("FeedbackPage_DeleteLabel"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        overlayStack.Children.Add(trashCircle);
        overlayStack.Children.Add(deleteLabel);
        overlay.Child = overlayStack;

        canvas.Children.Add(overlay);

        // The overlay, and so the delete tap target, is reachable only while the pointer is over
        // the slot.
        canvas.PointerEntered += (_, _) => overlay.Visibility = Visibility.Visible;
        canvas.PointerExited += (_, _) => overlay.Visibility = Visibility.Collapsed;
        // The lambda captures this slot's path, so a tap removes exactly the entry it shows.
        overlay.Tapped += (_, _) => RemoveAttachment(path);

        return canvas;
    }

    /// <summary>
    /// Dashed rounded rectangle with a plus icon and label; tapping it opens the attachment picker.
    /// </summary>
    private FrameworkElement BuildUploadPlaceholderSlot()
    {
        var canvas = new Grid { Width = AttachmentSlotSize, Height = AttachmentSlotSize };

        var bg = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            RadiusX = 10,
            RadiusY = 10,
            Fill = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            Stroke = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)),
            StrokeThickness = 1.3,
            StrokeDashArray = new DoubleCollection { 4, 3 },
        };
        canvas.Children.Add(bg);

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };

        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/photo_plus.png")),
            Width = 25,
            Height = 25,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = _resourceLoader.GetString("FeedbackPage_UploadImageLabel"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        canvas.Children.Add(stack);

        canvas.Tapped += (_, _) => OpenAttachmentPicker();
        HandCursorHelper.SetIsHandCursor(canvas, true);

        return canvas;
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }

        // Checked before the busy state is set, so a missing token only shows an alert.
        var token = AuthManager.Instance.Token;
        if (string.IsNullOrEmpty(token))
        {
            ShowAlert(
                "ms-appx:///Assets/alert_information.png",
                _resourceLoader.GetString("FeedbackPage_NotLoggedIn"),
                _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
            return;
        }

        var selectedTag = _categoryButtons
            .FirstOrDefault(b => b.IsChecked == true)?.Tag as string;
        // Falls back to "suggestion" when nothing is checked or a tag is missing from the map.
        var apiType = selectedTag is not null && CategoryTagToApiType.TryGetValue(selectedTag, out var mapped)
            ? mapped
            : "suggestion";

        // Set before the first await so a second click during the request returns early.
        _isSubmitting = true;
        SetSubmitBusy(true);

        try
        {
            var snapshot = await DeviceUploadService.Instance.GetDeviceInfoForFeedbackAsync(null);

            var request = new FeedbackApiClient.FeedbackRequest
            {
                Type = apiType,
                Content = FeedbackTextBox.Text,
                DeviceName = "MELLEBEX",
                AppVersion = snapshot.AppVersion,
                OsVersion = snapshot.ComputerOs,
                DeviceSn = snapshot.SerialNumber,
                DeviceFwVersion = snapshot.FirmwareVersion,
                ImagePaths = _attachedFilePaths.ToList(),
            };

            await FeedbackApiClient.SubmitAsync(request, token);

            FeedbackTextBox.Text = string.Empty;
            // Returns to the default state: Suggestion checked, others unchecked.
            ResetCategorySelection();
            _attachedFilePaths.Clear();
            RefreshAttachmentRow();

            ShowAlert(
                "ms-appx:///Assets/alert_information.png",
                _resourceLoader.GetString("FeedbackPage_SubmitSuccess"),
                _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
        }
        catch (FeedbackApiException ex)
        {
            ShowAlert(
                "ms-appx:///Assets/alert_information.png",
                BuildErrorMessage(ex),
                _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
        }
        catch (Exception)
        {
            ShowAlert(
                "ms-appx:///Assets/alert_information.png",
                _resourceLoader.GetString("FeedbackPage_UnexpectedError"),
                _resourceLoader.GetString("FeedbackPage_ConfirmButtonText"));
        }
        finally
        {
            // The flag is cleared before SetSubmitBusy(false), so the recomputed Submit state no
            // longer sees a running submit.
            _isSubmitting = false;
            SetSubmitBusy(false);
        }
    }

    /// <summary>
    /// Checks in order: status 401, then the timeout sentinel message, then field errors, then the
    /// raw message. For example, FieldErrors {content: ["too long"]} gives the prefix, a line
    /// break, then "・too long".
    /// </summary>
    private static string BuildErrorMessage(FeedbackApiException ex)
    {
        if (ex.StatusCode == 401)
        {
            return _resourceLoader.GetString("FeedbackPage_SessionExpired");
        }

        if (ex.Message == "FEEDBACK_SUBMIT_TIMEOUT")
        {
            return _resourceLoader.GetString("FeedbackPage_SubmitTimeout");
        }

        var prefix = _resourceLoader.GetString("FeedbackPage_SubmitFailedPrefix");
        if (ex.FieldErrors is { Count: > 0 })
        {
            var lines = ex.FieldErrors
                .SelectMany(kv => kv.Value.Select(msg => $"・{msg}"));
            return $"{prefix}\n{string.Join("\n", lines)}";
        }

        // The prefix is joined to the message with no separator.
        return $"{prefix}{ex.Message}";
    }

    private void ResetCategorySelection()
    {
        foreach (var button in _categoryButtons)
        {
            button.IsChecked = button == CategorySuggestionBtn;
        }
    }

    private void UpdateSubmitButtonEnabled()
    {
        // Whitespace-only text counts as empty and keeps Submit disabled.
        var hasContent = !string.IsNullOrWhiteSpace(FeedbackTextBox.Text);
        SubmitBtn.IsEnabled = hasContent && !_isSubmitting;
    }

    private void SetSubmitBusy(bool isBusy)
    {
        SubmitSpinner.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        SubmitSpinner.IsActive = isBusy;
        // Disables the whole page content while a request runs.
        PageContent.IsEnabled = !isBusy;
        // Submit is recomputed only when leaving the busy state, because while busy the page
        // content is already disabled.
        if (!isBusy)
        {
            UpdateSubmitButtonEnabled();
        }
    }
}
