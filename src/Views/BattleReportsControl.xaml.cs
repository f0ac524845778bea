/*
 * Shows the archived battle reports as a paged, filterable list and draws the selected report as a
 * visual battle view, a loadout summary and a raw JSON tree. RefreshAsync reads a page of
 * summaries from the GatheringStore on a worker thread and rebuilds the list. Changing the
 * selection then runs ShowSelectedAsync, which loads that revision's JSON and passes it to
 * ShowBattle and ShowLoadout. The request counters _listRequest and _detailRequest are shared by
 * these async paths, so a result that arrives after a newer request, or after unloading, is
 * dropped. Game catalog lookups come from embedded JSON resources and the catalog classes.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RoKMailArchive;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Capture-status report browser. It reads state collected by Report Manager and
/// does not own game communication or detailed JSON ingestion. The detail tree is
/// loaded from the immutable revision selected in the list.
/// </summary>
public partial class BattleReportsControl : UserControl
{
    /// <summary>
    /// An entry for the account and commander filters; a null Id means no filter on that field.
    /// </summary>
    public sealed record Choice(string? Id, string Label);

    /// <summary>
    /// One list row: the archive summary plus its display strings, which are formatted once when
    /// the page is built.
    /// </summary>
    public sealed record ReportRow(BattleArchiveSummary Source, string Date, string Account, string Primary, string Secondary)
    {
        public int Revision => Source.Revision;
    }

    /// <summary>
    /// Source of report summaries, account ids and raw report JSON. Every read runs inside
    /// Task.Run.
    /// </summary>
    private readonly GatheringStore _store;
    private readonly AppConfiguration _configuration;
    /// <summary>
    /// Zero-based index of the first row on the page. It moves in steps of 100, matching the page
    /// size used in RefreshAsync.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Incremented for each list load; a load whose number no longer matches has been superseded
    /// and must not touch the UI.
    /// </summary>
    private int _listRequest;
    private int _detailRequest;
    /// <summary>
    /// When set, this account overrides whatever the Accounts box shows, and the box stays
    /// disabled.
    /// </summary>
    private string? _lockedAccount;
    /// <summary>
    /// An exact start time in the same microsecond scale as ToLocalMilliseconds. It takes
    /// precedence over the From date until Apply or Reset clears it.
    /// </summary>
    private double? _recentFrom;
    /// <summary>
    /// Maps commander ids, as invariant strings, to display names, for the filter list and the row
    /// captions.
    /// </summary>
    private readonly Dictionary<string, string> _names;
    /// <summary>
    /// The task of the most recent detail load, so a caller can await the details after changing
    /// the selection.
    /// </summary>
    public Task DetailsLoaded { get; private set; } = Task.CompletedTask;
    public BattleArchiveSummary? SelectedReport => (Reports.SelectedItem as ReportRow)?.Source;
    public event Action? ReportSelectionChanged;

    /// <summary>
    /// Sets a window covering the last two days. The start is exactly 48 hours before now rather
    /// than midnight, and the pickers show the matching days. No refresh is started here; the next
    /// RefreshAsync picks up the values.
    /// </summary>
    public void ShowRecentReports()
    {
        var now = DateTimeOffset.Now;
        _recentFrom = now.AddDays(-2).ToUnixTimeMilliseconds() * 1000d;
        From.SelectedDate = now.AddDays(-2).LocalDateTime.Date;
        Through.SelectedDate = now.LocalDateTime.Date;
    }

    /// <summary>
    /// Pins the list to one receiver. RefreshAsync prefers _lockedAccount over the selection in the
    /// disabled box.
    /// </summary>
    public void RestrictToAccount(string accountId)
    {
        _lockedAccount = accountId;
        Accounts.IsEnabled = false;
    }

    public BattleReportsControl(GatheringStore store, AppConfiguration configuration)
    {
        InitializeComponent();
        _store = store;
        _configuration = configuration;
        // Several catalog entries can share a SkillCommanderId. Grouping keeps the first name for
        // each id, so ToDictionary never meets a duplicate key.
        _names = CommanderCatalog.Entries
            .GroupBy(c => Convert.ToString(c.SkillCommanderId, CultureInfo.InvariantCulture)!)
            .ToDictionary(g => g.Key, g => g.First().Name);
        Accounts.ItemsSource = new[] { new Choice(null, "All accounts") }
            .Concat(configuration.Accounts.Select(a => new Choice(a.RokId, a.AccountName))).ToArray();
        Accounts.SelectedIndex = 0;
        Commanders.ItemsSource = new[] { new Choice(null, "All commanders") }
            .Concat(_names.OrderBy(p => p.Value).Select(p => new Choice(p.Key, p.Value))).ToArray();
        Commanders.SelectedIndex = 0;
        // Apply drops any recent-window start so the From picker is used again, and returns to the
        // first page.
        Apply.Click += async (_, _) => { _recentFrom = null; _offset = 0; await RefreshAsync(); };
        Reset.Click += async (_, _) => { _recentFrom = null; Accounts.SelectedIndex = Commanders.SelectedIndex = 0; From.SelectedDate = Through.SelectedDate = null; _offset = 0; await RefreshAsync(); };
        Refresh.Click += async (_, _) => await RefreshAsync();
        // Previous never goes below offset zero. Next is only enabled when the last read found a
        // 101st row.
        Previous.Click += async (_, _) => { _offset = Math.Max(0, _offset - 100); await RefreshAsync(); };
        Next.Click += async (_, _) => { _offset += 100; await RefreshAsync(); };
        // Each selection change starts a new detail load and stores its task, then raises the
        // event so listeners see the new SelectedReport.
        Reports.SelectionChanged += (_, _) =>
        {
            DetailsLoaded = ShowSelectedAsync();
            ReportSelectionChanged?.Invoke();
        };
        // Reloads whenever the control becomes visible, so reports collected in the meantime
        // appear.
        IsVisibleChanged += async (_, _) => { if (IsVisible) await RefreshAsync(); };
        // Bumping both counters makes any load still in flight find a mismatch and leave the UI
        // alone.
        Unloaded += (_, _) => { _listRequest++; _detailRequest++; };
    }

    /// <summary>
    /// A null id shows a dash, and an id missing from the catalog shows "Commander" plus the id.
    /// </summary>
    private string CommanderName(string? id)
        => id is null ? "—" : _names.GetValueOrDefault(id, $"Commander {id}");

    /// <summary>
    /// Builds the filters, reads 101 summaries from the current offset together with the known
    /// account ids off the UI thread, then fills the account box and list. The status line reports
    /// the result. Overlapping calls are resolved by the request number: only the newest one writes
    /// to the controls.
    /// </summary>
    public async Task RefreshAsync()
    {
        var request = ++_listRequest;
        var receiver = _lockedAccount ?? (Accounts.SelectedItem as Choice)?.Id;
        var commander = (Commanders.SelectedItem as Choice)?.Id;
        // The Through date gets one added day, so the range covers that whole day. For example,
        // From and Through both on the same day give midnight to the next midnight.
        var from = _recentFrom is { } recentFrom ? recentFrom : ToLocalMilliseconds(From.SelectedDate);
        var until = ToLocalMilliseconds(Through.SelectedDate?.AddDays(1));
        // An empty or reversed range is refused before any read. The request number has already
        // been taken, which cancels any older load still running.
        if (from is not null && until is not null && from >= until)
        {
            Status.Text = "Choose an end date on or after the start date.";
            return;
        }
        // The current selection is remembered so the same report, matched by receiver and report
        // id, can be selected again after the reload.
        var selected = (Reports.SelectedItem as ReportRow)?.Source;
        Status.Text = "Loading archived reports…";
        try
        {
            // The offset is copied before the worker starts, so a click that changes _offset
            // meanwhile cannot alter this read.
            var offset = _offset;
            var result = await Task.Run(() => (_store.ReadBattleReports(receiver, commander, offset, 101, from, until, true), _store.ReadBattleAccountIds()));
            if (request != _listRequest) return;
            var page = result.Item1;
            // Configured accounts come before the raw ids from the archive. DistinctBy keeps the
            // first of each Id, so a configured account shows its name rather than a bare id.
            var rows = new[] { new Choice(null, "All accounts") }
                .Concat(_configuration.Accounts.Select(a => new Choice(a.RokId, a.AccountName)))
                .Concat(result.Item2.Select(id => new Choice(id, id)))
                .DistinctBy(c => c.Id).ToArray();
            Accounts.ItemsSource = rows;
            // If the previously chosen receiver is gone from the new list, the box falls back to
            // "All accounts".
            Accounts.SelectedItem = rows.FirstOrDefault(c => c.Id == receiver) ?? rows[0];
            // One row beyond the page size was requested only to learn whether a later page
            // exists. That extra row is never shown.
            Next.IsEnabled = page.Count > 100;
            Previous.IsEnabled = _offset > 0;
            var items = page.Take(100)
                .Select(s => new ReportRow(s, ToLocalText(s.ReportTime), _configuration.Accounts.FirstOrDefault(a => a.RokId == s.Receiver)?.AccountName
                    ?? s.Receiver, CommanderName(s.PrimaryCommander), CommanderName(s.SecondaryCommander))).ToArray();
            // The list is only replaced when the rows differ, so a plain refresh keeps the scroll
            // position and the current selection, and does not reload the details.
            if (!Reports.Items.Cast<ReportRow>().SequenceEqual(items))
            {
                Reports.ItemsSource = items;
                // Falls back to the first row when the old report is not on this page. If the page
                // is empty, the selection is cleared and the detail pane shows its prompt.
                Reports.SelectedItem = items.FirstOrDefault(r => r.Source.Receiver == selected?.Receiver && r.Source.ReportId == selected?.ReportId)
                    ?? items.FirstOrDefault();
            }
            Page.Text = $"Page {_offset / 100 + 1}";
            Status.Text = items.Length == 0 ? "No archived reports match. Reports appear after Report Manager has collected them into the shared archive."
                : $"Showing {_offset + 1}–{_offset + items.Length} · Newest first · Checked {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // An error from a superseded load is dropped, just like its result.
            if (request == _listRequest)
                Status.Text = "Could not read the archive: " + ex.Message;
        }
    }

    /// <summary>
    /// Clears the detail panes at once, then parses the selected revision's JSON on a worker thread
    /// and renders it, unless another selection has happened since.
    /// </summary>
    private async Task ShowSelectedAsync()
    {
        var request = ++_detailRequest;
        Battle.Children.Clear();
        Raw.Items.Clear();
        Loadout.Children.Clear();
        if (Reports.SelectedItem is not ReportRow row)
        {
            Title.Text = "Select a report";
            Meta.Text = "";
            return;
        }
        Title.Text = row.Primary + " + " + row.Secondary;
        Meta.Text = "Loading details…";
        try
        {
            var content = await Task.Run(() =>
            {
                var raw = _store.ReadBattleJson(row.Source.Receiver, row.Source.ReportId, row.Source.Revision);
                // A missing revision returns the default JsonElement, whose ValueKind is
                // Undefined. That case is checked below.
                if (raw is null) return default;
                using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 128 });
                // The root is cloned because the document is disposed when this lambda returns,
                // and the clone stays valid after that.
                return document.RootElement.Clone();
            });
            if (request != _detailRequest) return;
            if (content.ValueKind == JsonValueKind.Undefined)
            {
                Meta.Text = "This report is no longer available.";
                return;
            }
            Meta.Text = $"{row.Date} · Account: {row.Account}\nReport {row.Source.ReportId} · Revision {row.Revision}"
                + (row.Source.PlayerId != row.Source.Receiver ? "\nForwarded / different march owner: " + row.Source.PlayerId : "");
            Raw.Items.Add(Node("Original report", content));
            // The visual and loadout panes need body.content. Without it, only the raw tree is
            // shown.
            if (content.TryGetProperty("body", out var body) && body.TryGetProperty("content", out var detail))
            {
                ShowBattle(detail);
                if (detail.TryGetProperty("SelfChar", out var self)) ShowLoadout(self);
            }
        }
        catch (Exception ex)
        {
            if (request == _detailRequest)
                Meta.Text = "Could not load report: " + ex.Message;
        }
    }
    /// <summary>
    /// Returns a property's text, or null when the element is not an object or lacks the key. For a
    /// JSON true this text is "True", not "true".
    /// </summary>
    private static string? Get(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var value) ? value.ToString() : null;
    /// <summary>
    /// Returns the default (Undefined) element when the key is absent, so nested Field and Get
    /// calls give null or Undefined instead of throwing.
    /// </summary>
    private static JsonElement Field(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var result)
            ? result : default;
    /// <summary>
    /// Shows one encounter at a time from the Attacks object. Only encounters whose CIdt passes
    /// IsPlayerOpponent are kept, and previous and next buttons step through them.
    /// </summary>
    private void ShowBattle(JsonElement content)
    {
        var self = Field(content, "SelfChar");
        var encounters = Field(content, "Attacks") is { ValueKind: JsonValueKind.Object } attacks
            ? attacks.EnumerateObject().Where(a => BattleArchivePolicy.IsPlayerOpponent(Field(a.Value, "CIdt"))).ToArray()
            : [];
        if (encounters.Length == 0)
        {
            Battle.Children.Add(Caption("No encounter details recorded."));
            return;
        }
        var nav = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var previous = new Button { Content = "‹ Previous", Padding = new Thickness(12, 5, 12, 5) };
        var next = new Button { Content = "Next ›", Padding = new Thickness(12, 5, 12, 5) };
        DockPanel.SetDock(previous, Dock.Left); DockPanel.SetDock(next, Dock.Right);
        nav.Children.Add(previous); nav.Children.Add(next);
        var counter = Caption("", 14, Brushes.LightSkyBlue); counter.TextAlignment = TextAlignment.Center; nav.Children.Add(counter);
        Battle.Children.Add(nav);
        var host = new StackPanel(); Battle.Children.Add(host);
        int index = 0;
        // The local function captures index, encounters and the controls, so both button handlers
        // redraw from the same shared state.
        void ShowEncounter()
        {
            host.Children.Clear();
            var encounter = encounters[index];
            var attack = encounter.Value;
            counter.Text = $"Encounter {index + 1} of {encounters.Length}";
            // The buttons are disabled at either end, which keeps index inside the encounters
            // array on each click.
            previous.IsEnabled = index > 0; next.IsEnabled = index < encounters.Length - 1;
            var pos = Field(attack, "Pos");
            host.Children.Add(Caption($"Encounter {encounter.Name} · Location ({Number(pos, "X")}, {Number(pos, "Y")})", 12, Brushes.LightSlateGray));
            var pair = new Grid();
            pair.ColumnDefinitions.Add(new ColumnDefinition()); pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) }); pair.ColumnDefinitions.Add(new ColumnDefinition());
            // Our side pairs the report's SelfChar with this encounter's Damage stats, and the
            // opponent pairs CIdt with Kill.
            var ours = BattleSide(self, Field(attack, "Damage"), "YOUR MARCH", Brushes.DeepSkyBlue);
            var theirs = BattleSide(Field(attack, "CIdt"), Field(attack, "Kill"), "OPPONENT", Brushes.Coral);
            pair.Children.Add(ours); Grid.SetColumn(theirs, 2); pair.Children.Add(theirs);
            host.Children.Add(pair);
            // Matches both a JSON boolean true, whose text is "True", and the string "true".
            if (Get(content, "DataOmit") is "True" or "true") host.Children.Add(Caption("The game omitted some data from this report.", 13, Brushes.Gold));
        }
        previous.Click += (_, _) => { index--; ShowEncounter(); };
        next.Click += (_, _) => { index++; ShowEncounter(); };
        ShowEncounter();
    }
    // These small assets are resources of the application, not user-managed files.
    private static readonly Lazy<JsonDocument> Armaments = new(() =>
        JsonDocument.Parse(typeof(BattleReportsControl).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")!));
    /// <summary>
    /// Parsed once on first use and shared by every instance of the control, like Armaments.
    /// </summary>
    private static readonly Lazy<JsonDocument> Warbooks = new(() =>
        JsonDocument.Parse(typeof(BattleReportsControl).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentWarbooks")!));
    /// <summary>
    /// Builds a brush from a colour string that ConvertFromString accepts, such as the hex values
    /// in the inscription palettes.
    /// </summary>
    internal static System.Windows.Media.Brush ChipBrush(string color) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
    /// <summary>
    /// Draws one side of an encounter: a heading, the player or barbarian name, commander cards,
    /// the troop table, the equipment board, the formation and the armament buffs and inscriptions.
    /// The equipment column and the stats column swap places when heading is "OPPONENT", so the two
    /// panels mirror each other.
    /// </summary>
    private Border BattleSide(JsonElement character, JsonElement stats, string heading, Brush accent)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(Caption(heading, 11, accent));
        var name = Get(character, "PName");
        // A player id starting with '-' is treated as a barbarian. CommanderCard uses the same
        // test.
        var barbarian = Get(character, "PId")?.StartsWith('-') == true;
        // If the name is blank, the caption reads "Barbarian · Level" plus the HLv value for
        // barbarians, and "Unknown player" for everyone else.
        panel.Children.Add(Caption(string.IsNullOrWhiteSpace(name) ? barbarian ? "Barbarian · Level " + Number(character, "HLv") : "Unknown player" : name!, 20, accent));
        var abbr = Get(character, "Abbr"); var server = Get(character, "SerId");
        panel.Children.Add(Caption((server is null ? "" : "Kingdom " + server + " · ") + (abbr ?? " "), 12, Brushes.LightSlateGray));

        var columns = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        var enemy = heading == "OPPONENT";
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = enemy ? new GridLength(1, GridUnitType.Star) : new GridLength(166) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = enemy ? new GridLength(166) : new GridLength(1, GridUnitType.Star) });
        var equipmentColumn = new StackPanel(); var statsColumn = new StackPanel();
        Grid.SetColumn(equipmentColumn, enemy ? 2 : 0); Grid.SetColumn(statsColumn, enemy ? 0 : 2);
        columns.Children.Add(equipmentColumn); columns.Children.Add(statsColumn); panel.Children.Add(columns);
        var commanders = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Height = 182 };
        commanders.Children.Add(CommanderCard(character, false));
        // A secondary card is drawn only when HId2 is present and not "0".
        if (Get(character, "HId2") is { } secondaryId && secondaryId != "0")
            commanders.Children.Add(CommanderCard(character, true));
        statsColumn.Children.Add(commanders);
        var table = new Grid { Margin = new Thickness(0, 6, 0, 14) };
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Each tuple holds the label, the stats key and the colour. Number shows a missing key as
        // a dash.
        foreach (var row in new[] {
            ("Initial troops", "InitMax", Brushes.WhiteSmoke),
            ("Dead", "Death", Brushes.Tomato),
            ("Severely wounded", "BadHurt", Brushes.Tomato),
            ("Slightly wounded", "Hurt", Brushes.WhiteSmoke),
            ("Remaining", "Cnt", Brushes.WhiteSmoke),
            ("Healed", "Healing", Brushes.MediumAquamarine),
            ("Kill points", "KillScore", Brushes.Gold),
            ("Acclaim", "Contribute", Brushes.Gold)
        })
        {
            var rowIndex = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
            var label = Caption(row.Item1, 12, row.Item3);
            var value = Caption(Number(stats, row.Item2), 14, row.Item3);
            value.FontWeight = FontWeights.SemiBold; value.Margin = new Thickness(10, 3, 0, 3);
            Grid.SetRow(label, rowIndex); Grid.SetRow(value, rowIndex); Grid.SetColumn(value, 1);
            table.Children.Add(label); table.Children.Add(value);
        }
        statsColumn.Children.Add(table);

        equipmentColumn.Children.Add(Caption("EQUIPMENT", 10, Brushes.LightSlateGray));
        equipmentColumn.Children.Add(new Border { Height = 224, Child = EquipmentBoard(character) });
        // If no formation id matches, FirstOrDefault returns an Undefined element, and Get then
        // gives null for the icon and name.
        var formation = Armaments.Value.RootElement.GetProperty("Formations").EnumerateArray()
            .FirstOrDefault(f => Get(f, "ID") == Get(character, "HFMs"));
        var formationRow = new DockPanel { Margin = new Thickness(0, 10, 0, 6) };
        var formationIcon = Get(formation, "Interface_Ui");
        if (formationIcon is not null)
        {
            var uri = new Uri($"pack://application:,,,/ROK Notes;component/Resources/ArmamentImages/{formationIcon}.png");
            // An IOException while building the image from a missing resource is ignored, so the
            // formation name is still shown without an icon.
            try { var image = new Image { Source = new BitmapImage(uri), Width = 32, Height = 32, Margin = new Thickness(0,0,6,0)}; DockPanel.SetDock(image, Dock.Left); formationRow.Children.Add(image); }
            catch (IOException) { }
        }
        formationRow.Children.Add(Caption(Get(formation, "NameText") ?? "Formation not recorded", 13, accent));
        equipmentColumn.Children.Add(formationRow);

        if (Field(character, "HWBs") is { ValueKind: JsonValueKind.Object } armaments)
        {
            // Totals the buffs across all armament slots by stat id. Each Buffs string looks like
            // "id_amount;id_amount", so "101_0.05" in one slot and "101_0.03" in another add up to
            // 0.08 for id 101.
            var buffs = new Dictionary<int, double>();
            var chips = new WrapPanel();
            foreach (var slot in armaments.EnumerateObject())
            {
                foreach (var part in (Get(slot.Value, "Buffs") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var values = part.Split('_');
                    // Parts without exactly two pieces, or with an id or amount that does not
                    // parse, are skipped. The amount is parsed with the invariant culture, so the
                    // decimal point is always '.'.
                    if (values.Length == 2 && int.TryParse(values[0], out var id) && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                        buffs[id] = buffs.GetValueOrDefault(id) + amount;
                }
                // An affix of "-1" is skipped, and each remaining affix becomes one coloured chip.
                foreach (var affix in (Get(slot.Value, "Affix") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Where(a => a != "-1"))
                {
                    var entry = Armaments.Value.RootElement.GetProperty("Inscriptions").EnumerateArray()
                        .FirstOrDefault(a => Get(a, "Id") == affix);
                    // Each palette holds the background, border and text colours. Unknown types
                    // get the default set.
                    var palette = Get(entry, "Type") switch
                    {
                        "0" => ("#E4E4E4", "#ABAFB5", "#292D33"),
                        "1" => ("#F9CF70", "#D69A31", "#79470D"),
                        "2" => ("#BAC7FF", "#718DED", "#354CA2"),
                        _ => ("#39424D", "#718096", "#E1E6ED")
                    };
                    chips.Children.Add(new Border {
                        Background = ChipBrush(palette.Item1), BorderBrush = ChipBrush(palette.Item2), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(7,1,7,1), Margin = new Thickness(0,4,4,0),
                        ToolTip = Get(entry, "Description") ?? "Description unavailable",
                        Child = Caption(Get(entry, "NameText") ?? "Inscription " + affix, 11, ChipBrush(palette.Item3))
                    });
                }
            }
            foreach (var buff in buffs.OrderBy(p => p.Key))
            {
                var label = CombatStatNames.BuffName(buff.Key);
                // Ids 6001 to 6004 with no catalog label index the troop array, so 6002 becomes
                // "Cavalry March Speed".
                if (label is null && buff.Key is >= 6001 and <= 6004)
                    label = new[] { "Infantry", "Cavalry", "Archer", "Siege" }[buff.Key - 6001] + " March Speed";
                // Labelled buffs are shown as percentages, so 0.08 reads "+8%". Unlabelled buffs
                // show their raw total.
                equipmentColumn.Children.Add(Caption(label is null ? $"Stat {buff.Key}: {buff.Value:0.####} (raw)" : $"{label} +{buff.Value * 100:0.##}%", 11));
            }
            equipmentColumn.Children.Add(chips);
        }
        else
        {
            equipmentColumn.Children.Add(Caption("Armaments not recorded", 11, Brushes.LightSlateGray));
        }
        return new Border { Background = new SolidColorBrush(Color.FromRgb(29, 34, 41)), BorderBrush = accent, BorderThickness = new Thickness(0, 2, 0, 0),
            CornerRadius = new CornerRadius(6), Child = panel, MinWidth = 438 };
    }

    /// <summary>
    /// The shared text factory: a wrapping TextBlock in WhiteSmoke unless another colour is given.
    /// </summary>
    private static TextBlock Caption(string text, double size = 13, Brush? color = null)
        => new() { Text = text, FontSize = size, Foreground = color ?? Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };

    /// <summary>
    /// Builds the portrait card for the primary or secondary commander. The "2" suffix selects the
    /// HId2, HSS2 and HAw2 fields.
    /// </summary>
    private FrameworkElement CommanderCard(JsonElement character, bool secondary)
    {
        var suffix = secondary ? "2" : "";
        var id = Get(character, "HId" + suffix);
        var catalog = CommanderCatalog.ById(id);
        var card = new StackPanel { Width = 110, Margin = new Thickness(3) };
        var portrait = new Image { Width = 102, Height = 108, Stretch = Stretch.Uniform };
        var bytes = CommanderGameCatalog.Image(catalog?.ImagePath);
        if (bytes is not null)
        {
            using var stream = new MemoryStream(bytes);
            var source = new BitmapImage();
            // OnLoad reads the whole image before the using block disposes the stream, and Freeze
            // makes the bitmap read-only.
            source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = stream; source.EndInit(); source.Freeze();
            portrait.Source = source;
        }
        var frame = new Grid { Height = 114, Width = 106 };
        // The same hexagon is used as the frame outline and as the portrait's clip, so the image
        // fills the frame exactly.
        var geometry = Geometry.Parse("M 53,1 L 104,20 L 104,88 L 53,112 L 2,88 L 2,20 Z");
        frame.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Fill = new LinearGradientBrush(Color.FromRgb(109, 74, 19), Color.FromRgb(39, 32, 23), 90), Stroke = Brushes.Goldenrod, StrokeThickness = 2 });
        if (portrait.Source is null)
        {
            var fallback = Caption(Get(character, "PId")?.StartsWith('-') == true ? "NPC" : "—", 22, Brushes.Wheat);
            fallback.HorizontalAlignment = HorizontalAlignment.Center; fallback.VerticalAlignment = VerticalAlignment.Center;
            frame.Children.Add(fallback);
        }
        else { portrait.Clip = geometry; frame.Children.Add(portrait); }
        card.Children.Add(frame);
        var nameCaption = Caption(catalog?.Name ?? (Get(character, "PId")?.StartsWith('-') == true ? "Barbarian" : "Commander " + id), 12);
        nameCaption.TextAlignment = TextAlignment.Center;
        card.Children.Add(nameCaption);
        var skillObject = Field(character, "HSS" + suffix);
        // Skill slots are sorted by numeric key, and keys that do not parse sort last. At most
        // four levels are joined without separators, so levels 5, 5, 1 and 1 read "5511", and a
        // missing level shows "?".
        var skills = skillObject.ValueKind == JsonValueKind.Object
            ? string.Join("", skillObject.EnumerateObject().OrderBy(p => double.TryParse(p.Name, CultureInfo.InvariantCulture, out var slot) ? slot : 99).Take(4).Select(p => Get(p.Value, "SkillLevel") ?? "?"))
            : "—";
        // The star is added when HAw is "true" in any letter case, which also covers a JSON
        // boolean, whose text is "True".
        var skillCaption = Caption(skills + (Get(character, "HAw" + suffix)?.Equals("true", StringComparison.OrdinalIgnoreCase) == true ? " ★" : ""), 16, Brushes.Gold);
        skillCaption.TextAlignment = TextAlignment.Center;
        card.Children.Add(skillCaption);
        return card;
    }
    /// <summary>
    /// Lays out equipment pieces on a three-by-four grid. Each match is read as slot:id_x:level, so
    /// "1:2001_0:13" puts item 2001 in slot 1 at level 13.
    /// </summary>
    private FrameworkElement EquipmentBoard(JsonElement character)
    {
        var ids = Regex.Matches(Get(character, "HEq") ?? "", "(\\d+):(\\d+)_(\\d+):(\\d+)");
        if (ids.Count == 0) return Caption("Equipment not recorded", 12, Brushes.LightSlateGray);
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0,6,0,6) };
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        for (int i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        // Maps each slot number to its cell. Slots not in this map are skipped.
        var positions = new Dictionary<int, (int Row, int Column)> { [1] = (1,0), [2] = (0,1), [3] = (1,1), [4] = (1,2), [5] = (2,1), [6] = (3,1), [7] = (2,0), [8] = (2,2) };
        foreach (Match match in ids)
        {
            var slot = int.Parse(match.Groups[1].Value);
            if (!positions.TryGetValue(slot, out var place)) continue;
            var id = int.Parse(match.Groups[2].Value);
            var level = int.Parse(match.Groups[4].Value);
            // Throws if any catalog entry has no integer Id property. An unknown id leaves entry
            // as Undefined, and the cell then shows "?".
            var entry = EquipmentGameCatalog.Entries.FirstOrDefault(e => e.GetProperty("Id").GetInt32() == id);
            var cell = new Grid();
            var iconName = Get(entry, "Icon");
            if (iconName is not null)
                cell.Children.Add(new Image { Source = EquipmentGameCatalog.Image(iconName), Margin = new Thickness(3) });
            else
                cell.Children.Add(Caption("?", 25));
            // The ones digit of level is the iconic tier, and any tens digit marks a crit. Level
            // 13 shows "III ★". Tiers above 5 are capped at "V", and tier 0 shows no numeral.
            var marker = Caption((level % 10 > 0 ? new[] { "", "I", "II", "III", "IV", "V" }[Math.Min(level % 10, 5)] : "") + (level / 10 > 0 ? " ★" : ""), 11, Brushes.Gold);
            marker.VerticalAlignment = VerticalAlignment.Bottom; marker.Background = new SolidColorBrush(Color.FromArgb(210, 20, 20, 20));
            cell.Children.Add(marker);
            var cellBorder = new Border { Child = cell, BorderBrush = Brushes.Goldenrod, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromRgb(55,45,27)), Margin = new Thickness(2), ToolTip = $"{Get(entry, "Name") ?? "Equipment " + id}\nCrit: {(level / 10 > 0 ? "Yes" : "No")} · Iconic {level % 10}\n{Get(entry, "Description")}" };
            Grid.SetColumn(cellBorder, place.Column); Grid.SetRow(cellBorder, place.Row); grid.Children.Add(cellBorder);
        }
        return grid;
    }

    /// <summary>
    /// Appends one line to the loadout pane. Headings are larger, blue and spaced further above.
    /// </summary>
    private void Line(string text, bool heading = false)
        => Loadout.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = heading ? Brushes.LightSkyBlue : Brushes.WhiteSmoke, FontSize = heading ? 16 : 13, Margin = new Thickness(0, heading ? 14 : 4, 0, 4) });

    /// <summary>
    /// Writes a text loadout for the march owner to the Loadout pane: formation, equipment with
    /// slot names, then each armament with its buffs and inscriptions.
    /// </summary>
    private void ShowLoadout(JsonElement self)
    {
        var m = Armaments.Value.RootElement;
        var formations = m.GetProperty("Formations");
        var selectedFormation = formations.EnumerateArray().FirstOrDefault(f => Get(f, "ID") == Get(self, "HFMs"));
        Line(Get(selectedFormation, "NameText") ?? "Formation unknown", true);
        Line("Equipment", true);
        var equipment = Get(self, "HEq") ?? "";
        foreach (Match pair in Regex.Matches(equipment, @"(\d+):(\d+)_(\d+):(\d+)"))
        {
            var id = int.Parse(pair.Groups[2].Value); var level = int.Parse(pair.Groups[4].Value);
            var entry = EquipmentGameCatalog.Entries.FirstOrDefault(e => e.GetProperty("Id").GetInt32() == id);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            if (entry.ValueKind != JsonValueKind.Undefined)
                row.Children.Add(new Image { Source = EquipmentGameCatalog.Image(Get(entry, "Icon")), Width = 38, Height = 38, Margin = new Thickness(0, 0, 8, 0) });
            // Index 0 is an empty name, so slot numbers from 1 to 8 map directly. Any other number
            // shows as "Slot" plus the number.
            var slots = new[] { "", "Weapon", "Helm", "Chest", "Gloves", "Legs", "Boots", "Left accessory", "Right accessory" };
            var slotIndex = int.Parse(pair.Groups[1].Value);
            var slot = slotIndex > 0 && slotIndex < slots.Length ? slots[slotIndex] : "Slot " + slotIndex;
            row.Children.Add(new TextBlock { Text = $"{Get(entry,"Name") ?? "Equipment " + id}\n{slot} · Crit: {(level / 10 > 0 ? "Yes" : "No")} · Iconic {level % 10}", Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap });
            Loadout.Children.Add(row);
        }
        // The empty-equipment line depends only on the raw text being empty or "{}". Text that has
        // no matches but is something else adds no line.
        if (equipment is "" or "{}") Line("No equipment recorded.");
        Line("Armaments & inscriptions", true);
        if (!self.TryGetProperty("HWBs", out var armaments) || armaments.ValueKind != JsonValueKind.Object) { Line("No armaments recorded."); return; }
        foreach (var slot in armaments.EnumerateObject().OrderBy(a => a.Name))
        {
            // The part of Id before the first '_' is looked up in the warbooks. That warbook's
            // Class then picks the armament's name and icon.
            var itemId = (Get(slot.Value, "Id") ?? "").Split('_')[0];
            var book = Warbooks.Value.RootElement.EnumerateArray().FirstOrDefault(b => Get(b, "ID") == itemId);
            var armament = m.GetProperty("Armaments").EnumerateArray().FirstOrDefault(a => Get(a, "Class") == Get(book, "Class"));
            Line("Slot " + slot.Name + " · " + (Get(armament, "NameText") ?? "Armament " + itemId), true);
            var icon = Get(armament, "Icon");
            if (icon?.Length > 0)
                try { Loadout.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/ROK Notes;component/Resources/ArmamentImages/" + icon + ".png")), Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left }); }
                catch (IOException) { }
            foreach (var pair in (Get(slot.Value, "Buffs") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('_');
                // Searches every equipment entry's Stats array for the first stat with this id.
                // Its Percent flag decides whether the amount is multiplied by 100 and shown with
                // a percent sign.
                var scoreType = EquipmentGameCatalog.Entries.SelectMany(e => e.GetProperty("Stats").EnumerateArray())
                    .FirstOrDefault(s => Get(s, "Id") == parts[0]);
                var label = Get(scoreType, "Label") ?? "Stat " + parts[0];
                var percent = scoreType.ValueKind != JsonValueKind.Undefined && scoreType.GetProperty("Percent").GetBoolean();
                // A part that does not split into two pieces, or whose amount does not parse, is
                // shown as its raw text.
                Line(parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                    ? $"{label}: {(percent ? amount * 100 : amount):0.###}{(percent ? "%" : " (raw value)")}"
                    : pair);
            }
            foreach (var affix in (Get(slot.Value, "Affix") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Where(s => s != "-1"))
            {
                var inscription = m.GetProperty("Inscriptions").EnumerateArray().FirstOrDefault(a => Get(a, "Id") == affix);
                Line(Get(inscription, "NameText") ?? "Inscription " + affix, true);
                Line(Get(inscription, "Description") ?? "Description unavailable.");
            }
        }
    }
    /// <summary>
    /// Formats a numeric property with thousands separators and no decimals, so 1234.6 becomes
    /// "1,235". A missing or non-numeric value shows a dash.
    /// </summary>
    private static string Number(JsonElement value, string key)
        => double.TryParse(Get(value, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n.ToString("N0", CultureInfo.InvariantCulture) : "—";
    /// <summary>
    /// Builds a lazily filled tree node. Objects and arrays get one placeholder child so they can
    /// be expanded, and their real children are created on the first expansion.
    /// </summary>
    private static TreeViewItem Node(string name, JsonElement value)
    {
        // Cloning detaches the element, so each node can keep its value for later expansion.
        value = value.Clone(); var leaf = value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array);
        var displayName = name switch { "CIdt" => "Opponent", "SelfChar" => "March owner", "HId" => "Primary commander ID", "HId2" => "Secondary commander ID", "PId" => "Player ID", "PName" => "Player", "HSS" => "Primary skills", "HSS2" => "Secondary skills", "HEq" => "Equipment", "HWBs" => "Armaments", "HFMs" => "Formation ID", "BadHurt" => "Severely wounded", "Hurt" => "Slightly wounded", "Death" => "Dead", "Cnt" => "Remaining troops", "InitMax" => "Initial troops", "KillScore" => "Kill points", "Contribute" => "Acclaim", "NpcKillLoot" => "Rewards", "OTs" => "Troop details", _ => name };
        name = displayName;
        var item = new TreeViewItem { Header = leaf ? name + ": " + value : name, Foreground = Brushes.WhiteSmoke };
        if (!leaf) { item.Items.Add(new TreeViewItem { Header = "Loading…" });
            item.Expanded += (_, e) => {
                // Expanded also bubbles up from child nodes, so only this item's own event is
                // handled. Tag set to true marks the node as already filled.
                if (!ReferenceEquals(e.OriginalSource, item) || item.Tag is true) return;
                item.Tag = true; item.Items.Clear(); if (value.ValueKind == JsonValueKind.Object) foreach (var p in value.EnumerateObject()) item.Items.Add(Node(p.Name, p.Value)); else { int i = 0; foreach (var v in value.EnumerateArray()) item.Items.Add(Node((i++).ToString(), v)); }
            }; }
        return item;
    }

    /// <summary>Formats the browser date range using the same local-time boundaries the user expects.</summary>
    internal static double? ToLocalMilliseconds(DateTime? date)
        => date is { } value ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local)).ToUnixTimeMilliseconds() * 1000d : null;

    /// <summary>
    /// Turns an epoch in microseconds into a local date and time string. A null value, or one
    /// outside the range DateTimeOffset supports, gives "Unknown".
    /// </summary>
    internal static string ToLocalText(double? value)
    {
        try
        {
            return value is { } epochMicroseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(epochMicroseconds / 1000d)).LocalDateTime.ToString("dd MMM yyyy HH:mm")
                : "Unknown";
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Unknown";
        }
    }
}
