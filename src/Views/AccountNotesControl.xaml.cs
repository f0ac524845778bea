/*
 * Code-behind for a WPF control that shows and edits one account's notes through a NoteViewModel,
 * which becomes the DataContext. The constructor wires the view model, rebuilds the speedup grid
 * with add buttons and a history chart, and sets up a recurring-task timer that runs only while
 * the control is loaded. The event handlers open dialogs, import screenshots through OCR, assign
 * commander roles and build context menus for copying or moving equipment between sets. After an
 * edit, most handlers call ViewModel.StructuredChanged, then ViewModel.Refresh or
 * RefreshRewardBalances, and often MarchOverview.Refresh, so that stored data and every view stay
 * in step.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace RokAccountNotes.Views;

public partial class AccountNotesControl : UserControl
{
    /// <summary>
    /// True while PopulateCommanderRoles rebuilds a combo box. Clearing the items and setting
    /// SelectedIndex both raise SelectionChanged, and CommanderRole_Changed must ignore those
    /// events rather than treat them as user choices.
    /// </summary>
    private bool _updatingCommanderRoles;
    private readonly AccountSettings? _account;
    /// <summary>
    /// Falls back to a new AppConfiguration when the host passes none. It is shared with the
    /// dialogs and import services, and AddStock appends stock bookings to it.
    /// </summary>
    private readonly AppConfiguration _catalogConfiguration;
    /// <summary>
    /// Invoked with the screen type after several kinds of screenshot import; when it is null, the
    /// notification is skipped.
    /// </summary>
    private readonly Func<RokStatisticsScreenType, Task>? _screenshotImported;
    private readonly Action<AccountSettings, DateTimeOffset, string>? _createAlarm;
    private readonly Action<AccountSettings, DateTimeOffset>? _createAutomaticAlarm;
    private readonly Func<AccountSettings, DailyTaskCreationRequest, Task>? _createDailyTasks;
    private readonly Action<AccountSettings, FutureTaskCreationRequest>? _createFutureTasks;
    private NoteTask? _draggedDailyTask;
    private ListBoxItem? _dailyTaskDropTarget;
    private (int Auxiliary1, int Auxiliary2)? _loadingEquipmentPair;
    /// <summary>
    /// Repeats every second to advance recurring tasks. It is not started in the constructor:
    /// Loaded starts it on a whole-second boundary and Unloaded stops it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _recurringTaskTimer;
    public NoteViewModel ViewModel { get; }

    public event Action<int>? SectionChanged;
    /// <summary>
    /// The tab index minus one, so the first tab in Sections reports -1. This is the reverse of
    /// SelectSection, which adds one.
    /// </summary>
    public int SelectedSectionIndex => Sections.SelectedIndex - 1;

    public AccountNotesControl(AccountSettings account,
        List<DailyTaskDefinition> globalDailyTasks,
        Action changed,
        Func<RokStatisticsScreenType, Task>? screenshotImported,
        Action<AccountSettings, DateTimeOffset, string>? createAlarm,
        Action<AccountSettings, DateTimeOffset>? createAutomaticAlarm,
        Func<AccountSettings, DailyTaskCreationRequest, Task>? createDailyTasks,
        Action<AccountSettings, FutureTaskCreationRequest>? createFutureTasks,
        IWebsiteAuthenticationService? authentication,
        AppConfiguration? catalogConfiguration = null)
    {
        // Must run first, because the named elements used below are created here.
        InitializeComponent();
        _account = account;
        _catalogConfiguration = catalogConfiguration ?? new AppConfiguration();
        _screenshotImported = screenshotImported;
        _createAlarm = createAlarm;
        _createAutomaticAlarm = createAutomaticAlarm;
        _createDailyTasks = createDailyTasks;
        _createFutureTasks = createFutureTasks;
        // Loads skill images and attaches the commander catalog to the account.
        // LoadCommanderCatalog repeats these same two calls after the catalog is edited.
        CommanderSkillImages.Initialize(_catalogConfiguration);
        CommanderSkillCatalog.Attach(account, _catalogConfiguration);
        ViewModel = new NoteViewModel(account, globalDailyTasks, () => changed());
        // The resource expander starts collapsed, while the speedup expander below is opened.
        SetExpanderExpanded(ResourcePanel, false);
        // Rebuilds the speedup panel only when its first child is a Border that wraps a
        // StackPanel; otherwise the panel keeps its markup layout.
        if (MaterialsSpeedupsPanel.Children[0] is Border speedingPanel
            && speedingPanel.Child is StackPanel speedingContent)
        {
            SetExpanderExpanded(speedingPanel, true);
            var speedupGrid = speedingContent.Children.OfType<Grid>().First();
            int speedupGridIndex = speedingContent.Children.IndexOf(speedupGrid);
            speedingContent.Children.Remove(speedupGrid);
            // Resizes the first three columns and adds a fourth. The text blocks in column 2 then
            // move to column 3, which frees column 2 for the add buttons.
            speedupGrid.ColumnDefinitions[0].Width = new GridLength(44);
            speedupGrid.ColumnDefinitions[1].Width = new GridLength(148);
            speedupGrid.ColumnDefinitions[2].Width = new GridLength(28);
            speedupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            foreach (var lastUpdated in speedupGrid.Children.OfType<TextBlock>().Where(x => Grid.GetColumn(x) == 2))
            {
                Grid.SetColumn(lastUpdated, 3);
                lastUpdated.Margin = new Thickness(4, 0, 0, 0);
            }
            // Each kind is placed at its position plus one: Building goes to grid row 1 and
            // Universal to row 5, and row 0 is left to the markup.
            var kinds = new[] { "Building", "Research", "Training", "Healing", "Universal" };
            for (int row = 0; row < kinds.Length; row++)
            {
                string kind = kinds[row];
                var add = new Button
                {
                    Content = "+",
                    Width = 24,
                    Height = 24,
                    Padding = new Thickness(0),
                    ToolTip = "Add " + kind + " speedups",
                    Tag = kind
                };
                Grid.SetColumn(add, 2);
                Grid.SetRow(add, row + 1);
                speedupGrid.Children.Add(add);
                // kind is declared inside the loop, so each button keeps its own value and opens
                // AddStock in speedup mode for that kind.
                add.Click += (_, _) => AddStock(kind, true);
            }
            // The grid is removed before this wrapper is built and then inserted at its old index.
            // This keeps its position among the siblings: an auto column holds the grid and a star
            // column holds the history chart.
            var speedupRow = new Grid();
            speedupRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            speedupRow.ColumnDefinitions.Add(new ColumnDefinition());
            speedupRow.Children.Add(speedupGrid);
            var history = new SpeedupHistoryChart { Margin = new Thickness(12, 0, 0, 0) };
            // The binding path is relative to the inherited DataContext, which is set to ViewModel
            // further down.
            history.SetBinding(SpeedupHistoryChart.HistoryProperty, new System.Windows.Data.Binding(nameof(NoteViewModel.SpeedupHistory)));
            Grid.SetColumn(history, 1);
            speedupRow.Children.Add(history);
            speedingContent.Children.Insert(speedupGridIndex, speedupRow);
        }
        ViewModel.ArmamentReferenceProvider = () => RokStatisticsImport.ArmamentReferenceText(account, _catalogConfiguration);
        // Updates the equipment tabs when the active selection key changes. The update is queued
        // at Background priority, so it runs after the pending binding work.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NoteViewModel.ActiveEquipmentSelectionKey))
                Dispatcher.InvokeAsync(UpdateEquipmentTabs, System.Windows.Threading.DispatcherPriority.Background);
        };
        IsKeyboardFocusWithinChanged += (_, _) => Dispatcher.InvokeAsync(UpdateEquipmentTabs, System.Windows.Threading.DispatcherPriority.Background);
        // Called here and again on Loaded, so tasks are current both before the first render and
        // whenever the control is reloaded.
        ViewModel.EnsureRecurringTasks(DateTimeOffset.UtcNow);
        // Seeds the reward balances with empty gathering, barbarian and other reports, and null
        // for the remaining three inputs.
        ViewModel.UpdateRewardBalances(_catalogConfiguration, Array.Empty<GatheringEntry>(), Array.Empty<BarbarianEntry>(), Array.Empty<OtherRewardReport>(), null, null, null);
        // Assigned only after the view model is fully configured, so the bindings read the
        // prepared state.
        DataContext = ViewModel;
        MarchOverview.Configure(account, changed, _catalogConfiguration);
        Sections.SelectionChanged += Sections_SelectionChanged;
        EquipmentContent.IsVisibleChanged += (_, _) => UpdateEquipmentTabs();
        UpdateEquipmentTabs();
        _recurringTaskTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _recurringTaskTimer.Tick += (_, _) => ViewModel.TickRecurringTasks(DateTimeOffset.UtcNow);
        // The notification handler is added here and removed in Unloaded, so a control that is
        // loaded again does not subscribe twice.
        Loaded += (_, _) =>
        {
            ViewModel.TaskDesktopNotificationRequested += NotifyDailyTaskDue;
            ViewModel.EnsureRecurringTasks(DateTimeOffset.UtcNow);
            var now = DateTimeOffset.UtcNow;
            // Delay to the next whole second. For example, at 12.300 s the interval is 700 ms; at
            // 12.000 s it is a full 1000 ms.
            var nextSecond = now.AddMilliseconds(1000 - now.Millisecond);
            var startTimer = new System.Windows.Threading.DispatcherTimer { Interval = nextSecond - now };
            // The one-shot timer fires once, ticks the tasks immediately, and then hands over to
            // the repeating one-second timer.
            startTimer.Tick += (_, _) =>
            {
                startTimer.Stop();
                ViewModel.TickRecurringTasks(DateTimeOffset.UtcNow);
                _recurringTaskTimer?.Start();
            };
            startTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            ViewModel.TaskDesktopNotificationRequested -= NotifyDailyTaskDue;
            _recurringTaskTimer?.Stop();
        };
    }

    /// <summary>Expands or collapses the expander that holds the element.</summary>
    private static void SetExpanderExpanded(FrameworkElement element, bool expanded)
    {
        // Climbs the logical tree starting from the element itself. If no Expander is found up to
        // the root, nothing changes.
        DependencyObject? parent = element;
        while (parent is not null and not Expander) parent = LogicalTreeHelper.GetParent(parent);
        if (parent is Expander expander) expander.IsExpanded = expanded;
    }

    /// <summary>Applies the commander catalog again after the catalog window saved a change.</summary>
    private void LoadCommanderCatalog()
    {
        // Passed to CommanderCatalogWindow.Open as the callback to run after a change is saved.
        CommanderSkillImages.Initialize(_catalogConfiguration);
        CommanderSkillCatalog.Attach(_account!, _catalogConfiguration);
        RefreshAfterImportedDataClear();
        MarchOverview.Refresh();
    }

    /// <summary>
    /// Handles the view model's due-task event with a modal dialog. The title is the account name,
    /// or "Checklist" when there is no account.
    /// </summary>
    private void NotifyDailyTaskDue(NoteTask task)
    {
        ToolDialog.Show(Window.GetWindow(this), $"{task.Text} is due again.", _account?.AccountName ?? "Checklist", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AuxiliarySkill_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's DataContext. An Index of 1 writes the first auxiliary
        // skill, and any other value writes the second.
        if (sender is not FrameworkElement { DataContext: AuxiliarySkillSlotRow row }) return;
        var dialog = new AuxiliarySkillWindow(_catalogConfiguration, row.Selection, row.Index) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog leaves the pairing and its timestamp unchanged.
        if (dialog.ShowDialog() != true) return;
        if (row.Index == 1) row.Pairing.AuxiliarySkill1 = dialog.Selection;
        else row.Pairing.AuxiliarySkill2 = dialog.Selection;
        row.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
        ViewModel.StructuredChanged();
        ViewModel.Refresh();
        MarchOverview.Refresh();
    }

    private void CommanderRole_Loaded(object sender, RoutedEventArgs e)
    {
        // The items are rebuilt on load and again on every open, so the disabled entries reflect
        // roles that were assigned in other combo boxes.
        if (sender is ComboBox box) PopulateCommanderRoles(box);
    }

    private void CommanderRole_Opened(object? sender, EventArgs e)
    {
        if (sender is ComboBox box) PopulateCommanderRoles(box);
    }

    private void PopulateCommanderRoles(ComboBox box)
    {
        if (_account is null || box.DataContext is not CommanderPairingRow row) return;
        _updatingCommanderRoles = true;
        try
        {
            // A Tag equal to "Primary" selects the primary side of the pairing when the identity
            // is built.
            string identity = CommanderRoles.Identity(row.Pairing, Equals(box.Tag, "Primary"));
            CommanderRole? current = CommanderRoles.Get(_account.Commanders, identity);
            box.Items.Clear();
            // Item 0 is the clearing entry. Its empty Tag tells CommanderRole_Changed to remove
            // the role.
            box.Items.Add(new ComboBoxItem { Content = "Role", ToolTip = "No role / clear assigned role", Tag = "" });
            foreach (CommanderRole role in CommanderRoles.All)
            {
                string? holder = _account.Commanders.RoleAssignments.GetValueOrDefault(role.Key);
                // A role stays selectable when it is unassigned or is held by this same identity;
                // otherwise it is shown but disabled.
                bool available = holder is null || holder == identity;
                box.Items.Add(new ComboBoxItem
                {
                    Content = role.ShortName,
                    Tag = role.Key,
                    IsEnabled = available,
                    ToolTip = role.Description + (available ? "" : " — assigned to another commander")
                });
            }
            // One is added because of the leading clearing entry. For example, if the current role
            // sits at index 2 in CommanderRoles.All, SelectedIndex becomes 3.
            box.SelectedIndex = current is null ? 0 : Array.IndexOf(CommanderRoles.All, current) + 1;
            box.ToolTip = current?.Description ?? "Commander role — one role per commander; each role can be assigned once per account.";
            // An empty identity has nothing to assign a role to, so the box is disabled.
            box.IsEnabled = identity.Length > 0;
        }
        finally { _updatingCommanderRoles = false; }
    }

    private void CommanderRole_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores events raised during a rebuild, as well as events from controls that are not a
        // pairing combo box.
        if (_updatingCommanderRoles || sender is not ComboBox box || box.DataContext is not CommanderPairingRow row
            || box.SelectedItem is not ComboBoxItem selected) return;
        string? key = selected.Tag as string;
        string identity = CommanderRoles.Identity(row.Pairing, Equals(box.Tag, "Primary"));
        // A null or empty tag clears the role. If Assign refuses, the box is rebuilt so that it
        // shows the stored assignment again instead of the rejected choice.
        if (!CommanderRoles.Assign(_account!.Commanders, identity, string.IsNullOrEmpty(key) ? null : key))
        {
            PopulateCommanderRoles(box);
            return;
        }
        row.Pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
        ViewModel.StructuredChanged();
        ViewModel.Refresh();
        MarchOverview.Refresh();
    }

    private void AddGoldHeads_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new GoldHeadsAddWindow { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // A missing count is treated as zero. An OverflowException is reported in a dialog, and
        // the count is not changed.
        try { ViewModel.GoldHeads = checked(ViewModel.GoldHeads ?? 0) + dialog.Amount; }
        catch (OverflowException) { ToolDialog.Show(Window.GetWindow(this), "The gold head count is too large.", "Gold heads", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private async void ImportScreenshot_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag selects the import branch below; a Tag that matches no branch falls
        // through to the General Information import.
        if (sender is not Button { Tag: string kind }) return;
        string? path = null;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = kind is "Hospital" or "Trap" or "Chests" or "Goals" or "Resources" or "Speedups" or "Equipment" or "Armaments" or "Pairings" or "Buffs" ? $"Import {kind} screenshot" : "Import General Information screenshot",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        // Falls back to the single FileName when FileNames is empty.
        IReadOnlyList<string> paths = dialog.FileNames.Length == 0 ? new[] { dialog.FileName } : dialog.FileNames;
        // The wait cursor is reset in the finally block, after every early return and after any
        // exception.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The hospital parse yields two groups, which are stored separately, along with a
            // de-duplicated troop total that is shown in the dialog.
            if (kind == "Hospital")
            {
                var parsed = RokStatisticsImport.ParseSeriouslyInjured(Services.Ocr.GetText(paths));
                ViewModel.SeriouslyInjured = parsed.Group1;
                ViewModel.SeriouslyInjuredExtra = parsed.Group2;
                ViewModel.SetLastImported("SeriouslyInjured", DateTimeOffset.Now);
                _screenshotImported?.Invoke(RokStatisticsScreenType.SeriouslyInjured);
                MessageBox.Show($"Imported de-duplicated Seriously Injured {parsed.Troops:N0} across {parsed.GroupCount} hospital group(s).", "Hospital imported", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (kind == "Trap")
            {
                ViewModel.Walls = RokStatisticsImport.ParseTrap(Services.Ocr.GetText(paths));
                ViewModel.SetLastImported("Trap", DateTimeOffset.Now);
                _screenshotImported?.Invoke(RokStatisticsScreenType.Trap);
                MessageBox.Show($"Imported Trap {ViewModel.Walls:N0}.", "Trap imported", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Pairings runs no OCR and does not call the import callback; it only shows a message.
            if (kind == "Pairings")
            {
                MessageBox.Show("I did save the screenshot, but I am not ready to do OCR on it yet.", "Pairing screenshot saved", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (kind == "Chests")
            {
                var chests = RokStatisticsImport.ParseChests(Services.Ocr.GetText(paths));
                // Matches the OCR text against the catalog images to resolve Irlad chest cards;
                // the result is assigned to both chest properties.
                chests.IrladChests = CommanderFragmentCatalog.ResolveIrladChestCards(
                    new IReadOnlyList<string>[] { Services.Ocr.GetText(paths) },
                    CommanderFragmentCatalog.CatalogImagePaths(_catalogConfiguration));
                chests.IrladChestCards = chests.IrladChests;
                ViewModel.Chests = chests;
                ViewModel.SetLastImported("Chests", DateTimeOffset.Now);
                _screenshotImported?.Invoke(RokStatisticsScreenType.Chests);
                MessageBox.Show($"Imported Chests: Bronze {chests.Bronze:N0}, Silver {chests.Silver:N0}, Gold {chests.Gold:N0}, Red Elite {chests.RedElite:N0}, Purple {chests.Purple:N0}.", "Chests imported", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Goals reports through the status text and does not call the import callback.
            if (kind == "Goals")
            {
                var parsed = RokStatisticsImport.ParseGoals(Services.Ocr.GetText(paths));
                ViewModel.ScienceLevel = parsed.ScienceLevel;
                ViewModel.TechLevel = parsed.TechLevel;
                ViewModel.Contribution = parsed.Contribution;
                ViewModel.CityCenterUpgradesToGo = parsed.CityCenterUpgradesToGo;
                ViewModel.SetLastImported("Goals", DateTimeOffset.Now);
                SetImportStatus($"Imported Goals: Science {parsed.ScienceLevel}, Tech {parsed.TechLevel}, Contribution {parsed.Contribution:N0}, City Center upgrades to go {parsed.CityCenterUpgradesToGo}.", false);
                return;
            }
            if (kind == "Resources")
            {
                ViewModel.ApplyResources(RokStatisticsImport.ParseResources(Services.Ocr.GetText(paths)));
                ViewModel.SetLastImported("Resources", DateTimeOffset.Now);
                _screenshotImported?.Invoke(RokStatisticsScreenType.Resources);
                return;
            }
            if (kind == "Speedups")
            {
                var parsed = RokStatisticsImport.ParseSpeedups(Services.Ocr.GetText(paths));
                ViewModel.ApplySpeedups(parsed);
                // The reading is added to the speedup history for this RokId, and the reward
                // balances are refreshed only when that add succeeds.
                if (RokAccountNotes.Services.SpeedupHistory.TryAdd(_catalogConfiguration, parsed, ViewModel.RokId))
                    ViewModel.RefreshRewardBalances();
                ViewModel.SetLastImported("Speedups", DateTimeOffset.Now);
                _screenshotImported?.Invoke(RokStatisticsScreenType.Speedups);
                return;
            }
            if (kind == "Equipment")
            {
                // Each file is imported on its own. The first import that adds items sets
                // AddedFromScreenshotUtc only if it is still null, so the earliest time is kept.
                // An import that adds nothing clears this RokId's inventory entries.
                foreach (string importPath in paths)
                {
                    int added = RokStatisticsImport.ImportEquipmentInventory(StockBooking.CleanRokId(ViewModel.Account.RokId), importPath, ViewModel.Account.Equipment.Inventory);
                    if (added > 0) _account!.Equipment.AddedFromScreenshotUtc ??= DateTimeOffset.UtcNow;
                    else ViewModel.Account.Equipment.Inventory.ClearRokId(StockBooking.CleanRokId(ViewModel.Account.RokId));
                    RokAccountNotes.Services.EquipmentImageStore.Add(importPath, images => Services.Ocr.GetText(images));
                }
                // Refreshes the collection view so the inventory grid shows the imported items.
                EquipmentInventoryView.View(ViewModel.Account.Equipment.Inventory).Refresh();
                _screenshotImported?.Invoke(RokStatisticsScreenType.Equipment);
                return;
            }
            if (kind == "Armaments")
            {
                // Every file goes into a single armament import. The images are then stored, and
                // the stock catalog is rebuilt from items with a quantity above zero.
                EquipmentInventoryManager.ImportArmaments(ViewModel.Account.Equipment, paths);
                _screenshotImported?.Invoke(RokStatisticsScreenType.Armaments);
                foreach (string importPath in paths) RokAccountNotes.Services.ArmamentImageStore.Add(importPath);
                ViewModel.UpdateStockCatalog(ViewModel.Account.ArmamentInventory.Where(item => item.Quantity > 0).ToList());
                EquipmentInventoryView.View(ViewModel.Account.ArmamentInventory).Refresh();
                return;
            }
            if (kind == "Buffs")
            {
                // The buff scanner and the buff import are shared with ImportBuffs_Click.
                var summary = BuffImportService.Apply(_account!, BuffScreenshotScanner.Scan(paths), DateTimeOffset.UtcNow);
                ViewModel.ScreenshotImported();
                BuffImportStatusText.Text = $"Last import used {summary.Updated} effects from {paths.Count} screenshot(s)";
                _screenshotImported?.Invoke(RokStatisticsScreenType.Buffs);
                MessageBox.Show($"Imported {summary.Updated} buff effects. Headlines added: {summary.HeadlinesAdded}. Incomplete: {summary.Rejected}.", "Buffs imported", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Any other kind is read as General Information.
            ViewModel.ApplyStatistics(RokStatisticsImport.ParseGeneralInfo(Services.Ocr.GetText(paths)));
            ViewModel.SetLastImported("General", DateTimeOffset.Now);
            // The values sit in a dictionary, which raises no change, so the bindings read it again.
            DataContext = null;
            DataContext = ViewModel;
            SetImportStatus("Imported General Information.", false);
        }
        catch (Exception ex) { MessageBox.Show("The screenshot could not be read.\n\n" + ex.Message, "Screenshot import failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { Mouse.OverrideCursor = null; }
    }

    private void ResourceAdd_Click(object sender, RoutedEventArgs e)
    {
        // Same dialog as the speedup buttons, opened in resource mode.
        if (sender is Button { Tag: string kind }) AddStock(kind, false);
    }

    private void AddStock(string kind, bool speedups)
    {
        // The dialog receives the trimmed RokId. Cancelling, or getting a null result, adds no
        // booking.
        var dialog = new QuickStockAddWindow(_catalogConfiguration, _account!.RokId.Trim(), kind, speedups) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        // The booking is stored in the shared configuration, and the balances are then recomputed
        // from it.
        _catalogConfiguration.StockBookings.Add(dialog.Result);
        ViewModel.StructuredChanged();
        ViewModel.RefreshRewardBalances();
    }

    private void CommanderName_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox nameBox)
        {
            // Each Loaded installs a fresh menu with a placeholder entry; CommanderMoveMenu_Opened
            // fills it when the menu opens.
            var moveMenu = new ContextMenu();
            moveMenu.Items.Add(new MenuItem { Header = "Move to …" });
            moveMenu.Opened += CommanderMoveMenu_Opened;
            nameBox.ContextMenu = moveMenu;
        }
        // Suggestions need a DockPanel whose first child is the commander's Image. The IsAttached
        // check stops repeated Loaded events from attaching twice.
        if (sender is TextBox box
            && box.Parent is DockPanel { Children: [Image icon, ..] }
            && !CommanderNameSuggestions.IsAttached(box))
            CommanderNameSuggestions.Attach(box, icon, _catalogConfiguration, () => ViewModel.StructuredChanged(),
                RefreshAfterImportedDataClear);
    }

    private void CommanderCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the click from routing to elements further up.
        e.Handled = true;
        CommanderCatalogWindow.Open(_catalogConfiguration, LoadCommanderCatalog, Window.GetWindow(this));
    }

    private void GoldHeadCalculator_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        new GoldHeadCalculatorWindow(ViewModel.Account) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void TrainingCalculator_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        new TrainingCalculatorWindow(ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    public bool SelectSection(int index)
    {
        // Public section numbers are offset by one from tab indexes; for example, SelectSection(2)
        // selects tab 3. Tabs that are out of range or not visible are rejected with false.
        index++;
        if (index < 0 || index >= Sections.Items.Count
            || Sections.Items[index] is not TabItem { Visibility: Visibility.Visible })
            return false;
        Sections.SelectedIndex = index;
        return true;
    }

    public void SetTaskImportMenuFactory(Func<ContextMenu> factory)
    {
        // The factory is called again on right-click, so the menu reflects current data rather
        // than data from when it was first built.
        var surface = (FrameworkElement)DailyChecklistTab.Content;
        surface.ContextMenu = factory();
        // A transparent background makes the panel's empty space hit-testable, so right-clicks
        // there reach it.
        if (surface is Panel panel) panel.Background = Brushes.Transparent;
        surface.PreviewMouseRightButtonUp += (_, _) => surface.ContextMenu = factory();
        // Assigns a menu only when none is present.
        surface.ContextMenuOpening += (_, _) => surface.ContextMenu ??= factory();
        // Right-clicks on the tab outside the content area open a fresh menu by hand, placed on
        // the tab, and mark the event handled.
        DailyChecklistTab.PreviewMouseRightButtonUp += (_, args) =>
        {
            if (args.Handled || surface.IsMouseOver) return;
            var menu = factory();
            menu.PlacementTarget = DailyChecklistTab;
            menu.IsOpen = true;
            args.Handled = true;
        };
    }

    private void AddTransferMenus(ContextMenu menu, EquipmentSet source, EquipmentTransferKind kind, string? key = null)
    {
        // Adds a "Copy to" parent first, then a "Move to" parent. Each lists every set except the
        // source, compared by reference, and the optional key is passed on to CopyOrMoveToSet.
        foreach (bool move in new[] { false, true })
        {
            var parent = new MenuItem { Header = move ? "Move to … (swap occupied slots)" : "Copy to …" };
            foreach (EquipmentSet target in _account!.Equipment.Sets.Where(set => !ReferenceEquals(set, source)))
            {
                var item = new MenuItem { Header = target.Label };
                item.Click += (_, _) => CopyOrMoveToSet(source, target, kind, key, move);
                parent.Items.Add(item);
            }
            menu.Items.Add(parent);
        }
    }

    private ContextMenu BuildSetTransferMenu(EquipmentSet source)
    {
        var menu = new ContextMenu();
        // Two submenus are built: one for all equipment and one for the formation with all
        // armaments.
        foreach (var (header, kind) in new[] { ("All equipment", EquipmentTransferKind.Equipment), ("Formation + all armaments", EquipmentTransferKind.Formation) })
        {
            var item = new MenuItem { Header = header };
            var transfers = new ContextMenu();
            AddTransferMenus(transfers, source, kind);
            // The items are taken out of the temporary menu before they are added to the submenu,
            // because a WPF element can have only one logical parent.
            while (transfers.Items.Count > 0)
            {
                object child = transfers.Items[0];
                transfers.Items.RemoveAt(0);
                item.Items.Add(child);
            }
            menu.Items.Add(item);
        }
        return menu;
    }

    private void EquipmentTransferMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        while (menu.Items.Count > 1) menu.Items.RemoveAt(1);
        var select = new MenuItem { Header = "Select from catalog…" };
        menu.Items.Add(select);
        select.Click += (_, _) => (menu.PlacementTarget as UIElement)?.Focus();
        var import = new MenuItem { Header = "Import screenshot…" };
        import.Click += (_, args) => ImportScreenshot_Click(new Button { Tag = menu.DataContext is ArmamentSlotRow ? "Armaments" : "Equipment" }, args);
        menu.Items.Add(import);
        menu.Items.Add(new Separator());
        // Equipment rows transfer a single piece by entry key, and armament rows a single armament
        // by slot key. Any other DataContext gets only the select and import items.
        if (menu.DataContext is EquipmentSlotRow equipment)
        {
            AddTransferMenus(menu, ViewModel.ActiveEquipmentSet, EquipmentTransferKind.EquipmentPiece, equipment.Entry.Key);
            return;
        }
        if (menu.DataContext is ArmamentSlotRow armament)
            AddTransferMenus(menu, ViewModel.ActiveEquipmentSet, EquipmentTransferKind.Armament, armament.Slot.Key);
    }
}
