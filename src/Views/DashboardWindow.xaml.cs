/*
 * Keeps the latest imported report lists (gathering, bonuses, barbarian battles, forts, camp
 * battles, trades, other rewards) in fields and pushes them into the reward panels, balance panels
 * and accounts page, filtered by the dashboard account selection. Outside callers deliver data
 * through the Update methods. Data store changes and the window becoming visible restart a short
 * timer, and its tick runs RefreshDashboard, which replays the cached lists through UpdateRewards.
 * Task check and delete handlers edit account or farm checklists, save them, and then refresh.
 * Window position and size are restored on Loaded, saved after moves settle, and saved again on
 * closing.
 */
using Microsoft.Win32; using RokAccountNotes.Models; using RokAccountNotes.Services; using System.ComponentModel; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Data; using System.Windows.Media; using System.Windows.Shapes; using System.Windows.Threading;using RokAccountNotes.Persistence;using RokAccountNotes.ViewModels;
namespace RokAccountNotes.Views;
public partial class DashboardWindow:Window{private readonly RewardDashboardControl _gatheringRewards=new(false),_barbRewards=new(true);
    /// <summary>
    /// Every list starts empty, so a refresh before the first import sees no nulls.
    /// _fortSnapshotDirty is true while the fort panel has not yet received a snapshot that arrived
    /// when the window was hidden.
    /// </summary>
    private FortRewardsControl? _fortRewards;private IReadOnlyList<FortReport> _stockForts=Array.Empty<FortReport>(),_campBattles=Array.Empty<FortReport>();private IReadOnlyList<TradeReport> _tradeReports=Array.Empty<TradeReport>();private IReadOnlyList<GatheringEntry> _rewardGathering=Array.Empty<GatheringEntry>();private IReadOnlyList<GatheringBonusEntry> _rewardBonuses=Array.Empty<GatheringBonusEntry>();private IReadOnlyList<BarbarianEntry> _rewardBattles=Array.Empty<BarbarianEntry>();private IReadOnlyList<OtherRewardReport> _otherRewards=Array.Empty<OtherRewardReport>();private string _rewardStatus="Waiting for first import…";private bool _fortSnapshotDirty;
    /// <summary>
    /// The header timer ticks once a second to redraw the clock. The other two timers are created
    /// in the constructor.
    /// </summary>
    private readonly DispatcherTimer _headerTimer=new(){Interval=TimeSpan.FromSeconds(1)},_placementTimer,_refreshTimer;
    /// <summary>
    /// Only village resources depend on trades here, so they are recomputed with the cached
    /// gathering list before the accounts page is rebuilt.
    /// </summary>
    public void UpdateTrades(IReadOnlyList<TradeReport> reports){_tradeReports=reports;VillageResources.Update(_dataStore.Configuration,_rewardGathering,reports);RefreshAccountsPage();}
    /// <summary>
    /// The fort selection is set before Update so the fort panel filters with the current accounts.
    /// Speedup and chest balances include fort data, so they are recomputed from the cached
    /// battles, bonuses and other rewards.
    /// </summary>
    public void UpdateForts(IReadOnlyList<FortReport> reports){_stockForts=reports;if(_fortRewards!=null)_fortRewards.SelectedAccountIds=DashboardAccountFilter.SelectedIds(_dataStore.Capture());_fortRewards?.Update(reports,_otherRewards,_campBattles);SpeedupBalances.Update(_dataStore.Configuration,_rewardBattles,_otherRewards,reports);ResourceChestBalances.Update(_dataStore.Configuration,_rewardBattles,_rewardBonuses,_otherRewards,_stockForts);RefreshAccountsPage();}
    /// <summary>
    /// Only the fort panel and accounts page are refreshed here. The speedup, chest and
    /// other-reward panels pick up the new list on the next UpdateRewards.
    /// </summary>
    public void UpdateOtherRewards(IReadOnlyList<OtherRewardReport> entries){_otherRewards=entries;_fortRewards?.Update(_stockForts,entries,_campBattles);RefreshAccountsPage();}
    /// <summary>
    /// Passes the status text to both reward panels without recomputing any totals.
    /// </summary>
    public void UpdateRewardStatus(string status){_rewardStatus=status;_gatheringRewards.UpdateStatus(status);_barbRewards.UpdateStatus(status);}    
/// <summary>
/// Replaces every cached list at once. A null campBattles becomes an empty list, so later fort
/// updates never receive null.
/// </summary>
public void UpdateRewardSnapshot(IReadOnlyList<GatheringEntry> gathering,IReadOnlyList<GatheringBonusEntry> bonuses,IReadOnlyList<BarbarianEntry> battles,IReadOnlyList<OtherRewardReport> other,IReadOnlyList<FortReport> forts,IReadOnlyList<TradeReport> trades,string status,IReadOnlyList<FortReport>? campBattles=null){
    _otherRewards=other;_stockForts=forts;_tradeReports=trades;_campBattles=campBattles??Array.Empty<FortReport>();
    _rewardGathering=gathering;_rewardBonuses=bonuses;_rewardBattles=battles;_rewardStatus=status;_fortSnapshotDirty=true;
    // While hidden, the snapshot is only cached and the dirty flag stays set. When the window
    // becomes visible, IsVisibleChanged schedules RefreshDashboard, which then feeds the fort
    // panel.
    if(!IsVisible)return;
    _fortRewards?.Update(forts,_otherRewards,_campBattles);
    _fortSnapshotDirty=false;
    UpdateRewards(gathering,bonuses,battles,status);
}
/// <summary>
/// Reads the account selection once and gives the same set to all three reward panels. The
/// gathering panel gets null for forts, and the barbarian panel gets the cached forts. The
/// learning-issues tab is shown only when the data store allows it, and OtherRewards is updated
/// only then. If the tab is hidden while selected, selection moves to the unified accounts tab so
/// no collapsed tab stays active.
/// </summary>
public void UpdateRewards(IReadOnlyList<GatheringEntry> gathering,IReadOnlyList<GatheringBonusEntry> bonuses,IReadOnlyList<BarbarianEntry> battles,string status){var selectedAccounts=DashboardAccountFilter.SelectedIds(_dataStore.Capture());_gatheringRewards.SelectedAccountIds=_barbRewards.SelectedAccountIds=selectedAccounts;if(_fortRewards!=null){_fortRewards.SelectedAccountIds=selectedAccounts;_fortRewards.Update(_stockForts,_otherRewards,_campBattles);}_rewardGathering=gathering;_rewardBonuses=bonuses;_rewardBattles=battles;_rewardStatus=status;_gatheringRewards.Update(_dataStore.Configuration,gathering,bonuses,battles,status,null);_barbRewards.Update(_dataStore.Configuration,gathering,bonuses,battles,status,_stockForts);VillageResources.Update(_dataStore.Configuration,gathering,_tradeReports);SpeedupBalances.Update(_dataStore.Configuration,battles,_otherRewards,_stockForts);ResourceChestBalances.Update(_dataStore.Configuration,battles,bonuses,_otherRewards,_stockForts);LearningIssuesTab.Visibility=_dataStore.CanSeeLearningIssues?Visibility.Visible:Visibility.Collapsed;if(LearningIssuesTab.Visibility==Visibility.Visible)OtherRewards.Update(_dataStore.Configuration,_otherRewards,battles,gathering);else if(LearningIssuesTab.IsSelected)UnifiedAccountsTab.IsSelected=true;RefreshAccountsPage();}
/// <summary>
/// _placementReady stays false until Loaded has applied the saved placement. This stops early size
/// and location events from scheduling a save. _allowClose is set only by CloseForExit and is
/// checked by SavePlacement.
/// </summary>
private readonly NotesDataStore _dataStore;private readonly Action<DashboardNavigationTarget> _navigate;private readonly Action _placementChanged;private bool _placementReady;    private readonly DashboardAccountsControl _accountsPage;
    private readonly ActivityJournalControl _activityPage;private bool _allowClose;
public DashboardWindow(NotesDataStore dataStore,Action<DashboardNavigationTarget> navigate,Action placementChanged){InitializeComponent();_dataStore=dataStore;ReportsHost.Content=new BattleReportsControl(new(dataStore.ActivityDatabasePath),dataStore.Configuration);
// The combat balance panel gets a delegate rather than a fixed set, so it reads the current
// account selection each time it asks. The accounts page's analysis callback selects the slot in
// MarchAnalysis and switches to the analysis tab.
CombatBalanceHost.Content=new CombatBalanceControl(new(dataStore.ActivityDatabasePath),()=>DashboardAccountFilter.SelectedIds(_dataStore.Capture()),dataStore.Configuration.General,placementChanged);GatheringHost.Content=_gatheringRewards;BarbsHost.Content=_barbRewards;_navigate=navigate;_placementChanged=placementChanged;_accountsPage=new DashboardAccountsControl(_navigate,slot=>{MarchAnalysis.SelectAccount(slot);AnalysisTab.IsSelected=true;},DashboardTaskCheck_Click,DashboardTaskDelete_Click);_accountsPage.CombatChanged=()=>{_placementChanged();RefreshDashboard();};
// The activity page starts collapsed. It shares a grid with the accounts page, so only visibility
// decides which one shows.
_activityPage=new(_dataStore,_placementChanged){Visibility=Visibility.Collapsed};ActivityLogButton.ToolTip="Click for the current log. Right-click to archive or open previous logs.";ActivityLogButton.ContextMenu=new ContextMenu();
// The archive menu is rebuilt every time it opens. A disabled "Loading…" item fills it while
// archives are read on a worker thread, so the UI thread is not blocked.
ActivityLogButton.ContextMenu.Opened+=async(_,_)=>{
    var menu=ActivityLogButton.ContextMenu!;menu.Items.Clear();menu.Items.Add(new MenuItem{Header="Loading…",IsEnabled=false});
    try{var archives=await Task.Run(()=>new GatheringStore(_dataStore.ActivityDatabasePath).ReadActivityArchives());
        // The archive action always comes first, followed by a separator, whether or not any
        // archives exist.
        menu.Items.Clear();var archive=new MenuItem{Header="Archive current log & start new"};archive.Click+=async(_,_)=>await _activityPage.ArchiveAsync();menu.Items.Add(archive);menu.Items.Add(new Separator());
        if(archives.Count==0)menu.Items.Add(new MenuItem{Header="No archived logs",IsEnabled=false});
        // Each archive item opens that archive in the activity page. Its label is the archive time
        // converted to UTC.
        foreach(var item in archives){var entry=new MenuItem{Header=$"Archived {item.ArchivedAtUtc.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC"};entry.Click+=(_,_)=>OpenActivityLog(item);menu.Items.Add(entry);}
    }catch{menu.Items.Clear();menu.Items.Add(new MenuItem{Header="Could not load archived logs",IsEnabled=false});}};
// Back reverses OpenActivityLog by hiding the log and showing the accounts page again.
_activityPage.Back+=()=>{_activityPage.Visibility=Visibility.Collapsed;_accountsPage.Visibility=Visibility.Visible;};var unified=new Grid();unified.Children.Add(_accountsPage);unified.Children.Add(_activityPage);AccountsHost.Content=unified;
        // Every panel's Save callback reports through _placementChanged, the same callback used
        // for placement and task edits. The fort panel is created before the lambdas that forward
        // AP and healing ledgers to it can run.
        OutgoingTrades.Save=_placementChanged;VillageResources.Save=_placementChanged;SpeedupBalances.Save=_placementChanged;ResourceChestBalances.Save=_placementChanged;OtherRewards.Save=_placementChanged;_barbRewards.Save=_placementChanged;_fortRewards=new FortRewardsControl(_dataStore.Configuration,_placementChanged);_barbRewards.ApChanged=ledger=>_fortRewards.UpdateApLedger(ledger);_barbRewards.HealingChanged=ledger=>_fortRewards.UpdateHealing(ledger);_barbRewards.CombatChanged=()=>{_placementChanged();RefreshDashboard();};_fortRewards.CombatChanged=RefreshDashboard;FortsHost.Content=_fortRewards;
        // Each move, resize or state change restarts the 400 ms timer. A drag therefore produces a
        // single save once the window has been still for 400 ms.
        _placementTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};_placementTimer.Tick+=(_,_)=>{_placementTimer.Stop();SavePlacement();};LocationChanged+=(_,_)=>SchedulePlacementSave();SizeChanged+=(_,_)=>SchedulePlacementSave();StateChanged+=(_,_)=>SchedulePlacementSave();
// Loaded applies the saved placement before setting _placementReady. Events raised while
// ApplyPlacement runs therefore do not schedule a save. Farms are fetched on first load only if
// the data store has not loaded them yet.
_refreshTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(180)};_refreshTimer.Tick+=(_,_)=>{_refreshTimer.Stop();RefreshDashboard();};_dataStore.Changed+=DataStore_Changed;_headerTimer.Tick+=(_,_)=>RefreshHeader();_headerTimer.Start();IsVisibleChanged+=(_,_)=>{if(IsVisible)ScheduleRefresh();};Loaded+=async(_,_)=>{var settings=_dataStore.Configuration.General;ApplyPlacement(settings.DashboardPlacement);_placementReady=true;RefreshDashboard();if(!_dataStore.WebsiteFarmsLoaded)await RefreshFarmsAsync();};}
/// <summary>
/// Shows the window if hidden, restores it from minimized, then activates it.
/// </summary>
public void BringForward(){if(!IsVisible)Show();if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Activate();}
/// <summary>
/// Setting _allowClose first lets SavePlacement run even if the window is no longer loaded during
/// this close.
/// </summary>
public void CloseForExit(){_allowClose=true;Close();}
/// <summary>
/// Changed can arrive from a non-UI thread, so scheduling is marshalled to the dispatcher because
/// the timer belongs to it.
/// </summary>
private void DataStore_Changed(object? sender,NotesDataChangedEventArgs e){if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(ScheduleRefresh);return;}ScheduleRefresh();}
/// <summary>
/// Stopping before starting restarts the countdown, so a burst of changes within 180 ms results in
/// one refresh. RefreshDashboard does nothing while hidden, and the dirty fort snapshot is sent
/// before the rewards are replayed.
/// </summary>
private void ScheduleRefresh(){_refreshTimer.Stop();_refreshTimer.Start();}    private void RefreshDashboard(){if(!IsVisible)return;if(_fortSnapshotDirty){_fortRewards?.Update(_stockForts,_otherRewards,_campBattles);_fortSnapshotDirty=false;}UpdateRewards(_rewardGathering,_rewardBonuses,_rewardBattles,_rewardStatus);MarchAnalysis.Configure(_dataStore.Capture().VisibleAccounts,_dataStore.Configuration);
        // Battle insights wait until Loaded has run. The MarchAnalysis configuration above is
        // still applied on every refresh.
        if(_placementReady)MarchAnalysis.RefreshBattleInsights();
    }
    /// <summary>
    /// The selection label counts choices not in the hidden set. For example, 5 choices with 2
    /// hidden show "Accounts · 3/5 ▾", and none hidden shows "All". One `now` is shared by the
    /// resource snapshots and the view model so both use the same instant. DataContext is replaced
    /// with a new view model each time.
    /// </summary>
    private void RefreshAccountsPage(){var snapshot=_dataStore.Capture();OutgoingTrades.SelectedAccountIds=DashboardAccountFilter.SelectedIds(snapshot);OutgoingTrades.Update(_dataStore.Configuration,_tradeReports);var choices=DashboardAccountFilter.Choices(snapshot);var selected=choices.Count(a=>!snapshot.Configuration.General.DashboardHiddenAccounts.Contains(a.Key));DashboardAccountButton.Content=selected==choices.Count?"Accounts · All ▾":$"Accounts · {selected}/{choices.Count} ▾";var now=DateTimeOffset.UtcNow;var resourceSnapshots=DashboardResourceBalances.Capture(snapshot,_rewardGathering,_rewardBattles,_otherRewards,_rewardBonuses,_stockForts,_tradeReports,now);var viewModel=DashboardViewModelBuilder.Build(snapshot,now,resourceSnapshots);DataContext=viewModel;RefreshHeader();_accountsPage.Update(snapshot,viewModel,_rewardGathering,_rewardBattles,_otherRewards,_rewardBonuses,_stockForts,_tradeReports,resourceSnapshots);}
