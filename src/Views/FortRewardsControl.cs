using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Fort and camp rewards per account and per encounter, with the AP and healing figures that the
/// barbarian tracker's ledgers assign to each encounter.
/// </summary>
public sealed class FortRewardsControl : UserControl
{
    private sealed record Total(string Account, string Forts, string Camps, string Awaiting, string UsedAp, string AwardedAp, string Potions, string Healing, string Rewards);
    private sealed record Row(string Time, string Account, string Type, string Level, string Status, string Participants, string UsedAp, string Wounded, string Healing, string Rewards);
    private readonly AppConfiguration _configuration;
    private readonly Action _save;
    private readonly DataGrid _totals, _rows;
    private readonly TextBox _fortAp;
    private readonly TextBlock _status = new() { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private IReadOnlyList<FortEncounter> _encounters = [];
    private ActionPointLedger.Result _apLedger = new([], new Dictionary<string, ActionPointLedger.Balance>());
    private HealingPotionLedger.Result _healing = new(new Dictionary<(string, string), HealingPotionLedger.Entry>(), new Dictionary<string, decimal>());
    public IReadOnlySet<string>? SelectedAccountIds { get; set; }
    public Action? CombatChanged { get; set; }

    public FortRewardsControl(AppConfiguration configuration, Action save)
    {
        _configuration = configuration;
        _save = save;
        Foreground = Brushes.WhiteSmoke;
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = "Fort & Camp Rewards", Foreground = new SolidColorBrush(Color.FromRgb(101, 204, 170)), FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        top.Children.Add(new TextBlock { Text = "Rewarded forts and camps per account. Used AP and healing come from the barbarian tracker's AP and healing potion estimates; battles still waiting for their reward mail are counted apart.", Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap });
        var edit = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        edit.Children.Add(new TextBlock { Text = "AP per fort (accounts without AP settings)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        _fortAp = new TextBox { Width = 70, Text = configuration.General.FortActionPointCost.ToString(CultureInfo.InvariantCulture), Margin = new Thickness(0, 0, 8, 0) };
        edit.Children.Add(_fortAp);
        var set = new Button { Content = "Save", Padding = new Thickness(8, 3, 8, 3) };
        // The ledgers clamp every cost to 1..1000, so only that range is stored.
        set.Click += (_, _) =>
        {
            if (!int.TryParse(_fortAp.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var cost) || cost < 1 || cost > 1000)
            {
                _status.Text = "Enter whole AP from 1 to 1000.";
                return;
            }
            _configuration.General.FortActionPointCost = cost;
            _save();
            _status.Text = "AP per fort saved.";
            CombatChanged?.Invoke();
        };
        edit.Children.Add(set);
        top.Children.Add(edit);
        top.Children.Add(_status);
        _totals = Grid(("Account", nameof(Total.Account), 160), ("Forts", nameof(Total.Forts), 70), ("Camps", nameof(Total.Camps), 70), ("Awaiting reward", nameof(Total.Awaiting), 120),
            ("Used AP", nameof(Total.UsedAp), 90), ("AP from bottles", nameof(Total.AwardedAp), 120), ("Potions used", nameof(Total.Potions), 110), ("Healing cost", nameof(Total.Healing), 120), ("Rewards", nameof(Total.Rewards), 500));
        _totals.Margin = new Thickness(0, 0, 0, 12);
        top.Children.Add(_totals);
        top.Children.Add(new TextBlock { Text = "Encounters", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        _rows = Grid(("Date / time (UTC)", nameof(Row.Time), 150), ("Account", nameof(Row.Account), 140), ("Type", nameof(Row.Type), 70), ("Level", nameof(Row.Level), 60), ("Status", nameof(Row.Status), 190),
            ("Participants", nameof(Row.Participants), 95), ("Used AP", nameof(Row.UsedAp), 80), ("Wounded", nameof(Row.Wounded), 85), ("Healing cost", nameof(Row.Healing), 110), ("Rewards", nameof(Row.Rewards), 500));
        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_rows);
        Content = root;
    }

    /// <summary>
    /// Matching runs here only; the ledger updates that follow every barbarian refresh just redraw.
    /// </summary>
    public void Update(IReadOnlyList<FortReport> forts, IReadOnlyList<OtherRewardReport> other, IReadOnlyList<FortReport> campBattles)
    {
        _encounters = RewardDashboardSummary.FortEncounters(forts, other, campBattles);
        Render();
    }

    public void UpdateApLedger(ActionPointLedger.Result ledger) { _apLedger = ledger; Render(); }

    public void UpdateHealing(HealingPotionLedger.Result ledger) { _healing = ledger; Render(); }

    private static DataGrid Grid(params (string Header, string Path, double Width)[] columns)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = new SolidColorBrush(Color.FromRgb(35, 40, 49)), RowBackground = new SolidColorBrush(Color.FromRgb(35, 40, 49)), AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(43, 49, 60)), Foreground = Brushes.WhiteSmoke };
        var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        header.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(52, 65, 85))));
        header.Setters.Add(new Setter(ForegroundProperty, Brushes.WhiteSmoke));
        header.Setters.Add(new Setter(PaddingProperty, new Thickness(6)));
        grid.ColumnHeaderStyle = header;
        var cell = new Style(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cell.Setters.Add(new Setter(MarginProperty, new Thickness(5)));
        foreach (var (title, path, width) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(path), Width = width, ElementStyle = cell });
        return grid;
    }

    /// <summary>
    /// en-US grouping whatever the user's locale; a missing value shows a dash.
    /// </summary>
    private static string Number(double? value) => value is { } v ? v.ToString("N0", CultureInfo.GetCultureInfo("en-US")) : "—";

    private static string Rewards(IEnumerable<RewardTotal> totals) => string.Join(" · ", totals.Select(r => r.Name + ": " + r.Total));

    private void Render()
    {
        var names = RewardImportAccounts.DisplayAccounts(_configuration).Where(a => a.RokId.Trim().Length > 0)
            .DistinctBy(a => a.RokId.Trim()).ToDictionary(a => a.RokId.Trim(), a => a.AccountName);
        var encounters = _encounters.Where(e => SelectedAccountIds == null || SelectedAccountIds.Contains(e.Source.Receiver)).ToList();
        var spends = _apLedger.Spending.GroupBy(s => (s.Receiver, s.Key)).ToDictionary(g => g.Key, g => g.Last());
        ActionPointLedger.Spend? Ap(FortEncounter e) => spends.GetValueOrDefault((e.Source.Receiver, ActionPointLedger.FortKey(e)));
        HealingPotionLedger.Entry? Healing(FortEncounter e) => _healing.Entries.GetValueOrDefault((e.Source.Receiver, HealingPotionLedger.Key(e)));
        // Camps are not part of the healing ledger, so their cost comes from the estimated wounded
        // and the account's resources per healed unit at the time of the camp.
        decimal? Wounded(FortEncounter e) => Healing(e)?.Wounded ?? CampCareEstimates.Wounded(e);
        decimal? Cost(FortEncounter e) => Healing(e) is { Wounded: not null } entry ? entry.Resources
            : CampCareEstimates.Wounded(e) is { } wounded ? HealingResourceCosts.Calculate(wounded, _configuration, e.Source.Receiver, e.Source.ReportAtUtc) : null;
        string Name(string id) => names.GetValueOrDefault(id, id);
        _totals.ItemsSource = encounters.GroupBy(e => e.Source.Receiver).OrderBy(g => Name(g.Key), StringComparer.CurrentCultureIgnoreCase).Select(g =>
        {
            var total = RewardDashboardSummary.Forts(g);
            return new Total(Name(g.Key), Number(total.Forts), Number(total.Camps), Number(total.AwaitingReward),
                Number(g.Sum(e => Ap(e)?.Used ?? 0)), Number(total.AwardedAp), Number((double)g.Sum(e => Healing(e)?.Used ?? 0)), Number((double)g.Sum(e => Cost(e) ?? 0)),
                Rewards(total.Rewards));
        }).ToList();
        _rows.ItemsSource = encounters.Select(e => new Row(e.Source.ReportAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"), Name(e.Source.Receiver), e.Source.IsEncampment ? "Camp" : "Fort",
            e.Source.FortLevel?.ToString(CultureInfo.InvariantCulture) ?? "—", e.LinkStatus, e.ParticipantCount > 0 ? e.ParticipantCount.ToString("N0") : "—",
            Number(Ap(e)?.Used), Number((double?)Wounded(e)), Number((double?)Cost(e)), e.HasReward ? Rewards(BarbarianRewardCatalog.Summarize(e.Source.Rewards)) : "")).ToList();
    }
}
