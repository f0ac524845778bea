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
    private readonly Action _openSettings;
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
    private DashboardWindow? _dashboard;
    private Action<DashboardWindow>? _rewardSnapshot;
    private bool _exiting;

    public WorkspaceWindow(Action changed, Func<Task> persist, Func<AccountSettings, RokStatisticsScreenType, Task> screenshotImported,
        Action openSettings, Func<WebsiteNotification, Task<NotificationDeleteResult>> deleteNotification, Action accountOrderChanged,
        IWebsiteAuthenticationService authentication, NotesDataStore dataStore)
    {
        _changed = changed; _persist = persist; _screenshotImported = screenshotImported; _openSettings = openSettings;
        _accountOrderChanged = accountOrderChanged; _authentication = authentication; _dataStore = dataStore;
        Title = "ROK Notes";
        MinWidth = 720; MinHeight = 420;
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        Foreground = Brushes.WhiteSmoke;
        var placement = dataStore.Configuration.General.WorkspacePlacement;
        Width = placement.Width; Height = placement.Height;
        WorkspacePlacementService.Apply(this, placement);
        _alarms = new AlarmCenterControl(changed);
        _notifications.DeleteRequested += deleteNotification;
        _alarmsTab = new TabItem { Header = "Alarms", Content = _alarms };
        _notificationsTab = new TabItem { Header = "Notifications", Content = _notifications };
        _farmPage = new FarmSyncControl(dataStore, _alarms.AddFarm,
            (farm, request) => CreateDailyTasksAsync(dataStore.Configuration, null, request, farm));
        _farmsTab = new TabItem { Header = "Farms", Content = _farmPage };

        var bar = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
        foreach (var (text, click) in new (string, Action)[] { ("Dashboard", OpenDashboard), ("Settings", openSettings) })
        {
            var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => click();
            DockPanel.SetDock(button, Dock.Left);
            bar.Children.Add(button);
        }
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

    public void SetNotifications(IEnumerable<WebsiteNotification> notifications, bool hasLoaded) =>
        _notifications.SetNotifications(notifications, hasLoaded);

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
        foreach (var control in _accounts)
            control.ViewModel.UpdateRewardBalances(_dataStore.Configuration, gathering, battles, other, bonuses, forts, trades);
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
        // The dashboard numbers its sections 1 (marches), 2 (statistics, or a march's equipment set
        // when a set key comes with it), 3 (checklist) and 4 (to-dos); the control counts Buffs,
        // Troops, Commanders, Equipment, Resources, Checklist and To-dos from 0.
        if (target.SectionIndex is { } section)
            control.SelectSection(section switch { 1 => 2, 2 => target.EquipmentSetKey is null ? 4 : 3, 3 => 5, 4 => 6, _ => section });
        if (target.EquipmentSetKey is { } key) control.SelectEquipmentSet(key);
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

    private async Task RefreshSundayScanStatusAsync()
    {
        using var client = _authentication.CreateAllianceScannerClient();
        if (client is null) return;
        try { SundayScanReminderMessage = SundayScanStatus.Parse(await client.GetWeeklyScanStatusAsync()).Message(DateTimeOffset.UtcNow); }
        catch (Exception) { SundayScanReminderMessage = ""; }
    }
}
