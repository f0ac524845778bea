/*
 * Handles the equipment-set editor's menu and button actions. Catalog dialogs replace equipment
 * entries, armament slots, the formation or inscriptions in the active set, transfers copy or move
 * data between sets, and the alarm and daily-task dialogs pass their results to callbacks held in
 * fields. Most handlers find their target through the DataContext of the ContextMenu that is the
 * clicked MenuItem's Parent. After changing the model in place, they call
 * RefreshAfterImportedDataClear so the view shows the edit. Every dialog is modal and owned by the
 * window hosting this control.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

public partial class AccountNotesControl : UserControl
{
    private void OpenCatalog_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens with no slot and not in inscription mode. Cancelling, or getting no
        // formation back, leaves the set untouched; otherwise only the formation is replaced.
        var set = ViewModel!.ActiveEquipmentSet;
        var selection = new ArmamentCatalogSelectionWindow(set.Armaments, null, false)
        {
            Owner = Window.GetWindow(this)
        };
        if (selection.ShowDialog() != true || selection.Formation == null)
            return;

        set.Armaments.Formation = selection.Formation;
        RefreshAfterImportedDataClear();
    }

    /// <summary>March entries belonging to the set currently shown in the editor.</summary>
    private bool MatchesVisibleSet(MarchEntry m) =>
        m.SetKey == ViewModel!.ActiveEquipmentSet.Key;

    /// <summary>Attaches a context menu that opens the manual booking flow for this card.</summary>
    private void BookFromContext(FrameworkElement element, bool speedups)
    {
        // Copying to a local means the click handler books for the account present when the menu
        // was attached, even if _account is reassigned later.
        var account = _account;
        var menu = new ContextMenu();
        var item = new MenuItem { Header = "Manual bookings…" };
        menu.Items.Add(item);
        // Assigning the menu replaces any context menu the element already had.
        element.ContextMenu = menu;

        // The RokId is trimmed before use. After bookings, the callback marks structured data as
        // changed and recalculates reward balances.
        item.Click += (_, _) => new StockBookingWindow(_catalogConfiguration, account.RokId.Trim(), speedups,
            () => { ViewModel!.StructuredChanged(); ViewModel!.RefreshRewardBalances(); })
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void CopyOrMoveToSet(EquipmentSet source, EquipmentSet target, EquipmentTransferKind kind, string key, bool move)
    {
        // Only a copy onto an occupied target asks for confirmation, and any answer but Yes
        // aborts. A move, or a copy to an empty target, proceeds without a prompt.
        if (!move && EquipmentTransferService.IsOccupied(target, kind, key) &&
            ToolDialog.Show(Window.GetWindow(this),
                $"Replace the existing data in {target.Label}? The source remains unchanged.",
                "Copy equipment / armaments", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        EquipmentTransferService.Transfer(source, target, kind, move, key);
        RefreshAfterImportedDataClear();
        // The tabs are refreshed after the view, so they reflect the transferred data in both
        // sets.
        UpdateEquipmentTabs();
    }

    private void EditEquipment_Click(object sender, RoutedEventArgs e)
    {
        // The sender must be a MenuItem placed directly inside the ContextMenu; the casts assume
        // that layout.
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        var set = ViewModel!.ActiveEquipmentSet;
        if (menu.DataContext is EquipmentSlotRow row)
        {
            // The wishlist callback adds the item under the slot's entry key and refreshes the
            // view model as soon as the dialog invokes it, whatever the dialog's final result.
            var dialog = new EquipmentCatalogWindow(row.Entry.Key,
                KingdomEquipment.Stage(_catalogConfiguration, _account),
                data => { EquipmentWishlist.Add(_account, data, row.Entry.Key); ViewModel.Refresh(); ViewModel.StructuredChanged(); })
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true || dialog.Result == null)
                return;

            // The new entry takes over the old label and the old entry's index, so the slot keeps
            // its name and position, and the import time is stamped.
            dialog.Result.Label = row.Entry.Label;
            set.Entries[set.Entries.IndexOf(row.Entry)] = dialog.Result;
            set.LastEquipmentImportUtc = DateTimeOffset.UtcNow;
        }
        else if (menu.DataContext is ArmamentSlotRow armament)
        {
            var dialog = new ArmamentCatalogSelectionWindow(set.Armaments, armament.Slot, false)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true || dialog.Armament == null)
                return;

            // The chosen armament replaces the slot at the same index, keeping slot order.
            set.Armaments.Slots[set.Armaments.Slots.IndexOf(armament.Slot)] = dialog.Armament;
            set.Armaments.LastImportUtc = DateTimeOffset.UtcNow;
        }
        // This refresh also runs when the DataContext matched neither row type.
        RefreshAfterImportedDataClear();
    }

    private void UploadImage_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        // The attach handlers get the button as their sender, so a placement target other than a
        // Button ends the action.
        if (menu.PlacementTarget is not Button button)
            return;

        if (menu.DataContext is EquipmentSlotRow)
            AttachEquipmentSlotButton_Click(button, new RoutedEventArgs());
        else if (menu.DataContext is ArmamentSlotRow)
            AttachArmamentSlotButton_Click(button, new RoutedEventArgs());
    }

    private void SetInscriptionBonusType_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        if (menu.DataContext is not ArmamentInscription inscription)
            return;

        var noBonus = (MenuItem)sender;
        // The menu item's checked state becomes the inscription's NoBonus flag.
        inscription.NoBonus = noBonus.IsChecked;
        RefreshAfterImportedDataClear();
    }

    private void SetInscriptionBonusValue_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        if (menu.DataContext is not ArmamentInscription inscription)
            return;

        // The Tag supplies the stat in the same position where EditInscriptionBonus_Click passes
        // bonus.Stat, and null means no existing bonus is passed.
        EditInscriptionBonus(inscription, (string)((MenuItem)sender).Tag, null);
    }

    private void EditInscription_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        if (menu.DataContext is not ArmamentInscription inscription)
            return;

        var set = ViewModel!.ActiveEquipmentSet;
        // The owning slot is the first one in the active set whose inscriptions contain this
        // instance. If no slot has it, nothing changes.
        var slot = set.Armaments.Slots.FirstOrDefault(s => s.Inscriptions.Contains(inscription));
        if (slot == null)
            return;

        // The third argument is true only here, where the dialog's Inscription result is read
        // instead of Armament or Formation.
        var dialog = new ArmamentCatalogSelectionWindow(set.Armaments, slot, true)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true || dialog.Inscription == null)
            return;

        slot.Inscriptions[slot.Inscriptions.IndexOf(inscription)] = dialog.Inscription;
        RefreshAfterImportedDataClear();
    }

    private void EditInscriptionBonus_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        // The bonus menu's target sits two Parent levels below the inscription's ContextMenu, and
        // the pattern climbs there to get the owning inscription. Any other layout makes the
        // handler return.
        if (menu.DataContext is not InscriptionBonus bonus || menu.PlacementTarget is not FrameworkElement { Parent: FrameworkElement { Parent: ContextMenu { DataContext: ArmamentInscription inscription } } })
            return;

        EditInscriptionBonus(inscription, bonus.Stat, bonus);
    }

    private void DeleteInscriptionBonus_Click(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)((MenuItem)sender).Parent;
        // The inscription is found by the same two-level Parent walk as in
        // EditInscriptionBonus_Click.
        if (menu.DataContext is not InscriptionBonus bonus || menu.PlacementTarget is not FrameworkElement { Parent: FrameworkElement { Parent: ContextMenu { DataContext: ArmamentInscription inscription } } })
            return;

        inscription.Bonuses.Remove(bonus);
        RefreshAfterImportedDataClear();
    }

    private async void CreateAlarm_Click(object sender, RoutedEventArgs e)
    {
        var account = _account;
        var dialog = new AlarmCreationWindow(account) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
            return;

        if (dialog.IsManual)
        {
            // Manual alarms use the entered due time and reason directly, with no scan and no
            // confirmation message.
            _createAlarm(account, dialog.DueAtUtc, dialog.Reason);
            return;
        }

        try
        {
            DateTimeOffset dueAt;
            // A quick choice of, for example, 8 hours gives a due time 8 hours from now. The
            // unused screenshot selection is discarded.
            if (dialog.QuickAutoHours is int hours)
            {
                dueAt = DateTimeOffset.UtcNow.AddHours(hours);
                dialog.DiscardSelection();
            }
            else
            {
                // The selection is disposed when the else block ends. The scan runs on the thread
                // pool so the UI thread stays free.
                using var selection = dialog.CreateSelection();
                var returned = await Task.Run(() => TroopReturnTimeScanner.ScanLongest(selection.Paths));
                // Seconds are dropped and five minutes are added. A return time of 1 day 2:37:45
                // becomes 26:37 through TotalHours, so the delay is 26:42.
                var delay = new TimeSpan((int)returned.TotalHours, returned.Minutes, 0).Add(TimeSpan.FromMinutes(5));
                dueAt = DateTimeOffset.UtcNow.Add(delay);
            }

            _createAutomaticAlarm(account, dueAt);
            // The due time comes from UtcNow, so the message shows UTC time.
            ToolDialog.Show(Window.GetWindow(this),
                $"Alarm for {account.AccountName} set for {dueAt:dd.MM.yyyy HH:mm}.",
                "Account alarm", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures from the scan or the callback are shown as the innermost exception's
            // message instead of leaving this async void handler.
            ToolDialog.Show(Window.GetWindow(this), ex.GetBaseException().Message,
                "Account alarm", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void CreateDailyTasks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TaskCreationWindow(_account, false)
        {
            Owner = Window.GetWindow(this)
        };
        // A missing DailyRequest is treated the same as a cancelled dialog.
        if (dialog.ShowDialog() != true || dialog.DailyRequest == null)
            return;

        await _createDailyTasks(_account, dialog.DailyRequest);
    }
}
