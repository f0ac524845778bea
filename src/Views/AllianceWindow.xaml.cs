/*
 * Reads game ranking or profile screenshots, uploads them to a server scan session, and lets the
 * user review, correct and save the results. Every scan button goes through StartScan, which opens
 * a session with a client-generated id, captures frames, then fetches a preview that ShowPreview
 * turns into a DataTable. Clipboard polling, grid edits, profile corrections and Save all reuse
 * that session id and the latest preview token. A shared _working flag keeps server operations
 * from overlapping, and each operation's finally block either refreshes the buttons or, once the
 * window has closed, discards the session and disposes the client. Alliance Mobilisation events
 * are closed separately through a review dialog, and an unconfirmed close request is remembered
 * for retry.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Services;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RokAccountNotes.Views;

public partial class AllianceWindow : Window
{
    /// <summary>
    /// True once the user starts editing the preview grid. It pauses clipboard reading and makes
    /// Save send the corrections before committing.
    /// </summary>
    private bool _previewDirty;
    /// <summary>
    /// Snapshot of each preview row as first shown: rank, name, value, and whether the row stands
    /// in for a missing rank. ApplyCorrectionsAsync uses it to find edited rows, and CommitAsync
    /// uses it to drop placeholder rows.
    /// </summary>
    private readonly Dictionary<System.Data.DataRow, (int Rank, string Name, string Value, bool Missing)> _originalRows = new();
    /// <summary>
    /// Event id of a close request that was sent but not confirmed. While it is set, Close AM event
    /// offers a retry with the same token instead of a new review.
    /// </summary>
    private long? _pendingAmClosure;
    /// <summary>
    /// Preview token returned by the mobilisation review. It is kept with _pendingAmClosure so a
    /// retry closes exactly the ranking that was reviewed.
    /// </summary>
    private string _pendingAmToken = "";
    private readonly RokScanWindowService _windows = new();
    private AllianceScannerClient? _client;
    private ScanCaptureSession? _capture;
    /// <summary>
    /// Cancellation source for the running StartScan, or null when no scan is running. While work
    /// is in progress, it also decides whether Discard stays enabled.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Server session id. It is non-null from a successful StartAsync until a save or discard, and
    /// most actions check it to know whether a session is open.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// Token of the latest preview, sent back with corrections and with the final save. A changed
    /// token after a correction is how the code detects that the server applied it.
    /// </summary>
    private string _previewToken = "";
    /// <summary>
    /// Prevents overlapping server calls: each operation checks it on entry, sets it, and clears it
    /// in finally.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Set by the Closed handler. Running operations check it after awaits, stop touching the UI,
    /// and hand cleanup to CleanupClosedAsync.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Server flags from the last preview: either a full save is allowed, or a save with gaps is
    /// allowed.
    /// </summary>
    private bool _canSave;
    private int _unique;
    private string _captureNotice = "";
    /// <summary>
    /// Marks a scan that has been saved. It keeps Save hidden and lets ClearCompletedLog reset the
    /// view.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Cloned profile object from the last profile preview. It stays default (Undefined kind) until
    /// one arrives, which keeps profile Save disabled.
    /// </summary>
    private JsonElement _profilePreview;
    /// <summary>
    /// Fake identity being resolved by a profile scan started from the Fake IDs tab. It is consumed
    /// after a successful save.
    /// </summary>
    private FakeIdentity? _resolvingIdentity;
    /// <summary>
    /// Scan kind string such as "profile", "kp" or "mobilisation", set by the scan buttons and used
    /// to choose labels and behaviour.
    /// </summary>
    private string _kind = "";
    private string _ranks = "";
    private bool _canSavePartial;
    /// <summary>
    /// True after a ranking preview, while further clipboard screenshots may fill gaps.
    /// </summary>
    private bool _awaitingClipboard;
    private bool _accessDenied;
    /// <summary>
    /// Set when a failure left a server session open; it shows Reload preview.
    /// </summary>
    private bool _recoverPreview;
    /// <summary>
    /// Completed by the confirm button to release WaitForProfileScreenAsync. It is cancelled on
    /// window close or when the scan token is cancelled.
    /// </summary>
    private TaskCompletionSource<bool>? _ready;
    /// <summary>
    /// Last seen clipboard sequence number. The timer reads the clipboard only when the system
    /// number differs from it.
    /// </summary>
    private uint _clipboardSequence;
    /// <summary>
    /// Adds one extra item to the Tasks header count.
    /// </summary>
    private bool _hasScanWarning;
    /// <summary>
    /// Polls the clipboard every 700 ms while a preview is waiting for more screenshots.
    /// </summary>
    private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };

    /// <summary>
    /// Win32 call returning a number that changes each time the clipboard contents change, so
    /// polling can skip unchanged content without reading it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    public AllianceWindow(AllianceScannerClient client)
    {
        _client = client;
        // InitializeComponent must run first, because the lines after it assign to named child
        // controls.
        InitializeComponent();
        // Child controls share this client; UpdateSession later swaps the new client into all of
        // them.
        PointRules.Client = client;
        ManualPoints.Client = client;
        // Keeps the Tasks tab header count in step with identity conflicts.
        IdentityTasks.ConflictsChanged += _ => UpdateTasksHeader();
        IdentityTasks.ScanSettingsRequested += () => ScannerTabs.SelectedItem = PointRulesPage;
        IdentityTasks.StartMonitoring(client);
        FakeIdentities.Client = client;
        // A resolve request is ignored while another scan or session is active. Otherwise it
        // switches to the scanner tab and starts a profile scan bound to that identity.
        FakeIdentities.ResolveRequested += identity =>
        {
            if (_working || _sessionId is not null) return;
            ScannerTabs.SelectedItem = ScannerPage;
            StartScan("profile", identity);
        };
        _clipboardTimer.Tick += async (_, _) =>
        {
            // Skips the tick when clipboard input is not wanted, another call is running, the
            // window is gone, or the grid has unsaved edits.
            if (!_awaitingClipboard || _working || _closed || _previewDirty) return;
            var sequence = GetClipboardSequenceNumber();
            if (sequence == _clipboardSequence) return;
            // The new number is recorded before reading, so each clipboard change is handled at
            // most once even if the read fails.
            _clipboardSequence = sequence;
            // When the clipboard is busy (ExternalException), the stored number is reset to 0, so
            // a later tick sees a difference and tries again.
            try { if (Clipboard.ContainsImage()) await ReadClipboardAsync(); }
            catch (ExternalException) { _clipboardSequence = 0; }
        };
        Closed += (_, _) =>
        {
            // Monitoring started in the constructor is stopped first.
            IdentityTasks.StopMonitoring();
            _closed = true;
            _clipboardTimer.Stop();
            // Cancelling _ready releases a scan that is waiting for the user to confirm a screen.
            _ready?.TrySetCanceled();
            _cancel?.Cancel(); _capture?.Stop();
            // If an operation is running, its finally block sees _closed and calls
            // CleanupClosedAsync itself. Otherwise cleanup starts here without being awaited.
            if (!_working) _ = CleanupClosedAsync();
        };
    }

    /// <summary>
    /// Raised only after the server confirms a save.
    /// </summary>
    public event EventHandler? ScanSaved;

    public void SetScanWarning(string message)
    {
        // An empty message clears the warning.
        _hasScanWarning = message.Length > 0;
        IdentityTasks.SetScanWarning(message);
        UpdateTasksHeader();
    }

    private void UpdateTasksHeader()
    {
        // Example: two identity conflicts plus a scan warning give the header "Tasks ⚠ 3"; a count
        // of zero gives plain "Tasks".
        var count = IdentityTasks.ConflictCount + (_hasScanWarning ? 1 : 0);
        TasksPage.Header = count == 0 ? "Tasks" : $"Tasks ⚠ {count}";
    }

    public void SetConnectionStatus(string message, bool accessDenied)
    {
        _accessDenied = accessDenied;
        ConnectionStatus.Text = message;
        ConnectionStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Denied access disables every scanner tab and stops any capture or scan in progress.
        ScannerTabs.IsEnabled = !accessDenied;
        if (accessDenied)
        {
            _capture?.Stop();
            _cancel?.Cancel();
        }
    }

    public void UpdateSession(AllianceScannerClient client)
    {
        // If the new client shares the current session, the new client is disposed and the current
        // one stays. Otherwise the old client is disposed and the new one is handed to each child
        // control.
        if (_client is not null && _client.SharesSession(client))
        {
            client.Dispose();
            return;
        }
        _client?.Dispose();
        _client = client;
        PointRules.Client = client;
        ManualPoints.Client = client;
        FakeIdentities.Client = client;
        IdentityTasks.UpdateSession(client);
    }

    private void PreserveInterruptedScan(string message)
    {
        // Reload preview is offered only when a server session still exists.
        _recoverPreview = _sessionId is not null;
        ScanStatus.Text = message;
        ScanNotice.Text = "Scan interrupted. Existing server results are retained until the server session expires. After reconnecting, use Reload preview to review them before saving.";
    }

    internal static string FormatRanks(IEnumerable<int> ranks)
    {
        // Removes duplicates, sorts, then puts each block of ten ranks (1–10, 11–20, …) on its own
        // line. Example: 3, 1, 12, 11, 3, 20, 21 gives "1, 3", "11, 12, 20" and "21". The key (r -
        // 1) / 10 groups 20 with 11 and leaves 21 alone.
        return string.Join("\n", ranks.Distinct().OrderBy(r => r).GroupBy(r => (r - 1) / 10)
            .Select(group => string.Join(", ", group)));
    }

    private void ShowPreview(JsonElement result)
    {
        // Each new preview resets edit tracking, because the rows and their snapshots are rebuilt
        // from the server result.
        ScanNotice.Text = "";
        _previewDirty = false;
        _originalRows.Clear();
        // A result containing "profile" is shown as a read-only field/value list. Any other result
        // is a ranking the user can correct.
        ScanResults.IsReadOnly = result.TryGetProperty("profile", out _);
        CorrectionHelp.Visibility = ScanResults.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
        _canSave = result.TryGetProperty("can_save", out var canSave) && canSave.GetBoolean();
        _canSavePartial = result.TryGetProperty("can_save_partial", out var canSavePartial) && canSavePartial.GetBoolean();
        // The token is required: GetProperty throws if the server omitted it, and the callers'
        // catch blocks report the error.
        _previewToken = result.GetProperty("preview_token").GetString()!;
        var table = new System.Data.DataTable();
        if (result.TryGetProperty("profile", out var profile))
        {
            table.Columns.Add("Field"); table.Columns.Add("Value");
            // Fixed profile fields come first, in this order, with an empty value for any field
            // the server omitted.
            foreach (var (key, label) in new[] { ("rok_gamer_id", "Governor ID"), ("profile_name", "Name"), ("kingdom", "Kingdom"),
                         ("alliance_tag", "Alliance"), ("energy_value", "Power"), ("kill_points", "Kill points") })
                table.Rows.Add(label, profile.TryGetProperty(key, out var value) ? value.ToString() : "");
            // Clone gives an element independent of the source document, which matters because
            // CorrectProfileAsync reads it later.
            _profilePreview = profile.Clone();
            if (profile.TryGetProperty("kill_stats_total", out var total)) table.Rows.Add("Kill statistics total", total.ToString());
            if (profile.TryGetProperty("kill_stats", out var stats))
                foreach (var stat in stats.EnumerateObject()) table.Rows.Add(ProfileFieldLabel(stat.Name), stat.Value.ToString());
            // City Hall 25 is shown only when the server sent a real boolean.
            if (profile.TryGetProperty("city_hall_25", out var cityHall) && cityHall.ValueKind is JsonValueKind.True or JsonValueKind.False)
                table.Rows.Add("City Hall 25", cityHall.GetBoolean() ? "Yes" : "No");
            // When the profile cannot be saved, the server's error strings are listed one per
            // line.
            ScanStatus.Text = !_canSave
                ? "Profile values need correction:\n" + string.Join("\n", result.GetProperty("errors").EnumerateArray().Select(e => e.GetString()))
                : "Both screenshots read. Review the values and City Hall 25, then save the profile.";
            CorrectProfileButton.Content = "Review profile";
            CorrectProfileButton.Visibility = Visibility.Visible;
        }
        else
        {
            CorrectProfileButton.Visibility = Visibility.Collapsed;
            // NeedsCorrection is a hidden bool column that drives the highlight style set in
            // ScanResults_AutoGeneratingColumn.
            foreach (var column in new[] { "Rank", "Governor ID", "Name", "OCR name", "Value", "Status" }) table.Columns.Add(column);
            table.Columns.Add("NeedsCorrection", typeof(bool));
            // Ranks whose values break the ranking order. If the property is absent, no row is
            // flagged.
            var invalid = result.TryGetProperty("invalid_values", out var invalidValues)
                ? invalidValues.EnumerateArray().Select(v => v.GetInt32()).ToHashSet()
                : new HashSet<int>();
            foreach (var entry in result.GetProperty("entries").EnumerateArray())
            {
                // The Value column takes the first metric present, in this order: score_points,
                // kill_points, building_time_seconds, fort_count, then contribution_points, which
                // must exist if none of the others do. Governor ID falls back from identity_label
                // to rok_player_id.
                var row = table.Rows.Add(
                    entry.GetProperty("rank_position").ToString(),
                    entry.TryGetProperty("identity_label", out var identity) ? identity.ToString() : entry.GetProperty("rok_player_id").ToString(),
                    entry.GetProperty("player_name").ToString(),
                    entry.GetProperty("ocr_player_name").ToString(),
                    entry.TryGetProperty("score_points", out var score) ? score.ToString()
                    : entry.TryGetProperty("kill_points", out var kills) ? kills.ToString()
                    : entry.TryGetProperty("building_time_seconds", out var building) ? building.ToString()
                    : entry.TryGetProperty("fort_count", out var forts) ? forts.ToString()
                    : entry.GetProperty("contribution_points").ToString());
                var rank = entry.GetProperty("rank_position").GetInt32();
                row["NeedsCorrection"] = invalid.Contains(rank);
                // Snapshots the row as shown, so ApplyCorrectionsAsync can send only rows that
                // actually changed.
                _originalRows[row] = (rank, row["Name"].ToString()!, row["Value"].ToString()!, false);
            }
            var missing = result.GetProperty("missing_ranks").EnumerateArray().Select(r => r.GetInt32()).ToArray();
            // One placeholder row is added per distinct missing rank, in ascending order. Each is
            // flagged for correction and marked Missing, so it is sent only once filled. Example:
            // missing [5, 5, 3] adds rows for 3 and 5, while MissingRanksText lists the array as
            // received.
            foreach (var rank in missing.Distinct().Order())
            {
                var row = table.Rows.Add(rank.ToString(), "", "", "", "", "Missing — enter Name and Value");
                row["NeedsCorrection"] = true;
                _originalRows[row] = (rank, "", "", true);
            }
            MissingRanksPanel.Visibility = missing.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
            MissingRanksText.Text = "Missing ranks: " + string.Join(", ", missing);
            ScanStatus.Text = $"Alliance: {result.GetProperty("alliance_tag")} · {(_kind == "mobilisation" ? "Event" : "Week")}: {result.GetProperty("week_start")} – {result.GetProperty("week_end")}\n" +
                              $"Last rank detected: {result.GetProperty("last_rank")}\nDatasets: {result.GetProperty("entry_count")}\n" +
                              $"With ID: {result.GetProperty("matched_count")} · With fake ID: {result.GetProperty("unknown_count")}";
            if (result.GetProperty("entry_count").GetInt32() == 0) ScanStatus.Text += "\nNo ranked datasets recognized yet.";
            if (_kind == "kp") ScanStatus.Text += "\nSaving adds a separate scan to the history. Previous scans are retained for KvK Start/End comparisons.";
            // Only the first missing rank is named; after each clipboard read, a fresh preview
            // names the next one.
            if (missing.Length != 0)
                ScanStatus.Text += $"\n4. Copy a screenshot containing rank {missing[0]} to the clipboard. It will be read automatically. Then continue with the next missing rank. Alternatively, fill in Name and Value in the missing rows at the bottom of the table.";
            else if (!_canSave)
                ScanStatus.Text += "\nCopy another ranking screenshot to resolve incomplete recognition.";
            if (result.TryGetProperty("unranked_count", out var unranked) && unranked.GetInt32() > 0)
                ScanStatus.Text += $"\nDatasets without a readable rank: {unranked}. These rows will not be saved.";
            // The panel is also shown when there are only order conflicts. When ranks are missing
            // too, the conflict text is appended below the missing-ranks text.
            if (result.TryGetProperty("invalid_values", out var conflicts) && conflicts.GetArrayLength() > 0)
            {
                MissingRanksPanel.Visibility = Visibility.Visible;
                MissingRanksText.Text = (missing.Length != 0 ? MissingRanksText.Text + "\n" : "") + "Values needing correction: " +
                                        string.Join(", ", invalid.Order()) + "\nValues must stay equal or decrease as rank numbers increase.";
                ScanStatus.Text += "\nHighlighted values conflict with the ranking order. Correct or recapture them; otherwise these rows are omitted.";
            }
            if (result.GetProperty("duplicate_player_ids").GetArrayLength() > 0) ScanStatus.Text += "\nUnknown players receive a shared FAKE-ID.";
            // Lists only the ranks that were recognised, not the placeholders.
            DetectedRanks.Text = FormatRanks(result.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("rank_position").GetInt32()));
        }
        // Setting ItemsSource last makes the grid generate its columns from the finished table.
        ScanResults.ItemsSource = table.DefaultView;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_working || _sessionId is null) return;
        // Profile scans always go through the review dialog, which commits on its own.
        if (_kind == "profile") { CorrectProfile_Click(sender, e); return; }
        // Unsaved edits are sent first. ApplyCorrectionsAsync replaces the preview and refreshes
        // the save flags; if it fails, Save stops here and the edits are kept.
        if (_previewDirty && !await ApplyCorrectionsAsync()) return;
        if (!_canSave && !_canSavePartial) return;
        _working = true; RefreshButtons();
        // A partial save is requested only when the full-save flag is false.
        try { await CommitAsync(allowPartial: !_canSave); }
        finally
        {
            _working = false;
            // If the window closed during the save, this handler performs the deferred cleanup.
            if (_closed) await CleanupClosedAsync(); else RefreshButtons();
        }
    }

    /// <summary>
    /// Maps server keys to display labels. Unknown keys are rewritten and upper-cased:
    /// "x_kill_points" becomes "X POINTS" and "x_kills" becomes "X KILLS".
    /// </summary>
    private static string ProfileFieldLabel(string key) => key switch
    {
        "rok_gamer_id" => "Governor ID",
        "profile_name" => "Name",
        "kingdom" => "Kingdom",
        "alliance_tag" => "Alliance",
        "energy_value" => "Power",
        "kill_points" => "Profile kill points",
        "kill_stats_total" => "Kill statistics total",
        "ranged_points" => "Ranged points",
        _ => key.Replace("_kill_points", " points").Replace("_kills", " kills").ToUpperInvariant(),
    };

    private async Task AbortAfterFailureAsync(string message)
    {
        // A failed discard is reported by extending the message instead of throwing.
        try { await DiscardSessionAsync(); }
        catch { message += " The server session could not be discarded. Retry Discard; unsaved sessions expire automatically."; }
        if (!_closed) ScanStatus.Text = message;
    }

    private async Task CommitAsync(bool allowPartial)
    {
        // Clipboard watching ends here and is restarted only if the save fails.
        _awaitingClipboard = false;
        _clipboardTimer.Stop();
        try
        {
            // Commits with the current preview token, so the save applies to the preview the user
            // reviewed.
            var result = await _client!.FinishAsync(_sessionId!, false, true, _previewToken, CancellationToken.None, allowPartial);
            // Anything short of an explicit saved_to_db true is treated as a failure and handled
            // by the catch below.
            if (!result.TryGetProperty("saved_to_db", out var saved) || !saved.GetBoolean()) throw new InvalidOperationException("The server did not confirm the save.");
            ScanSaved?.Invoke(this, EventArgs.Empty);
            // Clearing the session id ends the scan; later Save, Discard and clipboard paths then
            // see no session.
            _sessionId = null;
            _canSave = _canSavePartial = false;
            MissingRanksPanel.Visibility = Visibility.Collapsed; ScanNotice.Text = "";
            ScanStatus.Text = $"5. Saved to database: {result.GetProperty("saved_count")} datasets.\n" +
                              $"With ID: {result.GetProperty("saved_with_id")} · With fake ID: {result.GetProperty("saved_without_id")}";
            if (result.TryGetProperty("unranked_count", out var unranked) && unranked.GetInt32() > 0) ScanStatus.Text += $"\nNot written (rank unreadable): {unranked}";
            if (result.TryGetProperty("missing_ranks", out var remaining) && remaining.GetArrayLength() > 0) ScanStatus.Text += $"\nSaved with gaps. Missing ranks: {remaining}";
            // Placeholder rows for missing ranks are removed from the shown table after saving.
            // ToArray avoids changing the collection while enumerating it.
            foreach (var pair in _originalRows.Where(pair => pair.Value.Missing).ToArray()) pair.Key.Table!.Rows.Remove(pair.Key);
            if (_kind == "mobilisation")
                ScanStatus.Text += "\nAlliance list saved only. No A-Points awarded. Scan the other alliances, then use Close AM event to review and close the combined ranking.";
            if (_kind == "kp") ScanStatus.Text += "\nSaved as a separate KP history scan. Previous scans remain available. Assign this scan as Start or End in KvK Events.";
            _completed = true;
            CorrectionHelp.Visibility = CorrectProfileButton.Visibility = Visibility.Collapsed;
            SaveScanButton.Visibility = Visibility.Collapsed;
            ScanResults.IsReadOnly = true;
            // Prepends the completion line and drops the "5. " step prefix from the saved-count
            // line.
            ScanStatus.Text = "Scan completed.\n" + ScanStatus.Text.Replace("5. ", "");
            // Rows whose rank the server reports as omitted are removed from the grid; ranks are
            // compared as strings.
            if (result.TryGetProperty("omitted_ranks", out var omitted) && omitted.GetArrayLength() > 0 &&
                ScanResults.ItemsSource is DataView view)
            {
                var omittedRanks = omitted.EnumerateArray().Select(x => x.ToString()).ToHashSet();
                foreach (DataRow row in view.Table!.Rows.Cast<DataRow>().Where(r => omittedRanks.Contains(r["Rank"].ToString()!)).ToArray())
                    view.Table.Rows.Remove(row);
            }
            // For a resolving profile scan, the Fake IDs list is reloaded and shown with the real
            // id, and that tab is selected.
            if (_resolvingIdentity is not null)
            {
                var id = result.GetProperty("real_player_id").GetString()!;
                await FakeIdentities.RefreshAsync();
                FakeIdentities.ShowResolved(_resolvingIdentity, id);
                _resolvingIdentity = null;
                ScannerTabs.SelectedItem = FakeIdsPage;
            }
            if (_kind != "profile")
                ToolDialog.Show(this, ScanStatus.Text + "\n\nThis scan is finished. You can start another scan.", "Scan completed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failure before the save is confirmed leaves the session open. Ranking scans then
            // resume clipboard watching, so the user can keep filling gaps or press Save again.
            if (_closed) return;
            ScanNotice.Text = ex.Message + " You can retry Save safely.";
            if (_kind != "profile") await ContinuePreviewAsync();
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Stop is disabled at once so it cannot be pressed twice. StartScan continues once
        // RunAsync returns and then fetches the preview.
        _capture?.Stop();
        StopScanButton.IsEnabled = false;
        ScanStatus.Text = "Processing the remaining captured images…";
    }

    private async void Discard_Click(object sender, RoutedEventArgs e)
    {
        // While an operation runs, Discard only cancels the scan's token. If StartScan then ends
        // with OperationCanceledException, its handler discards the session.
        if (_working) { _cancel?.Cancel(); return; }
        _working = true; RefreshButtons();
        try
        { var wasSaved = await DiscardSessionAsync(); ScanStatus.Text = wasSaved ? "This scan was already saved." : "Scan discarded."; ScanResults.ItemsSource = null; }
        catch (Exception ex) { ScanStatus.Text = ex.Message; }
        finally { _working = false; RefreshButtons(); }
    }

    /// <summary>
    /// Releases the wait in WaitForProfileScreenAsync.
    /// </summary>
    private void ConfirmStart_Click(object sender, RoutedEventArgs e) => _ready?.TrySetResult(true);

    private async Task<bool> DiscardSessionAsync()
    {
        try
        {
            if (_client is not null && _sessionId is not null)
            {
                // Called with the discard flag set; the reply tells whether the session had
                // already been saved.
                var completed = await _client.FinishAsync(_sessionId, true, false);
                var saved = completed.TryGetProperty("saved_to_db", out var wasSaved) && wasSaved.GetBoolean();
                _sessionId = null;
                _recoverPreview = false;
                _previewDirty = false;
                _originalRows.Clear();
                MissingRanksPanel.Visibility = Visibility.Collapsed;
                ScanNotice.Text = "";
                _canSave = _canSavePartial = _awaitingClipboard = false;
                _clipboardTimer.Stop();
                return saved;
            }
        }
        catch (ScannerRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { }
        // Reached when there was no client or session, or after a 404. Local state is reset the
        // same way and false is returned.
        _sessionId = null;
        _recoverPreview = false;
        _previewDirty = false;
        _originalRows.Clear();
        MissingRanksPanel.Visibility = Visibility.Collapsed;
        ScanNotice.Text = "";
        _canSave = _canSavePartial = _awaitingClipboard = false;
        _clipboardTimer.Stop();
        return false;
    }

    private async Task CleanupClosedAsync()
    {
        // Errors are ignored because the window is already closed, and the client is disposed in
        // every case.
        try { await DiscardSessionAsync(); }
        catch { }
        finally { _client?.Dispose(); _client = null; }
    }

    private void RefreshButtons()
    {
        // Every control state is recomputed from the state fields, so handlers call this after
        // each change.
        ReloadPreviewButton.Visibility = _recoverPreview && _sessionId is not null ? Visibility.Visible : Visibility.Collapsed;
        ReloadPreviewButton.IsEnabled = !_working;
        FakeIdentities.IsEnabled = !_working && _sessionId is null;
        ProfileScanButton.IsEnabled = MadScientistScanButton.IsEnabled = FortsScanButton.IsEnabled = KpScanButton.IsEnabled =
            MasterBuilderScanButton.IsEnabled = MobilisationScanButton.IsEnabled =
            !_working && _sessionId is null;
        CloseMobilisationButton.IsEnabled = !_working && _sessionId is null;
        // A scanner button is tagged "ActiveScanner" while its kind has work running or a session
        // open.
        MobilisationScanButton.Tag = _kind == "mobilisation" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        StopScanButton.Visibility = _capture is null ? Visibility.Collapsed : Visibility.Visible;
        StopScanButton.IsEnabled = _capture is not null;
        DiscardScanButton.Visibility = _sessionId is not null || _working ? Visibility.Visible : Visibility.Collapsed;
        ProfileScanButton.Tag = _kind == "profile" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        MadScientistScanButton.Tag = _kind == "mad_scientist" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        FortsScanButton.Tag = _kind == "forts" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        KpScanButton.Tag = _kind == "kp" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        MasterBuilderScanButton.Tag = _kind == "master_builder" && (_working || _sessionId is not null) ? "ActiveScanner" : null;
        // Save is hidden after a completed save and otherwise shown during any scan.
        SaveScanButton.Visibility = !_completed && (_working || _sessionId is not null) ? Visibility.Visible : Visibility.Collapsed;
        // Save needs an open session and something to send: a savable preview, pending edits, or a
        // profile preview.
        SaveScanButton.IsEnabled = _sessionId is not null &&
                                    (_canSave || _canSavePartial || _previewDirty ||
                                     (_kind == "profile" && _profilePreview.ValueKind == JsonValueKind.Object)) &&
                                    !_working;
        ScanResults.IsReadOnly = _working || _sessionId is null || _kind == "profile";
        SaveScanButton.Content = _kind == "profile" ? "Review / Save profile" : "SAVE";
        SaveScanButton.ToolTip = _canSave || _canSavePartial
            ? "Save the current results"
            : "Waiting for readable ranked results";
        PasteButton.Visibility = _awaitingClipboard ? Visibility.Visible : Visibility.Collapsed;
        PasteButton.IsEnabled = !_working && !_previewDirty;
        CorrectProfileButton.IsEnabled = !_working && _sessionId is not null;
        // While work is running, Discard stays enabled only if there is a scan to cancel.
        DiscardScanButton.IsEnabled = !_working || _cancel is not null;
    }

    private async Task<bool> ApplyCorrectionsAsync()
    {
        if (_working || _sessionId is null || !_previewDirty) return false;
        // Pending cell and row edits are committed to the DataTable first. If the grid rejects
        // them, nothing is sent.
        if (!ScanResults.CommitEdit(DataGridEditingUnit.Cell, true) || !ScanResults.CommitEdit(DataGridEditingUnit.Row, true)) return false;
        List<object> corrections = new();
        HashSet<int> usedRanks = new();
        foreach (var pair in _originalRows)
        {
            var row = pair.Key; var original = pair.Value;
            var name = row["Name"].ToString()!.Trim(); var value = row["Value"].ToString()!.Trim();
            // A placeholder row left empty with its original rank is skipped, so unfilled gaps are
            // not sent.
            if (original.Missing && name.Length == 0 && value.Length == 0 && row["Rank"].ToString() == original.Rank.ToString()) continue;
            // Each row needs a rank from 1 to 999 not used by an earlier row, and a placeholder
            // must keep its rank. It also needs a name of 1–255 characters and a digits-only
            // value. Example: "1,200" or "-5" fails, because NumberStyles.None allows no
            // separators or sign.
            var invalid = !int.TryParse(row["Rank"].ToString(), out var rank) || rank < 1 || rank > 999 ||
                          (original.Missing && rank != original.Rank) || !usedRanks.Add(rank) ||
                          name.Length is < 1 or > 255 ||
                          !ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _);
            if (invalid) { ScanNotice.Text = "Use unique ranks from 1 to 999, a non-empty name, and a non-negative whole number for Value (digits only). Fill both Name and Value for missing rows, keeping their original rank."; return false; }
            // Only rows that differ from the snapshot are sent, each carrying its original rank so
            // the server can match the row.
            if (rank != original.Rank || name != original.Name || value != original.Value) corrections.Add(new { originalRank = original.Rank, rank, name, value = ulong.Parse(value, CultureInfo.InvariantCulture), missing = original.Missing });
        }
        _working = true; RefreshButtons();
        try
        {
            // Sends the corrections without saving and gets a new preview back.
            var preview = await _client!.FinishAsync(_sessionId, false, false, _previewToken, CancellationToken.None, false, corrections, null);
            if (_closed) return false;
            // If corrections were sent but the token did not change, the server did not apply
            // them. The error path keeps the edits.
            if (corrections.Count > 0 && preview.GetProperty("preview_token").GetString() == _previewToken)
                throw new InvalidOperationException("The scanner service must be updated before manual corrections can be saved.");
            // ShowPreview clears _previewDirty and rebuilds the snapshots from the corrected
            // result.
            ShowPreview(preview); return true;
        }
        catch (Exception ex) { if (!_closed) ScanNotice.Text = ex.Message + " Your corrections are retained for retry."; return false; }
        finally
        {
            _working = false;
            if (_closed) await CleanupClosedAsync(); else RefreshButtons();
        }
    }

    private void ScanResults_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // The helper column is hidden from the grid.
        if (e.PropertyName == "NeedsCorrection") { e.Cancel = true; return; }
        // Only Rank, Name and Value are editable.
        e.Column.IsReadOnly = e.PropertyName is not ("Rank" or "Name" or "Value");
        // Profile rows keep the default Value column; ranking kinds get a kind-specific header and
        // the highlight style.
        if (e.PropertyName != "Value" || _kind == "profile") return;
        if (_kind == "mobilisation") e.Column.Header = "Event points";
        if (_kind == "kp") e.Column.Header = "Kill Points";
        if (_kind == "master_builder") e.Column.Header = "Building time (seconds)";
        var style = new Style(typeof(DataGridCell));
        // The trigger binds to the row's NeedsCorrection column through the DataRowView indexer
        // and colours the Value cell.
        var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding("[NeedsCorrection]"), Value = true };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(90, 47, 39))));
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Wheat));
        trigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "Missing or inconsistent value. Double-click to enter or correct it."));
        style.Triggers.Add(trigger);
        e.Column.CellStyle = style;
    }

    private void ScanResults_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Edits are refused without an open session or while a call is running.
        if (_working || _sessionId is null) { e.Cancel = true; return; }
        // Marking the preview dirty pauses clipboard reading, since both the timer and
        // ReadClipboardAsync check this flag, until Save applies the edits.
        _previewDirty = true;
        ScanNotice.Text = "Editing results. Clipboard reading is paused. Click SAVE to apply your changes.";
        SaveScanButton.IsEnabled = true;
        PasteButton.IsEnabled = false;
    }

    private void Profile_Click(object sender, RoutedEventArgs e) => StartScan("profile");
    private void MadScientist_Click(object sender, RoutedEventArgs e) => StartScan("mad_scientist");
    private void Forts_Click(object sender, RoutedEventArgs e) => StartScan("forts");
    private void Kp_Click(object sender, RoutedEventArgs e) => StartScan("kp");
    private void MasterBuilder_Click(object sender, RoutedEventArgs e) => StartScan("master_builder");
    private void Mobilisation_Click(object sender, RoutedEventArgs e) => StartScan("mobilisation");

    /// <summary>
    /// Runs one scan: picks the event, alliance and game window, opens a server session, captures
    /// the two profile screens or the scrolled ranking, and shows the preview for review and SAVE.
    /// A profile scan started from Fake IDs resolves that identity.
    /// </summary>
    private async void StartScan(string kind, FakeIdentity? identity = null)
    {
        // Only one scan can run at a time, and none can start without a client.
        if (_working || _sessionId is not null || _client is null) return;
        _kind = kind;
        _resolvingIdentity = identity;
        _completed = _recoverPreview = false;
        // Resetting to default records that no profile preview exists yet.
        _profilePreview = default;
        ScanResults.ItemsSource = null;
        ScanNotice.Text = DetectedRanks.Text = "";
        CorrectionHelp.Visibility = CorrectProfileButton.Visibility = MissingRanksPanel.Visibility = Visibility.Collapsed;
        DetectedRanksHeading.Visibility = DetectedRanksScroll.Visibility = Visibility.Collapsed;
        _working = true;
        // Each scan gets its own cancellation source; Discard cancels it and the finally block
        // disposes it.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        RefreshButtons();
        try
        {
            long? eventId = null;
            if (kind == "mobilisation")
            {
                // Mobilisation scans first pick the event, whose id is passed to StartAsync.
                var selection = new MobilisationSelectionWindow(await _client.MobilisationOptionsAsync(), true) { Owner = this };
                if (_closed || selection.ShowDialog() != true) { ScanStatus.Text = "Choose a scanner to begin."; return; }
                eventId = selection.EventId;
            }
            // The profile screen names its own alliance, so a profile scan asks for none.
            string[] tags = kind == "profile" ? [""] : [.. (await _client.TagsAsync(kind, token)).GetProperty("tags").EnumerateArray().Select(t => t.GetString()!)];
            // Choose returns a single item without asking, so the profile scan's one-item list
            // passes straight through.
            var tag = Choose("Alliance", "Which alliance's ranking will you scan?", tags, t => t);
            // A null tag means either there are no tags or the dialog was cancelled; the count
            // tells the two apart.
            if (tag is null) { ScanStatus.Text = tags.Length == 0 ? "No alliance is set up for this scanner on the website." : "Choose a scanner to begin."; return; }
            var windows = _windows.FindWindows();
            var window = Choose("Game window", "Which game window should be scanned?", windows, w => w.DisplayName);
            if (window is null) { ScanStatus.Text = windows.Count == 0 ? "No game window was found. Start Rise of Kingdoms in a supported emulator and try again." : "Choose a scanner to begin."; return; }
            // The id is created here but stored only after StartAsync succeeds. A failure before
            // that leaves no session to preserve.
            var sessionId = Guid.NewGuid().ToString();
            await _client.StartAsync(kind, tag, token, sessionId, identity?.FakeId, eventId);
            _sessionId = sessionId;
            RefreshButtons();
            if (kind == "profile")
            {
                // Profile scans take two screenshots, each after the user confirms the screen.
                // CaptureProfileFrameAsync retries each one until the server accepts it.
                await WaitForProfileScreenAsync("1. Open the governor profile in the game window.", "Profile open — take screenshot", token);
                await CaptureProfileFrameAsync(window, token);
                await WaitForProfileScreenAsync("2. Open the kill statistics of the same governor.", "Kill statistics open — take screenshot", token);
                await CaptureProfileFrameAsync(window, token);
            }
            else
            {
                // Ranking capture starts once the user confirms rank 1 is visible; the game window
                // is then brought forward.
                await WaitForProfileScreenAsync("1. Open the ranking in the game window at rank 1.", "Ranking open — start capture", token);
                await _windows.ActivateAsync(window, token);
                _capture = new ScanCaptureSession();
                RefreshButtons();
                // Progress captures the UI synchronization context when it is created, so these
                // updates run on the UI thread. They are ignored after close.
                var progress = new Progress<ScanCaptureProgress>(p =>
                {
                    if (_closed) return;
                    ScanStatus.Text = (p.Draining ? "Processing the remaining captured images…" : "2. Scroll slowly through the whole ranking, then click Stop.") +
                                      $"\nCaptured {p.Captured} · processed {p.Processed} · skipped {p.Skipped}" +
                                      (p.WaitingForWindow && !p.Draining ? "\nBring the game window to the foreground to continue." : "");
                });
                // RunAsync receives a capture callback for the chosen window and an upload
                // callback that sends each frame to this session.
                await _capture.RunAsync(() => _windows.Capture(window), (frame, t) => _client!.FrameAsync(sessionId, frame, t), progress, token);
            }
            // Fetches the preview without discarding or saving.
            var preview = await _client!.FinishAsync(sessionId, false, false);
            if (_closed) return;
            ShowPreview(preview);
            if (kind != "profile")
            {
                DetectedRanksHeading.Visibility = DetectedRanksScroll.Visibility = Visibility.Visible;
                // Further screenshots from the clipboard can fill missing ranks before saving.
                await ContinuePreviewAsync();
            }
        }
        catch (OperationCanceledException) when (!_closed) { await AbortAfterFailureAsync("Scan cancelled."); }
        catch (Exception ex) when (!_closed)
        {
            // With a server session the results so far are kept for Reload preview.
            if (_sessionId is null) ScanStatus.Text = ex.Message;
            else PreserveInterruptedScan(ex.Message);
        }
        catch { }
        finally
        {
            // Capture and cancellation objects are released in every outcome, so RefreshButtons
            // hides Stop and Discard returns to its normal rule.
            _capture?.Dispose(); _capture = null;
            _cancel?.Dispose(); _cancel = null;
            _working = false;
            if (_closed) await CleanupClosedAsync(); else RefreshButtons();
        }
    }

    /// <summary>
    /// Lets the user pick one item in a small dialog. A single item is taken without asking; none,
    /// or a cancelled dialog, gives null.
    /// </summary>
    private T? Choose<T>(string title, string prompt, IReadOnlyList<T> items, Func<T, string> label) where T : class
    {
        // Zero items give null, and a single item is returned without a dialog.
        if (items.Count <= 1) return items.FirstOrDefault();
        var dialog = new Window { Title = title, Owner = this, Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(28, 31, 38)), Foreground = Brushes.WhiteSmoke };
        var list = new ListBox { ItemsSource = items.Select(label).ToArray(), SelectedIndex = 0, MinHeight = 120, Margin = new Thickness(0, 8, 0, 12) };
        var ok = new Button { Content = "OK", Padding = new Thickness(14, 6, 14, 6), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        // OK closes the dialog with success only when an item is selected.
        ok.Click += (_, _) => dialog.DialogResult = list.SelectedIndex >= 0;
        dialog.Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, list, ok } };
        return dialog.ShowDialog() == true ? items[list.SelectedIndex] : null;
    }

    /// <summary>Lets the administrator leave Scanner for unrelated tasks. Finished guidance
    /// is removed immediately; an unfinished session remains intact on its original tab.</summary>
    private void ScannerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as the grid, so only changes
        // raised by the tab control itself count.
        if (!ReferenceEquals(e.Source, ScannerTabs)) return;
        if (!ReferenceEquals(ScannerTabs.SelectedItem, ScannerPage)) ClearCompletedLog();
    }

    public void ClearCompletedLog()
    {
        // Only a finished scan with nothing running is reset.
        if (!_completed || _working || _sessionId is not null) return;
        _completed = false;
        ScanStatus.Text = "Choose a scanner to begin.";
        ScanNotice.Text = "";
        DetectedRanks.Text = "";
        ScanResults.ItemsSource = null;
        CorrectionHelp.Visibility = CorrectProfileButton.Visibility =
            MissingRanksPanel.Visibility = Visibility.Collapsed;
        DetectedRanksHeading.Visibility = DetectedRanksScroll.Visibility = Visibility.Collapsed;
        RefreshButtons();
    }

    private async void CloseMobilisation_Click(object sender, RoutedEventArgs e)
    {
        // Closing an event is blocked while a scan session is open.
        if (_working || _sessionId is not null) return;
        _working = true; RefreshButtons();
        try
        {
            // The first attempt reviews the event. The token from that review is kept, so a retry
            // closes the same ranking without a second review.
            if (_pendingAmClosure is null)
            {
                var options = await _client!.MobilisationOptionsAsync();
                if (_closed) return;
                var selection = new MobilisationSelectionWindow(options, false) { Owner = this };
                if (selection.ShowDialog() != true) return;
                var selectedEvent = selection.EventId;
                var preview = await _client!.MobilisationReviewAsync(selectedEvent);
                if (_closed || !ReviewMobilisation(preview)) return;
                // Pending state is recorded before the close call, so an unconfirmed request can
                // be retried.
                _pendingAmClosure = selectedEvent; _pendingAmToken = preview.GetProperty("preview_token").GetString()!;
            }
            else if (ToolDialog.Show(this, "The previous close request was not confirmed. Retry it safely? Already booked points will not be awarded twice.",
                         "Retry AM close", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Sends the close with the reviewed token. Pending state is cleared only on success or
            // on a conflict.
            var result = await _client!.CloseMobilisationAsync(_pendingAmClosure!.Value, _pendingAmToken);
            _pendingAmClosure = null; _pendingAmToken = "";
            if (!_closed) ToolDialog.Show(this, $"Event closed. {result.GetProperty("saved_count")} ranked players.\n" +
                $"{result.GetProperty("award_count")} A-Point awards, total {result.GetProperty("award_total")} AP.",
                "Alliance Mobilisation", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ScannerRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            // A 409 conflict drops the pending request, so the next click starts a fresh review.
            _pendingAmClosure = null; _pendingAmToken = "";
            if (!_closed) ScanNotice.Text = ex.Message + " Review the event again.";
        }
        catch (Exception ex)
        { if (!_closed) ScanNotice.Text = ex.Message + (_pendingAmClosure is null ? "" : " Click Close AM event to retry the pending request safely."); }
        finally
        {
            _working = false;
            if (_closed) await CleanupClosedAsync(); else RefreshButtons();
        }
    }

    /// <summary>
    /// Shows the combined ranking and returns true only after the user confirms awarding in the
    /// close button's confirmation dialog.
    /// </summary>
    private bool ReviewMobilisation(JsonElement preview)
    {
        var dialog = new Window { Title = "Combined Alliance Mobilisation ranking", Owner = this, Width = 920, Height = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(19, 24, 33)), Foreground = Brushes.WhiteSmoke };
        var panel = new DockPanel { Margin = new Thickness(16) };
        dialog.Content = panel;
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        summary.Text = $"{preview.GetProperty("title")} · {preview.GetProperty("award_count")} awards · {preview.GetProperty("award_total")} AP\n" +
                       $"Qualified rows without an award: {preview.GetProperty("unawarded_count")} (unresolved ID or no eligible website account).\n" +
                       "Both alliances are ranked together. A governor appearing twice is counted once with the higher score.\n";
        // Warnings are appended for an unended event, missing alliance lists, top-three ties and
        // rank gaps.
        if (!preview.GetProperty("event_ended").GetBoolean()) summary.Text += "The configured event has not ended yet (UTC).\n";
        if (preview.GetProperty("missing_alliances").GetArrayLength() > 0) summary.Text += "Missing alliance lists: " + string.Join(", ", preview.GetProperty("missing_alliances").EnumerateArray()) + "\n";
        if (preview.GetProperty("top_score_ties").GetArrayLength() > 0) summary.Text += "Top-three score tie: a reward tie policy is required before closing.\n";
        foreach (var gap in preview.GetProperty("rank_gaps").EnumerateArray()) summary.Text += $"{gap.GetProperty("alliance")}: missing ranks {string.Join(", ", gap.GetProperty("ranks").EnumerateArray())}. These rows will not be included.\n";
        var scroll = new ScrollViewer { Content = summary, MaxHeight = 190, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Top); panel.Children.Add(scroll);
        // The close button is enabled only when the server reports can_close.
        var button = new Button { Content = "Award A-Points and close event", IsEnabled = preview.GetProperty("can_close").GetBoolean(), Margin = new Thickness(0, 12, 0, 0) };
        button.Click += (_, _) => { if (ToolDialog.Show(dialog, $"Award {preview.GetProperty("award_total")} A-Points and permanently close this event? Saved lists can no longer be replaced.",
            "Confirm AM close", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) dialog.DialogResult = true; };
        DockPanel.SetDock(button, Dock.Bottom); panel.Children.Add(button);
        var table = new System.Data.DataTable();
        foreach (var column in new[] { "Rank", "Name", "Alliance", "Score", "A-Points", "Award" }) table.Columns.Add(column);
        foreach (var row in preview.GetProperty("entries").EnumerateArray()) table.Rows.Add(row.GetProperty("rank_position").ToString(), row.GetProperty("player_name").ToString(),
            row.GetProperty("alliance").ToString(), row.GetProperty("score_points").ToString(), row.GetProperty("total_reward_points").ToString(),
            row.GetProperty("will_receive_points").GetBoolean() ? "Yes" : "No");
        // Add the grid last so LastChildFill gives it every remaining pixel.
        panel.Children.Add(new DataGrid { ItemsSource = table.DefaultView, IsReadOnly = true, CanUserAddRows = false, AutoGenerateColumns = true });
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Also used before ranking capture. It waits for the confirm button and throws if the scan
    /// token or the window close cancels the wait.
    /// </summary>
    private async Task WaitForProfileScreenAsync(string message, string button, CancellationToken token)
    {
        ScanStatus.Text = message; ConfirmStartButton.Content = button;
        ConfirmStartButton.Visibility = Visibility.Visible;
        // RunContinuationsAsynchronously keeps the rest of the scan from running inside the
        // ConfirmStart click handler.
        _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The registration is disposed when the wait ends, so a later cancellation cannot touch a
        // newer wait.
        Activate(); using var registration = token.Register(() => _ready?.TrySetCanceled());
        await _ready.Task; ConfirmStartButton.Visibility = Visibility.Collapsed; _ready = null;
    }

    /// <summary>
    /// Repeats activate, capture and upload until the server accepts the frame.
    /// </summary>
    private async Task CaptureProfileFrameAsync(RokScanWindow window, CancellationToken token)
    {
        while (true)
        {
            await _windows.ActivateAsync(window, token);
            // The capture runs off the UI thread.
            var capture = await Task.Run(() => _windows.Capture(window), token);
            try
            {
                // A null capture is raised as a 422, so it shares the retry prompt with server
                // rejections.
                if (capture is null) throw new ScannerRequestException(HttpStatusCode.UnprocessableEntity, "Bring the selected game window to the foreground.");
                await _client!.FrameAsync(_sessionId!, capture, token);
                return;
            }
            catch (ScannerRequestException ex) when (ex.StatusCode == HttpStatusCode.UnprocessableEntity)
            { await WaitForProfileScreenAsync(ex.Message, "Screen ready — retry screenshot", token); }
        }
    }

    private async void CorrectProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile save runs as one operation guarded by _working.
        if (_working || _sessionId is null) return;
        _working = true;
        RefreshButtons();
        try
        {
            // Save immediately only when every profile field still passes validation.
            if (await CorrectProfileAsync()) await CommitAsync(allowPartial: false);
        }
        catch (Exception ex) { ScanNotice.Text = ex.Message; }
        finally { _working = false; RefreshButtons(); }
    }

    /// <summary>Reviews the profile and complete kill-stat hierarchy on one native table.</summary>
    private async Task<bool> CorrectProfileAsync()
    {
        // Reopens the review until the server accepts the corrections or the user cancels.
        while (!_closed && _sessionId is not null)
        {
            var table = new System.Data.DataTable(); table.Columns.Add("Field"); table.Columns.Add("Value");
            // keys holds each row's key in table order, so the Save handler can map a row index to
            // its key. Nested kill_stats entries are flattened and flagged.
            var keys = new List<(string Key, bool Nested)>();
            foreach (var property in _profilePreview.EnumerateObject())
            {
                // City Hall 25 is edited through the checkbox, not the table.
                if (property.Name == "city_hall_25") continue;
                if (property.Name == "kill_stats")
                {
                    foreach (var nested in property.Value.EnumerateObject())
                    {
                        keys.Add((nested.Name, true)); table.Rows.Add(ProfileFieldLabel(nested.Name), nested.Value.ToString());
                    }
                    continue;
                }
                keys.Add((property.Name, false)); table.Rows.Add(ProfileFieldLabel(property.Name), property.Value.ToString());
            }
            var dialog = new Window { Title = "Review profile and kill statistics", Owner = this, Width = 660, Height = 800,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(28, 31, 38)), Foreground = Brushes.WhiteSmoke };
            var panel = new DockPanel { Margin = new Thickness(18) };
            var info = new TextBlock { Text = ScanStatus.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(info, Dock.Top); panel.Children.Add(info);
            var cityHall = new CheckBox { Content = "City Hall 25", Foreground = Brushes.WhiteSmoke,
                IsChecked = _profilePreview.TryGetProperty("city_hall_25", out var existing) && existing.ValueKind == JsonValueKind.True, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(cityHall, Dock.Top); panel.Children.Add(cityHall);
            var grid = new DataGrid { ItemsSource = table.DefaultView, AutoGenerateColumns = false,
                CanUserAddRows = false, CanUserDeleteRows = false };
            grid.Columns.Add(new DataGridTextColumn { Header = "Field", Binding = new System.Windows.Data.Binding("Field"), IsReadOnly = true, Width = 260 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new System.Windows.Data.Binding("Value"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            var save = new Button { Content = "Save profile", Padding = new Thickness(20, 8, 20, 8), Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(save, Dock.Bottom); panel.Children.Add(save);
            panel.Children.Add(grid); dialog.Content = panel;
            Dictionary<string, object?>? correction = null;
            save.Click += (_, _) =>
            {
                // Pending grid edits are committed before the table is read.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
                var values = new Dictionary<string, object?>();
                var nested = new Dictionary<string, object?>();
                for (var index = 0; index < keys.Count; index++)
                {
                    var (key, isNested) = keys[index];
                    var text = table.Rows[index]["Value"].ToString()!.Trim();
                    object? value = text;
                    // Names and alliance tags stay as text, and an empty kingdom or ranged_points
                    // becomes null. Every other field must be digits only; otherwise the dialog
                    // stays open with a message. Example: "12 000" is rejected.
                    if (key is "profile_name" or "alliance_tag") { }
                    else if (text.Length == 0 && key is "kingdom" or "ranged_points") value = null;
                    else if (ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) value = number;
                    else { info.Text = $"Enter a non-negative whole number for {ProfileFieldLabel(key)}."; return; }
                    if (isNested) nested[key] = value; else values[key] = value;
                }
                // The nested values go back under kill_stats, and the checkbox state goes under
                // city_hall_25.
                values["kill_stats"] = nested;
                values["city_hall_25"] = cityHall.IsChecked == true;
                correction = values; dialog.DialogResult = true;
            };
            // Closing the dialog without saving ends the review with false.
            if (dialog.ShowDialog() != true || correction is null) return false;
            var result = await _client!.FinishAsync(_sessionId!, false, false,
                _previewToken, CancellationToken.None, false, null, correction);
            // An unchanged token means the server did not apply the correction.
            if (result.GetProperty("preview_token").GetString() == _previewToken)
                throw new InvalidOperationException("Update the scanner service before saving profile corrections.");
            ShowPreview(result);
            // If the corrected profile still cannot be saved, the loop reopens the dialog and
            // shows the new errors in the info text.
            if (_canSave) return true;
        }
        return false;
    }

    private async void Paste_Click(object sender, RoutedEventArgs e) => await ReadClipboardAsync();

    private async Task ContinuePreviewAsync()
    {
        if (!_closed && _kind != "profile")
        {
            // The current clipboard number is recorded only when watching starts, so content
            // already on the clipboard is not read.
            if (!_awaitingClipboard) _clipboardSequence = GetClipboardSequenceNumber();
            _awaitingClipboard = true; _clipboardTimer.Start();
        }
    }

    private async Task ReadClipboardAsync()
    {
        // Reading is refused while another call runs, after close, with unsaved edits, or without
        // a session.
        if (_working || _closed || _previewDirty || _sessionId is null) return;
        _working = true; RefreshButtons();
        try
        {
            var image = Clipboard.GetImage();
            if (image is null) { ScanStatus.Text += "\nCopy a game screenshot to the clipboard first."; return; }
            // The image is encoded as PNG before upload.
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            using var buffer = new MemoryStream(); encoder.Save(buffer);
            ScanNotice.Text = "Reading the clipboard screenshot and filling missing ranks…";
            // Uploads the frame with the final flag set, unlike the capture path, then refreshes
            // the preview.
            await _client!.FrameAsync(_sessionId, buffer.ToArray(), CancellationToken.None, true);
            var preview = await _client.FinishAsync(_sessionId, false, false);
            if (_closed) return;
            ShowPreview(preview);
            // Watching continues after each read.
            await ContinuePreviewAsync();
        }
        catch (Exception ex) { if (!_closed) ScanNotice.Text = ex.Message + "\nPlease copy the next screenshot. Existing scan results are retained."; }
        finally
        {
            _working = false;
            if (_closed) await CleanupClosedAsync(); else RefreshButtons();
        }
    }

    private async void ReloadPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_working || _sessionId is null) return;
        _working = true; RefreshButtons();
        // A successful reload clears the recovery state and hides Reload preview; a failure keeps
        // it.
        try { var preview = await _client!.FinishAsync(_sessionId, false, false); ShowPreview(preview); _recoverPreview = false; }
        catch (Exception ex) { PreserveInterruptedScan(ex.Message); }
        finally { _working = false; RefreshButtons(); }
    }
}
