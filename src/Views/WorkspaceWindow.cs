using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

/// <summary>
/// The main window: a tab for each visible account's notes, the alarm center and the notification
/// center, with buttons that open the dashboard and the settings. Closing it hides it to the tray.
/// </summary>
public sealed class WorkspaceWindow : Window
{
    private readonly Action _changed;
    private readonly Func<Task> _persist;
    private readonly Func<AccountSettings, RokStatisticsScreenType, Task> _screenshotImported;
    private readonly Action _accountOrderChanged;
    private readonly IWebsiteAuthenticationService _authentication;
    private readonly NotesDataStore _dataStore;
    private readonly TabControl _tabs = new();
    private readonly AlarmCenterControl _alarms;
    private readonly NotificationCenterControl _notifications = new();
    private readonly TabItem _alarmsTab, _notificationsTab;
    private readonly FarmSyncControl _farmPage;
    private readonly TabItem _farmsTab;
    private readonly TextBlock _rewardStatus = new() { Foreground = Brushes.Silver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly List<AccountNotesControl> _accounts = [];
    private readonly Dictionary<int, int> _sections = [];
    private readonly Button _allianceButton = new() { Content = "Alliance", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed };
    private readonly ILogService _log = new LogService();
    private DashboardWindow? _dashboard;
    private SimulatorWindow? _simulator;
    private CompactTasksWindow? _compactTasks;
    private AllianceWindow? _alliance;
    private Action<DashboardWindow>? _rewardSnapshot;
    private Action<AccountNotesControl>? _rewardBalances;
    private int _notificationCount;
    private bool _exiting;

    public WorkspaceWindow(Action changed, Func<Task> persist, Func<AccountSettings, RokStatisticsScreenType, Task> screenshotImported,
        Action openSettings, Func<WebsiteNotification, Task<NotificationDeleteResult>> deleteNotification, Action accountOrderChanged,
        IWebsiteAuthenticationService authentication, NotesDataStore dataStore)
    {
        _changed = changed; _persist = persist; _screenshotImported = screenshotImported;
        _accountOrderChanged = accountOrderChanged; _authentication = authentication; _dataStore = dataStore;
        Title = "ROK Notes";
        MinWidth = 720; MinHeight = 420;
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        Foreground = Brushes.WhiteSmoke;
        var placement = dataStore.Configuration.General.WorkspacePlacement;
        Width = placement.Width; Height = placement.Height;
        WorkspacePlacementService.Apply(this, placement);
        _alarms = new AlarmCenterControl(changed);
        _alarms.ActiveCountsChanged += ShowAlarmCounts;
        _notifications.DeleteRequested += deleteNotification;
        _alarmsTab = new TabItem { Header = "Alarms", Content = _alarms };
        _notificationsTab = new TabItem { Header = "Notifications", Content = _notifications };
        _farmPage = new FarmSyncControl(dataStore, _alarms.AddFarm,
            (farm, request) => CreateDailyTasksAsync(dataStore.Configuration, null, request, farm));
        _farmsTab = new TabItem { Header = "Farms", Content = _farmPage };

        var bar = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
        foreach (var (text, click) in new (string, Action)[] { ("Dashboard", OpenDashboard), ("Simulator", OpenSimulator), ("Settings", openSettings) })
        {
            var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => click();
            DockPanel.SetDock(button, Dock.Left);
            bar.Children.Add(button);
        }
        _allianceButton.Click += (_, _) => OpenAlliance();
        DockPanel.SetDock(_allianceButton, Dock.Left);
        bar.Children.Add(_allianceButton);
        bar.Children.Add(_rewardStatus);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_tabs);
        Content = root;
        Closing += (_, e) =>
        {
            if (_exiting) return;
            // The program keeps running in the tray; Exit from the tray ends it.
            e.Cancel = true;
            CapturePlacement();
            Hide();
        };
        // The scan status is read again every ten minutes for the Sunday reminder.
        var scanStatus = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        scanStatus.Tick += (_, _) => _ = RefreshSundayScanStatusAsync();
        scanStatus.Start();
    }

