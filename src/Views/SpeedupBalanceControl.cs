/*
 * Shows, for each account with a non-empty id, an estimated speedup balance in minutes, and lets
 * the user record a new five-category baseline. Update stores the configuration and the battle,
 * report and fort lists, refills the account picker and calls Render. Render rebuilds the whole
 * table, asking SpeedupBalanceEstimate for each account's baseline and, when one exists, a
 * calculated estimate. The Set baseline button writes into the held configuration's
 * SpeedupBaselines and then invokes Save, so the host should pass through Update the same
 * configuration object that Save persists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class SpeedupBalanceControl : UserControl
{
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Names are displayed, but SelectedValue is the RokId string, which the button handler uses as
    /// the baseline key.
    /// </summary>
    private readonly ComboBox _account = new() { Width = 170, DisplayMemberPath = nameof(RokAccountNotes.Models.AccountSettings.AccountName), SelectedValuePath = nameof(RokAccountNotes.Models.AccountSettings.RokId) };
    /// <summary>
    /// Five inputs in the fixed order Building, Research, Training, Healing, Universal; the handler
    /// maps index i to the same field.
    /// </summary>
    private readonly TextBox[] _inputs = Enumerable.Range(0, 5).Select(_ => new TextBox { Width = 90, Margin = new Thickness(5, 0, 8, 0) }).ToArray();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Goldenrod };
    /// <summary>
    /// Starts as an empty configuration so Render and the button work before Update is called;
    /// Update later replaces this instance.
    /// </summary>
    private AppConfiguration _configuration = new();
    private IReadOnlyList<BarbarianEntry> _battles = Array.Empty<BarbarianEntry>();
    private IReadOnlyList<OtherRewardReport> _reports = Array.Empty<OtherRewardReport>();
    private IReadOnlyList<FortReport> _forts = Array.Empty<FortReport>();

    public Action? Save { get; set; }
    public SpeedupBalanceControl()
    {
        var root = new StackPanel { Margin = new Thickness(0,12,0,12) };
        root.Children.Add(new TextBlock { Text = "Estimated speedup balance", FontSize = 18, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "Last speedup scan or manual baseline + later barbarian rewards and checked Daily Chests. All values are minutes. Usage is not tracked; a new baseline reconciles the balance.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, Margin = new Thickness(0,4,0,8) });
        root.Children.Add(_rows);
        root.Children.Add(new TextBlock { Text = "Set current speedups from now: enter minutes or e.g. 2d 3h 5m.", Foreground = Brushes.Silver, Margin = new Thickness(0,8,0,5) });
        var editor = new WrapPanel();
        _account.SetResourceReference(StyleProperty, "DarkComboBox");
        editor.Children.Add(_account);
        string[] names = { "Building", "Research", "Training", "Healing", "Universal" };
        for (int i=0;i<5;i++) { editor.Children.Add(new TextBlock { Text=names[i], Margin=new Thickness(0,3,0,0) }); editor.Children.Add(_inputs[i]); }
        var set = new Button { Content="Set baseline", Padding=new Thickness(8,3,8,3) };
        // Every field must parse through TryMinutes, and the first failure returns before anything
        // is written, so a partial baseline is never stored.
        set.Click += (_,_) => { if (_account.SelectedValue is not string id) { _status.Text="Choose an account."; return; } var values=new decimal[5]; for (int i=0;i<5;i++) if (!SpeedupBalanceEstimate.TryMinutes(_inputs[i].Text,out values[i])) { _status.Text="Enter all five balances; use 0 for an empty balance."; return; }
            // Assigning by key replaces any earlier baseline for the account; the capture time is
            // the current UTC time, and Save is invoked before Render redraws.
            _configuration.SpeedupBaselines[id]=new SpeedupBalance{CapturedAtUtc=DateTimeOffset.UtcNow,Building=values[0],Research=values[1],Training=values[2],Healing=values[3],Universal=values[4]}; Save?.Invoke(); _status.Text="Speedup baseline saved. Only later rewards will be added."; Render(); };
        editor.Children.Add(set);
        root.Children.Add(editor); root.Children.Add(_status); Content=root;
    }
    /// <summary>
    /// Null report and fort lists become empty arrays. The account list is filtered like Render's.
    /// The earlier selection is reapplied because replacing ItemsSource can drop it.
    /// </summary>
    public void Update(AppConfiguration configuration, IReadOnlyList<BarbarianEntry> battles, IReadOnlyList<OtherRewardReport>? reports=null, IReadOnlyList<FortReport>? forts=null) { _configuration=configuration; _battles=battles; _reports=reports??Array.Empty<OtherRewardReport>(); _forts=forts??Array.Empty<FortReport>(); var selected=_account.SelectedValue; _account.ItemsSource=RewardImportAccounts.DisplayAccounts(configuration).Where(a=>a.RokId.Length>0).DistinctBy(a=>a.RokId).ToList(); if (selected!=null) _account.SelectedValue=selected; Render(); }
    private void Render()
    {
        _rows.Children.Clear();
        Row(new[]{"Account / baseline","Building","Research","Training","Healing","Universal"},true);
        foreach (var account in RewardImportAccounts.DisplayAccounts(_configuration).Where(a=>a.RokId.Length>0).DistinctBy(a=>a.RokId))
        {
            // Lookups use the trimmed id, while filtering and de-duplication above use the
            // untrimmed RokId.
            var baseline=SpeedupBalanceEstimate.Baseline(_configuration,account.RokId.Trim());
            if (baseline==null){Row(new[]{account.AccountName,"Baseline needed","—","—","—","—"},false);continue;}
            var e=SpeedupBalanceEstimate.Calculate(account.RokId.Trim(),baseline,_battles,DailyChestRewards.Claims(_configuration,account.RokId.Trim()),DateTimeOffset.UtcNow,_reports,WeeklyVipShopRewards.Claims(_configuration,account.RokId.Trim()),_forts,_configuration);
            // The first cell puts the baseline capture time, converted to local time, on a second
            // line under the account name.
            Row(new[]{$"{account.AccountName}\n{baseline.CapturedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",Format(e.Building),Format(e.Research),Format(e.Training),Format(e.Healing),Format(e.Universal)},false);
        }
    }
    private void Row(string[] cells, bool header)
    {
        // The header row gets a slightly lighter background than data rows.
        var grid=new Grid{Background=new SolidColorBrush(header?Color.FromRgb(40,47,57):Color.FromRgb(34,38,44))};
        // Each row is its own Grid, so columns line up only because every row passes six cells and
        // the first column is always weighted 1.6 against 1.
        for(int i=0;i<cells.Length;i++){grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(i==0?1.6:1,GridUnitType.Star)});var t=new TextBlock{Text=cells[i],Margin=new Thickness(8),TextWrapping=TextWrapping.Wrap,FontWeight=header?FontWeights.SemiBold:FontWeights.Normal};Grid.SetColumn(t,i);grid.Children.Add(t);}
        _rows.Children.Add(grid);
    }
    /// <summary>
    /// N0 with en-US rounds to whole minutes and groups with commas regardless of the user's
    /// culture, e.g. 1234.6 becomes "1,235".
    /// </summary>
    private static string Format(decimal minutes)=>minutes.ToString("N0",CultureInfo.GetCultureInfo("en-US"));
}
