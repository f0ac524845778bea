/*
 * Click handlers that import game screenshots into the account's equipment slots, City Hall buffs,
 * commander talent pairings and armament slots. Each handler lets the user pick images through
 * ScreenshotSelectionWindow, awaits a scanner, and writes the scanned values into the model
 * objects. It then sets DataContext to null and back to ViewModel, so bindings re-read objects
 * that were changed in place. Failures show the base exception's message, and finally blocks
 * re-enable the controls. Equipment and armament imports always await _screenshotImported
 * afterwards, buff imports only when something changed, and talent imports never.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

public partial class AccountNotesControl : UserControl
{
    private async void AttachEquipmentSlotButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string slot key is handled; any other sender is ignored.
        if (sender is not Button { Tag: string slotKey } button)
        {
            return;
        }
        var set = ViewModel.ActiveEquipmentSet;
        var entry = set.Entries.FirstOrDefault(x => x.Key == slotKey);
        if (entry is null)
        {
            return;
        }
        // The using declaration disposes this first selection when the method ends; later
        // selections are disposed in the inner finally.
        using var screenshot = ScreenshotSelectionWindow.Select(Window.GetWindow(this),
            $"Select the {entry.Label} equipment screenshot", false, allowQuestionAnchors: false);
        if (screenshot is null)
        {
            return;
        }
        try
        {
            button.IsEnabled = false;
            // Disabling the whole control blocks other imports while scans are awaited. The outer
            // finally re-enables it, including after the early returns inside the loop.
            IsEnabled = false;
            var paths = new List<string> { screenshot.Paths[0] };
            var extraSelections = new List<ScreenshotSelection>();
            bool expectContinuation = false;
            EquipmentScanResult scan;
            try
            {
                // Every scan, including each rescan, is given the whole list of collected paths,
                // not just the newest screenshot.
                scan = await EquipmentScreenshotScanner.ScanIsolatedAsync(paths, slotKey);
                // The scanner decides whether more content may follow. Yes adds another screenshot
                // and rescans. No stops and processes with expectContinuation set. Anything else
                // abandons the import.
                while (scan.RequiresContinuation)
                {
                    var choice = ToolDialog.Show(Window.GetWindow(this), $"""
{paths.Count} screenshot(s) collected. Text near the bottom may indicate more content, even when you have already reached the end.

Add another overlapping screenshot, or process the screenshots collected so far. Cancel leaves your saved equipment unchanged.
""", "Equipment screenshot import", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, new Dictionary<MessageBoxResult, string>
{
    [MessageBoxResult.Yes] = "Add screenshot",
    [MessageBoxResult.No] = "Process collected screenshots",
    [MessageBoxResult.Cancel] = "Cancel"
});
                    if (choice == MessageBoxResult.No)
                    {
                        expectContinuation = true;
                        break;
                    }
                    // Cancel, or closing the dialog, returns before any entry field is written, so
                    // the saved equipment stays as it was.
                    if (choice != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    // At eight paths the notice loops back to the same question without
                    // rescanning, so only No or Cancel can move on.
                    if (paths.Count >= 8)
                    {
                        ToolDialog.Show(Window.GetWindow(this), "Eight screenshots have been collected. Choose Process collected screenshots to finish, or Cancel.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.None);
                        continue;
                    }
                    var next = ScreenshotSelectionWindow.Select(Window.GetWindow(this),
                        $"Select the scrolled equipment screenshot (part {paths.Count + 1})", false, allowQuestionAnchors: false);
                    // Dismissing the picker abandons the whole import, and the extra selections
                    // are still disposed by the finally below.
                    if (next is null) return;
                    extraSelections.Add(next);
                    paths.Add(next.Paths[0]);
                    scan = await EquipmentScreenshotScanner.ScanIsolatedAsync(paths, slotKey);
                }
            }
            finally
            {
                // Runs whether the loop ends normally or returns early; the first selection is
                // owned by the using declaration instead.
                foreach (var extra in extraSelections) extra.Dispose();
            }
            // Validation runs before any field is written, so if it throws the entry keeps its old
            // values and the error dialog is shown.
            EquipmentScreenshotScanner.ValidateReplacement(entry, scan, expectContinuation);
            entry.Name = scan.Name;
            // Code is filled with the scanned name, the same value as Name.
            entry.Code = scan.Name;
            entry.ImagePngBase64 = scan.ImagePngBase64;
            entry.Attributes = scan.Attributes;
            entry.IconicAttributes = scan.IconicAttributes;
            entry.Details = scan.EquipmentDescription;
            entry.SpecialTalentType = scan.SpecialTalentType;
            entry.HasSpecialTalent = !string.IsNullOrWhiteSpace(scan.SpecialTalentType);
            // Takes the highest level among the iconic attributes. For example, levels 2 and 5
            // give "5", and no iconic attributes give an empty string.
            entry.IconicLevel = scan.IconicAttributes.Count == 0 ? "" : scan.IconicAttributes.Max(a => a.IconicLevel).ToString();
            entry.SetName = scan.SetName;
            entry.SetBonuses = scan.SetBonuses;
            entry.LastImportUtc = DateTimeOffset.UtcNow;
            set.LastEquipmentImportUtc = DateTimeOffset.UtcNow;
            ViewModel.ScreenshotImported();
            DataContext = null;
            DataContext = ViewModel;
            // Regenerates the slot list's item containers so the changed entry is redrawn.
            EquipmentSlots.Items.Refresh();
            await _screenshotImported(RokStatisticsScreenType.Equipment);
        }
        catch (Exception ex)
        {
            ToolDialog.Show(Window.GetWindow(this), ex.GetBaseException().Message, "Equipment screenshot import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            IsEnabled = true;
        }
    }

    private async void ImportBuffs_Click(object sender, RoutedEventArgs e)
    {
        // latestFirst is true here, unlike the other importers, and every selected path is passed
        // to the scanner.
        using var selection = ScreenshotSelectionWindow.Select(
            Window.GetWindow(this), "Select City Hall Economic or Military Buffs screenshots",
            latestFirst: true, allowQuestionAnchors: false);
        if (selection is null)
        {
            return;
        }
        try
        {
            ImportBuffsButton.IsEnabled = false;
            ImportBuffsButton.Content = "Reading…";
            BuffImportStatusText.Foreground = Brushes.LightGreen;
            BuffImportStatusText.Text = "";
            // The scanner is synchronous, so Task.Run keeps the UI thread responsive while it
            // reads the images.
            var modules = await Task.Run(() => BuffScreenshotScanner.Scan(selection.Paths));
            var summary = BuffImportService.Apply(_account, modules, DateTimeOffset.UtcNow);
            ViewModel.Refresh();
            DataContext = null;
            DataContext = ViewModel;
            BuffImportStatusText.Text = $"{summary.Updated} updated · {summary.HeadlinesAdded} headlines added · {summary.Rejected} incomplete";
            // An import that only rejected modules does not raise the imported notification.
            if (summary.Updated > 0 || summary.HeadlinesAdded > 0)
            {
                await _screenshotImported(RokStatisticsScreenType.Buffs);
            }
        }
        catch (Exception ex)
        {
            // Buff failures are reported in the status text in orange-red rather than in a dialog.
            BuffImportStatusText.Foreground = Brushes.OrangeRed;
            BuffImportStatusText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            ImportBuffsButton.Content = "Import buff screenshots…";
            ImportBuffsButton.IsEnabled = true;
        }
    }

    private async void AttachCommanderTalent_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must carry the talent row itself; its Pairing is the object that gets updated.
        if (sender is not Button { Tag: CommanderTalentSlotRow pairing } button)
        {
            return;
        }
        using var selection = ScreenshotSelectionWindow.Select(
            Window.GetWindow(this),
            "Select the complete commander talent-tree screenshot with Overview visible",
            latestFirst: false, allowQuestionAnchors: false);
        if (selection is null)
        {
            return;
        }
        try
        {
            button.IsEnabled = false;
            IsEnabled = false;
            var target = pairing.Pairing;
            // Only the first selected image is scanned.
            var overview = await CommanderScreenshotScanner.ScanTalentIsolatedAsync(selection.Paths[0]);
            // Replaces the previous overview outright; this handler does not call
            // _screenshotImported.
            target.PrimaryTalentOverview = overview;
            pairing.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
            ViewModel.ScreenshotImported();
            DataContext = null;
            DataContext = ViewModel;
        }
        catch (Exception ex)
        {
            ToolDialog.Show(Window.GetWindow(this), ex.GetBaseException().Message,
                "Commander talent import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
            button.IsEnabled = true;
        }
    }

    private async void AttachArmamentSlotButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string slotKey } button)
        {
            return;
        }
        var set = ViewModel.ActiveEquipmentSet.Armaments;
        // Slots are looked up by key in the active set's Armaments; an unknown key returns
        // silently.
        var slot = set.Slots.FirstOrDefault(x => x.Key == slotKey);
        if (slot is null)
        {
            return;
        }
        using var screenshot = ScreenshotSelectionWindow.Select(Window.GetWindow(this),
            $"Select the {slot.Label} armament screenshot", false, allowQuestionAnchors: false);
        if (screenshot is null)
        {
            return;
        }
        try
        {
            button.IsEnabled = false;
            IsEnabled = false;
            var scan = await ArmamentScreenshotScanner.ScanIsolatedAsync(screenshot.Paths[0], slotKey);
            // Reimport runs before slot.Name is overwritten, so it receives the slot still
            // carrying its previous name alongside the scanned name and inscriptions.
            slot.Inscriptions = InscriptionBonusService.Reimport(slot, scan.Name,
                scan.Inscriptions.Select(scanned => scanned.ToModel()));
            slot.Name = scan.Name;
            // Normalises the list to exactly three entries: extras are dropped and gaps are padded
            // with empty strings. For example, five scanned attributes keep the first three, and
            // one gives [a, "", ""].
            slot.Attributes = scan.Attributes.Take(3).ToList();
            while (slot.Attributes.Count < 3) slot.Attributes.Add("");
            slot.LastImportUtc = DateTimeOffset.UtcNow;
            // A blank scanned formation leaves the stored formation unchanged.
            if (!string.IsNullOrWhiteSpace(scan.Formation)) set.Formation = scan.Formation;
            set.LastImportUtc = DateTimeOffset.UtcNow;
            ViewModel.ScreenshotImported();
            DataContext = null;
            DataContext = ViewModel;
            await _screenshotImported(RokStatisticsScreenType.Armaments);
        }
        catch (Exception ex)
        {
            ToolDialog.Show(Window.GetWindow(this), ex.GetBaseException().Message, "Armament screenshot import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            IsEnabled = true;
        }
    }
}
