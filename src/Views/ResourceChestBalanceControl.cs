/*
 * A WPF control that shows each account's current count of unopened resource chests and lets the
 * user record new per-chest baselines. Counts come from typed text boxes or from screenshot scans
 * run on a worker thread. The Set baseline button writes them into the configuration's per-account
 * baseline dictionary and invokes Save. Update supplies the configuration and the battle, bonus,
 * reward and fort lists that Render passes to ResourceChestBalance.Calculate for every account and
 * chest. The _scanAt field carries a screenshot import's time through to Set baseline, and is
 * cleared when the account changes or a baseline is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class ResourceChestBalanceControl : UserControl
{
    readonly StackPanel _rows = new();
    /// <summary>
    /// Items are AccountSettings objects, while SelectedValue is the RokId string that both button
    /// handlers pattern-match on.
    /// </summary>
    readonly ComboBox _account = new() { Width = 180, DisplayMemberPath = "AccountName", SelectedValuePath = "RokId" };
    /// <summary>
    /// Holds one box per catalog chest key, filled in the constructor. Scan results index it
    /// directly, so a scanned key that is not in the catalog throws and is reported as an import
    /// failure.
    /// </summary>
    readonly Dictionary<int, TextBox> _counts = [];
    readonly TextBlock _status = new() { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap };
    AppConfiguration _configuration = new();
    IReadOnlyList<BarbarianEntry> _battles = [];
    IReadOnlyList<GatheringBonusEntry> _bonuses = [];
    IReadOnlyList<OtherRewardReport> _reports = [];
    IReadOnlyList<FortReport> _forts = [];
    /// <summary>
    /// Holds the capture time of the last screenshot import, used as the baseline timestamp. When
    /// it is null, Set baseline stamps entries with the click time instead.
    /// </summary>
    DateTimeOffset? _scanAt;
    /// <summary>
    /// Invoked after a baseline is stored; persisting the configuration is left to whoever assigns
    /// it.
    /// </summary>
    public Action? Save { get; set; }

    public ResourceChestBalanceControl()
    {
        var root = new StackPanel { Margin = new Thickness(0, 8, 0, 14) };
        root.Children.Add(new TextBlock
        {
            Text = "Unopened resource Chests",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        root.Children.Add(new TextBlock
        {
            Text = "Starting stock + later Barbarian, Fort and other reward reports. Assumed Trophy Hunter: +15 Lvl 1 Resource Pack C per defeated barbarian with a primary Peacekeeping commander, including chains. Chests are kept separately and never added to in-city resource totals. Opening Chests is not tracked; a new baseline corrects stock.",
            Foreground = Brushes.Silver,
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(_rows);
        var edit = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        _account.SetResourceReference(FrameworkElement.StyleProperty, "DarkComboBox");
        edit.Children.Add(_account);
        // Switching accounts discards pending counts and the scan time, so values read for one
        // account cannot be saved under another.
        _account.SelectionChanged += (_, _) => { foreach (var box in _counts.Values) box.Text = ""; _scanAt = null; };
        var overview = new CheckBox
        {
            Content = "All Chests in the shown inventory layout (8 or 9)", IsChecked = true,
            Foreground = Brushes.WhiteSmoke, Margin = new Thickness(8, 3, 8, 0)
        };
        edit.Children.Add(overview);
        var scan = new Button { Content = "Import Chest screenshots…", Margin = new Thickness(8, 0, 8, 0), Padding = new Thickness(8,3,8,3) };
        scan.Click += async (_, _) =>
        {
            if (_account.SelectedValue is not string id) { _status.Text = "Choose an account first."; return; }
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            scan.IsEnabled = false;
            // The time is taken before scanning, so the baseline reflects when the screenshots
            // were imported, not when the scan finished.
            var captured = DateTimeOffset.UtcNow;
            // Both values are read on the UI thread before the background work starts. The
            // configuration reference is compared again afterwards to detect an Update that
            // happened mid-scan.
            var configuration = _configuration; var importOverview = overview.IsChecked == true;
            try
            {
                var errors = new List<string>();
                // Each file is scanned inside its own try, so one unreadable image is listed in
                // errors while the other files still contribute results.
                var scanned = await Task.Run(() =>
                {
                    var results = new List<ResourceChestScreenshotScanner.ScanResult>();
                    foreach (var file in dialog.FileNames)
                    {
                        try { if (importOverview) results.AddRange(ResourceChestScreenshotScanner.ScanOverview(file)); else results.Add(ResourceChestScreenshotScanner.Scan(file)); }
                        catch (Exception exception) { errors.Add(Path.GetFileName(file) + ": " + exception.Message); }
                    }
                    return results;
                });
                // If the user picked another account, or Update swapped in a new configuration
                // while the scan ran, the results are dropped rather than shown against the wrong
                // data.
                if (_account.SelectedValue as string != id || !ReferenceEquals(configuration, _configuration))
                {
                    _status.Text = "Account changed; screenshots were not applied. Import again for the selected account."; return;
                }
                // The same chest may appear in several screenshots; this is accepted only when
                // every reading agrees. For example, counts of 12 and 12 pass, but 12 and 15 throw
                // before any box is filled.
                foreach (var group in scanned.GroupBy(r => r.Key))
                    if (group.Select(r => r.Count).Distinct().Count() != 1)
                        throw new InvalidDataException("Conflicting quantities for the same Chest. Import its latest screenshot only.");
                // Only chest types that were read overwrite their box; any other box keeps
                // whatever text it already held.
                foreach (var result in scanned) _counts[result.Key].Text = result.Count.ToString(CultureInfo.InvariantCulture);
                _scanAt = captured;
                _status.Text = "Screenshot values ready for review. Check the quantities, then click Set baseline. Unread types remain unchanged." + (errors.Count == 0 ? "" : "\n" + string.Join("\n", errors));
            }
            catch (Exception exception) { _status.Text = "Import failed: " + exception.Message; }
            finally { scan.IsEnabled = true; }
        };
        edit.Children.Add(scan);
        var set = new Button { Content = "Set baseline", Padding = new Thickness(8, 3, 8, 3) };
        set.Click += (_, _) =>
        {
            if (_account.SelectedValue is not string id) { _status.Text = "Choose an account first."; return; }
            var values = new Dictionary<int, long>();
            // Empty boxes are skipped, so those chest types keep their existing stored baseline.
            foreach (var (key, box) in _counts)
                if (!string.IsNullOrWhiteSpace(box.Text))
                {
                    // NumberStyles.None rejects signs, separators and decimals, so "1,200" fails.
                    // One bad box aborts the whole click before anything is stored.
                    if (!long.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0)
                    {
                        _status.Text = "Enter whole non-negative Chest counts (without separators). Leave unchanged types empty.";
                        return;
                    }
                    values[key] = value;
                }
            if (values.Count == 0) { _status.Text = "Import screenshots or enter at least one Chest count."; return; }
            // The account's dictionary is created on its first baseline; later baselines replace
            // individual chest entries within it.
            if (!_configuration.ResourceChestBaselines.TryGetValue(id, out var account))
                _configuration.ResourceChestBaselines[id] = account = [];
            // Every chest set in one click shares the same timestamp, either the scan time or the
            // current time.
            foreach (var (key, value) in values) account[key] = new ResourceChestBaseline { Count = value, CapturedAtUtc = _scanAt ?? DateTimeOffset.UtcNow };
            foreach (var box in _counts.Values) box.Text = "";
            _scanAt = null;
            Save?.Invoke();
            // Redraws the table so the new baseline shows immediately.
            Render();
            _status.Text = "Baseline saved. Only later reports are added; repeated imports do not duplicate Chests.";
        };
        edit.Children.Add(set);
        root.Children.Add(edit);
        var boxes = new WrapPanel();
        foreach (var chest in ResourceChestCatalog.All)
        {
            var panel = new StackPanel
            {
                Width = 225, Margin = new Thickness(0, 3, 8, 4), ToolTip = chest.Contents
            };
            panel.Children.Add(new TextBlock { Text = chest.Name, TextWrapping = TextWrapping.Wrap });
            var box = new TextBox { Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
            _counts[chest.Key] = box;
            panel.Children.Add(box);
            boxes.Children.Add(panel);
        }
        root.Children.Add(boxes);
        root.Children.Add(_status);
        Content = root;
    }

    public void Update(AppConfiguration configuration, IReadOnlyList<BarbarianEntry> battles,
        IReadOnlyList<GatheringBonusEntry> bonuses, IReadOnlyList<OtherRewardReport>? reports = null, IReadOnlyList<FortReport>? forts = null)
    {
        _configuration = configuration; _battles = battles; _bonuses = bonuses; _reports = reports ?? []; _forts = forts ?? [];
        // Accounts without a RokId are left out, and for duplicate IDs only the first entry is
        // kept, matching what Render lists.
        var accounts = RewardImportAccounts.DisplayAccounts(configuration).Where(a => a.RokId.Length > 0)
            .DistinctBy(a => a.RokId).ToList();
        // ItemsSource is replaced only when the ID sequence actually differs. Replacing it can
        // raise SelectionChanged, which clears pending counts. The previous selection is restored
        // by ID, and if that ID is gone nothing is selected.
        if (_account.ItemsSource is not List<AccountSettings> old || !old.Select(a => a.RokId).SequenceEqual(accounts.Select(a => a.RokId)))
        {
            var selected = _account.SelectedValue;
            _account.ItemsSource = accounts;
            _account.SelectedValue = selected;
        }
        Render();
    }

    void Render()
    {
        _rows.Children.Clear();
        var labels = new List<string> { "Account" };
        labels.AddRange(ResourceChestCatalog.All.Select(d => d.Name));
        AddRow([.. labels], true);
        foreach (var account in RewardImportAccounts.DisplayAccounts(_configuration).Where(a => a.RokId.Length > 0).DistinctBy(a => a.RokId))
        {
            // Looks up baselines by trimmed RokId. If the account has none, every chest column
            // reads "Baseline needed".
            _configuration.ResourceChestBaselines.TryGetValue(account.RokId.Trim(), out var baselines);
            var values = new List<string> { account.AccountName };
            foreach (var chest in ResourceChestCatalog.All)
            {
                var baseline = baselines?.GetValueOrDefault(chest.Key);
                // The balance is computed as of now from the stored baseline plus the later
                // reports. It is formatted with en-US grouping, so 12345 shows as "12,345".
                values.Add(baseline is null ? "Baseline needed" :
                    ResourceChestBalance.Calculate(account.RokId.Trim(), chest.Key, baseline, _battles, _bonuses, DateTimeOffset.UtcNow, _reports, _forts).Current.ToString("N0", CultureInfo.GetCultureInfo("en-US")));
            }
            AddRow(values.ToArray(), false);
        }
    }

    void AddRow(string[] values, bool header)
    {
        // The header row gets a lighter background than the data rows.
        var grid = new Grid { Background = new SolidColorBrush(header ? Color.FromRgb(40, 47, 57) : Color.FromRgb(34, 38, 44)) };
        for (var i = 0; i < values.Length; i++)
        {
            // Default column definitions give every column an equal share of the row width.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var cell = new TextBlock { Text = values[i], Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
            // Column 0 holds the account name, and column i maps to catalog entry i - 1. This
            // relies on Render building cells in catalog order.
            if (i > 0)
            {
                var chest = ResourceChestCatalog.All[i - 1];
                cell.ToolTip = chest.Contents + (chest.ReportItemId.HasValue ? " · Automatic report tracking available." : " · Report item ID not yet verified; screenshot/manual stock only.");
            }
            Grid.SetColumn(cell, i); grid.Children.Add(cell);
        }
        _rows.Children.Add(grid);
    }
}
