/*
 * Edits a season's activity scoring rules as a table of rows and keeps them in sync with a copy
 * held on a server through an AllianceScannerClient. While the control is visible, a three-second
 * timer calls RefreshAsync, which fetches the setup and passes it to Display unless that would
 * overwrite unsaved edits. Display builds the RuleRow table and records the revision, csrf token
 * and rules as the baseline. Edits go through Changed, which compares the rows' serialized form
 * with that baseline to decide whether Save is enabled. SaveAsync sends the rows with the stored
 * revision and token and, on a 409 conflict, retries once if the server's rules still match the
 * baseline.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// The season string chooses the rule keys: "kvk" shows seven activities, and any other value shows
/// the five that do not include kills and honor.
/// </summary>
public sealed class SeasonSetupControl : UserControl
{
    private readonly string _season;
    private readonly StackPanel _fields = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 12, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(164, 190, 177)) };
    private readonly Button _save = new() { Content = "Save", Padding = new Thickness(20, 10, 20, 10), Margin = new Thickness(0, 12, 0, 0) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly List<RuleRow> _rows = [];
    /// <summary>
    /// _busy keeps a refresh and a save from running together; _dirty means the form differs from
    /// the synced baseline or cannot be read; _displaying silences Changed while Display rebuilds
    /// rows.
    /// </summary>
    private bool _busy, _dirty, _displaying;
    /// <summary>
    /// Stays null until the first successful load, and UpdateState keeps Save disabled while it is
    /// null.
    /// </summary>
    private int? _revision;
    /// <summary>
    /// _savedRules is the server's raw rules JSON that the current edits are based on; _savedForm
    /// is the rows' own serialized Read output at that moment, so Changed compares two strings in
    /// the same format.
    /// </summary>
    private string _csrf = "", _savedRules = "", _savedForm = "";
    private AllianceScannerClient? _client;

    public SeasonSetupControl(string season)
    {
        _season = season;
        Foreground = Brushes.WhiteSmoke;
        Background = new SolidColorBrush(Color.FromRgb(29, 33, 39));
        _save.SetResourceReference(StyleProperty, "ScannerButton");
        var root = new DockPanel { Margin = new Thickness(16) };
        var footer = new DockPanel { Children = { _save, _status } };
        DockPanel.SetDock(_save, Dock.Left);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = _fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Ticks are ignored while hidden, and RefreshAsync returns at once while a save or another
        // refresh is still running.
        _timer.Tick += async (_, _) => { if (IsVisible) await RefreshAsync(); };
        // Becoming visible refreshes immediately rather than waiting up to three seconds for the
        // first tick.
        IsVisibleChanged += async (_, _) => { if (IsVisible) { _timer.Start(); await RefreshAsync(); } else _timer.Stop(); };
        Loaded += async (_, _) => { if (IsVisible) { _timer.Start(); await RefreshAsync(); } };
        Unloaded += (_, _) => _timer.Stop();
        _save.Click += async (_, _) => await SaveAsync();
        // No revision is known yet, so this leaves Save disabled.
        UpdateState();
    }

    public AllianceScannerClient? Client
    {
        get => _client;
        set
        {
            // Assigning the same client changes nothing, so the table and any pending edits
            // survive.
            if (ReferenceEquals(_client, value)) return;
            _client = value;
            // Resetting the revision, dirty flag and rows makes the next refresh build a fresh
            // table from the new client's data.
            _revision = null;
            _dirty = false;
            _fields.Children.Clear();
            _rows.Clear();
            UpdateState();
            if (IsVisible) _ = RefreshAsync();
        }
    }

    internal async Task RefreshAsync()
    {
        if (_busy || Client is null) return;
        var client = Client;
        _busy = true;
        UpdateState();
        try
        {
            var payload = await client.GetSeasonSetupAsync(_season);
            // The client may have been replaced during the await; a reply from the old one is then
            // dropped.
            if (!ReferenceEquals(client, Client)) return;
            var revision = payload.GetProperty("revision").GetInt32();
            var rules = payload.GetProperty("rules").GetRawText();
            // The server is unchanged and the user has unsaved edits, so only the csrf token is
            // updated: the edits stay in place and a later save sends a current token.
            if (_revision == revision && rules == _savedRules && _dirty) { _csrf = payload.GetProperty("csrf").GetString()!; return; }
            Display(payload);
        }
        catch (Exception ex) { _status.Text = "Automatic sync: " + ex.Message + " Retrying automatically."; }
        finally { _busy = false; UpdateState(); }
    }

    /// <summary>
    /// force rebuilds the rows even when the revision and rules match; saves use it so the table
    /// shows exactly what the server returned.
    /// </summary>
    internal void Display(JsonElement payload, bool force = false)
    {
        var revision = payload.GetProperty("revision").GetInt32();
        var csrf = payload.GetProperty("csrf").GetString()!;
        var keys = _season == "kvk" ? new[] { "kills", "honor", "forts", "resources", "master_builder", "mad_scientist", "helps" } : new[] { "forts", "resources", "master_builder", "mad_scientist", "helps" };
        // All rows are built before it is known whether they are needed, so a missing key throws
        // here before any field of the control is touched.
        var rows = keys.Select(key => new RuleRow(key, payload.GetProperty("rules").GetProperty(key), Changed)).ToArray();
        _displaying = true;
        try
        {
            // Keep the existing rows when the server still holds the same revision and rules.
            if (force || _revision != revision || _savedRules != payload.GetProperty("rules").GetRawText() || _rows.Count == 0)
            {
                _fields.Children.Clear();
                _rows.Clear();
                _fields.Children.Add(TableHeader());
                foreach (var row in rows) { _rows.Add(row); _fields.Children.Add(row.View); }
            }
            // The baseline is recorded even when the rows were kept, and _savedForm comes from the
            // rows actually on screen.
            _revision = revision;
            _csrf = csrf;
            _dirty = false;
            _savedRules = payload.GetProperty("rules").GetRawText();
            _savedForm = JsonSerializer.Serialize(_rows.ToDictionary(r => r.Key, r => r.Read()));
            _status.Text = "Synced";
            _status.ToolTip = $"Shared with the website · Revision {revision} · Checks every 3 seconds";
        }
        finally { _displaying = false; UpdateState(); }
    }

    private void Changed()
    {
        if (_displaying) return;
        // An invalid field makes Read throw; the form then counts as dirty, so Save becomes
        // enabled and the save attempt shows the validation message.
        try { _dirty = JsonSerializer.Serialize(_rows.ToDictionary(r => r.Key, r => r.Read())) != _savedForm; }
        catch (InvalidOperationException) { _dirty = true; }
        _status.Text = _dirty ? "Unsaved changes" : "Synced";
        UpdateState();
    }

    internal async Task SaveAsync()
    {
        // A save needs a loaded revision because it is sent with the request, and it shares _busy
        // with refresh so a poll cannot replace the rows mid-save.
        if (_busy || _revision is null || Client is null) return;
        var client = Client;
        // Disabling the fields stops edits that would not be part of the request being sent.
        _busy = true; _fields.IsEnabled = false; UpdateState();
        Dictionary<string, object>? rules = null;
        try
        {
            // Read throws InvalidOperationException on invalid input; the last catch shows that
            // message without contacting the server.
            rules = _rows.ToDictionary(r => r.Key, r => r.Read());
            var saved = await client.SaveSeasonSetupAsync(_season, _revision.Value, _csrf, rules);
            if (!ReferenceEquals(client, Client)) return;
            // Display sets the status to "Synced", so the status is written again afterwards to
            // mark the save.
            Display(saved, force: true);
            _status.Text = "Saved · Synced";
        }
        catch (ScannerRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            try
            {
                var latest = await client.GetSeasonSetupAsync(_season);
                if (!ReferenceEquals(client, Client)) return;
                // The save is retried only when the server's rules still match the ones these edits
                // were based on; otherwise the newer rules are shown instead of being overwritten.
                if (latest.GetProperty("rules").GetRawText() != _savedRules) { Display(latest, force: true); _status.Text = "The rules were changed elsewhere in the meantime; the latest rules are shown. Please re-apply your edits."; return; }
                // The same rules are sent again with the newest revision and token; this is the
                // only retry, so a second conflict ends in the status message below.
                var retry = await client.SaveSeasonSetupAsync(_season, latest.GetProperty("revision").GetInt32(), latest.GetProperty("csrf").GetString()!, rules!);
                if (ReferenceEquals(client, Client)) Display(retry, force: true);
            }
            catch (Exception retryEx) { _status.Text = "Automatic sync: " + retryEx.Message; }
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; _fields.IsEnabled = true; UpdateState(); }
    }

    /// <summary>
    /// Save is offered only when no request is running, a revision is known and the form differs
    /// from the baseline.
    /// </summary>
    private void UpdateState() => _save.IsEnabled = !_busy && _revision is not null && _dirty;

    private static Grid TableGrid()
    {
        var grid = new Grid();
        // Star widths are relative and shared by the header and every row so the columns line up;
        // for example, the first column gets 1.65 of the 7.7 total shares.
        foreach (var width in new[] { 1.65, 1.05, 1.0, 1.4, 1.3, 1.3 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        return grid;
    }

    private static void Cell(Grid grid, UIElement item, int column)
    {
        Grid.SetColumn(item, column);
        grid.Children.Add(item);
    }

    /// <summary>
    /// Header columns follow RuleRow's cell order: activity toggle, cap, AP per block, block size,
    /// filler transfer, farm transfer.
    /// </summary>
    private static Border TableHeader()
    {
        var grid = TableGrid();
        var labels = new[] { "Activity", "Weekly cap", "AP / block", "Block size", "Filler / Alt %", "Farm %" };
        var tips = new[] { "Enable an activity", "Maximum AP per week. Leave blank for Unlimited.", "AP per complete block", "Master Builder: seconds. Donations: contribution points above the weekly average.", "Enable Filler/Alt credits to the Main. The remainder expires.", "Enable Farm credits to the Main. The remainder expires." };
        for (var column = 0; column < labels.Length; column++)
            Cell(grid, new TextBlock { Text = labels[column], ToolTip = tips[column], FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(191, 208, 229)), Margin = new Thickness(0, 0, 12, 0) }, column);
        return new Border { Child = grid, Padding = new Thickness(12, 10, 12, 12) };
    }

    /// <summary>
    /// One activity's rule as a grid row: it fills its controls from the rule JSON and Read turns
    /// them back into the object sent on save.
    /// </summary>
    private sealed class RuleRow
    {
        private readonly CheckBox _enabled, _farms, _fillers;
        private readonly TextBox _block, _points, _farmPercent, _fillerPercent;
        private readonly ComboBox _cap;

        public string Key { get; }

        public Border View { get; }

        public RuleRow(string key, JsonElement rule, Action changed)
        {
            Key = key;
            // Keys without a special label are title-cased, so "kills" becomes "Kills" and "forts"
            // becomes "Forts".
            var label = key switch { "resources" => "Farming", "mad_scientist" => "Donations", "master_builder" => "Master Builder", "helps" => "Help", _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key) };
            var panel = TableGrid();
            _enabled = new CheckBox { Content = label, IsChecked = rule.GetProperty("enabled").GetBoolean(), Foreground = Brushes.WhiteSmoke, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            Cell(panel, _enabled, 0);
            _cap = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, Margin = new Thickness(0, 0, 12, 0), Padding = new Thickness(8), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Weekly max AP. ∞ = Unlimited. Select a preset or enter a custom limit." };
            _cap.Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(40, 46, 56));
            _cap.Resources[SystemColors.WindowTextBrushKey] = Brushes.WhiteSmoke;
            foreach (var item in new[] { "∞", "1", "2", "5", "10", "15", "20", "25", "50", "100" }) _cap.Items.Add(item);
            var configuredCap = rule.GetProperty("weekly_cap");
            // Keep custom caps visible instead of displaying them as Unlimited.
            _cap.Text = configuredCap.ValueKind is JsonValueKind.Null ? "∞" : decimal.Parse(configuredCap.ToString(), CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
            AutomationProperties.SetName(_cap, "Weekly cap"); Cell(panel, _cap, 1);
            _points = Field(panel, 2, "AP per complete block", rule.GetProperty("points_per_block"));
            _block = Field(panel, 3, key == "master_builder" ? "Block size in seconds" : key == "mad_scientist" ? "Contribution points above the weekly average" : "Block size", rule.GetProperty("block_size"));
            // Block sizes are shown with German digit grouping, so 3600 becomes "3.600", a form
            // Read accepts; this runs before the change handlers are attached and so marks nothing
            // as changed.
            if (long.TryParse(_block.Text, out var block)) _block.Text = block.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));
            // When linked_accounts is absent, both toggles start unchecked and the percent fields
            // receive a default JsonElement, which Field shows as "100".
            var accounts = rule.TryGetProperty("linked_accounts", out var linked);
            (_fillers, _fillerPercent) = Transfer(panel, 4, "Filler / Alt", accounts && linked.GetProperty("fillers").GetBoolean(), accounts ? linked.GetProperty("filler_percent") : default);
            (_farms, _farmPercent) = Transfer(panel, 5, "Farm", accounts && linked.GetProperty("farms").GetBoolean(), accounts ? linked.GetProperty("farm_percent") : default);
            View = new Border { Child = panel, Padding = new Thickness(12, 9, 12, 9), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = new SolidColorBrush(Color.FromRgb(59, 75, 97)) };
            // Each toggle first updates which controls are enabled and then reports the change so
            // Save can react.
            foreach (var box in new[] { _enabled, _fillers, _farms }) { box.Checked += (_, _) => { ToggleControls(); changed(); }; box.Unchecked += (_, _) => { ToggleControls(); changed(); }; }
            // An editable ComboBox has no TextChanged event of its own; the routed event from its
            // inner text box catches typing, while SelectionChanged covers picking a preset.
            _cap.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => changed()));
            _cap.SelectionChanged += (_, _) => changed();
            // A cleared cap falls back to ∞, which Read sends as no limit.
            _cap.LostKeyboardFocus += (_, _) => { if (string.IsNullOrWhiteSpace(_cap.Text)) _cap.Text = "∞"; };
            foreach (var input in new[] { _points, _block, _fillerPercent, _farmPercent }) input.TextChanged += (_, _) => changed();
            // Sets the initial enabled state from the loaded checkboxes, since no Checked event
            // has fired yet.
            ToggleControls();
        }

        /// <summary>
        /// Builds a checkbox plus percent box inside one cell and returns both so Read and
        /// ToggleControls can reach them.
        /// </summary>
        private static (CheckBox Toggle, TextBox Percent) Transfer(Grid panel, int column, string label, bool enabled, JsonElement value)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var toggle = new CheckBox { IsChecked = enabled, ToolTip = $"Enable {label} credits to the Main", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            AutomationProperties.SetName(toggle, $"Enable {label}");
            Cell(grid, toggle, 0);
            var percent = Field(grid, 1, $"{label} AP credited to the Main (%). The remainder expires.", value);
            Cell(panel, grid, column);
            return (toggle, percent);
        }

        private static TextBox Field(Grid panel, int column, string label, JsonElement value)
        {
            // A JSON null gives an empty box, an undefined element (a missing value) gives "100",
            // and any other value is shown as its JSON text.
            var input = new TextBox { Text = value.ValueKind is JsonValueKind.Null ? "" : value.ValueKind is JsonValueKind.Undefined ? "100" : value.ToString(), ToolTip = label, Margin = new Thickness(0, 0, 12, 0), Padding = new Thickness(8), Background = new SolidColorBrush(Color.FromRgb(40, 46, 56)), Foreground = Brushes.WhiteSmoke };
            AutomationProperties.SetName(input, label); Cell(panel, input, column);
            return input;
        }

        private string DecimalValue(TextBox field, decimal max) => DecimalValue(field.Text, max);

        /// <summary>
        /// Comma or point is accepted as the decimal separator; with only AllowDecimalPoint, signs
        /// and grouping fail to parse. For example, "12,5" becomes "12.5", "1.234" fails the
        /// two-decimal check and "-1" fails to parse.
        /// </summary>
        private string DecimalValue(string input, decimal max)
        {
            if (!decimal.TryParse(input.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value < 0 || value > max || decimal.Round(value, 2) != value)
                throw new InvalidOperationException($"{Key}: enter a non-negative number with at most two decimals (maximum {max.ToString(CultureInfo.InvariantCulture)}).");
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public object Read()
        {
            var block = _block.Text.Trim();
            // Accepts plain digits or groups of three after a one-to-three-digit lead, so "3600"
            // and "3.600" both give 3600, while "36.00" is rejected.
            if (!Regex.IsMatch(block, @"\A(?:[0-9]+|[0-9]{1,3}(?:\.[0-9]{3})+)\z") || !long.TryParse(block.Replace(".", ""), out var seconds) || seconds <= 0 || seconds > 999_999_999_999_999)
                throw new InvalidOperationException($"{Key}: enter a positive whole block size.");
            // block_size is sent as a string, a blank or ∞ cap becomes null, and the percentages
            // are limited to 100; fields disabled by ToggleControls are still validated and sent.
            return new { enabled = _enabled.IsChecked == true, block_size = seconds.ToString(CultureInfo.InvariantCulture), points_per_block = DecimalValue(_points, 9_999_999_999.99m), weekly_cap = string.IsNullOrWhiteSpace(_cap.Text) || _cap.Text.Trim() == "∞" ? (string?)null : DecimalValue(_cap.Text, 9_999_999_999.99m), linked_accounts = new { farms = _farms.IsChecked == true, fillers = _fillers.IsChecked == true, farm_percent = DecimalValue(_farmPercent, 100), filler_percent = DecimalValue(_fillerPercent, 100) } };
        }

        /// <summary>
        /// Turning the activity off disables the whole row; each percent box is enabled only while
        /// both the activity and its own transfer toggle are checked.
        /// </summary>
        private void ToggleControls() { var enabled = _enabled.IsChecked == true; _block.IsEnabled = _points.IsEnabled = _cap.IsEnabled = _fillers.IsEnabled = _farms.IsEnabled = enabled; _fillerPercent.IsEnabled = enabled && _fillers.IsChecked == true; _farmPercent.IsEnabled = enabled && _farms.IsChecked == true; }
    }
}
