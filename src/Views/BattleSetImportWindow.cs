/*
 * A modal dialog for choosing an archived battle report and previewing what it would import,
 * either into one equipment set or, when a commander pairing is passed, into a whole march.
 * Preview reads the report JSON on a worker thread and hands it to BattleSetImporter or
 * BattleMarchImporter. It then stores the prepared result and enables Apply. A shared generation
 * counter and the Result and MarchResult properties tie the handlers together: any change to the
 * selection or options discards the prepared result. Apply can only close the dialog with a true
 * result after a preview has succeeded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Persistence;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
namespace RokAccountNotes.Views;

/// <summary>
/// The caller reads Result, and in march mode MarchResult, after the dialog closes with a true
/// result.
/// </summary>
public sealed class BattleSetImportWindow : Window {
    /// <summary>
    /// Holds the prepared import from the last successful preview, or null after any selection or
    /// option change. In march mode it is the march result's Loadout.
    /// </summary>
    public BattleSetPreview? Result { get; private set; }
    /// <summary>
    /// Set only in march mode, when a pairing was passed; otherwise it stays null.
    /// </summary>
    public BattleMarchPreview? MarchResult { get; private set; }
    public BattleSetImportWindow(GatheringStore store, AppConfiguration configuration, AccountSettings account, EquipmentSet target,
        CommanderPairing? pairing = null, string? marchLabel = null) {
        Title = "Import battle report · " + account.AccountName + " · " + target.Label;
        Width = 1380; Height = 860; MinWidth = 1060; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(23, 23, 23));
        Foreground = Brushes.WhiteSmoke;
        var root = new DockPanel();
        Content = root;
        var top = new StackPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var options = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(options);
        var equipment = new CheckBox { Content = "Equipment", IsChecked=true, Foreground = Brushes.WhiteSmoke, Margin=new Thickness(0,0,20,8) };
        var arms = new CheckBox { Content = "Formation + armaments + inscriptions", IsChecked=true, Foreground = Brushes.WhiteSmoke };
        options.Children.Add(equipment); options.Children.Add(arms);
        // In march mode the two checkboxes are hidden. Their values are still read in Preview but
        // never reach BattleMarchImporter.
        if (pairing is not null) {
            options.Visibility = Visibility.Collapsed;
            Title = "Select report · " + account.AccountName + " · " + marchLabel;
        }
        var info = new TextBlock { Text = "Select a report for " + target.Label + ". Supplied slots replace existing entries; absent slots remain unchanged.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightBlue };
        top.Children.Add(new ScrollViewer { Content = info, MaxHeight = 115, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0,10,0,0) };
        top.Children.Add(buttons);
        var cancel = Button("Cancel"); cancel.IsCancel = true;
        var preview = Button("Preview import");
        var apply = Button("Apply to " + target.Label);
        apply.IsEnabled = false;
        buttons.Children.Add(cancel); buttons.Children.Add(preview); buttons.Children.Add(apply);
        var reports = new BattleReportsControl(store, configuration);
        // Lists only reports for this account's trimmed RokId, the same id later passed to
        // BattleSetImporter.
        reports.RestrictToAccount(account.RokId.Trim());
        root.Children.Add(reports);
        if (pairing is not null) {
            reports.ShowRecentReports();
            apply.Content = "Apply to " + marchLabel;
            info.Text = "Select a report for " + marchLabel + ". Initially showing the last 48 hours, newest first. " +
                "Change the date filters or Reset to include older reports. Commanders, skill levels, equipment and armaments will be assigned together.";
        }
        // Each change bumps this counter so that a preview still awaiting its file read can tell
        // its result is stale and drop it.
        int generation = 0;
        reports.ReportSelectionChanged += ()=> { generation++; Result=null; MarchResult=null; apply.IsEnabled=false; };
        equipment.Checked += (_,_)=> { generation++; Result=null; MarchResult=null; apply.IsEnabled=false; };
        equipment.Unchecked += (_,_)=> { generation++; Result=null; MarchResult=null; apply.IsEnabled=false; };
        arms.Checked += (_,_)=> { generation++; Result=null; MarchResult=null; apply.IsEnabled=false; };
        arms.Unchecked += (_,_)=> { generation++; Result=null; MarchResult=null; apply.IsEnabled=false; };
        // Clears the old result before starting, so Apply stays disabled while the read runs and
        // if it fails.
        preview.Click += async (_,_) => {
            generation++; Result=null; MarchResult=null; apply.IsEnabled=false;
            // The report and counter value are captured before the await, so later UI changes
            // can't alter which report this request prepares.
            int request=generation; var selected=reports.SelectedReport;
            if (selected is null) { info.Text="Select an archived report first."; return; }
            bool includeEquipment=equipment.IsChecked==true, includeArms=arms.IsChecked==true;
            preview.IsEnabled=false;
            try {
                // The file read runs off the UI thread, while the code after the await resumes on
                // it and may touch controls. If the selection or options changed in the meantime,
                // the counter no longer matches and this result is discarded silently.
                var json=await Task.Run(()=>store.ReadBattleJson(selected.Receiver, selected.ReportId, selected.Revision));
                if (request!=generation) return;
                if (json is null) throw new InvalidDataException("Report not found.");
                if (pairing is not null) {
                    // Commanders, skills and loadout are prepared together. Their errors, like a
                    // missing report, land in the catch block and show as the info text.
                    MarchResult=BattleMarchImporter.Prepare(account, pairing, configuration, selected, json);
                    Result=MarchResult.Loadout;
                } else Result = BattleSetImporter.Prepare(target, account.RokId.Trim(), selected, json, includeEquipment, includeArms, false);
                // Uses the set's last equipment import time, falling back to its armaments import
                // time. The warning is added only when both that time and the report time exist.
                bool predatesPreviousImport=(target.LastEquipmentImportUtc ?? target.Armaments.LastImportUtc) is {} previous && selected.ReportTime is {} battleTime && battleTime/1000d<previous.ToUnixTimeMilliseconds();
                info.Text = $"Ready for {target.Label}: {Result.EquipmentCount} equipment items, {Result.ArmamentCount} armaments. Existing supplied slots will be replaced. Undo will be available.\n" +
                    (predatesPreviousImport ? "This report predates the last import into this set.\n" : "") + string.Join("\n", Result.Warnings);
                // In march mode the commander and skill summary is put ahead of the counts and
                // warnings.
                if (MarchResult is not null) info.Text = $"{marchLabel}: {MarchResult.Pairing.PrimaryCommander} {MarchResult.Pairing.PrimarySkills} / " +
                    $"{MarchResult.Pairing.SecondaryCommander} {MarchResult.Pairing.SecondarySkills}\n{info.Text}";
                apply.IsEnabled=true;
            } catch (Exception ex) { Result=null; MarchResult=null; info.Text=ex.Message; }
            finally { preview.IsEnabled=true; }
        };
        // Setting DialogResult closes the dialog, which ShowDialog then returns; the null check
        // leaves it open if no preview has succeeded.
        apply.Click += (_,_) => { if (Result is not null) DialogResult = true; };
    }
    /// <summary>
    /// Builds every button here with the same padding, spacing and colours.
    /// </summary>
    static Button Button(string label) => new() { Content=label, Padding=new Thickness(15,7,15,7), Margin=new Thickness(5,0,0,0),
        Background=System.Windows.Media.Brushes.SteelBlue, Foreground=System.Windows.Media.Brushes.White };
}
