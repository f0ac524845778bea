/*
 * Event handlers for the account notes control's pages. They build context menus when they open,
 * import troop screenshots, complete and create tasks, clear imported equipment and armament data,
 * and adapt the layout and section state. Most handlers change the account (`_account`) or
 * `ViewModel.ActiveEquipmentSet`. They then call a view-model refresh (`StructuredChanged`,
 * `ScreenshotImported`, `Refresh`, `SyncTasks`) or `RefreshAfterImportedDataClear` so the view
 * shows the change. Dialogs are owned by the control's window, and their results are applied only
 * when `ShowDialog` returns true with a non-null result.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using WpfMessageBox = System.Windows.MessageBox;

namespace RokAccountNotes.Views;

public partial class AccountNotesControl : UserControl
{
    /// <summary>
    /// Rebuilds the inscription menu on every open from the inscription in its `DataContext`. The
    /// items are: a catalog picker, an "Add" submenu with one entry per stat in
    /// `InscriptionBonusService.Stats`, a No Bonus toggle, and then one entry per existing bonus
    /// with Edit and Remove. The menu does nothing unless it is bound to an `ArmamentInscription`.
    /// </summary>
    private void InscriptionBonusMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu
            || menu.DataContext is not ArmamentInscription inscription)
        {
            return;
        }

        // Clearing first keeps items from earlier openings from piling up. Each lambda below
        // captures the current inscription and bonus list.
        menu.Items.Clear();
        var selectEntry = new MenuItem { Header = "Select from catalog…" };
        menu.Items.Add(selectEntry);
        selectEntry.Click += (_, _) =>
        {
            var window = new InscriptionBonusCatalogWindow(inscription.Name, _catalogConfiguration) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true && window.Result is not null)
            {
                // Adding a bonus always clears `NoBonus`, matching the No Bonus item, which is
                // enabled only while the bonus list is empty.
                inscription.NoBonus = false;
                // `ToBonus` receives the current count plus one, so with two existing bonuses it
                // is given 3.
                inscription.Bonuses.Add(window.Result.ToBonus(inscription.Bonuses.Count + 1));
                RefreshAfterImportedDataClear();
            }
        };

        var parent = new MenuItem { Header = "Add inscription Bonus" };
        foreach (var stat in InscriptionBonusService.Stats)
        {
            var item = new MenuItem { Header = stat };
            // A `foreach` variable is fresh on each iteration, so each item's lambda opens the
            // dialog for its own stat. Passing `null` as the previous bonus makes the edit an
            // addition.
            item.Click += (_, _) => EditInscriptionBonus(inscription, stat, null);
            parent.Items.Add(item);
        }

        menu.Items.Add(parent);
        // The checked state mirrors `inscription.NoBonus`. The item is disabled, and its tooltip
        // changes, whenever at least one bonus exists.
        var noBonus = new MenuItem { Header = "No Bonus", IsCheckable = true, IsChecked = inscription.NoBonus, IsEnabled = inscription.Bonuses.Count == 0, ToolTip = inscription.Bonuses.Count == 0 ? "Confirm that this inscription needs no additional bonus. Click again to undo." : "Remove the existing bonus entries before marking No Bonus." };
        noBonus.Click += (_, _) =>
        {
            // The checkable item has already toggled `IsChecked` when `Click` fires, so the new
            // state is passed on. The view refreshes only when `ApplyNoBonus` reports a change.
            if (ArmamentInscriptionValidator.ApplyNoBonus(inscription, noBonus.IsChecked))
                RefreshAfterImportedDataClear();
        };
        menu.Items.Add(noBonus);
        foreach (var bonus in inscription.Bonuses)
        {
            var parentItem = new MenuItem
            {
                Header = $"{bonus.Stat} {bonus.Value:+0.##;-0.##;0}%{(bonus.IsUnconditional ? "" : " (conditional)")}"
            };
            var edit = new MenuItem { Header = "Edit" };
            edit.Click += (_, _) => EditInscriptionBonus(inscription, bonus.Stat, bonus);
            var remove = new MenuItem { Header = "Remove" };
            remove.Click += (_, _) =>
            {
                // Removes the captured bonus object itself, not an entry matched by stat.
                inscription.Bonuses.Remove(bonus);
                RefreshAfterImportedDataClear();
            };
            parentItem.Items.Add(edit);
            parentItem.Items.Add(remove);
            menu.Items.Add(parentItem);
        }
    }

    /// <summary>
    /// Opens the bonus dialog for one stat. With `previous` null the result is appended. Otherwise
    /// the result replaces `previous` at its index, so its position in the list is kept. A
    /// cancelled dialog or a null result leaves the inscription untouched.
    /// </summary>
    private void EditInscriptionBonus(ArmamentInscription inscription, string stat, InscriptionBonus? previous)
    {
        var configuration = _catalogConfiguration;
        var dialog = new InscriptionBonusDialog(inscription.Name, stat, previous, configuration) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is null)
        {
            return;
        }

        inscription.NoBonus = false;
        if (previous is null)
        {
            inscription.Bonuses.Add(dialog.Result);
        }
        else
        {
            inscription.Bonuses[inscription.Bonuses.IndexOf(previous)] = dialog.Result;
        }

        RefreshAfterImportedDataClear();
    }
    /// <summary>
    /// Rebuilds the formation menu on each open. The catalog picker sits first, and the entries
    /// from `AddTransferMenus` for the active equipment set follow it.
    /// </summary>
    private void FormationTransferMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        menu.Items.Clear();
        var selectTransfer = new MenuItem { Header = "Select from catalog…" };
        menu.Items.Add(selectTransfer);
        selectTransfer.Click += (_, _) =>
        {
            var window = new FormationSkillCatalogWindow(ViewModel.ActiveEquipmentSet.Armaments.Formation, _catalogConfiguration) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true && window.Result is not null)
            {
                // The catalog result replaces the whole formation skill list, not a merge. The
                // import time is stamped with it.
                ViewModel.ActiveEquipmentSet.Armaments.FormationSkills = window.Result.ToList();
                ViewModel.ActiveEquipmentSet.Armaments.LastImportUtc = DateTimeOffset.UtcNow;
                RefreshAfterImportedDataClear();
            }
        };
        AddTransferMenus(menu, ViewModel.ActiveEquipmentSet, EquipmentTransferKind.Formation, null);
    }
    /// <summary>
    /// Below 500 pixels of width the ring panel collapses to one column. Column 0 becomes
    /// star-sized, column 1 gets zero width, and the totals move to row 2, column 0. From 500 up,
    /// column 0 is a fixed 230 and the totals sit beside the rings in row 1, column 1. For example,
    /// a width of 480 is compact.
    /// </summary>
    private void ArmamentRingPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Grid panel || ArmamentTotals is null)
        {
            return;
        }

        var compact = e.NewSize.Width < 500;
        panel.ColumnDefinitions[0].Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(230);
        panel.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetRow(ArmamentTotals, compact ? 2 : 1);
        Grid.SetColumn(ArmamentTotals, compact ? 0 : 1);
    }

    /// <summary>
    /// Changes the view model's selection, then updates the tabs so they show the newly selected
    /// set.
    /// </summary>
    public void SelectEquipmentSet(string key)
    {
        ViewModel.SelectEquipmentSet(key);
        UpdateEquipmentTabs();
    }

    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` bubbles up from nested selectors, so only events raised by `Sections`
        // itself are handled. A cleared selection (index -1) is ignored as well.
        if (ReferenceEquals(e.Source, Sections) && Sections.SelectedIndex >= 0)
        {
            if (Sections.SelectedIndex == 0)
            {
                // Index 0 is the march overview page, which is refreshed each time it is shown.
                // The to-do and resources tabs are matched by reference, not by index.
                MarchOverview.Refresh();
            }
            if (ReferenceEquals(Sections.SelectedItem, FutureTodosTab))
            {
                ViewModel.RefreshDataHints();
            }
            if (ReferenceEquals(Sections.SelectedItem, ResourcesTab))
            {
                ViewModel.RefreshRewardBalances();
            }

            SectionChanged?.Invoke(SelectedSectionIndex);
        }
    }

    /// <summary>
    /// Refreshes the view model, then applies the font and colours from the settings. `ParseBrush`
    /// gets WhiteSmoke as the text fallback and an RGB 32,32,32 gray as the body fallback. The
    /// equipment tabs are updated last.
    /// </summary>
    public void ApplySettings(GeneralSettings general)
    {
        ViewModel.Refresh();
        FontFamily = new FontFamily(general.FontFamily);
        FontSize = general.FontSize;
        Foreground = ParseBrush(general.TextColor, Brushes.WhiteSmoke);
        Background = ParseBrush(general.BodyColor, new SolidColorBrush(Color.FromRgb(32, 32, 32)));
        UpdateEquipmentTabs();
    }

    private void StructuredText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Commander boxes tagged Primary or Secondary return here. For them, none of the
        // timestamp, `StructuredChanged` or tab update below runs.
        if (sender is TextBox box
            && box.Tag is string tag
            && tag is "Primary" or "Secondary")
        {
            return;
        }

        // Programmatic text changes also fire TextChanged; only keyboard editing
        // refreshes the pairing's timestamp.
        if (IsLoaded && sender is TextBox textBox && textBox.IsKeyboardFocusWithin
            && textBox.DataContext is CommanderPairingRow pairing)
        {
            pairing.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
        }

        // Every other structured edit marks the data changed and updates the equipment tabs.
        ViewModel.StructuredChanged();
        UpdateEquipmentTabs();
    }

    /// <summary>
    /// Resource text edits notify the view model on every change.
    /// </summary>
    private void ResourceText_TextChanged(object sender, TextChangedEventArgs e)
    {
        ViewModel.ResourcesChanged();
    }

    /// <summary>
    /// Raised by the compact tasks button. What happens next is up to the subscribers.
    /// </summary>
    public event Action? CompactTasksRequested;

    private void CompactTasks_Click(object sender, RoutedEventArgs e)
    {
        CompactTasksRequested?.Invoke();
    }

    /// <summary>Completes a task from the compact task card.</summary>
    public void CompleteCompactTask(string taskId, bool completed)
    {
        // Tasks are matched by the string form of their `Id`. An unknown id does nothing.
        var task = ViewModel.Tasks.FirstOrDefault(item => item.Id.ToString() == taskId);
        if (task is null)
        {
            return;
        }

        task.IsCompleted = completed;
        // A throwaway `CheckBox` carrying the task lets `Task_Click` run the same completion path
        // as a real click, including its rollback on failure.
        var source = new CheckBox { DataContext = task, IsChecked = completed };
        Task_Click(source, new RoutedEventArgs());
    }
    private void Task_Click(object sender, RoutedEventArgs e)
    {
        // Expects a `CheckBox` bound to a `NoteTask`. By the time this runs, the box's binding has
        // already set `task.IsCompleted`, and that value is passed to `SetCompletion` with the
        // current UTC time.
        if (sender is not CheckBox { DataContext: NoteTask task } checkbox)
        {
            return;
        }

        try
        {
            AccountTaskCompletion.SetCompletion(_catalogConfiguration, _account, task, task.IsCompleted, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OverflowException)
        {
            // On failure both the model and the box are set to unchecked and the message is shown.
            // Returning skips the sync and refresh below.
            task.IsCompleted = false;
            checkbox.IsChecked = false;
            ToolDialog.Show(Window.GetWindow(this), ex.Message, "Complete task");
            return;
        }

        // After a completion succeeds, the task list is synced before the full refresh.
        ViewModel.SyncTasks();
        ViewModel.Refresh();
    }

    private void TaskText_LostFocus(object sender, RoutedEventArgs e)
    {
        // Task text is synced when the box loses focus rather than on each keystroke.
        ViewModel.SyncTasks();
    }

    private void DataHint_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AccountDataHint hint })
        {
            return;
        }

        // `hint.Section` is one-based, so a section of 3 selects index 2.
        SelectSection(hint.Section - 1);
        if (hint.BuffCategory is not null)
        {
            // An Economic category selects buff tab 0, and any other category selects tab 1.
            BuffCategoryTabs.SelectedIndex = hint.BuffCategory == BuffCategory.Economic ? 0 : 1;
        }

        if (hint.EquipmentSetKey is not null)
        {
            SelectEquipmentSet(hint.EquipmentSetKey);
        }
    }

    private void FutureTask_Click(object sender, RoutedEventArgs e)
    {
        // Checking a future task removes it from the list. Unchecking, or a sender that does not
        // match, only syncs the tasks.
        if (sender is CheckBox { DataContext: NoteTask task } && task.IsCompleted)
        {
            ViewModel.RemoveTask(true, task);
        }
        else
        {
            ViewModel.SyncTasks();
        }
    }
    private void EquipmentCheck_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.StructuredChanged();
    }

    private void MaterialCheck_Click(object sender, RoutedEventArgs e)
    {
        // Stamps the materials update time before refreshing, so the refreshed view sees the new
        // timestamp.
        _account.Materials.LastUpdatedUtc = DateTimeOffset.UtcNow;
        ViewModel.Refresh();
        ViewModel.StructuredChanged();
    }

    private void MaterialCalculator_Click(object sender, RoutedEventArgs e)
    {
        // The calculator receives `ApplyMaterialCalculatorResult` as its callback and runs
        // modally.
        var window = new MaterialCalculatorWindow(_account, ApplyMaterialCalculatorResult)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        ViewModel.Refresh();
        // Setting `DataContext` to null and back to the same view model makes every binding in the
        // control read its value again.
        DataContext = null;
        DataContext = ViewModel;
    }

    private void ApplyMaterialCalculatorResult()
    {
        ViewModel.StructuredChanged();
    }

    private void ExternalLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // `UseShellExecute` must be true for a URL to open in the system's default handler.
        // Marking the event handled stops the hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BuffValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only buff module and buff source value boxes are reformatted. Others are left as typed.
        if (sender is not TextBox box
            || box.DataContext is not BuffModule and not BuffSourceValue)
        {
            return;
        }

        var formatted = BuffImportService.FormatManualValue(box.Text);
        // When formatting changes nothing, no update or change notification is raised.
        if (formatted == box.Text)
        {
            return;
        }

        box.SetCurrentValue(TextBox.TextProperty, formatted);
        // SetCurrentValue keeps the binding, and the explicit UpdateSource pushes the formatted
        // text to the model, which each keystroke has already given the unformatted text.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        ViewModel.StructuredChanged();
    }
    /// <summary>
    /// A right-click on a buff border opens that border's own context menu, placed at the border.
    /// Marking the event handled stops any further handling of the click.
    /// </summary>
    private void Buff_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { ContextMenu: { } menu } border)
        {
            return;
        }

        e.Handled = true;
        menu.PlacementTarget = border;
        menu.IsOpen = true;
    }

    private void BuffDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { CommandParameter: BuffModule module })
        {
            return;
        }

        // The `||` tries Military only when the module was not in Economic. A module found in
        // neither list changes nothing and shows no status.
        var removed = _account.Buffs.Economic.Remove(module) || _account.Buffs.Military.Remove(module);
        if (!removed)
        {
            return;
        }

        ViewModel.ScreenshotImported();
        BuffImportStatusText.Foreground = Brushes.LightGreen;
        BuffImportStatusText.Text = "Deleted buff: " + module.Name;
    }

    /// <summary>
    /// A null path means the picker was cancelled. Known layouts are parsed directly. Unknown
    /// layouts first show a dialog seeded with the current troop values, then parse on a thread
    /// pool thread. A preview request opens the results window without changing the account.
    /// Because the method is `async void`, every failure is caught and reported in the status line.
    /// </summary>
    private async void ImportTroops_Click(object sender, RoutedEventArgs e)
    {
        var path = ScreenshotDirectory.PickImage("Troops");
        if (path is null)
        {
            return;
        }

        SetImportStatus("Reading troops screenshot...", false);
        try
        {
            TroopScanResult result;
            if (TroopImportService.IsKnown(path))
            {
                result = TroopImportService.Parse(path);
            }
            else
            {
                var choice = await TroopScanUnknownLayoutDialog.ShowAsync(path, CurrentTroopResult());
                if (!choice.Completed)
                {
                    SetImportStatus("Troops import cancelled.", true);
                    return;
                }

                result = await Task.Run(() => TroopImportService.ParseUnknownLayout(path));
                // Compares against `DebugArtifactRequest.Run` by reference, so only that exact
                // instance opens the preview.
                if (ReferenceEquals(choice.PreviewRequest, DebugArtifactRequest.Run))
                {
                    new TroopScanResultsWindow(result, path).Show();
                    SetImportStatus("Troops preview opened.", false);
                    return;
                }
            }

            // The roster is replaced as a whole. `ToArray` builds new arrays, so the account does
            // not share arrays with the scan result.
            _account.Troops = new TroopRoster
            {
                TotalUnits = result.TotalUnits,
                TroopPower = result.TroopPower,
                HighestTierImages = result.HighestTierImages.ToArray(),
                Units = result.Units.Select(tier => tier.ToArray()).ToArray()
            };
            ViewModel.ScreenshotImported();
            SetImportStatus("Troops imported.", false);
        }
        catch (Exception ex)
        {
            SetImportStatus("Troops import failed: " + Summarize(ex), true);
        }
    }

    private void TroopScanHelp_Click(object sender, RoutedEventArgs e)
    {
        new TroopScanHelpWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void BuffScanHelp_Click(object sender, RoutedEventArgs e)
    {
        new BuffScanHelpWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void PairingsScanHelp_Click(object sender, RoutedEventArgs e)
    {
        new PairingsScanHelpWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void EquipmentCatalog_Click(object sender, RoutedEventArgs e)
    {
        new EquipmentCatalogWindow { Owner = Window.GetWindow(this) }.Show();
    }

    private void EquipmentScanHelp_Click(object sender, RoutedEventArgs e)
    {
        new EquipmentScanHelpWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Builds a fixed grid of 5 tiers by 4 types from the saved roster and fills any missing entry
    /// with 0. If the roster holds only 3 tiers, tiers 3 and 4 are all zeros. A tier with 2 entries
    /// gets zeros for types 2 and 3.
    /// </summary>
    private TroopScanResult CurrentTroopResult()
    {
        return new TroopScanResult
        {
            TotalUnits = _account.Troops.TotalUnits,
            TroopPower = _account.Troops.TroopPower,
            HighestTierImages = _account.Troops.HighestTierImages.ToArray(),
            Units = Enumerable.Range(0, 5)
                .Select(tier => Enumerable.Range(0, 4)
                    .Select(type => tier < _account.Troops.Units.Length && type < _account.Troops.Units[tier].Length
                        ? _account.Troops.Units[tier][type]
                        : 0L)
                    .ToArray())
                .ToArray()
        };
    }

    private void ArmamentSlotClear_Click(object sender, RoutedEventArgs e)
    {
        // Runs only for a row that holds an imported armament. The command parameter supplies the
        // row.
        if ((sender as MenuItem)?.CommandParameter is not ArmamentSlotRow row || !row.HasImportedArmament)
        {
            return;
        }

        var set = ViewModel.ActiveEquipmentSet.Armaments;
        row.Slot.Name = "";
        row.Slot.Inscriptions = [];
        // Resets the slot to three empty attributes rather than to an empty array.
        row.Slot.Attributes = ["", "", ""];
        row.Slot.LastImportUtc = null;
        // `Max` over nullable timestamps skips nulls, so the set keeps the latest import among the
        // other slots. It becomes null only when no slot has an import left, and then the
        // formation is cleared as well.
        set.LastImportUtc = set.Slots.Max(slot => slot.LastImportUtc);
        if (set.LastImportUtc is null)
        {
            set.Formation = "";
        }
        RefreshAfterImportedDataClear();
    }

    /// <summary>
    /// Blanks every imported field of the entry and clears its timestamp. The set's equipment
    /// import time becomes the latest remaining entry time, or null when none remain.
    /// </summary>
    private void EquipmentSlotClear_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.CommandParameter is not EquipmentSlotRow row || !row.HasImportedEquipment)
        {
            return;
        }

        var entry = row.Entry;
        entry.Code = "";
        entry.Details = "";
        entry.HasSpecialTalent = false;
        entry.IconicLevel = "";
        entry.Name = "";
        entry.ImagePngBase64 = "";
        entry.Attributes = [];
        entry.IconicAttributes = [];
        entry.SpecialTalentType = "";
        entry.SetName = "";
        entry.SetBonuses = [];
        entry.LastImportUtc = null;
        ViewModel.ActiveEquipmentSet.LastEquipmentImportUtc = ViewModel.ActiveEquipmentSet.Entries.Max(
            item => item.LastImportUtc);
        RefreshAfterImportedDataClear();
    }
    private async void AddDailyTask_Click(object sender, RoutedEventArgs e)
    {
        // Without a `SyncId`, daily tasks cannot be created from here, so the user is told to use
        // Copy for spaces and nothing else happens.
        if (string.IsNullOrWhiteSpace(_account.SyncId))
        {
            ToolDialog.Show(
                Window.GetWindow(this),
                "Use Copy for spaces to add daily tasks. This device applies them when it can communicate with the backend.",
                "Create tasks",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The checklist's selected items decide which tasks serve as templates.
        var templates = DailyTasks()
            .Where(item => item.Selected)
            .Select(item => item.Template)
            .ToList();

        // Nothing is sent when no template is selected.
        if (templates.Count == 0)
            return;

        // Each template the account does not hold yet goes to the host as one task of its own
        // recurrence for this account, in the form the task dialog builds.
        foreach (var request in ViewModel.DailyTaskRequests(templates))
            await _createDailyTasks(_account, request);
        // The confirmation appears only after every request has been awaited in turn. A failing
        // request throws out of this `async void` handler before it is reached.
        ToolDialog.Show(Window.GetWindow(this), "Applied to this account.", "Create tasks", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The checklist tasks, each with whether it is selected in the checklist.</summary>
    private IEnumerable<(bool Selected, NoteTask Template)> DailyTasks() =>
        ViewModel.Tasks.Select(task => (DailyTaskList.SelectedItems.Contains(task), task));

    /// <summary>Shows an import result in the status line; errors in orange red.</summary>
    private void SetImportStatus(string text, bool error)
    {
        ImportStatusText.Foreground = error ? Brushes.OrangeRed : Brushes.LightGreen;
        ImportStatusText.Text = text;
    }

    /// <summary>The innermost error message, which names the actual cause.</summary>
    private static string Summarize(Exception exception) => exception.GetBaseException().Message;

    private void AddFutureTask_Click(object sender, RoutedEventArgs e)
    {
        // The window is opened in future-task mode. Only a non-null `FutureRequest` is passed on.
        var dialog = new TaskCreationWindow(_account, true) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true && dialog.FutureRequest is { } request)
        {
            _createFutureTasks(_account, request);
        }
    }

    /// <summary>Open-field members the selected field member can be moved onto.</summary>
    private void CommanderMoveMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Runs only for a menu placed on a `TextBox` bound to a pairing row. The box's Primary tag
        // decides which role is moved. The menu is rebuilt with one submenu per open-field march,
        // each offering Primary and Secondary targets, followed by the clipboard commands.
        if (sender is not ContextMenu { PlacementTarget: TextBox { DataContext: CommanderPairingRow row } box } menu)
        {
            return;
        }

        menu.Items.Clear();
        // `Equals` is used because `Tag` is an object. Any tag other than "Primary" counts as the
        // secondary role.
        var primary = Equals(box.Tag, "Primary");
        var move = new MenuItem { Header = "Move to …" };
        for (var index = 0; index < _account.Commanders.Openfield.Count; index++)
        {
            var target = _account.Commanders.Openfield[index];
            var marchItem = new MenuItem { Header = $"March {index + 1}" };
            foreach (var targetPrimary in new[] { true, false })
            {
                var occupant = targetPrimary ? target.PrimaryCommander : target.SecondaryCommander;
                var item = new MenuItem
                {
                    Header = (targetPrimary ? "Primary" : "Secondary")
                        + (string.IsNullOrWhiteSpace(occupant) ? "" : " — swap with " + occupant),
                    IsEnabled = row.Pairing != target || primary != targetPrimary
                };
                item.Click += (_, _) =>
                {
                    CommanderMoveService.Move(row.Pairing, primary, target, targetPrimary);
                    ViewModel.ScreenshotImported();
                    // Resetting `DataContext` makes the bindings re-read both moved pairings.
                    DataContext = null;
                    DataContext = ViewModel;
                };
                marchItem.Items.Add(item);
            }
            move.Items.Add(marchItem);
        }
        menu.Items.Add(move);
        menu.Items.Add(new Separator());
        foreach (var command in new[]
        {
            ("Cut", ApplicationCommands.Cut),
            ("Copy", ApplicationCommands.Copy),
            ("Paste", ApplicationCommands.Paste)
        })
        {
            // Rebuilding the menu removes the text box's usual clipboard items, so Cut, Copy and
            // Paste are added back with the box as their command target.
            menu.Items.Add(new MenuItem { Header = command.Item1, Command = command.Item2, CommandTarget = box });
        }
    }

    private void CommanderMuseumImport_Click(object sender, RoutedEventArgs e)
    {
        // The museum and skill import buttons both open the same level menu for the clicked
        // element.
        OpenCommanderLevelMenu(sender);
    }

    private void CommanderSkillImport_Click(object sender, RoutedEventArgs e)
    {
        OpenCommanderLevelMenu(sender);
    }
}
