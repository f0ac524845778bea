/*
 * A WPF control where the user picks an account, a report kind and a UTC date range, and then sees
 * the matching gathering or barbarian reports. Callers push data in through Configure, Update,
 * UpdateBarbarians and UpdateGatheringBonuses. Each of these stores its list and calls Refresh,
 * which filters by the selected account ID and the dates. Refresh fills a per-report grid and a
 * reward-totals grid, with the totals built by BarbarianRewardCatalog. The whole visual tree is
 * built in code, and changing the kind rebuilds the report grid's columns because the two kinds
 * bind different properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Services;
using RokAccountNotes.Models;

namespace RokAccountNotes.Views;
public sealed class GatheringControl : UserControl
{
    private readonly ComboBox _accounts; private readonly DatePicker _from,_to; private readonly TextBlock _status,_totals; private readonly DataGrid _grid,_rewardGrid; private readonly TabControl _resultTabs; private readonly TabItem _summaryTab,_detailsTab;
    /// <summary>
    /// These lists start empty so that Refresh can run safely before any data has been pushed in.
    /// </summary>
    private IReadOnlyList<GatheringEntry> _entries=Array.Empty<GatheringEntry>(); private IReadOnlyList<BarbarianEntry> _barbarians=Array.Empty<BarbarianEntry>(); private IReadOnlyList<GatheringBonusEntry> _bonuses=Array.Empty<GatheringBonusEntry>();
    private readonly ComboBox _kind;
    /// <summary>
    /// Id is the account's RokId, which Refresh compares against each entry's Receiver; ToString
    /// returns Label so the item displays as its label.
    /// </summary>
    private sealed record Choice(string Id,string Label){public override string ToString()=>Label;}
    public GatheringControl()
    {
        // Bindings format N0 numbers and dates with the element's Language, so this fixes that
        // formatting to en-US.
        Language=System.Windows.Markup.XmlLanguage.GetLanguage("en-US");Foreground=Brushes.WhiteSmoke;
        _accounts=new(){Width=200,DisplayMemberPath=nameof(Choice.Label),Margin=new Thickness(4)};
        _kind=new ComboBox{Width=155,ItemsSource=new[]{"Gathering","Barbarians"},SelectedIndex=0,Margin=new Thickness(4)};
        // Both pickers start at today's UTC date, so the first view covers only that single day.
        _from=new(){SelectedDate=DateTime.UtcNow.Date,Width=130,Margin=new Thickness(4)}; _to=new(){SelectedDate=DateTime.UtcNow.Date,Width=130,Margin=new Thickness(4)};
        _accounts.SetResourceReference(FrameworkElement.StyleProperty,"DarkComboBox");
        _kind.SetResourceReference(FrameworkElement.StyleProperty,"DarkComboBox");
        _status=new(){Text="Waiting for first import…",Margin=new Thickness(4),TextWrapping=TextWrapping.Wrap};_totals=new(){Margin=new Thickness(4,12,4,12),TextWrapping=TextWrapping.Wrap};
        _grid=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,EnableRowVirtualization=true,
            Background=new SolidColorBrush(Color.FromRgb(35,40,49)),Foreground=Brushes.WhiteSmoke,RowBackground=new SolidColorBrush(Color.FromRgb(35,40,49)),
            AlternatingRowBackground=new SolidColorBrush(Color.FromRgb(43,49,60)),GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,RowHeight=28,HeadersVisibility=DataGridHeadersVisibility.Column};_grid.ColumnHeaderStyle=new(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)){Setters={new Setter(Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(52,65,85))),new Setter(Control.ForegroundProperty,Brushes.WhiteSmoke),new Setter(Control.PaddingProperty,new Thickness(8))}};
        // This grid copies the report grid's brushes and header style, so it must be created after
        // _grid.
        _rewardGrid=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,Background=_grid.Background,Foreground=_grid.Foreground,RowBackground=_grid.RowBackground,AlternatingRowBackground=_grid.AlternatingRowBackground,GridLinesVisibility=_grid.GridLinesVisibility,RowHeight=28,HeadersVisibility=_grid.HeadersVisibility,ColumnHeaderStyle=_grid.ColumnHeaderStyle};
        foreach(var (h,p,w) in new[]{("Reward","Name",260),("Total","Total",180),("Breakdown / items received","Breakdown",600)})_rewardGrid.Columns.Add(new DataGridTextColumn{Header=h,Binding=new Binding(p),Width=w});
        _summaryTab=new(){Header="Reward totals"}; _detailsTab=new(){Header="Individual reports"};
        var panel=new DockPanel{Margin=new Thickness(14)}; var top=new StackPanel{}; DockPanel.SetDock(top,Dock.Top); panel.Children.Add(top);
        top.Children.Add(new TextBlock{Text="Rewards",FontSize=22,FontWeight=FontWeights.SemiBold});
        var row=new WrapPanel();row.Children.Add(_accounts);row.Children.Add(_kind);row.Children.Add(new TextBlock{Text="From",VerticalAlignment=VerticalAlignment.Center});row.Children.Add(_from);row.Children.Add(new TextBlock{Text="To (optional)",VerticalAlignment=VerticalAlignment.Center});row.Children.Add(_to);top.Children.Add(row);
        top.Children.Add(_status);top.Children.Add(_totals);top.Children.Add(new TextBlock{Text="Date filters use UTC. Materials use gray units; speedups use minutes. Original items remain in the breakdown.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,0,4,10)});
        BuildColumns();_summaryTab.Content=_rewardGrid;_detailsTab.Content=_grid;_resultTabs=new();_resultTabs.Items.Add(_summaryTab);_resultTabs.Items.Add(_detailsTab);_resultTabs.SelectedItem=_summaryTab;_resultTabs.Background=_grid.Background;panel.Children.Add(_resultTabs);Content=panel;
        // These handlers are attached only after every control exists, because Refresh reads all
        // of them.
        _accounts.SelectionChanged+=(_,_)=>Refresh();_from.SelectedDateChanged+=(_,_)=>Refresh();_to.SelectedDateChanged+=(_,_)=>Refresh();
        // The view returns to the summary tab, and the columns are rebuilt before Refresh so their
        // binding paths match the new item type.
        _kind.SelectionChanged+=(_,_)=>{_resultTabs.SelectedItem=_summaryTab;BuildColumns();Refresh();};
    }

    /// <summary>
    /// This fires the SelectionChanged handler, so the columns and data switch too, unless index 1
    /// is already selected.
    /// </summary>
    public void SelectBarbarians() => _kind.SelectedIndex=1;
    public void UpdateBarbarians(IReadOnlyList<BarbarianEntry> entries){_barbarians=entries;Refresh();}
    public void UpdateGatheringBonuses(IReadOnlyList<GatheringBonusEntry> entries){_bonuses=entries;Refresh();}

    private void BuildColumns()
    {
        _grid.Columns.Clear();
        // Index 1 means Barbarians; any other index falls through to the gathering columns.
        var kind=_kind.SelectedIndex;
        var columns=kind==1
            ?new[]{("Battle time (UTC)","BattleAtUtc.UtcDateTime","dd.MM.yyyy HH:mm:ss"),("Level","Level","N0"),("Direct commander XP","CommanderExperience","N0"),("Rewards","RewardSummary",""),("Report ID","ReportId",""),("Attack ID","AttackId","")}
            :new[]{("Account ID","Receiver",""),("Report time (UTC)","ReportAtUtc.UtcDateTime","dd.MM.yyyy HH:mm:ss"),("Resource","Resource",""),("Gathered (incl. bonus)","GatheredAmount","N0"),("Included bonus","BonusAmount","N0"),("Report ID","ReportId","")};
        // The width is chosen by binding path. For example, ReportId gets 230, RewardSummary gets
        // 450, and any unmatched path gets 130.
        foreach(var (h,p,f) in columns)_grid.Columns.Add(new DataGridTextColumn
        {
            Header=h,
            Binding=new Binding(p){StringFormat=f},
            MinWidth=75,
            Width=p is "ReportAtUtc.UtcDateTime" or "BattleAtUtc.UtcDateTime" ? 190 : p=="ReportId" ? 230 : p=="RewardSummary" ? 450 : p=="Level" ? 75 : p=="GatheredAmount" ? 180 : p=="BonusAmount" ? 140 : 130
        });
    }

    public void Configure(IReadOnlyList<AccountSettings> accounts)
    {
        // The current selection's ID is captured before ItemsSource is replaced, so that the
        // selection can survive a reconfigure.
        var selected=(_accounts.SelectedItem as Choice)?.Id;
        // Accounts without a RokId are skipped. Accounts sharing a RokId collapse into one choice
        // labelled with the first account's name.
        var choices=accounts
            .Where(a=>!string.IsNullOrWhiteSpace(a.RokId))
            .GroupBy(a=>a.RokId!)
            .Select(g=>new Choice(g.Key,$"{g.First().AccountName} · {g.Key}"))
            .ToList();
        _accounts.ItemsSource=choices;
        // The selection falls back in order: the previous ID if still present, then a fixed ID,
        // then the first choice. With no choices it is null, so Refresh keeps only entries whose
        // Receiver is null.
        _accounts.SelectedItem=choices.FirstOrDefault(c=>c.Id==selected)
            ?? choices.FirstOrDefault(c=>c.Id=="10000001")
            ?? choices.FirstOrDefault();
        // This covers the case where the selection is unchanged and SelectionChanged therefore
        // does not fire.
        Refresh();
    }

    public void Update(IReadOnlyList<GatheringEntry> entries, string status)
    { _entries=entries;_status.Text=status;Refresh(); }
    private void Refresh()
    {
        // This is null when nothing is selected.
        var id=(_accounts.SelectedItem as Choice)?.Id;
        if(_kind.SelectedIndex==1)
        {
            // Dates are compared by UTC calendar day, inclusive at both ends, and an empty picker
            // leaves that side open. For example, From on the 3rd with To cleared keeps every
            // battle from the 3rd onward. Results are listed newest first.
            var barbarians=_barbarians.Where(e=>e.Receiver==id&&(!_from.SelectedDate.HasValue||e.BattleAtUtc.UtcDateTime.Date>=_from.SelectedDate.Value.Date)&&(!_to.SelectedDate.HasValue||e.BattleAtUtc.UtcDateTime.Date<=_to.SelectedDate.Value.Date)).OrderByDescending(e=>e.BattleAtUtc).ToList();
            _grid.ItemsSource=barbarians;
            // An encounter counts as having loot when any reward has a positive Amount. The early
            // return stops the gathering branch from overwriting both grids.
            var withLoot=barbarians.Count(b=>b.Rewards.Any(r=>r.Amount>0));_totals.Text=$"{barbarians.Count} encounters: {withLoot} with loot, {barbarians.Count-withLoot} without loot\nDirect commander XP: {BarbarianRewardCatalog.Quantity(barbarians.Sum(e=>e.CommanderExperience))} (separate from XP tomes below)";_rewardGrid.ItemsSource=BarbarianRewardCatalog.Summarize(barbarians.SelectMany(b=>b.Rewards));return;
        }
        var entries=_entries.Where(e=>e.Receiver==id&&(!_from.SelectedDate.HasValue||e.ReportAtUtc.UtcDateTime.Date>=_from.SelectedDate.Value.Date)&&(!_to.SelectedDate.HasValue||e.ReportAtUtc.UtcDateTime.Date<=_to.SelectedDate.Value.Date)).OrderByDescending(e=>e.ReportAtUtc).ToList();
        _grid.ItemsSource=entries;
        // Bonuses use the same account and date filter but are not sorted, because they feed only
        // the reward totals.
        var bonuses=_bonuses.Where(e=>e.Receiver==id&&(!_from.SelectedDate.HasValue||e.ReportAtUtc.UtcDateTime.Date>=_from.SelectedDate.Value.Date)&&(!_to.SelectedDate.HasValue||e.ReportAtUtc.UtcDateTime.Date<=_to.SelectedDate.Value.Date)).ToList();
        _rewardGrid.ItemsSource=BarbarianRewardCatalog.SummarizeGathering(entries,bonuses);
        _totals.Text=$"{entries.Count} gathering reports · {bonuses.Count} bonus reports. Resource packs remain unopened items and are excluded from resource totals.";
    }
}