/// <summary>
/// Runs every second, so it returns early while hidden. "No upcoming events" is replaced by
/// "Calendar unavailable" only when the calendar failed to load. This keeps an empty result from a
/// failed load from reading as a quiet schedule.
/// </summary>
private void RefreshHeader(){if(!IsVisible)return;var now=DateTimeOffset.UtcNow;var header=DashboardHeader.Build(_dataStore.Capture(),_dataStore.CalendarEvents,now);HeaderLive.Text=$"Ingame:\n{now:HH:mm:ss} UTC";HeaderAlliance.Text=_dataStore.CalendarUnavailable&&header.Alliance=="No upcoming events"?"Calendar unavailable":header.Alliance;HeaderAlliance.ToolTip=HeaderAlliance.Text+(_dataStore.CalendarUnavailable?"\nSome linked calendars could not be loaded.":"");
// The local button carries the header's LocalKey in its Tag.
HeaderLocal.Text=header.Local;HeaderLocalButton.ToolTip=header.Local;HeaderLocalButton.Tag=header.LocalKey;HeaderChests.Text=header.Chests;HeaderChests.ToolTip=header.Chests;}
/// <summary>
/// The dialog starts with every choice that is not currently hidden selected. Colour strings are
/// converted through Brush, which falls back on bad values.
/// </summary>
private void DashboardAccountFilter_Click(object sender,RoutedEventArgs e){var snapshot=_dataStore.Capture();var choices=DashboardAccountFilter.Choices(snapshot);var dialog=new AccountFilterWindow(choices.Select(a=>new AccountFilterWindow.Choice(a.Key,a.Name,Brush(a.Color))),choices.Where(a=>!snapshot.Configuration.General.DashboardHiddenAccounts.Contains(a.Key)).Select(a=>a.Key).ToHashSet()){Owner=this};
// Cancelling the dialog leaves the hidden-account list untouched.
if(dialog.ShowDialog()!=true)return;DashboardAccountFilter.Apply(snapshot,dialog.SelectedIds);
// The combat balance panel keeps its own loaded data, so it is told to reload. The change is then
// reported and the dashboard redrawn.
if(CombatBalanceHost.Content is CombatBalanceControl combatBalance)combatBalance.RefreshAsync();_placementChanged();RefreshDashboard();}    
/// <summary>
/// Redraws only after the farm fetch has completed.
/// </summary>
private async Task RefreshFarmsAsync(){await _dataStore.RefreshFarmsAsync();RefreshDashboard();}
/// <summary>
/// The attention button's Tag carries the slot, the farms and alarms flags, and the section to
/// open.
/// </summary>
private void OpenAttention_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardAttentionItem attention})_navigate(new(attention.Slot,attention.OpensFarms,attention.OpensAlarms,attention.SectionIndex));}
private void ActivityLog_Click(object sender,RoutedEventArgs e)=>OpenActivityLog();
/// <summary>
/// A null archive shows the current log. The unified accounts tab is selected first so the log is
/// visible.
/// </summary>
private void OpenActivityLog(ActivityArchive? archive=null){_activityPage.ShowLog(archive);UnifiedAccountsTab.IsSelected=true;_accountsPage.Visibility=Visibility.Collapsed;_activityPage.Visibility=Visibility.Visible;}
/// <summary>
/// Nothing happens unless the key matches an account card in the current view model. On a match,
/// the log is hidden and the account's tasks are shown.
/// </summary>
private void NextAlarm_Click(object sender,RoutedEventArgs e){if(sender is not Button{Tag:string key}||string.IsNullOrWhiteSpace(key))return;var card=(DataContext as DashboardViewModel)?.AccountCards.FirstOrDefault(item=>item.Key==key);if(card!=null){UnifiedAccountsTab.IsSelected=true;_activityPage.Visibility=Visibility.Collapsed;_accountsPage.Visibility=Visibility.Visible;_accountsPage.ShowTasks(key);}}
/// <summary>
/// The pattern requires a non-null IsChecked, so an indeterminate checkbox is ignored.
/// </summary>
private async void DashboardTaskCheck_Click(object sender,RoutedEventArgs e){if(sender is not CheckBox{Tag:DashboardOpenTask row,IsChecked:bool done})return;
    // Account rows have an "account:" owner key and a Guid id. IsFuture selects which task list to
    // search. Anything unparsable or missing is ignored.
    if(row.OwnerKey.StartsWith("account:",StringComparison.Ordinal)){  if(!Guid.TryParse(row.Id,out var id))return;var account=FindAccount(row.OwnerKey);var task=(row.IsFuture?account?.FutureTasks:account?.Tasks)?.FirstOrDefault(item=>item.Id==id);if(account is null||task is null)return;
        // The daily VIP claim runs before the task is marked done. If the claim throws, the
        // checkbox is reset, the message is shown, and the task stays incomplete.
        if(done&&task.RecurrenceKey=="claim-daily-vip"){try{VipDailyRewards.Claim(_dataStore.Configuration,account,DateTimeOffset.UtcNow);}catch(Exception error)when(error is InvalidOperationException or OverflowException){((CheckBox)sender).IsChecked=false;ToolDialog.Show(this,error.Message,"Claim Daily VIP",MessageBoxButton.OK,MessageBoxImage.Information,null);return;}}
        // Completion is stored both on the task and in the account's recurring checklist state.
        // The configuration is then marked changed.
        task.IsCompleted=done;RecurringChecklistService.SetCompletion(account.RecurringChecklist,task.RecurrenceKey,task.Recurrence,done,DateTimeOffset.UtcNow);_dataStore.NotifyConfigurationChanged();
    }else{  var farm=FindFarm(row.OwnerKey);var item=farm?.Checklist.FirstOrDefault(x=>string.Equals(x.Id,row.Id,StringComparison.OrdinalIgnoreCase));if(farm is null||item is null)return;if(done&&item.RecurrenceKey=="claim-daily-vip"){try{VipDailyRewards.ClaimFarm(_dataStore.Configuration,farm.RokId.Trim(),DateTimeOffset.UtcNow);}catch(Exception error)when(error is InvalidOperationException or OverflowException){((CheckBox)sender).IsChecked=false;ToolDialog.Show(this,error.Message,"Claim Daily VIP",MessageBoxButton.OK,MessageBoxImage.Information,null);return;}}
            // Farm items are matched by id case-insensitively. Their recurring state lives in
            // configuration under the farm's RokId, and the farm itself is saved asynchronously.
            item.IsCompleted=done;RecurringChecklistService.SetCompletion(FarmState(farm.RokId),item.RecurrenceKey,item.Recurrence,done,DateTimeOffset.UtcNow);await _dataStore.PersistFarmAsync(farm);}
    // Both paths end by reporting the change and redrawing.
    _placementChanged();RefreshDashboard();}
