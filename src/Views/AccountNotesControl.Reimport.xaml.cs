/*
 * Button handlers that re-import account statistics and troop data from screenshots the user
 * picks. Each handler disables its button while it works, shows modal previews, and writes data to
 * the account only after the user accepts. They then await _screenshotImported with the imported
 * screen type. Any exception is reported in an error dialog with the base exception's message, and
 * the button is re-enabled in finally.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views
{
    public partial class AccountNotesControl : UserControl
    {
        private async void ReimportScreenshot_OnClick(object sender, RoutedEventArgs e)
        {
            // The sender is kept as a Button so that the same button can be re-enabled in finally.
            if (sender is not Button button) return;
            using var selection = ScreenshotSelectionWindow.Select(
                Window.GetWindow(this),
                "Select ROK Resources and Speedups screenshots",
                true, false, true);
            if (selection is null) return;
            button.IsEnabled = false;
            try
            {
                // Scanning runs off the UI thread; the await returns to it before any dialog
                // opens.
                var results = await Task.Run(() => selection.Paths.Select(RokStatisticsScreenshotService.Scan).ToList());
                // Keeps the last result per screen type. Selecting Resources, Speedups, Resources
                // gives two results, and the second Resources scan wins.
                var latest = results.GroupBy(r => r.ScreenType).Select(g => g.Last()).ToList();
                foreach (var result in latest.Where(r => r.ScreenType != RokStatisticsScreenType.Unknown))
                {
                    var preview = new ScreenshotImportPreviewWindow(result, _account.AccountName);
                    preview.Owner = Window.GetWindow(this);
                    // Declining any preview stops the whole import before anything is applied;
                    // finally still re-enables the button.
                    if (preview.ShowDialog() != true) return;
                }
                foreach (var result in latest) { ApplyScreenshotResult(result); await _screenshotImported(result.ScreenType); }
            }
            catch (Exception exception) { ToolDialog.Show(Window.GetWindow(this), exception.GetBaseException().Message, "Screenshot import failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { button.IsEnabled = true; }
        }

        private async void ImportTroops_OnClick(object sender, RoutedEventArgs e)
        {
            using var selection = ScreenshotSelectionWindow.Select(Window.GetWindow(this), "Select the complete ROK Troop Details screenshot", false, true);
            if (selection is null) return;
            ImportTroopsButton.IsEnabled = false;
            ImportTroopsButton.Content = selection.IsManual ? "Editing…" : "Processing…";
            try
            {
                // A manual selection edits the current troop data instead of scanning the first
                // path.
                var result = selection.IsManual
                    ? CurrentTroopResult()
                    : await TroopScreenshotScanner.ScanIsolatedAsync(selection.Paths[0]);
                var preview = new TroopImportPreviewWindow(result, _account.AccountName, selection.IsManual);
                preview.Owner = Window.GetWindow(this);
                if (preview.ShowDialog() != true) return;
                _account.Troops.TotalUnits = result.TotalUnits;
                _account.Troops.TroopPower = result.TroopPower;
                // Copies each unit row into a new array.
                _account.Troops.Units = result.Units.Select(u => u.ToArray()).ToArray();
                // Asks the result for tier images at indices 0 to 3.
                _account.Troops.HighestTierImages = Enumerable.Range(0, 4).Select(result.HighestTierImage).ToArray();
                _account.Troops.LastImportUtc = DateTimeOffset.UtcNow;
                ViewModel.ScreenshotImported();
                // Clearing and then resetting DataContext makes every binding re-read the changed
                // account.
                DataContext = null;
                DataContext = ViewModel;
                await _screenshotImported(RokStatisticsScreenType.Troops);
            }
            catch (Exception exception) { ToolDialog.Show(Window.GetWindow(this), exception.GetBaseException().Message, "Troop screenshot import failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ImportTroopsButton.Content = "Import troop screenshot…"; ImportTroopsButton.IsEnabled = true; }
        }
    }
}