    /// <summary>The Sunday scan text for reminders, from the website's weekly scan status.</summary>
    public string SundayScanReminderMessage { get; private set; } = "";

    public void ShowWorkspace()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        _ = RefreshSundayScanStatusAsync();
    }

    /// <summary>Builds a tab for each visible account, in display order, then the alarm and notification tabs.</summary>
    public void Rebuild(AppConfiguration configuration)
    {
        UpdateAllianceSession();
        var selected = (_tabs.SelectedItem as TabItem)?.Tag;
        _tabs.Items.Clear();
        _accounts.Clear();
        foreach (var account in configuration.Accounts.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Slot)
                     .Take(configuration.General.AccountCount).Where(account => KingdomFilterService.IsVisible(configuration, account.Kingdom)))
        {
            var control = new AccountNotesControl(account, configuration.GlobalDailyTasks, _changed,
                screenType => _screenshotImported(account, screenType),
                _alarms.Add, _alarms.AddAuto,
                (target, request) => CreateDailyTasksAsync(configuration, target, request),
                (target, request) => { TaskCreation.AddFuture(configuration, target, request); RefreshRecurringChecklists(); _changed(); },
                _authentication, configuration);
            control.ApplySettings(configuration.General);
            _rewardBalances?.Invoke(control);
            if (_sections.TryGetValue(account.Slot, out var last)) control.SelectSection(last);
            control.SectionChanged += section => _sections[account.Slot] = section;
            control.CompactTasksRequested += () => OpenCompactTasks(account.Slot);
            control.SetTaskImportMenuFactory(() =>
            {
                var copy = new ContextMenu();
                foreach (var (header, apply) in TaskImportService.CopyChoices(account, _accounts.Select(item => item.ViewModel.Account), _dataStore.Farms, configuration))
                {
                    var item = new MenuItem { Header = header };
                    item.Click += (_, _) => { apply(); RefreshRecurringChecklists(); _alarms.Refresh(); _changed(); };
                    copy.Items.Add(item);
                }
                return copy;
            });
            _accounts.Add(control);
            var menu = new ContextMenu();
            foreach (var (text, step) in new[] { ("Move left", -1), ("Move right", 1) })
            {
                var item = new MenuItem { Header = text };
                item.Click += (_, _) => MoveAccount(configuration, account, step);
                menu.Items.Add(item);
            }
            _tabs.Items.Add(new TabItem { Header = account.AccountName, Tag = account.Slot, Content = control, ContextMenu = menu });
        }
        if (_dataStore.Farms.Count > 0) _tabs.Items.Add(_farmsTab);
        _farmPage.Refresh();
        _tabs.Items.Add(_alarmsTab);
        _tabs.Items.Add(_notificationsTab);
        _alarms.SetConfiguration(configuration);
        _tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Tag, selected) && tab.Tag is not null)
            ?? _tabs.Items.OfType<TabItem>().FirstOrDefault();
    }

    public void SelectAccount(int slot)
    {
        if (_tabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Tag, slot)) is { } tab) _tabs.SelectedItem = tab;
    }

    public void SelectNotifications()
    {
        ShowWorkspace();
        _tabs.SelectedItem = _notificationsTab;
    }

    public void SetNotifications(IEnumerable<WebsiteNotification> notifications, bool hasLoaded)
    {
        _notifications.SetNotifications(notifications, hasLoaded);
        _notificationCount = notifications.Count();
        ShowAlarmCounts();
    }

    public void RefreshAlarms() => _alarms.Refresh();

    public void RefreshRecurringChecklists()
    {
        foreach (var control in _accounts) control.ViewModel.Refresh();
        _farmPage.Refresh();
    }

    /// <summary>Hands the reports to every account's balances and to the dashboard, now and when it opens.</summary>
    public void UpdateRewardSnapshot(IReadOnlyList<GatheringEntry> gathering, IReadOnlyList<GatheringBonusEntry> bonuses,
        IReadOnlyList<BarbarianEntry> battles, IReadOnlyList<OtherRewardReport> other, IReadOnlyList<FortReport> forts,
        IReadOnlyList<TradeReport> trades, string status, IReadOnlyList<FortReport>? campBattles = null)
    {
        _rewardBalances = control => control.ViewModel.UpdateRewardBalances(_dataStore.Configuration, gathering, battles, other, bonuses, forts, trades);
        foreach (var control in _accounts) _rewardBalances(control);
        _rewardSnapshot = dashboard => dashboard.UpdateRewardSnapshot(gathering, bonuses, battles, other, forts, trades, status, campBattles);
        if (_dashboard is not null) _rewardSnapshot(_dashboard);
        UpdateRewardStatus(status);
    }

    public void UpdateRewardStatus(string status)
    {
        _rewardStatus.Text = status;
        _dashboard?.UpdateRewardStatus(status);
    }

    public void CapturePlacement()
    {
        if (WorkspacePlacementService.Remember(_dataStore.Configuration.General.WorkspacePlacement, RestoreBounds, WindowState)) _changed();
    }

    public void CloseDashboardForExit() => _dashboard?.CloseForExit();

    public void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    private void OpenDashboard()
    {
        if (_dashboard is null)
        {
            _dashboard = new DashboardWindow(_dataStore, Navigate, _changed);
            _dashboard.Closed += (_, _) => _dashboard = null;
            _rewardSnapshot?.Invoke(_dashboard);
            _dashboard.Show();
        }
        _dashboard.BringForward();
    }

    private void Navigate(DashboardNavigationTarget target)
    {
        ShowWorkspace();
        if (target.OpensAlarms) { _tabs.SelectedItem = _alarmsTab; return; }
        if (target.OpensFarms)
        {
            _tabs.SelectedItem = _farmsTab;
            if (target.FarmRokId is { } rokId) _farmPage.SelectFarm(rokId);
            return;
        }
        if (target.Slot is not { } slot) return;
        SelectAccount(slot);
        var control = _accounts.FirstOrDefault(item => item.ViewModel.Account.Slot == slot);
        if (control is null) return;
        if (target.SectionIndex is { } section) control.SelectSection(section);
        if (target.EquipmentSetKey is { } key) control.SelectEquipmentSet(key);
    }

    private void OpenSimulator()
    {
        if (_simulator is null)
        {
            _simulator = new SimulatorWindow(_dataStore.Configuration, _changed) { Owner = this };
            _simulator.Closed += (_, _) => _simulator = null;
            _simulator.Show();
        }
        _simulator.Activate();
    }

    /// <summary>The quick checklist of the visible accounts and the farms, opened at the account whose button was clicked.</summary>
    private void OpenCompactTasks(int slot)
    {
        if (_compactTasks is null)
        {
            _compactTasks = new CompactTasksWindow(
                () => CompactTaskAccount.Read(_accounts.Select(control => (control.ViewModel.Account, (Action<string, bool>)control.CompleteCompactTask)),
                    _dataStore.Farms, (farm, id, completed) => _farmPage.CompleteTask(farm.RokId, id, completed)),
                id =>
                {
                    if (id.StartsWith("farm:", StringComparison.Ordinal)) Navigate(new DashboardNavigationTarget(null, true, false, null, FarmRokId: id["farm:".Length..]));
                    else SelectAccount(int.Parse(id));
                });
            _compactTasks.Closed += (_, _) => _compactTasks = null;
            _compactTasks.Show();
        }
        _compactTasks.SelectAccount(slot.ToString(), false);
        _compactTasks.Activate();
    }

    /// <summary>Shows the future alarms on each account tab and, with the notifications, on the Alarms tab; zero shows no number.</summary>
    private void ShowAlarmCounts()
    {
        var (configuration, now) = (_dataStore.Configuration, DateTimeOffset.UtcNow);
        static string Counted(string text, int count) => count == 0 ? text : $"{text} ({count})";
        foreach (var tab in _tabs.Items.OfType<TabItem>())
            if (tab.Content is AccountNotesControl { ViewModel.Account: var account })
                tab.Header = Counted(account.AccountName, AlarmBadgeCounter.ForAccount(configuration, account.Slot, now));
        _alarmsTab.Header = Counted("Alarms", AlarmBadgeCounter.Total(configuration, _notificationCount, now));
    }

    private async Task CreateDailyTasksAsync(AppConfiguration configuration, AccountSettings? account, Views.DailyTaskCreationRequest request,
        WebsiteFarm? thisFarm = null)
    {
        var farms = TaskCreation.AddDaily(configuration, _dataStore.Farms, account, request, DateTimeOffset.UtcNow, thisFarm);
        RefreshRecurringChecklists();
        _alarms.Refresh();
        await _persist();
        foreach (var farm in farms) await _dataStore.PersistFarmAsync(farm);
    }

    private void MoveAccount(AppConfiguration configuration, AccountSettings account, int step)
    {
        var ordered = configuration.Accounts.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Slot).ToList();
        var index = ordered.IndexOf(account);
        if (index + step < 0 || index + step >= ordered.Count) return;
        (ordered[index], ordered[index + step]) = (ordered[index + step], ordered[index]);
        for (var position = 0; position < ordered.Count; position++) ordered[position].DisplayOrder = position;
        Rebuild(configuration);
        SelectAccount(account.Slot);
        _accountOrderChanged();
    }

    private void OpenAlliance()
    {
        if (_alliance is null)
        {
            if (_authentication.CreateAllianceScannerClient() is not { } client) return;
            _alliance = new AllianceWindow(client) { Owner = this };
            _alliance.Closed += (_, _) => _alliance = null;
            _alliance.ScanSaved += (_, _) => _ = RefreshSundayScanStatusAsync();
            _alliance.SetScanWarning(SundayScanReminderMessage);
            _alliance.Show();
            _ = CheckAllianceAccessAsync(client);
        }
        _alliance.Activate();
    }

    /// <summary>Rebuild follows each sign-in and sign-out, so the alliance button and window follow the login.</summary>
    private void UpdateAllianceSession()
    {
        var client = _authentication.CreateAllianceScannerClient();
        _allianceButton.Visibility = client is null ? Visibility.Collapsed : Visibility.Visible;
        if (client is not null && _alliance is not null) _alliance.UpdateSession(client);
        else client?.Dispose();
    }

    private async Task CheckAllianceAccessAsync(AllianceScannerClient client)
    {
        try
        {
            await client.CheckAccessAsync();
            _alliance?.SetConnectionStatus("", false);
        }
        catch (Exception exception) { _alliance?.SetConnectionStatus(exception.Message, IsAccessRefused(exception)); }
    }

    private static bool IsAccessRefused(Exception exception) => exception is WebsiteAccessDeniedException
        or ScannerRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden };

    private async Task RefreshSundayScanStatusAsync()
    {
        using var client = _authentication.CreateAllianceScannerClient();
        if (client is null) return;
        try { SundayScanReminderMessage = SundayScanStatus.Parse(await client.GetWeeklyScanStatusAsync()).Message(DateTimeOffset.UtcNow); }
        catch (Exception exception)
        {
            SundayScanReminderMessage = "";
            _log.Error("The weekly scan status could not be read.", exception);
            if (IsAccessRefused(exception)) _alliance?.SetConnectionStatus(exception.Message, true);
        }
        _alliance?.SetScanWarning(SundayScanReminderMessage);
    }
}