/// <summary>
/// Rows without CanDelete are ignored. Reward tasks are also rejected below in both paths.
/// </summary>
private async void DashboardTaskDelete_Click(object sender,RoutedEventArgs e){if(sender is not Button{Tag:DashboardOpenTask row}||!row.CanDelete)return;
// Future tasks are only removed from their list, while current tasks go through DeletePermanently
// together with the global daily tasks. Alarms linked to the task's recurrence key are removed,
// with the key compared case-insensitively.
if(row.OwnerKey.StartsWith("account:",StringComparison.Ordinal)){  if(!Guid.TryParse(row.Id,out var id))return;var account=FindAccount(row.OwnerKey);var task=(row.IsFuture?account?.FutureTasks:account?.Tasks)?.FirstOrDefault(item=>item.Id==id);if(account is null||task is null||task.IsRewardTask)return;if(row.IsFuture)account.FutureTasks.Remove(task);else RecurringChecklistService.DeletePermanently(account,task,_dataStore.Configuration.GlobalDailyTasks);account.Alarms.RemoveAll(alarm=>string.Equals(alarm.LinkedTaskKey,task.RecurrenceKey,StringComparison.OrdinalIgnoreCase));_dataStore.NotifyConfigurationChanged();}
else{  var farm=FindFarm(row.OwnerKey);var item=farm?.Checklist.FirstOrDefault(x=>string.Equals(x.Id,row.Id,StringComparison.OrdinalIgnoreCase));if(farm is null||item is null||item.IsRewardTask)return;var state=FarmState(farm.RokId);var key=RecurringChecklistService.DeletePermanently(farm,state,item,_dataStore.Configuration.GlobalDailyTasks);_dataStore.Configuration.FarmAlarms.RemoveAll(alarm=>alarm.FarmRokId==farm.RokId&&string.Equals(alarm.Alarm.LinkedTaskKey,key,StringComparison.OrdinalIgnoreCase));await _dataStore.PersistFarmAsync(farm);}
// Runs after either deletion path.
_placementChanged();RefreshDashboard();}
/// <summary>
/// Strips the "account:" prefix and parses the rest as a slot; for example, "account:3" finds slot
/// 3. A non-numeric remainder returns null.
/// </summary>
private AccountSettings? FindAccount(string key){if(!int.TryParse(key["account:".Length..],out var slot))return null;return _dataStore.Configuration.Accounts.FirstOrDefault(item=>item.Slot==slot);}
/// <summary>
/// Compares digits only on both sides, so separators or spaces in either id do not stop a match.
/// </summary>
private WebsiteFarm? FindFarm(string key){var id=new string(key["farm:".Length..].Where(char.IsDigit).ToArray());return _dataStore.Farms.FirstOrDefault(item=>new string(item.RokId.Where(char.IsDigit).ToArray())==id);}
/// <summary>
/// Creates and stores an empty state on first use, so completions written into it stay in the
/// configuration.
/// </summary>
private RecurringChecklistState FarmState(string rokId){if(!_dataStore.Configuration.FarmRecurringChecklists.TryGetValue(rokId,out var state))_dataStore.Configuration.FarmRecurringChecklists[rokId]=state=new();return state;}
/// <summary>
/// Focus items never open alarms.
/// </summary>
private void OpenFocus_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardFocusItem item})_navigate(new(item.Slot,item.OpensFarms,false,item.SectionIndex));}    
/// <summary>
/// Farm tasks open without a section. Account tasks open section 5, the Checklist.
/// </summary>
private void OpenTaskProgress_Click(object sender,RoutedEventArgs e){if(sender is not Button{Tag:DashboardTaskProgress task})return;_navigate(new(task.Slot,task.IsFarm,false,task.IsFarm?null:5));}
/// <summary>
/// Opens the account's Checklist section, index 5.
/// </summary>
private void ProgressTasks_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardAccountProgression row})_navigate(new(row.Slot,false,false,SectionIndex:5));}
/// <summary>
/// Opens section 2 for the account.
/// </summary>
private void ProgressOpenField_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardAccountProgression row})_navigate(new(row.Slot,false,false,SectionIndex:2));}
/// <summary>
/// Opens section 3 with the first equipment set.
/// </summary>
private void ProgressEquipment_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardAccountProgression row})_navigate(new(row.Slot,false,false,SectionIndex:3,EquipmentSetKey:"set1"));}
/// <summary>
/// Opens section 2 for the march's account.
/// </summary>
private void ProgressMarchRow_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardMarchProgression row})_navigate(new(row.Slot,false,false,SectionIndex:2));}
/// <summary>
/// The set key follows the march number; for example, march 2 opens "set2".
/// </summary>
private void ProgressMarchEquipment_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:DashboardMarchProgression row})_navigate(new(row.Slot,false,false,SectionIndex:3,EquipmentSetKey:$"set{row.Number}"));}
/// <summary>
/// A null slot with the farms flag opens the farm list rather than a single account.
/// </summary>
private void OpenFarms_Click(object sender,RoutedEventArgs e)=>_navigate(new(null,true,false,null));private void Navigate(DashboardAccountRow row)=>_navigate(new(row.Slot,row.IsFarm,false,null));
    /// <summary>
    /// Any pending debounced save is replaced by an immediate one, and the window unsubscribes from
    /// the data store so a closed window is no longer refreshed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e){_placementTimer.Stop();SavePlacement();_dataStore.Changed-=DataStore_Changed;_headerTimer.Stop();_refreshTimer.Stop();base.OnClosing(e);}
    /// <summary>
    /// Does nothing until a placement has been saved once. Non-finite sizes fall back to 1380×820,
    /// and finite sizes never go below the window minimums.
    /// </summary>
    private void ApplyPlacement(DashboardWindowPlacement placement){if(!placement.IsSet)return;Width=double.IsFinite(placement.Width)?Math.Max(MinWidth,placement.Width):1380;Height=double.IsFinite(placement.Height)?Math.Max(MinHeight,placement.Height):820;const double VisibleTitleBarWidth=120;const double VisibleTitleBarHeight=80;
 // Limits the top-left corner so at least 120×80 of the window stays on the virtual screen. For
 // example, a screen at left 0 and 1920 wide gives maxLeft 1800.
 var maxLeft=SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth-VisibleTitleBarWidth;var maxTop=SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight-VisibleTitleBarHeight;
        // Maximizing comes after the bounds are set, so the restored size is the saved one.
        Left=double.IsFinite(placement.Left)?Math.Clamp(placement.Left,SystemParameters.VirtualScreenLeft,maxLeft):SystemParameters.VirtualScreenLeft;Top=double.IsFinite(placement.Top)?Math.Clamp(placement.Top,SystemParameters.VirtualScreenTop,maxTop):SystemParameters.VirtualScreenTop;WindowStartupLocation=WindowStartupLocation.Manual;if(placement.IsMaximized)WindowState=WindowState.Maximized;}
    /// <summary>
    /// Minimized states are never saved, so the last normal or maximized placement is kept.
    /// </summary>
    private void SchedulePlacementSave(){if(!_placementReady||WindowState==WindowState.Minimized)return;_placementTimer.Stop();_placementTimer.Start();}
    /// <summary>
    /// RestoreBounds stores normal-size bounds even when maximized. IsMaximized is left unchanged
    /// while minimized, and invalid or empty bounds skip the save entirely.
    /// </summary>
    private void SavePlacement(){if(!_allowClose&&!IsLoaded)return;var restore=RestoreBounds;if(restore.IsEmpty||!double.IsFinite(restore.Left)||!double.IsFinite(restore.Top)||!double.IsFinite(restore.Width)||!double.IsFinite(restore.Height))return;var placement=_dataStore.Configuration.General.DashboardPlacement;if(WindowState!=WindowState.Minimized)placement.IsMaximized=WindowState==WindowState.Maximized;placement.IsSet=true;placement.Left=restore.Left;placement.Top=restore.Top;placement.Width=Math.Max(MinWidth,restore.Width);placement.Height=Math.Max(MinHeight,restore.Height);_placementChanged();}

/// <summary>
/// Any colour string the converter rejects becomes LightSkyBlue instead of throwing.
/// </summary>
internal static Brush Brush(string value){try{return(Brush)new BrushConverter().ConvertFromString(value)!;}catch{return Brushes.LightSkyBlue;}}
}
