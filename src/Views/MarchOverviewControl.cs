/*
 * Shows a side-by-side comparison of an account's march slots, one column per slot ticked in a
 * collapsible selector. Configure stores the account, a change callback and a catalog
 * configuration, then Refresh rebuilds the selector and the table. The table is also rebuilt each
 * time the control becomes visible. Saving the selector or picking a troop type writes into the
 * slot's pairing, invokes the callback and rebuilds the table. Each column combines
 * MarchStatsCalculator results, troop base stats and, for open-field pairings whose commanders
 * resolve, impact insights.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class MarchOverviewControl : UserControl
{
    static readonly string[] StatNames={"Attack","Defense","Health"};
    /// <summary>
    /// _account stays null until Configure, and every builder returns early while it is;
    /// _catalogConfiguration starts as a default instance so commander resolution has something to
    /// use before Configure.
    /// </summary>
    readonly Expander _selector; readonly Grid _table; AccountSettings? _account; AppConfiguration _catalogConfiguration=new(); Action? _changed;
    public MarchOverviewControl(){_selector=new(){Header="Show Marches",Foreground=Brushes.WhiteSmoke,Margin=new(0,0,0,10)};_table=new();var panel=new StackPanel{Margin=new(10)};panel.Children.Add(_selector);panel.Children.Add(_table);Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};IsVisibleChanged+=(_,_)=>{if(IsVisible)BuildComparison();};}
    /// <summary>
    /// A null catalogConfiguration is replaced by a fresh default, and Refresh runs at once so the
    /// view matches the new account.
    /// </summary>
    public void Configure(AccountSettings account,Action changed,AppConfiguration? catalogConfiguration=null){_account=account;_changed=changed;_catalogConfiguration=catalogConfiguration ?? new();Refresh();}
    public void Refresh(){if(_account==null)return;BuildSelector();BuildComparison();}
    void BuildSelector()
    {
        if(_account==null)return;
        var panel=new StackPanel{MaxWidth=660,HorizontalAlignment=HorizontalAlignment.Left};
        var entries=MarchVisibilityService.Entries(_account).ToArray();
        var checks=new List<(MarchEntry Entry,CheckBox Box)>();
        // The first eight entries go in pairs, one UniformGrid each, and everything after goes in
        // the last grid; with three columns, 11 entries give four rows of two and then one row of
        // three.
        foreach(var group in new[]{entries.Take(2),entries.Skip(2).Take(2),entries.Skip(4).Take(2),entries.Skip(6).Take(2),entries.Skip(8)})
        {
            var grid=new UniformGrid{Columns=3};
            foreach(var entry in group){var box=new CheckBox{Content=entry.Label,IsChecked=entry.Pairing.ShowInOverview,Foreground=Brushes.WhiteSmoke,Margin=new(8,4,16,4),ToolTip="Include this slot in the comparison"};checks.Add((entry,box));grid.Children.Add(box);}
            panel.Children.Add(grid);
        }
        var save=new Button{Content="Save",HorizontalAlignment=HorizontalAlignment.Left,Padding=new(16,5,16,5),Margin=new(8),Foreground=Brushes.WhiteSmoke,Background=Brushes.DarkSlateGray};
        // Checkbox states reach the pairings only on Save; an indeterminate or unchecked box
        // counts as false.
        save.Click+=(_,_)=>{foreach(var (entry,box) in checks)entry.Pairing.ShowInOverview=box.IsChecked==true;_selector.IsExpanded=false;_changed?.Invoke();BuildComparison();};
        panel.Children.Add(save); _selector.Content=panel;
    }
    static TextBlock Label(string text,Brush brush,bool bold=false)=>new(){Text=text,Foreground=brush,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,FontSize=12,Margin=new(4,3,4,3)};
    /// <summary>
    /// Row definitions are added on demand, so callers may place cells at any row index in any
    /// order.
    /// </summary>
    void Cell(UIElement child,int row,int column,bool shaded=false)
    {
        while(_table.RowDefinitions.Count<=row)_table.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var border=new Border{Child=child,Padding=new(2),BorderThickness=new(0,0,1,1),BorderBrush=new SolidColorBrush(Color.FromRgb(53,61,72)),Background=shaded?new SolidColorBrush(Color.FromRgb(32,37,45)):Brushes.Transparent};
        Grid.SetRow(border,row); Grid.SetColumn(border,column); _table.Children.Add(border);
    }
    /// <summary>
    /// Formats with up to two decimals and drops trailing zeros, so 12.50 becomes "12.5" and 3
    /// stays "3".
    /// </summary>
    static string Number(decimal value)=>value.ToString("0.##",CultureInfo.CurrentCulture);
    void BuildComparison()
    {
        // The table is rebuilt from scratch each time, so rows, columns and cells from the
        // previous build are cleared first.
        _table.Children.Clear();_table.RowDefinitions.Clear();_table.ColumnDefinitions.Clear();
        if(_account==null)return;
        // When Synchronize returns true, the callback is invoked so the caller learns the account
        // was changed.
        if(MarchTroopSelection.Synchronize(_account))_changed?.Invoke();
        // Each visible entry is paired with the equipment set whose Key equals its SetKey, or null
        // when none matches.
        var choices=MarchVisibilityService.Entries(_account).Where(entry=>entry.Pairing.ShowInOverview).Select(entry=>new MarchChoice(entry.Label,entry.Pairing,_account.Equipment.Sets.FirstOrDefault(set=>set.Key==entry.SetKey))).ToArray();
        if(choices.Length==0){_table.Children.Add(Label("Select slots in Show Marches to compare them.",Brushes.LightGray));return;}
        // The first column, 100 wide, holds row labels; each march gets one star column, so the
        // remaining width is split evenly.
        _table.ColumnDefinitions.Add(new ColumnDefinition{Width=new(100)});
        foreach(var _ in choices)_table.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
        Cell(Label("March",Brushes.LightBlue,true),0,0);Cell(Label("Commanders",Brushes.LightGray),1,0);Cell(Label("Troop type",Brushes.LightGray),2,0);Cell(Label("IMPACT",Brushes.LightBlue,true),3,0,true);Cell(Label("Trade ratio",Brushes.LightBlue,true),4,0,true);Cell(Label("Damage per second",Brushes.LightBlue,true),5,0,true);
        // Each stat takes two rows, value then bonus percent: Attack 6 and 7, Defense 8 and 9,
        // Health 10 and 11.
        for(var i=0;i<StatNames.Length;i++){int row=6+i*2;Cell(Label(StatNames[i],Brushes.LightBlue,true),row,0,true);Cell(Label("Bonus",Brushes.LightGray),row+1,0);}
        var results=choices.Select(choice=>MarchStatsCalculator.Calculate(_account,choice)).ToArray();
        // Each tuple is a stat name and a percent flag; these three follow the stat rows at rows
        // 12 to 14, and Details lands on row 15.
        var totals=new[]{("All Damage",true),("Normal Damage",true),("Skill Damage Reduction",true)};
        for(var i=0;i<totals.Length;i++)Cell(Label($"{totals[i].Item1}{(totals[i].Item2 ? " %" : "")}",Brushes.LightGray),6+StatNames.Length*2+i,0);
        Cell(Label("Details",Brushes.LightGray),6+StatNames.Length*2+totals.Length,0);
        var impacts=new NotesImpactInsights();
        for(var column=0;column<choices.Length;column++)
        {
            var choice=choices[column];var result=results[column];
            Cell(Label(choice.Label,Brushes.LightBlue,true),0,column+1,true);
            var commanders=Label(string.Join("\n",new[]{choice.Pairing.PrimaryCommander,choice.Pairing.SecondaryCommander}.Select(name=>string.IsNullOrWhiteSpace(name)?"—":name)),Brushes.WhiteSmoke);
            commanders.ToolTip=commanders.Text;
            Cell(commanders,1,column+1);
            var troopType=new ComboBox{ItemsSource=MarchTroopSelection.Options(choice.Equipment),SelectedItem=choice.Pairing.BaseStats.TroopType,Foreground=Brushes.Black,Background=Brushes.White,FontSize=11,Margin=new(3),HorizontalAlignment=HorizontalAlignment.Stretch,MinWidth=0};
            // The whole table is rebuilt, which replaces this ComboBox with a new one.
            troopType.SelectionChanged+=(_,_)=>{if(troopType.SelectedItem is not string value)return;choice.Pairing.BaseStats.TroopType=value;_changed?.Invoke();BuildComparison();};
            Cell(troopType,2,column+1);
            // Insights are looked up only when the pairing is in the Openfield list and both
            // commanders resolve; otherwise the IMPACT, trade and DPS cells show "—".
            BattleInsights? insights=null; if(_account.Commanders.Openfield.Contains(choice.Pairing)){var primary=CommanderIdentity.Resolve(choice.Pairing.PrimaryCommander,choice.Pairing.PrimaryCatalogId,_catalogConfiguration);var secondary=CommanderIdentity.Resolve(choice.Pairing.SecondaryCommander,choice.Pairing.SecondaryCatalogId,_catalogConfiguration);if(primary is {} p&&secondary is {} s)insights=impacts.Get(p,s).Data;}
            var combat=insights?.Combat;
            Cell(Label(insights?.Rating?.Overall is {} rating? $"{rating.ToString("0.00",CultureInfo.CurrentCulture)} / 10" : "—",Brushes.LightBlue),3,column+1,true);
            Cell(Label(combat?.TradePercent is {} trade? $"{trade.ToString("0.00",CultureInfo.CurrentCulture)} %" : "—",Brushes.LightBlue),4,column+1,true);
            Cell(Label(combat?.Dps is {} dps? dps.ToString("0.00",CultureInfo.CurrentCulture) : "—",Brushes.LightBlue),5,column+1,true);
            var baseStats=TroopBaseStatsService.Get(_account,choice.Pairing.BaseStats.TroopType);
            var bases=new decimal?[]{baseStats.Attack,baseStats.Defense,baseStats.Health,baseStats.MarchSpeed};
            for(var stat=0;stat<StatNames.Length;stat++)
            {
                // Bonuses for this stat are split into flat amounts and percentages, each summed
                // separately.
                var bonuses=result.Bonuses.Where(bonus=>bonus.Stat==StatNames[stat]).ToArray(); var flat=bonuses.Where(bonus=>!bonus.Percent).Sum(bonus=>bonus.Value); var percent=bonuses.Where(bonus=>bonus.Percent).Sum(bonus=>bonus.Value);
                // The shown value is base plus GreenBonus; with no base stat for the troop type,
                // "—" is shown.
                var baseStat=bases[stat]; var displayedBonus=baseStat is {} value?Number(value+MarchStatsCalculator.GreenBonus(value,flat,percent)):"—"; int row=6+stat*2;
                // The tooltip's Bonus is (base + flat) × percent / 100; base 300, flat 20 and 50
                // percent give 160.
                var label=Label(displayedBonus,Brushes.LightBlue,true); var totalBonus=baseStat is {} amount?Number((amount+flat)*percent/100):"—"; label.ToolTip=$"Base Stat: {(baseStat==null?"—":Number(baseStat.Value))}\nBase Bonus: {Number(flat)}\nBonus: {totalBonus}";
                Cell(label,row,column+1,true);Cell(Label($"{Number(percent)}%",Brushes.LimeGreen),row+1,column+1);
            }
            for(var i=0;i<totals.Length;i++)
            {
                var key=totals[i];
                // Only bonuses matching both the total's name and its percent flag are summed.
                var total=result.Bonuses.Where(bonus=>bonus.Stat==key.Item1&&bonus.Percent==key.Item2).Sum(bonus=>bonus.Value);
                Cell(Label($"{Number(total)}{(key.Item2 ? "%" : "")}",Brushes.LimeGreen),6+StatNames.Length*2+i,column+1);
            }
            var detailPanel=new StackPanel();
            // Groups follow the order in which each stat first appears; flat bonuses carry a "
            // base" suffix instead of "%".
            foreach(var group in result.Bonuses.GroupBy(bonus=>bonus.Stat))
            {
                detailPanel.Children.Add(Label(group.Key,Brushes.LightBlue,true));
                foreach(var bonus in group)
                {
                    var addition=Label($"{bonus.Source}: {Number(bonus.Value)}{(bonus.Percent ? "%" : " base")}",Brushes.LightGray);
                    detailPanel.Children.Add(addition);
                    if(!string.IsNullOrWhiteSpace(bonus.Detail))detailPanel.Children.Add(Label(bonus.Detail,Brushes.LightSlateGray));
                }
            }
            // Items the calculator left out are listed under their own heading, and only when
            // there are any.
            if(result.Excluded.Count>0)
            {
                detailPanel.Children.Add(Label("Not included",Brushes.LightBlue,true));
                foreach(var item in result.Excluded)detailPanel.Children.Add(Label(item,Brushes.LightGray));
            }
            var details=new Expander{Header="Details",Foreground=Brushes.WhiteSmoke,FontSize=11,Content=detailPanel};
            Cell(details,6+StatNames.Length*2+totals.Length,column+1);
        }
    }
}
