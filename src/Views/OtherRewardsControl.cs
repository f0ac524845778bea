/*
 * Lists reward items that were not recognised, with one card per group returned by
 * RewardLearningIssues.Groups. Each card shows summed totals, the newest occurrence and one line
 * per report, and has buttons to copy a full text dump or delete the group's entries. Update
 * clears and rebuilds every row from its arguments. A Delete click removes the entries, calls the
 * optional Save callback and then reruns Update with the same captured arguments, so the list
 * redraws without the deleted group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using MediaBrushes = System.Windows.Media.Brushes;
using NumberFormat = System.Globalization.CultureInfo;

namespace RokAccountNotes.Views;

public sealed class OtherRewardsControl : UserControl
{
    public Action? Save { get; set; }
    private readonly StackPanel _rows = new();
    private readonly TextBlock _status = new() { Foreground = MediaBrushes.White };

    public OtherRewardsControl()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Learning Issues",
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(101, 204, 170)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(_status);
        panel.Children.Add(_rows);
        Content = panel;
    }

    public void Update(AppConfiguration configuration,
        IReadOnlyList<OtherRewardReport> reports,
        IReadOnlyList<BarbarianEntry> battles,
        IReadOnlyList<GatheringEntry>? gathering = null)
    {
        // Maps each trimmed, non-empty RokId to its account name. When several display accounts
        // share an id, DistinctBy keeps the first, so ToDictionary never sees a duplicate key.
        var accounts = RewardImportAccounts.DisplayAccounts(configuration)
            .Where(a => a.RokId.Trim().Length > 0)
            .DistinctBy(a => a.RokId.Trim())
            .ToDictionary(a => a.RokId.Trim(), a => a.AccountName);
        var groups = RewardLearningIssues.Groups(configuration, reports);
        _status.Text = groups.Count == 0
            ? "No unknown reward items."
            : $"{groups.Count:N0} unknown reward items";

        _rows.Children.Clear();
        foreach (var group in groups)
        {
            // Newest scan first, with ties broken by ordinal report id, so entries[0] is the same
            // occurrence every time for equal scan times.
            var entries = group
                .OrderByDescending(x => x.Report.LastScannedAtUtc)
                .ThenBy(x => x.Report.ReportId, StringComparer.Ordinal)
                .ToList();
            var latest = entries[0];
            // Amounts are summed as decimal and formatted with en-US grouping regardless of the
            // user's culture: amounts 1200 and 350 give "1,550".
            string totalQuantity = entries.Sum(x => (decimal)x.Item.Amount)
                .ToString("N0", NumberFormat.GetCultureInfo("en-US"));
            // Counts reports, not entries. An item found in two attachments of the same report on
            // the same receiver counts once, so three entries from two reports give 2.
            int occurrenceCount = entries.Select(x => (x.Report.Receiver, x.Report.ReportId)).Distinct().Count();
            string title = "Unknown item " + group.Key;
            string latestDetails = $"Latest scan: {RewardLearningIssues.ScanTime(latest.Report)}\n" +
                $"Account: {accounts[latest.Report.Receiver]} ({latest.Report.Receiver})\n" +
                $"Report ID: {latest.Report.ReportId}\n" +
                $"Report: {latest.Report.Title} ({latest.Report.MailType})\n" +
                $"Latest occurrence quantity: {latest.Item.Amount:N0}";
            string totals = $"Total quantity: {totalQuantity} · Reports: {occurrenceCount:N0}";
            // Clipboard text for the Copy button. Unlike the card, it adds each entry's attachment
            // id, its claimed or pending state and the item code with its raw amount.
            string details = $"{title}\n{latestDetails}\n{totals}\n\n" + string.Join("\n", entries.Select(x =>
                $"{accounts[x.Report.Receiver]} ({x.Report.Receiver}) · Scan: {RewardLearningIssues.ScanTime(x.Report)} · " +
                $"{x.Report.Title} · Report {x.Report.ReportId} · Attachment {x.Attachment.Id} · " +
                $"{(x.Attachment.Claimed ? "Claimed" : "Pending")} · Item {x.Item.Code} × {x.Item.Amount}"));
            var stack = new StackPanel();
            var header = new DockPanel();
            var delete = new Button
            {
                Content = "Delete",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Remove these learning entries. Reward reports and balances are kept."
            };
            // The handler captures this group's entries and the original arguments, and it relies
            // on Update rebuilding from the changed configuration, which removes this card.
            delete.Click += (_, _) =>
            {
                RewardLearningIssues.Delete(configuration, entries);
                Save?.Invoke();
                Update(configuration, reports, battles, gathering);
            };
            // Controls docked right are laid out right to left in the order they are added, so
            // Delete sits at the far right with Copy beside it. The title, added last, fills the
            // remaining width.
            DockPanel.SetDock(delete, Dock.Right);
            header.Children.Add(delete);

            var copy = new Button { Content = "Copy details", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
            copy.Click += (_, _) =>
            {
                System.Windows.Clipboard.SetText(details);
                _status.Text = "Item " + group.Key + " details copied.";
            };
            DockPanel.SetDock(copy, Dock.Right);
            header.Children.Add(copy);
            header.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = MediaBrushes.Goldenrod,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold
            });
            stack.Children.Add(header);
            stack.Children.Add(new TextBlock
            {
                Text = totals,
                Foreground = MediaBrushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 8)
            });
            stack.Children.Add(new TextBlock
            {
                Text = latestDetails,
                Foreground = MediaBrushes.White,
                TextWrapping = TextWrapping.Wrap
            });
            // Groups entries by receiver and report, so a report with several matching attachments
            // gives one line whose quantity is their sum, with scan time and account taken from
            // its first entry.
            string longStay = string.Join("\n",
                entries.GroupBy(x => (x.Report.Receiver, x.Report.ReportId))
                    .Select(report =>
                    {
                        var first = report.First();
                        return $"Scan: {RewardLearningIssues.ScanTime(first.Report)} · {accounts[first.Report.Receiver]} · " +
                            $"Report ID: {first.Report.ReportId} · Quantity: {report.Sum(x => (decimal)x.Item.Amount):N0}";
                    }));
            stack.Children.Add(new TextBlock
            {
                Text = "Reports since 14.09.2026 (UTC)\n" + longStay,
                Foreground = MediaBrushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
            _rows.Children.Add(new Border
            {
                Child = stack,
                Padding = new Thickness(14),
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 38, 44)),
                CornerRadius = new CornerRadius(5)
            });
        }
    }
}
