/*
 * Drives a diagnostics page that edits logging settings, lists recorded log sessions from
 * LogSessionManager and uploads a chosen session with a user comment through LogUploader. Upload
 * state lives in static fields and is broadcast through two static events, so every loaded
 * instance of the page, including one created after navigating away and back, shows the same
 * progress, result and support code. Page_Loaded subscribes the handlers, then pulls settings,
 * sessions and upload state; Page_Unloaded removes the subscriptions. ApplyUploadState turns the
 * shared state plus the current list selection into button states, status text and the code panel.
 * A _suppress flag stops programmatic control updates from being written back as user changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views.popups;

namespace RaceDirector.Views
{
    /// <summary>
    /// Diagnostics page: telemetry log level, session recordings and support upload.
    /// </summary>
    public partial class LoggingPage : UserControl
    {
        // Guard against programmatic state changes triggering the change handlers.
        private bool _suppress;

        // The app runs a single upload at a time. The state lives in static fields so the
        // page can be left while an upload runs and re-attaches to the progress on return.
        private static CancellationTokenSource _uploadCts;

        /// <summary>
        /// Single gate for starting an upload. While set, Upload and Delete are disabled and the
        /// cancel button and progress bar are shown. It is cleared only after UploadAsync has
        /// returned.
        /// </summary>
        private static bool _uploading;
        /// <summary>
        /// Latest progress report, kept so that a page loaded mid-upload can show it at once.
        /// </summary>
        private static LogUploader.UploadProgress _lastProgress;
        /// <summary>
        /// Result of the last finished upload. It stays until the next upload starts, and
        /// _lastUploadSessionName ties it to one session so the success or error text appears only
        /// while that session is selected.
        /// </summary>
        private static LogUploader.Result _lastResult;
        private static string _lastUploadTitle;
        private static string _lastUploadSessionName;

        /// <summary>
        /// Each loaded page subscribes ApplyUploadState, which re-posts itself to the UI thread
        /// when raised from elsewhere.
        /// </summary>
        private static event Action UploadStateChanged;

        /// <summary>
        /// Fired after a log session list change (upload stamp written back, session
        /// deleted) so every loaded instance of the page re-reads the sessions.
        /// </summary>
        private static event Action RefreshAllPages;

        public LoggingPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Navigation can create a new page while the previous one stays alive; keep the
            // subscription list at one entry to avoid duplicate refreshes.
            DdsTelemetryLog.EnabledChanged -= DdsTelemetryLog_EnabledChanged;
            DdsTelemetryLog.EnabledChanged += DdsTelemetryLog_EnabledChanged;
            UploadStateChanged -= ApplyUploadState;
            UploadStateChanged += ApplyUploadState;
            RefreshAllPages -= RefreshSessions;
            RefreshAllPages += RefreshSessions;
            SyncToggles();
            RefreshSessions();
            ApplyUploadState();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The events are static, so without these removals an unloaded page would stay
            // reachable and keep updating its controls.
            DdsTelemetryLog.EnabledChanged -= DdsTelemetryLog_EnabledChanged;
            UploadStateChanged -= ApplyUploadState;
            RefreshAllPages -= RefreshSessions;
        }

        /// <summary>
        /// Push the stored settings into the controls and the state text.
        /// </summary>
        private void SyncToggles()
        {
            var s = SettingsManager.ActiveSettings;
            // Setting the controls raises their changed handlers. The flag makes those handlers
            // return early, so loading values neither saves settings nor switches logging. The
            // finally block clears it even if an assignment throws.
            _suppress = true;
            try
            {
                // With no active settings the controls show Full level, display logging on and DDS
                // logging off.
                GeneralLevelCombo.SelectedValue = s?.LoggingLevel ?? SettingsManager.LoggingLevel.Full;
                DisplayLogToggle.IsChecked = s?.LogDisplay ?? true;
                DdsLogToggle.IsChecked = s?.LogDds ?? false;
            }
            finally
            {
                _suppress = false;
            }

            UpdateDdsStateText();
        }

        /// <summary>
        /// Explain the DDS recording state: running, armed for the next base, or off by choice.
        /// </summary>
        private void UpdateDdsStateText()
        {
            var wanted = SettingsManager.ActiveSettings?.LogDds ?? false;
            // DdsTelemetryLog.Enabled wins. If the setting is on but recording is not enabled, the
            // text says it waits for a base. If both are off, the text is empty.
            DdsStateText.Text = DdsTelemetryLog.Enabled
                ? "Recording now."
                : wanted
                    ? "Starts as soon as a DDS base is connected."
                    : "";
        }

        private void DdsTelemetryLog_EnabledChanged()
        {
            // EnabledChanged may be raised off the UI thread. The handler posts itself to the
            // dispatcher and does its work on the second, UI-thread call.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)DdsTelemetryLog_EnabledChanged);
                return;
            }

            SyncToggles();
        }

        private void GeneralLevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while suppressed, with no settings, with a selection that is not a
            // level, or with an unchanged level. Re-selecting the same value therefore neither
            // saves nor rewrites the session file.
            if (_suppress || SettingsManager.ActiveSettings == null) return;
            if (!(GeneralLevelCombo.SelectedValue is SettingsManager.LoggingLevel level)) return;
            if (SettingsManager.ActiveSettings.LoggingLevel == level) return;
            SettingsManager.ActiveSettings.LoggingLevel = level;
            SettingsManager.Save();
            // Re-read the level for the session file header.
            LogSessionManager.WriteSessionFile(false);
        }

        private void DisplayLogToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppress) return;
            LogSessionManager.SetDisplayLogging(DisplayLogToggle.IsChecked == true);
        }

        private void DdsLogToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppress) return;
            LogSessionManager.SetDdsLogging(DdsLogToggle.IsChecked == true);
            // Re-reads LogDds and DdsTelemetryLog.Enabled after the call, so the toggle and the
            // state text match what SetDdsLogging left behind.
            SyncToggles();
        }

        /// <summary>
        /// Rebuild the session list from the log folder.
        /// </summary>
        private void RefreshSessions()
        {
            var sessions = LogSessionManager.GetSessions();
            // An empty list sums to 0 and shows as "0 B".
            var total = sessions.Sum(s => s.Bytes);
            SessionsSummaryText.Text = $"{sessions.Count} session(s), {FormatSize(total)} in total. Click a session to select it, double-click to open its folder.";

            // Keep the user's selection across a refresh (the upload round trip re-reads the list).
            var selectedName = (SessionsList.SelectedItem as SessionRow)?.Info.Name;
            var rows = sessions
                .Select(ToRow)
                .ToList();

            SessionsList.ItemsSource = rows;
            // Matches by Name because ItemsSource was just replaced with new SessionRow objects.
            // If that session is gone, FirstOrDefault gives null and the first row is selected
            // instead.
            if (selectedName != null)
                SessionsList.SelectedItem = SessionsList.Items.Cast<SessionRow>().FirstOrDefault(r => r.Info.Name == selectedName);
            if (SessionsList.SelectedItem == null && SessionsList.Items.Count > 0)
                SessionsList.SelectedIndex = 0;

            // Explicit call so buttons and status also update when no SelectionChanged fired, for
            // example on an empty list.
            ApplyUploadState();
        }

        /// <summary>
        /// Build the list row for one session.
        /// </summary>
        private static SessionRow ToRow(LogSessionManager.SessionInfo s)
        {
            // Title: start time, or folder name for a session without header.
            var title = s.Start == default ? s.Name : s.Start.ToString("ddd dd MMM yyyy  HH:mm", CultureInfo.CurrentCulture);
            // Example title: "Mon 03 Feb 2025  14:05  (current)" for the running session, with day
            // and month names in the current culture.
            if (s.IsCurrent) title += "  (current)";

            // The running session shows "running". A closed session with a start time shows End
            // minus Start. Any other session, including one without a header start time, is
            // reported as not closed.
            var duration = s.IsCurrent
                ? "running"
                : s.End.HasValue && s.Start != default
                    ? FormatDuration(s.End.Value - s.Start)
                    : "not closed (crash or forced stop)";

            // Duration is always the first part. Empty sims, zero marks, null firmware text and an
            // empty version are left out, and the remaining parts are joined with a middle dot.
            var bits = new List<string> { duration };
            if (s.Sims.Length > 0) bits.Add(string.Join(", ", s.Sims));
            if (s.Marks > 0) bits.Add(s.Marks + " mark(s)");
            var fw = LogSessionManager.FormatFirmwareUpdates(s.FirmwareUpdates);
            if (fw != null) bits.Add(fw);
            if (!string.IsNullOrEmpty(s.RdVersion)) bits.Add("RD " + s.RdVersion);

            // A session that was already uploaded shows its support code as a badge.
            var row = new SessionRow
            {
                Info = s,
                Title = title,
                Details = string.Join("  ·  ", bits),
                Size = FormatSize(s.Bytes)
            };
            // Badge and tooltip are set only when the session carries a non-empty upload code;
            // otherwise the badge stays collapsed.
            if (!string.IsNullOrEmpty(s.UploadCode))
            {
                row.UploadBadge = "Uploaded  " + s.UploadCode;
                row.UploadBadgeVisibility = Visibility.Visible;
                row.UploadTooltip = (s.UploadedAt.HasValue ? $"Uploaded {s.UploadedAt.Value:dd MMM yyyy HH:mm}" : "Uploaded")
                                    + (s.UploadTestMode ? " (test mode, saved locally)" : "");
            }
            return row;
        }

        internal static string FormatDuration(TimeSpan d)
        {
            // Negative spans clamp to zero. Examples: 65 min gives "1 h 05 min", 90 s gives "1
            // min", 45.9 s truncates to "45 s".
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            if (d.TotalHours >= 1)
                return $"{(int)d.TotalHours} h {d.Minutes:00} min";
            if (d.TotalMinutes >= 1)
                return $"{(int)d.TotalMinutes} min";
            return $"{Math.Max(0, (int)d.TotalSeconds)} s";
        }

        internal static string FormatSize(long bytes)
        {
            // Binary units, checked from largest down. 1,572,864 bytes gives "1.5 MB" with the
            // current culture's decimal separator, 2048 gives "2 KB", 1023 gives "1023 B".
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
            if (bytes >= 1024L * 1024)        return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
            if (bytes >= 1024)                return (bytes / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB";
            return bytes + " B";
        }

        private void UpdateButtons()
        {
            var selected = SessionsList.SelectedItem as SessionRow;
            OpenFolderButton.IsEnabled = selected != null;
            // The running session cannot be deleted: it still holds the files open.
            DeleteButton.IsEnabled = selected != null && !selected.Info.IsCurrent && !_uploading;
            // Open folder stays available during an upload; only Upload and Delete depend on
            // _uploading.
            UploadButton.IsEnabled = selected != null && !_uploading;
        }

        /// <summary>
        /// True when the user has entered a comment for the upload.
        /// </summary>
        private bool HasComment => !string.IsNullOrWhiteSpace(CommentBox.Text);

        private void CommentBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only hides the hint. Upload_Click shows it again when the comment is blank.
            if (HasComment) CommentHintText.Visibility = Visibility.Collapsed;
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            // The flag is static, so a second page instance cannot start a parallel upload.
            if (_uploading || !(SessionsList.SelectedItem is SessionRow row)) return;

            if (!HasComment)
            {
                CommentHintText.Visibility = Visibility.Visible;
                CommentBox.Focus();
                return;
            }

            // State is set before the await and announced synchronously, so every page switches to
            // progress mode straight away.
            _uploading = true;
            _uploadCts = new CancellationTokenSource();
            _lastResult = null;
            _lastUploadTitle = row.Title;
            _lastUploadSessionName = row.Info.Name;
            _lastProgress = new LogUploader.UploadProgress { Phase = "Packing log files…", Fraction = 0 };
            UploadStateChanged?.Invoke();

            // Progress<T> created on the UI thread posts its callback back to that thread, so
            // _lastProgress and the redraws happen there.
            var progress = new Progress<LogUploader.UploadProgress>(p =>
            {
                _lastProgress = p;
                UploadStateChanged?.Invoke();
            });

            // ConfigureAwait(true) resumes on the UI thread, which the static state updates and
            // the CommentBox access below rely on. CancelUpload_Click cancels through the same
            // token source.
            var result = await LogUploader.UploadAsync(row.Info, CommentBox.Text, progress, _uploadCts.Token).ConfigureAwait(true);

            // The flag is cleared before the events fire so handlers see the upload as finished.
            // The comment is cleared only on success, which keeps the text for a retry.
            _uploading = false;
            try { _uploadCts.Dispose(); } catch { /* ignored */ }
            _uploadCts = null;
            _lastResult = result;
            if (result.Success) CommentBox.Text = "";
            // Pages re-read sessions first so the new upload stamp is in the list before the state
            // redraw. RefreshSessions also calls ApplyUploadState itself.
            RefreshAllPages?.Invoke();
            UploadStateChanged?.Invoke();
        }

        private void CancelUpload_Click(object sender, RoutedEventArgs e)
        {
            // With no upload running _uploadCts is null and the click does nothing. Any exception
            // from Cancel is swallowed so the click never surfaces an error.
            try { _uploadCts?.Cancel(); } catch { /* ignored */ }
        }

        private void ApplyUploadState()
        {
            // Raised from static events and progress callbacks; work runs only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)ApplyUploadState);
                return;
            }

            UpdateButtons();

            var selected = SessionsList.SelectedItem as SessionRow;
            // "Upload again" whenever the selected session already has a support code.
            UploadButton.Content = selected?.Info.UploadCode != null ? "Upload again" : "Upload";
            SelectedSessionText.Text = _uploading
                ? "Uploading session: " + _lastUploadTitle
                : selected != null ? "Selected session: " + selected.Title
                : SessionsList.Items.Count == 0 ? "No log sessions found."
                : "Select a session in the list above.";
            CommentBox.IsEnabled = !_uploading;

            CancelUploadButton.Visibility = _uploading ? Visibility.Visible : Visibility.Collapsed;
            UploadProgressBar.Visibility = _uploading ? Visibility.Visible : Visibility.Collapsed;

            // True only when the last upload failed and its session is the one selected. That
            // turns the status text orange-brown; otherwise it is grey.
            var failedHere = _lastResult != null && !_lastResult.Success && selected != null && selected.Info.Name == _lastUploadSessionName;
            UploadStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(failedHere ? "#B34700" : "#666666"));

            // Priority: an upload in progress, then a code stored on the selected session, then a
            // fresh successful result for it, then an error, the test-mode hint or nothing.
            if (_uploading)
            {
                var p = _lastProgress;
                // A negative Fraction means no measurable progress, so the bar is indeterminate
                // and no percent is shown. Fraction 0.42 gives "Phase 42%  (title)".
                var determinate = p != null && p.Fraction >= 0;
                UploadProgressBar.IsIndeterminate = !determinate;
                if (determinate) UploadProgressBar.Value = p.Fraction;
                UploadStatusText.Text = (p?.Phase ?? "Working…")
                                        + (determinate ? $" {p.Fraction * 100:0}%" : "")
                                        + $"  ({_lastUploadTitle})";
                CodePanel.Visibility = Visibility.Collapsed;
            }
            else if (selected?.Info.UploadCode != null)
            {
                // Uploaded session selected (possibly uploaded earlier): keep the code on screen.
                var info = selected.Info;
                UploadStatusText.Text = $"Uploaded {(info.UploadedAt.HasValue ? info.UploadedAt.Value.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.CurrentCulture) : "")}. Give this code to Alnonor support."
                                        + (info.UploadTestMode ? "\nTest mode: saved to " + Path.Combine(LogUploader.LocalTestRoot, info.UploadCode) : "");
                CodeText.Text = info.UploadCode;
                CodePanel.Visibility = Visibility.Visible;
            }
            else if (_lastResult?.Success == true && selected != null && selected.Info.Name == _lastUploadSessionName)
            {
                // Fallback when the last upload succeeded for the selected session but its
                // SessionInfo has no code. It also shows the result's trim note and local test
                // folder.
                UploadStatusText.Text = "Uploaded. Give this code to Alnonor support."
                                        + (_lastResult.TrimNote != null ? "\n" + _lastResult.TrimNote : "")
                                        + (_lastResult.LocalFolder != null ? "\nTest mode: saved to " + _lastResult.LocalFolder : "");
                CodeText.Text = _lastResult.Code;
                CodePanel.Visibility = Visibility.Visible;
            }
            else
            {
                // The error shows only for a failure on the selected session; otherwise the
                // test-mode hint shows if that mode is on.
                CodePanel.Visibility = Visibility.Collapsed;
                UploadStatusText.Text = failedHere ? _lastResult.Error
                    : LogUploader.IsTestMode ? $"Test mode (SupportUploadEndpoint = \"test\"): uploads are saved to {LogUploader.LocalTestRoot}."
                    : "";
            }
        }

        private async void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeText.Text;
            // Nothing is copied while no code is displayed.
            if (string.IsNullOrEmpty(code)) return;

            // The clipboard can be busy (other apps, remote desktop); retry briefly
            // instead of letting WPF's unhandled async exception close the settings page.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Up to five tries, 100 ms apart, on COMException. On success the button reads
                    // "Copied" for 1.5 s. After five failures only a warning is logged and the
                    // button is unchanged.
                    Clipboard.SetText(code);
                    CopyCodeButton.Content = "Copied";
                    await Task.Delay(1500).ConfigureAwait(true);
                    CopyCodeButton.Content = "Copy";
                    return;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    await Task.Delay(100).ConfigureAwait(true);
                }
            }

            Logging.Warn("LoggingPage: clipboard busy, support code not copied");
        }

        private void SessionsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyUploadState();

        private void SessionsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SessionsList.SelectedItem is SessionRow selected)
                OpenFolder(selected.Info.Path);
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsList.SelectedItem is SessionRow selected)
                OpenFolder(selected.Info.Path);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshSessions();

        private static void OpenFolder(string path)
        {
            try
            {
                // The path is quoted so folders with spaces open. A failure is logged, not thrown.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + path + "\"" });
            }
            catch (Exception ex)
            {
                Logging.Warn("LoggingPage: cannot open folder " + path + ": " + ex.Message);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the button's rule because the click handler can still run with the current
            // session selected; that session is never deleted.
            if (!(SessionsList.SelectedItem is SessionRow row) || row.Info.IsCurrent) return;

            // Confirm in the app's own popup style.
            var modal = new Modals();
            modal.popupTitle.Text = "Delete log session";
            var body = new TextBlock
            {
                Text = "Delete the log session of " + row.Title + " (" + row.Size + ")? This cannot be undone.",
                Foreground = System.Windows.Media.Brushes.White,
                Style = (Style)Application.Current.FindResource("FontStyleDark"),
                TextWrapping = TextWrapping.Wrap
            };
            modal.popupContent.Children.Add(body);
            // The modal's own button is hidden and replaced by a Cancel/Delete row placed in grid
            // row 2 of the popup container.
            modal.button.Visibility = Visibility.Collapsed;

            var cancel = ModalButtons.Secondary("Cancel", (s, args) => modal.Close());
            var del = ModalButtons.Primary("Delete", null);
            var buttons = ModalButtons.Row(cancel, del);
            Grid.SetRow(buttons, 2);
            (modal.popupContainer.Child as Grid)?.Children.Add(buttons);
            // Closing comes first. _uploading is re-checked because an upload may have started
            // while the dialog was open.
            del.Click += (s, args) =>
            {
                modal.Close();
                if (_uploading) return;
                LogSessionManager.DeleteSession(row.Info.Name);
                RefreshSessions();
            };

            modal.OpenModal();
        }

        /// <summary>
        /// Display data for one list row. Info keeps the name, path, current flag and upload code
        /// that the handlers read back.
        /// </summary>
        private sealed class SessionRow
        {
            public LogSessionManager.SessionInfo Info { get; set; }
            public string Title { get; set; }
            public string Details { get; set; }
            public string Size { get; set; }

            /// <summary>
            /// Badge with the support code of an uploaded session; tooltip with the details.
            /// </summary>
            public Visibility UploadBadgeVisibility { get; set; } = Visibility.Collapsed;

            /// <summary>
            /// Set only for uploaded sessions: "Uploaded  " plus the code. The tooltip adds the
            /// upload time and a test-mode note.
            /// </summary>
            public string UploadBadge { get; set; }
            public string UploadTooltip { get; set; }
        }
    }
}
