/*
 * Event handlers for a notes view: commander skill and museum level menus, per-march actions
 * (report import, undo and reset), drag-to-reorder of daily tasks, and the equipment-set tab
 * buttons. Most handlers change the account's pairings or sets through service classes, then call
 * RefreshAfterImportedDataClear, which notifies the view model and rebinds the DataContext. A task
 * drag passes through three pieces of shared state in order: mouse-down records
 * _dailyTaskDragStart and _draggedDailyTask, mouse-move starts the drag, and DragOver and Drop use
 * and clear _dailyTaskDropTarget. UpdateEquipmentTabs rebuilds the set buttons from
 * MarchVisibilityService and starts an icon sync that can run it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RokAccountNotes.Persistence;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views
{
    public partial class AccountNotesControl
    {
        private void OpenCommanderLevelMenu(object sender)
        {
            if (sender is not Button button) return;
            // The Tag of the clicked button, a skill or museum row, becomes the menu's
            // DataContext. The single placeholder item is replaced by CommanderLevelMenu_Opened
            // when the menu opens.
            var menu = new ContextMenu { PlacementTarget = button, DataContext = button.Tag };
            menu.Items.Add(new MenuItem { Header = "Set level" });
            menu.Opened += CommanderLevelMenu_Opened;
            menu.IsOpen = true;
        }

        private void CommanderLevelMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu) return;
            // The items are rebuilt on every opening, so the check marks follow the row's current
            // level rather than the level it had when the menu was first built.
            menu.Items.Clear();
            var parent = new MenuItem { Header = "Set level" };
            menu.Items.Add(parent);
            switch (menu.DataContext)
            {
                case CommanderSkillSlotRow skill:
                    {
                        var commander = CommanderProgression.Commander(skill.Pairing, skill.IsPrimary);
                        // A null commander makes the comparison null, and `== true` turns that
                        // into false, so the submenu is disabled unless the commander exists and
                        // has a skill in this slot.
                        parent.IsEnabled = commander?.Skills.Any(s => s.Slot == skill.Skill.Slot) == true;
                        // Slot 5 offers only levels 0 and 1, so it gets two items. Every other
                        // slot offers 0 to 5, so it gets six items.
                        for (int level = 0; level <= (skill.Skill.Slot == 5 ? 1 : 5); level++)
                        {
                            // A `for` loop shares one loop variable across iterations. Without
                            // this copy, every Click lambda would read the final value (6, or 2
                            // for slot 5) instead of its own level.
                            int value = level;
                            var item = new MenuItem
                            {
                                Header = level == 0 ? "0 — Not learned" : skill.Skill.Slot == 5 ? "Unlocked" : level.ToString(),
                                IsCheckable = true,
                                IsChecked = skill.Skill.Level == level,
                                IsEnabled = skill.Skill.Slot != 5 || level == 0 || CommanderProgression.Code(skill.Pairing, skill.IsPrimary) == "5555"
                            };
                            item.Click += (_, _) =>
                            {
                                CommanderProgression.SetSkillLevel(skill.Pairing, skill.IsPrimary, skill.Skill.Slot, value, _catalogConfiguration);
                                RefreshAfterImportedDataClear();
                            };
                            parent.Items.Add(item);
                        }
                        break;
                    }
                case CommanderMuseumSlotRow museum:
                    {
                        var levels = CommanderProgression.MuseumLevels(CommanderProgression.Commander(museum.Pairing, museum.IsPrimary));
                        // 0 is put ahead of the levels from MuseumLevels, so "Not unlocked" is
                        // always the first choice. For example, levels 1 and 3 give the items 0, 1
                        // and 3.
                        foreach (int level in new[] { 0 }.Concat(levels.Select(m => m.Level)))
                        {
                            int value = level;
                            var item = new MenuItem
                            {
                                Header = level == 0 ? "0 — Not unlocked" : level.ToString(),
                                IsCheckable = true,
                                IsChecked = museum.Museum.Level == level
                            };
                            item.Click += (_, _) =>
                            {
                                // The current code and the slot-5 assignment are read from the
                                // pairing at click time and passed to Apply together with the
                                // chosen museum level.
                                var skills = museum.IsPrimary ? museum.Pairing.PrimarySkillDetails : museum.Pairing.SecondarySkillDetails;
                                CommanderProgression.Apply(
                                    museum.Pairing,
                                    museum.IsPrimary,
                                    CommanderProgression.Code(museum.Pairing, museum.IsPrimary),
                                    skills.Any(s => s.Slot == 5 && s.IsAssigned),
                                    value,
                                    _catalogConfiguration);
                                RefreshAfterImportedDataClear();
                            };
                            parent.Items.Add(item);
                        }
                        break;
                    }
            }
        }

        private void SlotActions_Click(object sender, RoutedEventArgs e)
        {
            // The pattern requires the button to carry a ContextMenu. The menu is placed at the
            // button and opened by code, and marking the event handled keeps the click from
            // bubbling to parents.
            if (sender is not Button { ContextMenu: { } menu } button) return;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void TalentScreenshotMenu_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's CommandParameter carries the button that owns the menu, and that
            // button is passed on as the sender of the talent import.
            if (sender is MenuItem { CommandParameter: Button button })
                CommanderTalentImport_Click(button, new RoutedEventArgs());
        }

        private void CommanderTalentImport_Click(object sender, RoutedEventArgs e)
        {
            AttachCommanderTalent_Click(sender, e);
        }

        private void CommanderTalentClear_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the row already has an overview. Only the pairing's primary
            // talent overview is replaced with an empty one.
            if (sender is not MenuItem { CommandParameter: CommanderTalentSlotRow row } || !row.HasOverview) return;
            row.Pairing.PrimaryTalentOverview = new CommanderTalentOverview();
            row.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
            RefreshAfterImportedDataClear();
        }

        private void PairingReportImport_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { CommandParameter: CommanderPairingRow row }) return;
            try
            {
                var set = BattleMarchImporter.Target(_account, row.Pairing);
                // A GatheringStore is opened on gathering.sqlite in the profile directory and
                // handed to the import window.
                var allocationStore = new GatheringStore(Path.Combine(ProtectedProfile.DirectoryPath, "gathering.sqlite"), null);
                var window = new BattleSetImportWindow(allocationStore, _catalogConfiguration, _account, set, row.Pairing, row.Label)
                {
                    Owner = Window.GetWindow(this)
                };
                // If the dialog is cancelled or produces no MarchResult, the method returns
                // without changing the account.
                if (window.ShowDialog() != true || window.MarchResult is null)
                    return;
                BattleMarchImporter.Apply(_account, row.Pairing, window.MarchResult);
                RefreshAfterImportedDataClear();
                UpdateEquipmentTabs();
            }
            catch (Exception ex)
            {
                // Any failure during setup, the dialog or Apply is shown as an information
                // message, and the refresh calls after the failing step are skipped.
                ToolDialog.Show(Window.GetWindow(this), ex.Message, "Report import", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void PairingReportUndo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { CommandParameter: CommanderPairingRow row }) return;
            try
            {
                BattleMarchImporter.Undo(_account, row.Pairing);
                RefreshAfterImportedDataClear();
                UpdateEquipmentTabs();
            }
            catch (Exception ex)
            {
                ToolDialog.Show(Window.GetWindow(this), ex.Message, "Undo report import", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void PairingReset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { CommandParameter: CommanderPairingRow row }) return;
            var equipmentSet = EquipmentSetForPairing(row.Pairing);
            // The equipment question is asked only when a set is linked to this pairing. With no
            // set, `&&` short-circuits and no dialog appears.
            bool resetEquipment = equipmentSet is not null && ToolDialog.Show(
                Window.GetWindow(this),
                $"Also reset all Equipment and Armament data in \"{equipmentSet.Label}\"?",
                "Reset march equipment",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;

            // Every commander name, catalog id, skill, talent and museum field is cleared, while
            // the pairing object itself stays in place in the account.
            row.Pairing.PrimaryCommander = "";
            row.Pairing.AuxiliarySkill1 = null;
            row.Pairing.AuxiliarySkill2 = null;
            row.Pairing.SecondaryCommander = "";
            row.Pairing.PrimaryCatalogId = null;
            row.Pairing.SecondaryCatalogId = null;
            row.Pairing.PrimarySkills = "";
            row.Pairing.SecondarySkills = "";
            row.Pairing.PrimarySkillDetails = CommanderSkill.CreateSlots();
            row.Pairing.SecondarySkillDetails = CommanderSkill.CreateSlots();
            row.Pairing.PrimaryTalentOverview = new CommanderTalentOverview();
            row.Pairing.SecondaryTalentOverview = new CommanderTalentOverview();
            row.Pairing.PrimaryMuseum = new CommanderMuseum();
            row.Pairing.SecondaryMuseum = new CommanderMuseum();
            row.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
            // Equipment entries, armaments and the import timestamp are reset only when the user
            // answered Yes.
            if (resetEquipment && equipmentSet is not null)
            {
                equipmentSet.Entries = EquipmentSetup.CreateEntries();
                equipmentSet.Armaments = ArmamentSet.CreateDefault();
                equipmentSet.LastEquipmentImportUtc = null;
            }
            RefreshAfterImportedDataClear();
        }

        private EquipmentSet? EquipmentSetForPairing(CommanderPairing pairing)
        {
            // The visibility entry is matched by object identity with the pairing, not by equal
            // values. Its SetKey is then matched against the sets ignoring case. Either lookup can
            // fail and return null.
            string? setKey = MarchVisibilityService.Entries(_account).FirstOrDefault(entry => ReferenceEquals(entry.Pairing, pairing))?.SetKey;
            return setKey is null ? null : _account.Equipment.Sets.FirstOrDefault(set => string.Equals(set.Key, setKey, StringComparison.OrdinalIgnoreCase));
        }

        private void RefreshAfterImportedDataClear()
        {
            ViewModel.ScreenshotImported();
            // Setting DataContext to null and back makes every binding in the control read its
            // source again, even for values that raise no change notification.
            DataContext = null;
            DataContext = ViewModel;
            // Items.Refresh regenerates the equipment slot items so they show the cleared or
            // imported data.
            EquipmentSlots.Items.Refresh();
        }
        private async void AddAlarm_Click(object sender, RoutedEventArgs e) => await ViewModel.AddAlarmFromClipboardAsync();

        private void RemoveDailyTask_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: NoteTask task }) ViewModel.DeleteDailyTaskPermanently(task);
        }

        private void DailyTaskList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is taken relative to the list so it can be compared with later move
            // positions. A drag candidate is kept only when the press lands on the drag-handle
            // TextBlock, so presses elsewhere in a task never start a drag.
            _dailyTaskDragStart = e.GetPosition(DailyTaskList);
            _draggedDailyTask = IsTaskDragHandle(e.OriginalSource as DependencyObject)
                ? (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as NoteTask)
                : null;
        }

        private void DailyTaskList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedDailyTask is null) return;

            Point position = e.GetPosition(DailyTaskList);
            // The drag starts only after the pointer passes the system threshold on at least one
            // axis. With a threshold of 4, a move of (3, 2) stays a click, while (5, 0) starts the
            // drag.
            if (Math.Abs(position.X - _dailyTaskDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _dailyTaskDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            try
            {
                // DoDragDrop returns only when the drop completes or is cancelled. The finally
                // block then removes the highlight and forgets the candidate, so further mouse
                // moves do not start a second drag.
                DragDrop.DoDragDrop(DailyTaskList, _draggedDailyTask, DragDropEffects.Move);
            }
            finally
            {
                ClearDailyTaskDropTarget();
                _draggedDailyTask = null;
            }
        }

        private void DailyTaskList_DragOver(object sender, DragEventArgs e)
        {
            // Data that is not a NoteTask, such as a drag from another application, is refused.
            if (e.Data.GetData(typeof(NoteTask)) is not NoteTask draggedTask)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var targetContainer = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            // Hovering over the task being dragged shows no target and the Move effect is refused.
            if (ReferenceEquals(targetContainer?.DataContext, draggedTask))
                targetContainer = null;
            SetDailyTaskDropTarget(targetContainer);
            e.Effects = targetContainer is null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
        }

        private void DailyTaskList_DragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer crosses between child elements of the list.
            // The highlight is cleared only when the pointer is really outside the list's bounds.
            var position = e.GetPosition(DailyTaskList);
            if (position.X < 0 || position.Y < 0
                || position.X > DailyTaskList.ActualWidth || position.Y > DailyTaskList.ActualHeight)
            {
                ClearDailyTaskDropTarget();
            }
        }

        private void DailyTaskList_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(typeof(NoteTask)) || e.Data.GetData(typeof(NoteTask)) is not NoteTask sourceTask)
                    return;

                var targetContainer = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
                // Dropping on empty space or onto the dragged task itself changes nothing. The
                // finally block clears the highlight in every case, including early returns.
                if (targetContainer?.DataContext is NoteTask targetTask && !ReferenceEquals(sourceTask, targetTask))
                    ViewModel.MoveTask(sourceTask, targetTask);
            }
            finally
            {
                ClearDailyTaskDropTarget();
            }
        }

        private void SetDailyTaskDropTarget(ListBoxItem? target)
        {
            // DragOver fires repeatedly over the same item, so this early return keeps the brush
            // from being rebuilt on every event.
            if (ReferenceEquals(_dailyTaskDropTarget, target)) return;
            ClearDailyTaskDropTarget();
            _dailyTaskDropTarget = target;
            if (target is null) return;

            // The target is marked with a 3-pixel top border that shows where the dragged task
            // will land.
            target.BorderBrush = new SolidColorBrush(Color.FromRgb(45, 223, 255));
            target.BorderThickness = new Thickness(0, 3, 0, 0);
        }

        private void ClearDailyTaskDropTarget()
        {
            if (_dailyTaskDropTarget is null) return;
            // ClearValue removes the local values set in SetDailyTaskDropTarget, so the item goes
            // back to the border from its style or template.
            _dailyTaskDropTarget.ClearValue(Border.BorderBrushProperty);
            _dailyTaskDropTarget.ClearValue(Border.BorderThicknessProperty);
            _dailyTaskDropTarget = null;
        }

        private Point _dailyTaskDragStart;

        /// <summary>The nearest ancestor of the given type, starting with the element itself.</summary>
        private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
        {
            // Visual-tree parents are used for Visual and Visual3D elements, and logical parents
            // for others, such as text content elements. The walk ends at the first T found, or at
            // null when there is none.
            while (element is not null and not T)
                element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as T;
        }

        /// <summary>
        /// The check is true when the nearest TextBlock at or above the source has the Tag
        /// "TaskDragHandle", compared case-sensitively.
        /// </summary>
        private static bool IsTaskDragHandle(DependencyObject? source)
            => string.Equals(FindAncestor<TextBlock>(source)?.Tag as string, "TaskDragHandle", StringComparison.Ordinal);

        private void GoldenChestInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            ViewModel.SetGoldenChestDuration(textBox.Text);
            // The box is read again from the view model so invalid or loose input is replaced by
            // the duration actually stored; its binding stays, so it keeps following the countdown.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void EquipmentSet_Click(object sender, RoutedEventArgs e)
        {
            // Each set button's Tag holds the key of its equipment set.
            if (sender is not Button { Tag: string key }) return;
            ViewModel.SelectEquipmentSet(key);
            UpdateEquipmentTabs();
        }

        private void TroopBaseStats_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string kind }) return;
            // The dialog receives the current stats for this troop kind and whether a catalogue
            // unit exists for it.
            var dialog = new TroopBaseStatsDialog(
                TroopBaseStatsService.Get(_account, kind),
                TroopBaseStatsService.Unit(_account, kind) is not null)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true) return;
            // Choosing catalogue values takes precedence over an edited result. If neither
            // applies, nothing is saved, but the view still refreshes.
            if (dialog.UseCatalogValues)
                TroopBaseStatsService.UseAutomatic(_account, kind);
            else if (dialog.Result is not null)
                TroopBaseStatsService.Save(_account, dialog.Result);
            ViewModel.ScreenshotImported();
            MarchOverview.Refresh();
        }

        private void TroopSpecialUnit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton { Tag: string kind } button) return;
            // IsChecked is nullable, and an indeterminate state counts as false.
            TroopBaseStatsService.SetSpecialUnit(_account, kind, button.IsChecked == true);
            ViewModel.ScreenshotImported();
            MarchOverview.Refresh();
        }

        private void MarchVisibility_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ScreenshotImported();
            UpdateEquipmentTabs();
            // The overview is configured with a callback that reports structured changes to the
            // view model.
            MarchOverview.Configure(_account, () => ViewModel.StructuredChanged(), _catalogConfiguration);
        }
        private void SaveMarchVisibility_Click(object sender, RoutedEventArgs e)
        {
            // Saving performs the same refresh as a visibility change and then collapses the
            // expander.
            MarchVisibility_Click(sender, e);
            MarchVisibilityExpander.IsExpanded = false;
        }

        private void UpdateEquipmentTabs()
        {
            // The guard covers calls made before initialization or before an account and view
            // model are set.
            if (!IsInitialized || _account is null || ViewModel is null) return;
            var entries = MarchVisibilityService.Entries(_account).ToList();
            var visible = entries.Where(entry => entry.Pairing.IsVisible).ToList();
            // If the selected set's march is hidden, the first visible one is selected instead.
            // For example, if the selected Rally set is hidden and Set1 is visible, Set1 becomes
            // selected.
            if (visible.Count > 0 && !visible.Any(entry => entry.SetKey == _account.Equipment.SelectedSetKey))
                ViewModel.SelectEquipmentSet(visible[0].SetKey);
            EquipmentContent.Visibility = visible.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Each button's Tag is matched to an entry and a set by exact key, while the
            // selected-set check below ignores case.
            var buttons = new[] { RallySetButton, RallyCitySetButton, GarrisonSetButton, GarrisonCitySetButton, Set1Button, Set2Button, Set3Button, Set4Button, Set5Button, Set6Button, Set7Button };
            for (int index = 0; index < buttons.Length; index++)
            {
                var button = buttons[index];
                var entry = entries.FirstOrDefault(item => item.SetKey == button.Tag as string);
                button.Visibility = entry?.Pairing.IsVisible == true ? Visibility.Visible : Visibility.Collapsed;
                var set = _account.Equipment.Sets.FirstOrDefault(set => set.Key == button.Tag as string);
                // The transfer menu is rebuilt on every update so it reflects the set's current
                // contents.
                if (set is not null) button.ContextMenu = BuildSetTransferMenu(set);
                bool selected = string.Equals(button.Tag as string, _account.Equipment.SelectedSetKey, StringComparison.OrdinalIgnoreCase);
                // Buttons with no matching entry get no tooltip.
                button.ToolTip = entry is null ? null : PairingTooltipFormatter.FormatGroup(new[] { entry.Pairing }, entry.Label);
                button.Background = selected ? new SolidColorBrush(Color.FromRgb(103, 64, 138)) : new SolidColorBrush(Color.FromRgb(53, 53, 53));
                button.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(225, 157, 255)) : new SolidColorBrush(Color.FromRgb(110, 129, 157));
                button.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
                button.Foreground = Brushes.White;
                button.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
            }

            // The sync is started without being awaited, so the tabs are drawn immediately and
            // refreshed later if icons change.
            _ = RefreshEquipmentReferencesAsync();
        }

        private async Task RefreshEquipmentReferencesAsync()
        {
            // When the sync returns true, UpdateEquipmentTabs runs and starts this method again,
            // so refreshes repeat until SynchronizeAsync returns false.
            if (!await ReferenceIconStore.SynchronizeAsync()) return;
            ViewModel.ScreenshotImported();
            UpdateEquipmentTabs();
        }

        private void UpdateEquipmentToolTips()
        {
            if (!IsInitialized) return;
            // The six open-field buttons are numbered from 1. ElementAtOrDefault yields null when
            // the account has fewer open-field pairings than buttons.
            var openfieldButtons = new[] { Set1Button, Set2Button, Set3Button, Set4Button, Set5Button, Set6Button };
            for (int index = 0; index < openfieldButtons.Length; index++)
                openfieldButtons[index].ToolTip = PairingTooltipFormatter.Format(_account.Commanders.Openfield.ElementAtOrDefault(index), index + 1);
            // Rally and Garrison tooltips summarize their whole group of pairings. The city set
            // buttons are not updated here.
            RallySetButton.ToolTip = PairingTooltipFormatter.FormatGroup(_account.Commanders.Rally, "Rally");
            GarrisonSetButton.ToolTip = PairingTooltipFormatter.FormatGroup(_account.Commanders.Garrison, "Garrison");
        }
    }
}
