/*
 * Lets the user write feedback, attach validated images and optionally the diagnostic log, and
 * upload them through the app's report service. The constructor binds the image collection to the
 * list and sets the initial summaries. If App.Reports is null, Send starts disabled. OnSend holds
 * a CancellationTokenSource in _sending for the length of the upload, and that field doubles as
 * the busy flag checked by OnSend, OnCancel and UpdateImageSummary. A successful upload stores the
 * receipt id for OnCopyReceipt and leaves Send disabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using ZalnoRel.Report.Client;
using XCleaner.Diagnostics;

namespace XCleaner.App.Views;

#pragma warning disable WPF0000

/// <summary>On-demand feedback that can optionally include the client log.</summary>
public partial class FeedbackDialog : Window
{
    /// <summary>
    /// Used as the denominator of the character counter.
    /// </summary>
    private const int MaximumFeedbackLength = 10_000;
    /// <summary>
    /// Bound to ImageList in the constructor, so adding or removing entries updates the displayed
    /// list.
    /// </summary>
    private readonly ObservableCollection<ImageAttachment> _images = new();
    private readonly string? _logPath;
    /// <summary>
    /// Non-null only while an upload is running.
    /// </summary>
    private CancellationTokenSource? _sending;
    /// <summary>
    /// Set only after a successful upload; while it is null, OnCopyReceipt does nothing.
    /// </summary>
    private string? _lastReceiptId;

    public FeedbackDialog(string? logPath, bool attachLogByDefault)
    {
        InitializeComponent();
        _logPath = logPath;
        ImageList.ItemsSource = _images;
        // The checkbox is usable only when a log path was given and the file exists when the
        // dialog opens.
        AttachLog.IsEnabled = _logPath != null && File.Exists(_logPath);
        // attachLogByDefault is ignored when no log exists, so the box never starts checked while
        // disabled.
        AttachLog.IsChecked = AttachLog.IsEnabled && attachLogByDefault;
        UpdateLogSummary();
        UpdateImageSummary();

        // Without a report service the dialog still opens, but Send stays disabled and the status
        // shows the app's reason or a fallback text.
        if (App.Reports == null)
        {
            SendButton.IsEnabled = false;
            SetStatus(App.ReportingUnavailableReason ?? "의견 전송이 구성되지 않았습니다.", true);
        }

        // Focus is set once the window has loaded and the text box is on screen.
        Loaded += (_, _) => FeedbackText.Focus();
    }

    private void OnFeedbackTextChanged(object sender, TextChangedEventArgs e)
    {
        // N0 groups digits, so 1234 characters show as "1,234 / 10,000" under an en-US culture.
        CharCount.Text = $"{FeedbackText.Text.Length:N0} / {MaximumFeedbackLength:N0}";
    }

    private void OnAttachLogChanged(object sender, RoutedEventArgs e)
    {
        UpdateLogSummary();
    }

    private void UpdateLogSummary()
    {
        // A missing file is checked first, so a log deleted after opening reports absence whatever
        // the checkbox state.
        if (_logPath == null || !File.Exists(_logPath))
        {
            LogSummary.Text = "이번 실행의 진단 로그가 없습니다.";
            return;
        }

        if (AttachLog.IsChecked != true)
        {
            LogSummary.Text = "로그를 붙이지 않고 의견만 보냅니다.";
            return;
        }

        // Reading Length can still fail if the file disappears or is locked after the Exists
        // check.
        try
        {
            var info = new FileInfo(_logPath);
            LogSummary.Text = $"{info.Name} · {FormatSize(info.Length)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogSummary.Text = "로그 파일 정보를 읽지 못했습니다.";
        }
    }

    private void UpdateImageSummary()
    {
        // Example: images of 512,000 and 1,048,576 bytes sum to 1,560,576 bytes, which FormatSize
        // shows as "1.5 MB".
        ImageSummary.Text = _images.Count == 0
            ? $"첨부한 사진 없음 (최대 {XCleanerReportApi.MaximumImageCount}장)"
            : $"사진 {_images.Count}장 / {XCleanerReportApi.MaximumImageCount}장 · {FormatSize(_images.Sum(i => i.SizeBytes))}";
        // SetBusy applies the same rule: no adding while sending or once the cap is reached.
        AddImageButton.IsEnabled = _sending == null && _images.Count < XCleanerReportApi.MaximumImageCount;
    }

    private void OnAddImage(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "보낼 사진 선택",
            Filter = "이미지 (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var path in dialog.FileNames)
        {
            // Files are taken in selection order, so once the cap is hit the remaining ones are
            // dropped after a single message.
            if (_images.Count >= XCleanerReportApi.MaximumImageCount)
            {
                SetStatus($"사진은 최대 {XCleanerReportApi.MaximumImageCount}장까지 붙일 수 있습니다.", true);
                break;
            }
            // Re-selecting an already attached file is skipped silently; paths are compared
            // case-insensitively.
            if (_images.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var attachment = TryCreateAttachment(path, out var reason);
            if (attachment == null)
            {
                // Each rejection overwrites the status, so only the last rejected file's reason
                // stays visible.
                SetStatus(reason, true);
                App.Log.Write(BinaryLogLevel.Warning, LogEvents.FeedbackImageRejected, LogCategories.Reporting, "User image rejected before upload");
                continue;
            }

            _images.Add(attachment);
        }

        UpdateImageSummary();
    }

    private void OnRemoveImage(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the attachment path, which is matched exactly here.
        if (sender is FrameworkElement { Tag: string path })
        {
            var attachment = _images.FirstOrDefault(i => i.Path == path);
            if (attachment != null)
            {
                _images.Remove(attachment);
                UpdateImageSummary();
            }
        }
    }

    /// <summary>
    /// Returns null with a user-facing reason instead of throwing. The size check runs before the
    /// file is opened, then the validator reads the stream, and then the thumbnail is decoded.
    /// </summary>
    private static ImageAttachment? TryCreateAttachment(string path, out string reason)
    {
        try
        {
            var info = new FileInfo(path);
            // The limit is 5,242,880 bytes: a file of exactly that size passes, and one byte more
            // is rejected.
            if (info.Length > 5L * 1024 * 1024)
            {
                reason = $"{info.Name}: 사진 하나는 {FormatSize(5L * 1024 * 1024)}까지 보낼 수 있습니다.";
                return null;
            }
            using (var input = File.OpenRead(path))
            {
                // The stream is closed before BitmapImage opens the same file again by URI.
                RasterImageValidator.Validate(input, info.Length);
            }

            var thumbnail = new BitmapImage();
            thumbnail.BeginInit();
            thumbnail.UriSource = new Uri(path);
            // Setting only the width decodes a 200-pixel-wide preview and keeps the aspect ratio,
            // instead of holding full-size pixels.
            thumbnail.DecodePixelWidth = 200;
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            thumbnail.CacheOption = BitmapCacheOption.OnLoad;
            thumbnail.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            thumbnail.Freeze();
            reason = string.Empty;
            return new ImageAttachment(path, info.Name, info.Length, FormatSize(info.Length), thumbnail);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Reached when the validator or the decoder reports bad data, an unsupported format or
            // an invalid argument.
            reason = $"{Path.GetFileName(path)}: JPEG, PNG, WebP 이미지만 보낼 수 있습니다.";
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = $"{Path.GetFileName(path)}: 파일을 읽지 못했습니다.";
            return null;
        }
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var reports = App.Reports;
        // Ignores repeated clicks while an upload is pending.
        if (reports == null || _sending != null)
        {
            return;
        }

        var feedback = FeedbackText.Text.Trim();
        // The file is checked again because it may have been deleted after the dialog opened.
        var attachLog = AttachLog.IsChecked == true && _logPath != null && File.Exists(_logPath);
        // Text that is only whitespace counts as empty after Trim.
        if (feedback.Length == 0 && _images.Count == 0 && !attachLog)
        {
            SetStatus("의견, 사진, 로그 중 하나는 있어야 합니다.", true);
            return;
        }

        _sending = new CancellationTokenSource();
        SetBusy(true);
        SetStatus("보내는 중…", false);
        ReportOutcome outcome;
        try
        {
            // Empty text is sent as null, and the image paths are copied to an array at call time.
            outcome = await reports.UploadFeedbackAsync(
                feedback.Length == 0 ? null : feedback,
                attachLog ? _logPath : null,
                _images.Select(i => i.Path).ToArray(),
                _sending.Token);
        }
        finally
        {
            // Runs even if the upload throws, so the dialog never stays locked in its busy state.
            _sending.Dispose();
            _sending = null;
            // This re-enables Send; the success branch then disables it again.
            SetBusy(false);
        }

        if (outcome.Succeeded)
        {
            _lastReceiptId = outcome.ReportId;
            CopyReceiptButton.Visibility = Visibility.Visible;
            SetStatus(outcome.Message, false);
            // Keeps the same feedback from being sent twice while Close stays available.
            SendButton.IsEnabled = false;
            App.Log.Write(BinaryLogLevel.Information, LogEvents.FeedbackSent, LogCategories.Reporting, "Feedback sent",
                new Dictionary<string, string>
                {
                    ["reportId"] = outcome.ReportId!,
                    ["images"] = _images.Count.ToString(),
                    ["withLog"] = attachLog ? "true" : "false"
                });
        }
        else
        {
            SetStatus(outcome.Message, true);
            // After a failure every input is kept, so the user can retry as is.
            SendButton.IsEnabled = true;
            App.Log.Write(BinaryLogLevel.Warning, LogEvents.FeedbackSendFailed, LogCategories.Reporting, "Feedback send failed",
                new Dictionary<string, string>
                {
                    ["canRetry"] = outcome.CanRetry ? "true" : "false",
                    ["images"] = _images.Count.ToString()
                });
        }
    }

    private void OnCopyReceipt(object sender, RoutedEventArgs e)
    {
        if (_lastReceiptId == null)
        {
            return;
        }

        try
        {
            // Throws ExternalException when another process holds the clipboard.
            Clipboard.SetText(_lastReceiptId);
            SetStatus($"접수 번호 {_lastReceiptId}를 복사했습니다.", false);
        }
        catch (ExternalException)
        {
            SetStatus("클립보드를 사용할 수 없습니다.", true);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // While sending, this button cancels the upload instead of closing; SetBusy switches its
        // label.
        if (_sending != null)
        {
            _sending.Cancel();
        }
        else
        {
            Close();
        }
    }

    private void SetBusy(bool busy)
    {
        SendButton.IsEnabled = !busy;
        FeedbackText.IsReadOnly = busy;
        // Log availability is evaluated again here, so a log deleted during the upload disables
        // the checkbox.
        AttachLog.IsEnabled = !busy && _logPath != null && File.Exists(_logPath);
        CancelButton.Content = busy ? "취소" : "닫기";
        AddImageButton.IsEnabled = !busy && _images.Count < XCleanerReportApi.MaximumImageCount;
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // Brushes come from resources by key, and FindResource throws if a key is missing.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "TextMutedBrush");
    }

    private static string FormatSize(long bytes)
    {
        // Uses binary units: 1536 bytes gives "1.5 KB" and 5,242,880 bytes gives "5 MB".
        const long mib = 1024L * 1024L;
        const long gib = 1024L * 1024L * 1024L;
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < mib => $"{bytes / 1024d:0.#} KB",
            < gib => $"{bytes / (double)mib:0.#} MB",
            _ => $"{bytes / (double)gib:0.##} GB"
        };
    }

    /// <summary>
    /// Path drives the upload, the duplicate check and removal. SizeText is formatted once when the
    /// attachment is created.
    /// </summary>
    private sealed record ImageAttachment(string Path, string FileName, long SizeBytes, string SizeText, BitmapImage Thumbnail);
}

#pragma warning restore WPF0000
