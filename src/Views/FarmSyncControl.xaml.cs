using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// The farm tabs: each farm (a WebsiteFarm as item) shows its name and its badges (alarms, golden
/// chest timer) beside a compact remove icon. Below them the selected farm's checklist. The store builds its farms again on every save, so
/// the handlers work on the store's current farm of the same RokId.
/// </summary>
public partial class FarmSyncControl : UserControl
{
    // Set by the workspace; the parameterless constructor only builds the XAML, whose templates
    // the smoke test reads.
    private readonly NotesDataStore _dataStore = null!;
    private readonly Action<WebsiteFarm> _createAlarm = null!;
    private readonly Func<WebsiteFarm, DailyTaskCreationRequest, Task> _createDailyTasks = null!;
    private readonly DispatcherTimer _badgeTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public FarmSyncControl()
    {
        InitializeComponent();
    }

    public FarmSyncControl(NotesDataStore dataStore, Action<WebsiteFarm> createAlarm,
        Func<WebsiteFarm, DailyTaskCreationRequest, Task> createDailyTasks) : this()
    {
        _dataStore = dataStore; _createAlarm = createAlarm; _createDailyTasks = createDailyTasks;
        // The badges are refreshed once a second while the page is shown, as the account page
        // refreshes its golden chest.
        _badgeTimer.Tick += (_, _) => RefreshBadges();
        Loaded += (_, _) => { Refresh(); _badgeTimer.Start(); };
        Unloaded += (_, _) => _badgeTimer.Stop();
        Refresh();
    }

    /// <summary>Lists the store's farms and the selected farm's checklist again.</summary>
    public void Refresh()
    {
        var selected = (FarmList.SelectedItem as WebsiteFarm)?.RokId;
        FarmList.ItemsSource = _dataStore.Farms;
        FarmList.SelectedItem = _dataStore.Farms.FirstOrDefault(farm => farm.RokId == selected) ?? _dataStore.Farms.FirstOrDefault();
        FarmTaskList.Items.Refresh();
        RefreshBadges();
    }

    public void SelectFarm(string rokId)
    {
        if (FarmList.Items.OfType<WebsiteFarm>().FirstOrDefault(farm => farm.RokId == rokId) is { } farm) FarmList.SelectedItem = farm;
    }

    /// <summary>
    /// Ticks or unticks a farm checklist item by its id through the dashboard's farm row calls, then
    /// saves the farm. The Daily VIP claim runs first and throws InvalidOperationException or
    /// OverflowException before anything is recorded; the caller shows its message.
    /// </summary>
    public static async Task SetTaskCompletionAsync(NotesDataStore dataStore, WebsiteFarm farm, string taskId, bool done)
    {
        var item = farm.Checklist.FirstOrDefault(x => string.Equals(x.Id, taskId, StringComparison.OrdinalIgnoreCase));
        if (item is null) return;
        if (done && item.RecurrenceKey == "claim-daily-vip") VipDailyRewards.ClaimFarm(dataStore.Configuration, farm.RokId.Trim(), DateTimeOffset.UtcNow);
        item.IsCompleted = done;
        RecurringChecklistService.SetCompletion(FarmState(dataStore.Configuration, farm.RokId), item.RecurrenceKey, item.Recurrence, done, DateTimeOffset.UtcNow);
        await dataStore.PersistFarmAsync(farm);
    }

    private static RecurringChecklistState FarmState(AppConfiguration configuration, string rokId)
    {
        if (!configuration.FarmRecurringChecklists.TryGetValue(rokId, out var state)) configuration.FarmRecurringChecklists[rokId] = state = new();
        return state;
    }

    private void RefreshBadges()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var farm in FarmList.Items.OfType<WebsiteFarm>())
        {
            var state = FarmState(_dataStore.Configuration, farm.RokId);
            farm.AlarmCount = AlarmBadgeCounter.ForFarm(_dataStore.Configuration, farm.RokId, now);
            farm.ChestReady = RecurringChecklistService.IsGoldenChestReady(state, now);
            farm.RunTime = RecurringChecklistService.FormatGoldenChestTimer(state, now);
        }
    }

    private WebsiteFarm? SelectedFarm() => FarmList.SelectedItem is WebsiteFarm shown
        ? _dataStore.Farms.FirstOrDefault(farm => farm.RokId == shown.RokId) : null;

    private static WebsiteFarmChecklistItem? Current(WebsiteFarm farm, object? row) => row is WebsiteFarmChecklistItem shown
        ? farm.Checklist.FirstOrDefault(item => string.Equals(item.Id, shown.Id, StringComparison.OrdinalIgnoreCase)) : null;

    private void FarmList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        FarmTaskList.ItemsSource = (FarmList.SelectedItem as WebsiteFarm)?.Checklist;

    private async void RemoveFarm_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: WebsiteFarm farm }) return;
        if (ToolDialog.Show(Window.GetWindow(this), $"Remove the farm \"{farm.DisplayLabel}\"?", "Remove farm",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _dataStore.RemoveFarmAsync(farm);
        if (!result.Success) ToolDialog.Show(Window.GetWindow(this), result.Error ?? "", "Remove farm", MessageBoxButton.OK, MessageBoxImage.Error);
        Refresh();
    }

    private void FarmTask_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: WebsiteFarmChecklistItem row, IsChecked: bool done } && SelectedFarm() is { } farm)
            CompleteTask(farm.RokId, row.Id, done);
    }

    /// <summary>The farm checklist's tick, also used by the quick checklist: on the store's current farm of that RokId.</summary>
    public async void CompleteTask(string rokId, string taskId, bool done)
    {
        if (_dataStore.Farms.FirstOrDefault(farm => farm.RokId == rokId) is not { } farm) return;
        try { await SetTaskCompletionAsync(_dataStore, farm, taskId, done); }
        catch (Exception error) when (error is InvalidOperationException or OverflowException)
        {
            ToolDialog.Show(Window.GetWindow(this), error.Message, "Claim Daily VIP", MessageBoxButton.OK, MessageBoxImage.Information, null);
        }
        Refresh();
    }

    private async void FarmTaskText_LostFocus(object sender, RoutedEventArgs e)
    {
        // The text box wrote the shown item; a reward task keeps its title (WebsiteFarmChecklistItem.Text).
        if (sender is not TextBox { DataContext: WebsiteFarmChecklistItem row } || SelectedFarm() is not { } farm || Current(farm, row) is not { } item) return;
        item.Text = row.Text;
        await _dataStore.PersistFarmAsync(farm);
    }

    private async void RemoveFarmTask_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: var row } || SelectedFarm() is not { } farm || Current(farm, row) is not { } item || item.IsRewardTask) return;
        var key = RecurringChecklistService.DeletePermanently(farm, FarmState(_dataStore.Configuration, farm.RokId), item, _dataStore.Configuration.GlobalDailyTasks);
        _dataStore.Configuration.FarmAlarms.RemoveAll(alarm => alarm.FarmRokId == farm.RokId && string.Equals(alarm.Alarm.LinkedTaskKey, key, StringComparison.OrdinalIgnoreCase));
        await _dataStore.PersistFarmAsync(farm);
        Refresh();
    }

    private void CreateAlarm_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFarm() is { } farm) _createAlarm(farm);
    }

    private async void CreateDailyTasks_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFarm() is not { } farm) return;
        var dialog = new TaskCreationWindow(farm) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.DailyRequest == null) return;
        await _createDailyTasks(farm, dialog.DailyRequest);
    }
}
