/*
 * Edits the in-memory settings held by the settings service through a WPF window whose tabs are
 * saved one at a time. LoadValues fills every control from _settings.Current and builds
 * per-account tabs and farm editors. The nested editor classes keep their own controls and write
 * back only when their Apply or Build is called. SaveSelectedTabAsync validates and applies only
 * the selected tab, then stores a recovery snapshot, raises the change notification and calls the
 * actions service. Sign-in, refresh and disconnect are delegated to ISettingsActions, and
 * UpdateLoginStatus redraws the login area after each of them and every two seconds on a
 * dispatcher timer.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// True while RefreshLinkedAccounts_Click is awaiting the refresh, so that UpdateLoginStatus,
    /// including the two-second timer calls, keeps the refresh button disabled until it finishes.
    /// </summary>
    bool _refreshingWebsite;
    /// <summary>
    /// The open setup guide, if any; it is reset to null when the guide closes, so ShowSetupGuide
    /// either reuses the live window or creates a new one.
    /// </summary>
    SetupGuideWindow? _setupGuide;
    private readonly RokAccountNotes.Persistence.ISettingsService _settings;
    private readonly RokAccountNotes.Services.IAutostartService _autostart;
    private readonly ISettingsActions _actions;
    /// <summary>
    /// One editor per account tab. SaveSelectedTabAsync finds the editor to apply by matching its
    /// Panel against the Content of the selected tab.
    /// </summary>
    private readonly List<AccountEditor> _accountEditors = [];
    private readonly List<LocalFarmEditor> _localFarmEditors = [];
    /// <summary>
    /// Website-linked farms that have no account tab, keyed by trimmed RoK ID; ApplyFarmTab writes
    /// each VIP level under this key.
    /// </summary>
    private readonly List<(string Id, FarmImportEditor Editor)> _linkedFarmImports = [];
    /// <summary>
    /// Working copies made by CloneWebsite, so typing in the website fields changes these drafts
    /// and not the stored connections until ApplyWebsiteTab copies them back.
    /// </summary>
    private List<WebsiteConnectionSettings> _websiteDrafts = [];
    /// <summary>
    /// Set while WebsiteSelection_Changed fills the fields, so the change handlers it triggers do
    /// not write half-loaded values back into the draft.
    /// </summary>
    private bool _loadingWebsite;
    /// <summary>
    /// Monitor choices in display order, plus one extra entry when the stored monitor is not
    /// currently attached.
    /// </summary>
    private List<NotificationMonitorOption> _notificationMonitors = [];

    /// <summary>
    /// Shows a progress text, then replaces it with the message returned by the action. On success
    /// it rebuilds the farm editors and account tabs from settings, which drops any unsaved edits
    /// in those tabs.
    /// </summary>
    private async void RefreshLinkedAccounts_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The flag is set before the button is disabled, so a timer tick during the await
            // cannot re-enable it.
            _refreshingWebsite = true;
            RefreshAccountsButton.IsEnabled = false;
            LastRefreshStatus.Text = "Refreshing accounts and farms…";
            LastRefreshStatus.Text = await _actions.RefreshLinkedAccountsAsync();
            UpdateLoginStatus();
            RebuildLocalFarmEditors();
            RebuildAccountEditors(_settings.Current.General.AccountCount);
        }
        catch (Exception failure) { LastRefreshStatus.Text = "Refresh failed: " + failure.Message; }
        finally
        {
            // Runs on success and on failure, so clearing the flag and recomputing the status
            // re-enables the refresh button in both cases.
            _refreshingWebsite = false;
            UpdateLoginStatus();
        }
    }

    /// <summary>
    /// Any failure is shown in a dialog, and the status line is left unchanged.
    /// </summary>
    private async void WithoutWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _actions.UseWithoutWebsiteAsync();
            UpdateLoginStatus();
            LastRefreshStatus.Text = "Disconnected. Your local data was kept.";
        }
        catch (Exception failure) { ShowError("The switch could not finish. " + failure.Message); }
    }

    /// <summary>
    /// Errors from opening the manager surface in an error dialog instead of escaping the click
    /// handler.
    /// </summary>
    private void OpenReportManager_Click(object sender, RoutedEventArgs e)
    {
        try { RoKInstallation.ManagerWebsiteMode.Open(); }
        catch (Exception failure) { ShowError("Report Manager could not be opened. " + failure.Message); }
    }

    private void ReportManagerImport_Click(object sender, RoutedEventArgs e) => _actions.OpenReportManagerImport();

    private void SetupGuide_Click(object sender, RoutedEventArgs e) => ShowSetupGuide();

    /// <summary>
    /// Reuses an open guide by showing and activating it. Otherwise it creates one with two
    /// callbacks: the first maps a section name to a tab, and the second clears the pending flag
    /// and saves.
    /// </summary>
    public void ShowSetupGuide()
    {
        if (_setupGuide is not null) { _setupGuide.Show(); _setupGuide.Activate(); return; }
        _setupGuide = new SetupGuideWindow(section =>
        {
            // "Account" selects the first tab whose Tag is an int, which is the first account tab,
            // and falls back to the first tab when there are none. Unknown names also land on the
            // first tab.
            Tabs.SelectedItem = section switch
            {
                "Kingdoms" => Tabs.Items[0],
                "Websites" => WebsiteSettingsTab,
                "Farms" => FarmSettingsTab,
                "Account" => Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is int) ?? (TabItem)Tabs.Items[0],
                _ => Tabs.Items[0]
            };
            Activate();
        }, async () =>
        {
            // The flag is cleared before saving. If the save throws, the previous value is
            // restored and the exception is rethrown, so the in-memory state does not claim a
            // completed guide that was never saved.
            var wasPending = _settings.Current.SetupGuidePending;
            _settings.Current.SetupGuidePending = false;
            try { await _settings.SaveAsync(); }
            catch { _settings.Current.SetupGuidePending = wasPending; throw; }
        }) { Owner = this };
        // Clearing the reference on close lets the next ShowSetupGuide call build a fresh window.
        _setupGuide.Closed += (_, _) => _setupGuide = null;
        _setupGuide.Show();
    }

    /// <summary>
    /// LoadValues runs right after InitializeComponent because it writes into the named controls.
    /// The status timer starts on Loaded and stops on Closed, so it ticks only while the window
    /// exists on screen.
    /// </summary>
    public SettingsWindow(RokAccountNotes.Persistence.ISettingsService settings, RokAccountNotes.Services.IAutostartService autostart, ISettingsActions actions)
    {
        InitializeComponent(); _settings = settings; _autostart = autostart; _actions = actions; LoadValues();
        // Polling every two seconds lets the login area and the Report Manager line pick up
        // changes to the authenticated members and to the installed file without user action.
        var reportStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        reportStatusTimer.Tick += (_, _) => UpdateLoginStatus();
        Loaded += (_, _) => reportStatusTimer.Start();
        Closed += (_, _) => reportStatusTimer.Stop();
    }

    /// <summary>
    /// Selects the account tab whose int Tag equals the slot. If no tab matches, the selection
    /// stays as it is, but the window is still activated.
    /// </summary>
    public void SelectAccount(int slot)
    {
        foreach (var tab in Tabs.Items.OfType<TabItem>())
        {
            if (tab.Tag is int tabSlot && tabSlot == slot) { Tabs.SelectedItem = tab; break; }
        }
        Activate();
    }

    /// <summary>
    /// Rebuilds every control from _settings.Current. It is called from the constructor, after a
    /// successful sign-in and after a restore, so any unsaved edits are discarded each time.
    /// </summary>
    private void LoadValues()
    {
        var g = _settings.Current.General;
        TaskReminderHost.Content = new TaskReminderEditor(_settings.Current);
        AutostartBox.IsChecked = g.StartWithWindows; StartInTrayBox.IsChecked = g.StartInTray;
        // The profile returned by Ensure supplies the KvK stage that this window edits.
        var primary = RokAccountNotes.Services.SingleKingdomSettings.Ensure(_settings.Current);
        KvkStageBox.ItemsSource = new[] { "KvK 1", "KvK 2", "KvK 3", "SoC" };
        // The stage is stored 1-based and the list is 0-based. Out-of-range values are clamped: 0
        // selects index 0 ("KvK 1") and 7 selects index 3 ("SoC").
        KvkStageBox.SelectedIndex = Math.Clamp(primary.KvkStage, 1, 4) - 1;
        // Invariant culture keeps the number free of culture-specific digit grouping.
        AccountCountBox.Text = g.AccountCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        FontBox.ItemsSource = Fonts.SystemFontFamilies.OrderBy(x => x.Source).ToList();
        // If the saved font is not installed, FirstOrDefault yields null and nothing is selected;
        // ApplyGeneralTab then refuses to save until a font is chosen.
        FontBox.SelectedItem = FontBox.Items.Cast<FontFamily>().FirstOrDefault(x => x.Source == g.FontFamily);
        FontSizeBox.Text = g.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Orders the main monitor first, then by left edge, then by top edge, and numbers the
        // labels in that order. The main monitor is therefore "Monitor 1 (main monitor)".
        _notificationMonitors = System.Windows.Forms.Screen.AllScreens
            .OrderByDescending(screen => screen.Primary)
            .ThenBy(screen => screen.Bounds.X)
            .ThenBy(screen => screen.Bounds.Y)
            .Select((screen, index) => new NotificationMonitorOption(
                screen.DeviceName,
                $"Monitor {index + 1}{(screen.Primary ? " (main monitor)" : "")} – {screen.Bounds.Width} × {screen.Bounds.Height}"))
            .ToList();
        // Device names are matched case-insensitively against the stored name.
        var selectedMonitor = _notificationMonitors.FirstOrDefault(option =>
            string.Equals(option.DeviceName, g.NotificationMonitorDeviceName, StringComparison.OrdinalIgnoreCase));
        // A remembered monitor that is not attached gets a placeholder entry and stays selected,
        // so saving the General tab writes the same device name back instead of switching
        // monitors.
        if (selectedMonitor is null && !string.IsNullOrWhiteSpace(g.NotificationMonitorDeviceName))
        {
            selectedMonitor = new NotificationMonitorOption(g.NotificationMonitorDeviceName, "Previously selected (" + g.NotificationMonitorDeviceName + ") – currently unavailable");
            _notificationMonitors.Add(selectedMonitor);
        }
        NotificationMonitorBox.ItemsSource = _notificationMonitors;
        // With no stored monitor, the first entry, which is the main monitor, is preselected.
        NotificationMonitorBox.SelectedItem = selectedMonitor ?? _notificationMonitors.FirstOrDefault();
        var notificationPositions = new[]
        {
            new NotificationPositionOption(NotificationPopupPosition.TopLeft, "Top left"),
            new NotificationPositionOption(NotificationPopupPosition.TopRight, "Top right"),
            new NotificationPositionOption(NotificationPopupPosition.BottomLeft, "Bottom left"),
            new NotificationPositionOption(NotificationPopupPosition.BottomRight, "Bottom right"),
            new NotificationPositionOption(NotificationPopupPosition.Center, "Center")
        };
        NotificationPositionBox.ItemsSource = notificationPositions;
        // First requires the stored position to be one of these five values.
        NotificationPositionBox.SelectedItem = notificationPositions.First(option => option.Position == g.NotificationPopupPosition);
        var notificationSounds = new[]
        {
            new NotificationSoundOption(NotificationSound.Aurora, "Aurora – bright ascending chime"),
            new NotificationSoundOption(NotificationSound.DeepPulse, "Deep Pulse – low double pulse"),
            new NotificationSoundOption(NotificationSound.Crystal, "Crystal – clear glass bells"),
            new NotificationSoundOption(NotificationSound.Radar, "Radar – sweeping signal"),
            new NotificationSoundOption(NotificationSound.DigitalAlert, "Digital Alert – electronic alarm")
        };
        NotificationSoundBox.ItemsSource = notificationSounds;
        NotificationSoundBox.SelectedItem = notificationSounds.First(option => option.Sound == g.NotificationSound);
        // Both boxes share one option array but keep separate selections, so the notification and
        // alarm sounds are chosen independently.
        AlarmSoundBox.ItemsSource = notificationSounds;
        AlarmSoundBox.SelectedItem = notificationSounds.First(option => option.Sound == g.AlarmSound);
        TextColorBox.Text = g.TextColor; BodyColorBox.Text = g.BodyColor;
        // The service address is fixed. Preserve linked RoK IDs
        // as private data, but never make the setup address editable again.
        _websiteDrafts = [CloneWebsite(BuiltInWebsiteConnections.EnsureAllianceWebsite(_settings.Current))];
        WebsiteSelectionBox.ItemsSource = _websiteDrafts;
        WebsiteSelectionBox.SelectedItem = _websiteDrafts.FirstOrDefault();
        // The login status and farm editors are built after the website selection is set, because
        // UpdateLoginStatus filters by the selected site's Id.
        UpdateLoginStatus(); RebuildLocalFarmEditors();
        RebuildAccountEditors(g.AccountCount);
    }

    /// <summary>
    /// Filters the authenticated members to the selected site. The first of them drives the texts
    /// and buttons. Linked farms are counted as distinct RoK IDs in that member's "farms" links, so
    /// two link rows for the same farm show "1 linked farm".
    /// </summary>
    private void UpdateLoginStatus()
    {
        ReportModeStatus.Text = ReportManagerSummary();
        var siteId = SelectedWebsite?.Id;
        var logins = _actions.AuthenticatedMembers.Where(a => a.WebsiteConnectionId == siteId).ToList();
        LinkedLoginList.ItemsSource = logins;
        var member = logins.FirstOrDefault();
        WebsiteAccountText.Text = member is null ? "Not connected" : "Connected as: " + member.Name;
        var linkedFarms = member is null ? 0 : _settings.Current.WebsiteAccountLinks
            .Where(r => r.WebsiteConnectionId == siteId && r.OwnerRokId == member.RokId && r.Kind == "farms")
            .Select(r => r.RokId).Distinct().Count();
        WebsiteFarmCountText.Text = member is null ? "Connect your player account to import its linked farms." : $"{linkedFarms} linked {(linkedFarms == 1 ? "farm" : "farms")}";
        LoginStatusText.Text = member?.IsAllianceAdministrator == true
            ? "Administrator connected. Use your player RoK ID to import your linked farms."
            : member is null ? "Optional. You can use Notes without a website account." : "RoK ID: " + member.RokId;
        ConnectAccountButton.Content = member is null ? "Connect…" : "Change account…";
        // Disconnect stays available when there is either a live login or a saved login entry for
        // this site.
        DisconnectAccountButton.IsEnabled = logins.Count > 0 || _settings.Current.General.WebsiteLogins.Any(l => l.WebsiteConnectionId == siteId);
        // Refresh requires a connected member who is not an alliance administrator and no refresh
        // already running.
        RefreshAccountsButton.IsEnabled = member is not null && !member.IsAllianceAdministrator && !_refreshingWebsite;
    }

    /// <summary>
    /// Reports whether the manager executable exists. The product version is cut at the first '+',
    /// so "1.4.2+abc" becomes "1.4.2". Only IOException falls back to the generic text.
    /// </summary>
    private static string ReportManagerSummary()
    {
        var path = RoKInstallation.ManagerInstallation.Target;
        if (!File.Exists(path)) return "Report Manager will be installed with the Notes package.";
        try { return "Installed version: " + System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+')[0]; }
        catch (IOException) { return "Report Manager is installed."; }
    }

    /// <summary>
    /// Marks the site enabled in both the stored list and the draft before signing in, whatever the
    /// sign-in result. A successful sign-in reloads every control through LoadValues.
    /// </summary>
    private async void ChangeLogin_Click(object sender, RoutedEventArgs e)
    {
        var site = SelectedWebsite; if (site is null) return;
        // The user chose this account manually; keep it available for later
        // ordinary refreshes even if it was disabled previously.
        _settings.Current.WebsiteConnections.First(s => s.Id == site.Id).Enabled = true;
        site.Enabled = true;
        WebsiteEnabledBox.IsChecked = true;
        try
        {
            if (await _actions.SignInAsync(this, site.Id))
            {
                LoadValues();
                LastRefreshStatus.Text = "Accounts and farms refreshed.";
            }
        }
        catch (Exception failure) { LastRefreshStatus.Text = "Connection failed: " + failure.Message; }
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e) { if (SelectedWebsite is { } s) OpenWebsite(s.BaseUrl); }

    /// <summary>
    /// Requires an absolute https address. Only the response headers are awaited, and any status
    /// code counts as reachable, so a 404 shows "reachable (HTTP 404)". An 8-second timeout or a
    /// network error shows the exception message.
    /// </summary>
    private async void TestWebsite_Click(object sender, RoutedEventArgs e)
    {
        var site = SelectedWebsite; if (site is null) return;
        if (!Uri.TryCreate(site.BaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        { LoginStatusText.Text = "Enter a valid HTTPS address first."; return; }
        LoginStatusText.Text = "Testing " + site.Name + "…";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            LoginStatusText.Text = $"{site.Name} is reachable (HTTP {(int)response.StatusCode}).";
        }
        catch (Exception failure) { LoginStatusText.Text = "Connection failed: " + failure.Message; }
    }

    private async void AddWebsiteLogin_Click(object sender, RoutedEventArgs e)
    {
        // The status is redrawn only when the link action reports success.
        if (SelectedWebsite is { } site && await _actions.LinkAccountAsync(this, site.Id)) UpdateLoginStatus();
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser.
    /// </summary>
    private static void OpenWebsite(string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Requires a selected member and a Yes answer. The login is removed by website connection Id
    /// and RoK ID together.
    /// </summary>
    private async void RemoveLogin_Click(object sender, RoutedEventArgs e)
    {
        if (LinkedLoginList.SelectedItem is not WebsiteMember member) return;
        if (ToolDialog.Show("Remove the saved login for " + member.DisplayLabel + "?", "ROK Notes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _actions.RemoveLinkedLoginAsync(member.WebsiteConnectionId, member.RokId); UpdateLoginStatus(); }
        catch (Exception failure) { ShowError("The linked login could not be removed:\n" + failure.Message); }
    }

    /// <summary>
    /// Removes every int-tagged tab, and EnsureAccounts adds any missing slots. Tabs are then
    /// re-added in DisplayOrder, then Slot order, limited to count. With count 3 and slots 1 to 5,
    /// only the first three in that order get tabs.
    /// </summary>
    private void RebuildAccountEditors(int count)
    {
        foreach (var tab in Tabs.Items.OfType<TabItem>().Where(t => t.Tag is int).ToArray()) Tabs.Items.Remove(tab);
        _accountEditors.Clear(); EnsureAccounts(count);
        foreach (var account in _settings.Current.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).Take(count))
        {
            var editor = new AccountEditor(account); _accountEditors.Add(editor);
            Tabs.Items.Add(new TabItem { Header = account.AccountName, Tag = account.Slot, Content = editor.Panel });
        }
    }

    /// <summary>
    /// Null when nothing is selected; the handlers return early in that case.
    /// </summary>
    private WebsiteConnectionSettings? SelectedWebsite => WebsiteSelectionBox.SelectedItem as WebsiteConnectionSettings;
    private void WebsiteSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        _loadingWebsite = true; var site = SelectedWebsite;
        WebsiteNameBox.Text = site?.Name ?? ""; WebsiteUrlBox.Text = site?.BaseUrl ?? ""; WebsiteEnabledBox.IsChecked = site?.Enabled == true;
        _loadingWebsite = false; UpdateLoginStatus();
    }
    /// <summary>
    /// Copies the trimmed field values into the selected draft only. Items.Refresh updates the
    /// combo box, which would otherwise keep showing the old text.
    /// </summary>
    private void WebsiteField_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingWebsite || SelectedWebsite is not { } site) return;
        site.Name = WebsiteNameBox.Text.Trim(); site.BaseUrl = WebsiteUrlBox.Text.Trim(); site.Enabled = WebsiteEnabledBox.IsChecked == true;
        WebsiteSelectionBox.Items.Refresh();
    }

    private void RebuildLocalFarmEditors()
    {
        // The migration runs on settings before the farm lists are read, so the editors see
        // migrated data.
        RokAccountNotes.Services.LocalFarmMigration.Apply(_settings.Current);
        _linkedFarmImports.Clear(); LinkedFarmImportsPanel.Children.Clear();
        // This tab is for website farms that do not already have a tab or tile.
        // Existing tabs keep their authoritative VIP and RoK ID settings.
        foreach (var cached in _settings.Current.FarmCache.Where(f => f.IsLinked && !_settings.Current.Accounts.Any(a => a.RokId.Trim() == f.RokId.Trim())).DistinctBy(f => f.RokId.Trim()).OrderBy(f => f.Name))
        {
            // Trimmed IDs are used for every lookup, to match the keys that ApplyFarmTab writes.
            var id = cached.RokId.Trim();
            var options = _settings.Current.FarmMailCaches.GetValueOrDefault(id);
            var editor = new FarmImportEditor(options, () => id);
            // With no stored VIP level the box starts empty, and validation then requires a value
            // before the Farms tab can be saved.
            editor.VipLevel.Text = _settings.Current.FarmVipLevels.TryGetValue(id, out var vip) ? vip.ToString() : "";
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            card.Children.Add(new Expander { Header = cached.Name + " · RoK ID: " + id + " (from website)", Content = editor.Panel, Foreground = Brushes.WhiteSmoke });
            LinkedFarmImportsPanel.Children.Add(card); _linkedFarmImports.Add((id, editor));
        }
        // A text placeholder is shown when no linked farm qualifies. It is not added to
        // _linkedFarmImports.
        if (_linkedFarmImports.Count == 0) LinkedFarmImportsPanel.Children.Add(new TextBlock { Text = "No website-linked farms available. Synchronize your website accounts first." });

        _localFarmEditors.Clear(); LocalFarmsPanel.Children.Clear();
        // Local farms are listed by name, ignoring case under the current culture.
        foreach (var farm in _settings.Current.LocalFarms.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)) AddLocalFarmEditor(farm);
    }

    private void AddLocalFarm_Click(object sender, RoutedEventArgs e) => AddLocalFarmEditor(null);

    /// <summary>
    /// The editor variable is declared before construction so the remove callback can refer to it.
    /// Removing drops the editor from the list and the panel, so ApplyFarmTab no longer builds that
    /// farm. A new farm looks up the empty-string key for its options and VIP level.
    /// </summary>
    private void AddLocalFarmEditor(LocalFarmSettings? farm)
    {
        LocalFarmEditor? editor = null;
        _settings.Current.FarmMailCaches.TryGetValue(farm?.RokId.Trim() ?? "", out var importOptions);
        editor = new LocalFarmEditor(farm, importOptions, () => { if (editor is null) return; _localFarmEditors.Remove(editor); LocalFarmsPanel.Children.Remove(editor.Panel); });
        _localFarmEditors.Add(editor);
        editor.Import.VipLevel.Text = _settings.Current.FarmVipLevels.TryGetValue(farm?.RokId.Trim() ?? "", out var vip) ? vip.ToString() : "";
        LocalFarmsPanel.Children.Add(editor.Panel);
    }

    /// <summary>
    /// Adds an account for each missing slot from 1 to count and never removes any. It then
    /// reorders the whole list by DisplayOrder, then Slot, the same order the tabs use.
    /// </summary>
    private void EnsureAccounts(int count)
    {
        for (int slot = 1; slot <= count; slot++)
        {
            if (!_settings.Current.Accounts.Any(x => x.Slot == slot))
                _settings.Current.Accounts.Add(AccountSettings.Create(slot, RokInstanceType.Normal, null, HeaderColor(slot)));
        }
        RokAccountNotes.Services.SingleKingdomSettings.Ensure(_settings.Current);
        _settings.Current.Accounts = _settings.Current.Accounts.OrderBy(x => x.DisplayOrder).ThenBy(x => x.Slot).ToList();
    }

    // One deliberate Save tab applies and saves only the visible editor. This
    // prevents an incomplete settings window from reverting unrelated features.
    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveSelectedTabAsync();

    /// <summary>
    /// The save button doubles as a re-entry guard: a second call while a save is running returns
    /// false. Apply methods change _settings.Current before the snapshot. If a later step throws,
    /// the error is shown and the applied values stay in memory.
    /// </summary>
    public async Task<bool> SaveSelectedTabAsync()
    {
        if (!SaveTabButton.IsEnabled) return false;
        SaveTabButton.IsEnabled = false;
        var selected = Tabs.SelectedItem as TabItem;
        try
        {
            // Validate and apply only the editor whose Save button was pressed.
            var account = _accountEditors.FirstOrDefault(e => (object?)e.Panel == selected?.Content);
            // Any tab that is neither an account tab nor the website or farm tab is treated as the
            // General tab. Whichever Apply ran assigns e1.
            if ((account is null ? (selected == WebsiteSettingsTab ? ApplyWebsiteTab(out var e1) : selected == FarmSettingsTab ? ApplyFarmTab(out e1) : ApplyGeneralTab(out e1)) : ApplyAccountTab(account, out e1)) is false)
            {
                SettingsSaveStatus.Text = e1;
                SettingsSaveStatus.Foreground = System.Windows.Media.Brushes.LightSalmon;
                return false;
            }
            await _settings.SaveRecoverySnapshotAsync("settings-tab");
            _settings.NotifyChanged(); await _actions.ConfigurationAppliedAsync();
            SettingsSaveStatus.Foreground = System.Windows.Media.Brushes.LightGreen;
            SettingsSaveStatus.Text = $"{selected?.Header} saved. Other tabs were not saved.";
            return true;
        }
        catch (Exception failure) { SettingsSaveStatus.Foreground = System.Windows.Media.Brushes.LightSalmon; SettingsSaveStatus.Text = "Settings could not be saved: " + failure.Message; return false; }
        finally { SaveTabButton.IsEnabled = true; }
    }

    /// <summary>
    /// On a validation failure it focuses the offending field and leaves the account untouched.
    /// After Apply, KingdomEquipment.Refresh runs for this slot against the updated settings.
    /// </summary>
    private bool ApplyAccountTab(AccountEditor account, out string error)
    {
        if (!account.Validate(out error)) { account.FocusInvalidField(); return false; }
        var kingdoms = _settings.Current.Kingdoms;
        account.Apply(kingdoms);
        // The header in the settings tab must not lag behind the saved account.
        if (Tabs.SelectedItem is TabItem tab) tab.Header = account.AccountName;
        RokAccountNotes.Services.KingdomEquipment.Refresh(_settings.Current, account.Slot);
        return true;
    }

    /// <summary>
    /// Returns true in every case. Each draft's name and address are reset to fixed values,
    /// discarding field edits. The stored entry with the same Id is then replaced by a clone, or a
    /// clone is appended, so the draft and the stored list never share an instance.
    /// </summary>
    private bool ApplyWebsiteTab(out string error)
    {
        error = "";
        // The address and built-in id are immutable. Keep only the private
        // linked RoK IDs; never restore a user-editable address.
        foreach (var site in _websiteDrafts)
        {
            site.Name = "Alliance Portal"; site.BaseUrl = "https://alliance-portal.example";
            var stored = _settings.Current.WebsiteConnections.FindIndex(s => s.Id == site.Id);
            if (stored >= 0) _settings.Current.WebsiteConnections[stored] = CloneWebsite(site);
            else _settings.Current.WebsiteConnections.Add(CloneWebsite(site));
        }
        return true;
    }

    /// <summary>
    /// Validates local editors, then linked ones, and reports the first message. IDs are then
    /// checked for duplicates after digit normalization, so "123 456" and "123456" clash.
    /// LocalFarms is replaced wholesale, so removed editors drop their farms. int.Parse is reached
    /// only after VIP validation passed.
    /// </summary>
    private bool ApplyFarmTab(out string error)
    {
        error = "";
        foreach (var local in _localFarmEditors) if (!local.Validate(out error)) return false;
        foreach (var linked in _linkedFarmImports) if (!linked.Editor.Validate(out error)) return false;
        var kingdoms = _settings.Current.Kingdoms;
        var localIds = _localFarmEditors.Select(e => e.NormalizedRokId).ToList();
        if (localIds.Distinct(StringComparer.Ordinal).Count() != localIds.Count) { error = "Each farm must have a unique RoK ID."; return false; }
        if (localIds.Any(id => _settings.Current.Accounts.Any(a => a.RokId == id))) { error = "This RoK ID already has an account tab. Edit it there."; return false; }
        _settings.Current.LocalFarms = _localFarmEditors.Select(e => e.Build(kingdoms)).ToList();
        foreach (var import in _linkedFarmImports) _settings.Current.FarmVipLevels[import.Id] = int.Parse(import.Editor.VipLevel.Text.Trim());
        foreach (var import in _localFarmEditors) _settings.Current.FarmVipLevels[import.NormalizedRokId] = int.Parse(import.Import.VipLevel.Text.Trim());
        return true;
    }

    /// <summary>
    /// Every check runs before any write, so a rejected General tab leaves the settings unchanged.
    /// The account count is 1 to 8 inclusive. A decimal comma is accepted: "12,5" parses as 12.5,
    /// within the 8 to 48 range.
    /// </summary>
    private bool ApplyGeneralTab(out string error)
    {
        error = "";
        if (!int.TryParse(AccountCountBox.Text, out var count) || count < 1 || count > 8) { error = "The number of accounts must be between 1 and 8."; return false; }
        if (!((TaskReminderEditor)TaskReminderHost.Content).TryBuild(_settings.Current.General.TaskReminders, out var reminders)) { error = "Enter a valid reminder time (UTC)."; return false; }
        var font = FontBox.SelectedItem as FontFamily; if (font is null) { error = "Please select a font."; return false; }
        if (!double.TryParse(FontSizeBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fontSize) || fontSize is < 8 or > 48) { error = "Font size must be between 8 and 48."; return false; }
        if (!TryColor(TextColorBox.Text) || !TryColor(BodyColorBox.Text)) { error = "One of the colors is invalid."; return false; }

        var generalSettings = _settings.Current.General;
        var warningSlotsChanged = generalSettings.AccountCount != count;
        // The autostart service is switched before the stored flag, so an exception here leaves
        // StartWithWindows unchanged.
        _autostart.SetEnabled(AutostartBox.IsChecked == true);
        generalSettings.StartWithWindows = AutostartBox.IsChecked == true;
        generalSettings.TaskReminders = reminders;
        generalSettings.StartInTray = StartInTrayBox.IsChecked == true;
        // No selection gives index -1, which the clamp turns into stage 1.
        RokAccountNotes.Services.SingleKingdomSettings.Ensure(_settings.Current).KvkStage = Math.Clamp(KvkStageBox.SelectedIndex + 1, 1, 4);
        generalSettings.EnableKingdomFilter = false; // Notes is now single-kingdom only.
        generalSettings.AccountCount = count; generalSettings.FontFamily = font.Source; generalSettings.FontSize = fontSize;
        if (NotificationMonitorBox.SelectedItem is NotificationMonitorOption monitor) generalSettings.NotificationMonitorDeviceName = monitor.DeviceName;
        if (NotificationPositionBox.SelectedItem is NotificationPositionOption position) generalSettings.NotificationPopupPosition = position.Position;
        if (NotificationSoundBox.SelectedItem is NotificationSoundOption notificationSound) generalSettings.NotificationSound = notificationSound.Sound;
        if (AlarmSoundBox.SelectedItem is NotificationSoundOption alarmSound) generalSettings.AlarmSound = alarmSound.Sound;
        generalSettings.TextColor = NormalizeColor(TextColorBox.Text); generalSettings.BodyColor = NormalizeColor(BodyColorBox.Text);
        // Runs only when the count changed. Existing tabs in range are shown, missing ones are
        // created, and tabs outside the first count are collapsed, not removed. Lowering 5 to 3
        // hides two tabs, whose editors stay in _accountEditors.
        if (warningSlotsChanged)
        {
            EnsureAccounts(count);
            foreach (var account in _settings.Current.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).Take(count))
            {
                var existing = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is int tagged && tagged == account.Slot);
                if (existing is not null) { existing.Visibility = Visibility.Visible; continue; }
                // Created here instead of when the number is typed, so this tab
                // cannot be left behind if the setting is never saved.
                var editor = new AccountEditor(account);
                _accountEditors.Add(editor);
                Tabs.Items.Add(new TabItem { Header = account.AccountName, Tag = account.Slot, Content = editor.Panel });
            }
            var visibleSlots = _settings.Current.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).Take(count).Select(a => a.Slot).ToHashSet();
            foreach (var tab in Tabs.Items.OfType<TabItem>().Where(t => t.Tag is int)) tab.Visibility = visibleSlots.Contains((int)tab.Tag) ? Visibility.Visible : Visibility.Collapsed;
        }
        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Creating the directory first means Explorer is always handed an existing folder.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e) { Directory.CreateDirectory(_settings.ConfigurationDirectory); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", _settings.ConfigurationDirectory) { UseShellExecute = true }); }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries a local-time stamp, so repeated backups do not overwrite
        // one another by default.
        var dialog = new SaveFileDialog { Filter = "JSON backup (*.json)|*.json", FileName = $"RokAccountNotes-{DateTime.Now:yyyyMMdd-HHmmss}.json" };
        if (dialog.ShowDialog(this) != true) return;
        try { await _settings.BackupAsync(dialog.FileName); }
        catch (Exception failure) { ShowError("The backup could not be created:\n" + failure.Message); }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "JSON backup (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        if (ToolDialog.Show(this, "Replace the current configuration with this backup?", "ROK Notes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The order matters: restore, then reload all controls from the restored settings, then
        // notify the actions service.
        try { await _settings.RestoreAsync(dialog.FileName); LoadValues(); await _actions.ConfigurationAppliedAsync(); }
        catch (Exception failure) { ShowError("The backup could not be restored:\n" + failure.Message); }
    }

    private void TextColor_Click(object sender, RoutedEventArgs e) => ChooseColor(TextColorBox);
    private void BodyColor_Click(object sender, RoutedEventArgs e) => ChooseColor(BodyColorBox);
    /// <summary>
    /// Plays the sound selected in the box, even if that choice has not been saved yet.
    /// </summary>
    private void PreviewSound_Click(object sender, RoutedEventArgs e)
    {
        if (NotificationSoundBox.SelectedItem is NotificationSoundOption option)
            NotificationSoundService.Play(option.Sound);
    }
    private void PreviewAlarmSound_Click(object sender, RoutedEventArgs e)
    {
        if (AlarmSoundBox.SelectedItem is NotificationSoundOption option)
            NotificationSoundService.Play(option.Sound);
    }
    private sealed record NotificationMonitorOption(string DeviceName, string Label);
    private sealed record NotificationPositionOption(NotificationPopupPosition Position, string Label);
    private sealed record NotificationSoundOption(NotificationSound Sound, string Label);
    private sealed record FarmConversionPlan(IReadOnlyList<FarmCacheEntry> Farms, string Kingdom);
    /// <summary>
    /// The WinForms dialog carries no alpha, so the text is written with a fixed FF alpha, e.g.
    /// #FF1E90FF.
    /// </summary>
    private static void ChooseColor(TextBox box)
    {
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) box.Text = $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
    }
    /// <summary>
    /// Accepts anything ColorConverter parses, such as named colors and #RGB, #ARGB, #RRGGBB or
    /// #AARRGGBB forms.
    /// </summary>
    private static bool TryColor(string value) { try { System.Windows.Media.ColorConverter.ConvertFromString(value); return true; } catch { return false; } }
    /// <summary>
    /// Always yields eight hex digits: "Red" becomes "#FFFF0000" and "#abc" becomes "#FFAABBCC".
    /// Callers pass only values that TryColor accepted.
    /// </summary>
    private static string NormalizeColor(string value) { var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value); return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}"; }
    /// <summary>
    /// Cycles through six colors, so slot 7 gets the same color as slot 1.
    /// </summary>
    private static string HeaderColor(int slot) => new[] { "#FF8064A2", "#FF9A5D2D", "#FF2D7D9A", "#FF3D7A57", "#FF8B5A83", "#FF466A92" }[(slot - 1) % 6];
    /// <summary>
    /// Keeps only digit characters: "12 34-5" gives "12345", and null gives an empty string.
    /// </summary>
    private static string Digits(string value) => new((value ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Copies Id, Name, BaseUrl and Enabled into a new instance.
    /// </summary>
    private static WebsiteConnectionSettings CloneWebsite(WebsiteConnectionSettings site) => new() { Id = site.Id, Name = site.Name, BaseUrl = site.BaseUrl, Enabled = site.Enabled };
    /// <summary>
    /// Matches the kingdom to a profile by Number, ignoring case, and leaves KingdomId empty when
    /// none matches. Resources and checklist items are copied, so the new farm does not share
    /// collections with the cache entry.
    /// </summary>
    private static LocalFarmSettings BuildLocalFarm(FarmCacheEntry cached, string kingdom, IReadOnlyList<KingdomProfile> kingdoms) => new()
    {
        RokId = cached.RokId,
        Name = cached.Name,
        Kingdom = kingdom,
        KingdomId = kingdoms.FirstOrDefault(item => string.Equals(item.Number, kingdom, StringComparison.OrdinalIgnoreCase))?.Id ?? "",
        AccentColor = "#FF9A61C8",
        Resources = new Dictionary<string, string>(cached.Resources, StringComparer.OrdinalIgnoreCase),
        Checklist = cached.Checklist.Select(item => new FarmChecklistDraftItem { Id = item.Id, Text = item.Text, IsCompleted = item.IsCompleted, RecurrenceKey = item.RecurrenceKey, Recurrence = item.Recurrence, KeepCompletedVisible = item.KeepCompletedVisible }).ToList(),
        UpdatedAtUtc = DateTimeOffset.UtcNow
    };
    private static void ShowError(string text) => ToolDialog.Show(text, "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Error);
    /// <summary>
    /// Trims, parses as an int and defers the range to VipDailyRewards. Empty or non-numeric text
    /// fails.
    /// </summary>
    private static bool ValidVip(string value) => int.TryParse(value.Trim(), out var level) && VipDailyRewards.IsValidLevel(level);
    /// <summary>
    /// Tells a missing value apart from an invalid one, quoting the trimmed input in the latter.
    /// </summary>
    private static string VipError(string owner, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) return owner + ": VIP level '" + value.Trim() + "' is invalid. Enter a whole number from 0 to 20 (SVIP).";
        return owner + ": VIP level is missing. Enter a whole number from 0 to 20 (SVIP).";
    }
    /// <summary>
    /// Builds a 14-row grid of controls from one AccountSettings and writes back only in Apply.
    /// Rows 2, 5, 6, 7 and 13 receive no control.
    /// </summary>
    private sealed class AccountEditor
    {
        private readonly AccountSettings _account;
        private readonly TextBox _vip;
        private readonly ComboBox _civilization;
        private readonly ComboBox _civilizationBuff;
        private readonly ComboBox _specialUnit;
        private readonly TextBlock _civilizationInfo;
        private readonly System.Windows.Controls.Image _civilizationFlag, _civilizationArmy; private readonly TextBox _name, _rokId, _kingdom, _color;
        private readonly ComboBox _accountType; private readonly CheckBox _useWebsite;
        public System.Windows.Controls.Grid Panel { get; }
        public int Slot => _account.Slot;
        public string AccountName => _name.Text.Trim();
        public string RokId => _rokId.Text.Trim();
        public string OriginalKingdom => _account.Kingdom;
        public string OriginalRokId => _account.RokId;
        public string OriginalWebsiteConnectionId => _account.WebsiteConnectionId;
        public string Kingdom => _kingdom.Text.Trim();
        public bool IsMain => (_accountType.SelectedItem as AccountTypeOption)?.Mode == AccountMode.Normal;
        public AccountEditor(AccountSettings account)
        {
            _account = account;
            _name = new TextBox { Text = account.AccountName };
            _rokId = new TextBox { Text = account.RokId };
            _kingdom = new TextBox { Text = account.Kingdom };
            _color = new TextBox { Text = account.HeaderColor };
            _vip = new TextBox { Text = account.VipLevel?.ToString() ?? "" };
            _civilization = new ComboBox { DisplayMemberPath = nameof(RokAccountNotes.Services.CivilizationEntry.Name), SelectedValuePath = nameof(RokAccountNotes.Services.CivilizationEntry.Id) };
            _civilizationBuff = new ComboBox { DisplayMemberPath = nameof(RokAccountNotes.Services.CivilizationEntry.Name), SelectedValuePath = nameof(RokAccountNotes.Services.CivilizationEntry.Id) };
            _specialUnit = new ComboBox();
            _civilizationInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _civilizationFlag = new System.Windows.Controls.Image { Width = 40, Height = 48, Margin = new Thickness(0, 0, 10, 0) };
            _civilizationArmy = new System.Windows.Controls.Image { Width = 70, Height = 80, Margin = new Thickness(0, 0, 10, 0) };
            _accountType = new() { DisplayMemberPath = nameof(AccountTypeOption.Label) };
            _useWebsite = new CheckBox { Content = "Use Kingdom website (optional)", IsChecked = account.UseKingdomWebsite };
            Panel = new Grid { Margin = new Thickness(20) };
            // A stored Mode that matches no option falls back to "Main".
            var options = new[] { new AccountTypeOption("Main", AccountMode.Normal), new AccountTypeOption("Alt Account", AccountMode.Alt), new AccountTypeOption("Filler Account", AccountMode.Filler) }; _accountType.ItemsSource = options; _accountType.SelectedItem = options.FirstOrDefault(o => o.Mode == account.Mode) ?? options[0];
            Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) }); Panel.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 14; i++) Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Add("Account name", _name, 0); Add("RoK ID", _rokId, 1); Add("Accent color", _color, 3); Add("Account type", _accountType, 4); Add("VIP level (0–20, required)", _vip, 8);
            _civilization.ItemsSource = RokAccountNotes.Services.CivilizationCatalog.Entries;
            _civilization.SelectedValue = account.CivilizationId;
            _civilizationBuff.ItemsSource = RokAccountNotes.Services.CivilizationCatalog.Entries;
            // With no stored buff, the buff selection starts as the civilization itself.
            _civilizationBuff.SelectedValue = account.CivilizationBuffId ?? account.CivilizationId;
            _civilization.ToolTip = "Determines the civilization's special unit.";
            _civilizationBuff.ToolTip = "Choose civilization bonuses independently of the special unit.";
            // At construction the stored special-unit flag is used. Later civilization changes
            // pass true, so picking a civilization with an Id other than 0 preselects its special
            // unit.
            RefreshCivilizationDetail(account.UseSpecialUnit);
            UpdateCivilizationInfo();
            _civilization.SelectionChanged += (_, _) => RefreshCivilizationDetail(true);
            _civilizationBuff.SelectionChanged += (_, _) => UpdateCivilizationInfo();
            var pictures = new System.Windows.Controls.DockPanel();
            pictures.Children.Add(_civilizationFlag);
            pictures.Children.Add(_civilizationArmy);
            var unitPanel = new System.Windows.Controls.StackPanel();
            unitPanel.Children.Add(_specialUnit);
            unitPanel.Children.Add(pictures);
            // Two civilization concepts are intentionally distinct:
            // Civilization = special unit, Civilization Buff = bonuses.
            Add("Civilization", _civilization, 9);
            Add("Special unit", unitPanel, 10);
            Add("Civilization Buff", _civilizationBuff, 11);
            Add("Selected bonuses", _civilizationInfo, 12);
        }
        /// <summary>
        /// Puts the label in column 0 and the control in column 1 of the given row.
        /// </summary>
        private void Add(string label, FrameworkElement control, int row)
        {
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row); Panel.Children.Add(text);
            control.Margin = new Thickness(4);
            Grid.SetRow(control, row); Grid.SetColumn(control, 1); Panel.Children.Add(control);
        }
        /// <summary>
        /// Checks the VIP level, then the name, then the accent color, and stops at the first
        /// failure. RoK ID is not checked.
        /// </summary>
        public bool Validate(out string error)
        {
            error = "";
            if (!ValidVip(_vip.Text)) { error = VipError($"Account {_account.Slot} ('{AccountName}')", _vip.Text); return false; }
            if (string.IsNullOrWhiteSpace(_name.Text)) { error = $"Account {_account.Slot}: name cannot be empty."; return false; }
            if (!TryColor(_color.Text)) { error = $"Account {_account.Slot}: accent color is invalid."; return false; }
            return true;
        }

        /// <summary>
        /// Follows the same order as Validate and falls back to the RoK ID box when every check
        /// passes.
        /// </summary>
        public void FocusInvalidField()
        {
            var target = !ValidVip(_vip.Text) ? (TextBox)_vip :
                string.IsNullOrWhiteSpace(_name.Text) ? _name : !TryColor(_color.Text) ? _color : _rokId;
            target.Focus(); target.SelectAll();
        }
        /// <summary>
        /// Requires Validate to have passed, because int.Parse would throw on a bad VIP level.
        /// RememberImported runs before the civilization IDs are overwritten, so it sees the values
        /// stored before this save.
        /// </summary>
        public void Apply(IReadOnlyList<KingdomProfile> kingdoms)
        {
            _account.VipLevel = int.Parse(_vip.Text.Trim());
            RokAccountNotes.Services.CivilizationBuffSelection.RememberImported(_account);
            _account.CivilizationId = (_civilization.SelectedItem as RokAccountNotes.Services.CivilizationEntry)?.Id ?? 0;
            _account.CivilizationBuffId = (_civilizationBuff.SelectedItem as RokAccountNotes.Services.CivilizationEntry)?.Id ?? 0;
            // Index 1 is the special-unit entry, which exists only for civilizations whose Id is
            // not 0.
            _account.UseSpecialUnit = _specialUnit.SelectedIndex == 1;
            _account.AccountName = _name.Text.Trim(); _account.RokId = _rokId.Text.Trim(); _account.Kingdom = _kingdom.Text.Trim();
            var kingdom = kingdoms.FirstOrDefault(item => string.Equals(item.Number, _account.Kingdom, StringComparison.OrdinalIgnoreCase));
            _account.KingdomId = kingdom?.Id ?? "";
            _account.HeaderColor = NormalizeColor(_color.Text); _account.Mode = (_accountType.SelectedItem as AccountTypeOption)?.Mode ?? AccountMode.Normal;
        }
        private sealed record AccountTypeOption(string Label, AccountMode Mode);
        /// <summary>
        /// Falls back to catalog entry 0 when nothing is selected. Entry 0 offers only "Standard
        /// units" and clears both images.
        /// </summary>
        private void RefreshCivilizationDetail(bool useSpecial)
        {
            var civilization = _civilization.SelectedItem as RokAccountNotes.Services.CivilizationEntry ?? RokAccountNotes.Services.CivilizationCatalog.Get(0);
            _specialUnit.ItemsSource = civilization.Id == 0 ? new[] { "Standard units" }
                : new[] { "Standard units", civilization.SpecialUnitName + " · " + civilization.SpecialUnitType };
            _specialUnit.SelectedIndex = useSpecial && civilization.Id != 0 ? 1 : 0;
            _civilizationFlag.Source = civilization.Id == 0 ? null : new System.Windows.Media.Imaging.BitmapImage(new Uri(RokAccountNotes.Services.CivilizationCatalog.Image(civilization.FlagIcon)));
            _civilizationArmy.Source = civilization.Id == 0 ? null : new System.Windows.Media.Imaging.BitmapImage(new Uri(RokAccountNotes.Services.CivilizationCatalog.Image(civilization.ArmyIcon)));
        }
        /// <summary>
        /// Shows the description of the selected buff, or of catalog entry 0 when nothing is
        /// selected.
        /// </summary>
        private void UpdateCivilizationInfo()
        {
            // Buff never changes the army image; that remains tied to Special unit.
            var buff = _civilizationBuff.SelectedItem as RokAccountNotes.Services.CivilizationEntry ?? RokAccountNotes.Services.CivilizationCatalog.Get(0);
            _civilizationInfo.Text = buff.DisplayDescription;
        }
    }

    /// <summary>
    /// Edits only a required VIP level. The id is a function, so error messages use the current RoK
    /// ID; for a local farm that is the live normalized ID.
    /// </summary>
    private sealed class FarmImportEditor
    {
        private readonly Func<string> _id;
        public TextBox VipLevel { get; } = new TextBox();
        public StackPanel Panel { get; } = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        public FarmImportEditor(FarmMailCacheSettings? options, Func<string> id, bool isNew = false)
        {
            _id = id;
            Panel.Children.Add(new TextBlock { Text = "VIP level (0–20, required)" });
            Panel.Children.Add(VipLevel);
        }
        public bool Validate(out string error)
        {
            error = ValidVip(VipLevel.Text) ? "" : VipError("RoK ID '" + _id() + "'", VipLevel.Text);
            return error.Length == 0;
        }
    }

    /// <summary>
    /// Edits one manual farm inside a collapsible card. Its header tracks the name, ID and kingdom
    /// as they are typed, and Build turns the fields into a new LocalFarmSettings.
    /// </summary>
    private sealed class LocalFarmEditor
    {
        private readonly LocalFarmSettings? _source;
        private readonly TextBox _name = new(), _rokId = new(), _kingdom = new(), _color = new();
        private readonly Expander _expander = new() { Foreground = Brushes.WhiteSmoke, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        public Border Panel { get; }
        /// <summary>
        /// Keeps digits only: "12 345-6" gives "123456". ApplyFarmTab compares and stores IDs in
        /// this form.
        /// </summary>
        public string NormalizedRokId => new(_rokId.Text.Where(char.IsDigit).ToArray());
        public string Name => _name.Text.Trim();
        public string Kingdom => _kingdom.Text.Trim();
        public FarmImportEditor Import { get; }
        public LocalFarmEditor(LocalFarmSettings? source, FarmMailCacheSettings? options, Action remove)
        {
            _source = source;
            _name.Text = source?.Name ?? "";
            _rokId.Text = source?.RokId ?? "";
            _kingdom.Text = source?.Kingdom ?? "x88";
            _color.Text = source?.AccentColor ?? "#FF9A61C8";
            var fields = new Grid();
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AddField(fields, "Farm name", _name, 0);
            AddField(fields, "RoK ID", _rokId, 1);
            AddField(fields, "Accent color", _color, 2);
            var removeButton = new Button { Content = "Remove", Margin = new Thickness(8, 20, 0, 3), VerticalAlignment = VerticalAlignment.Center };
            removeButton.Click += (_, _) => remove();
            Grid.SetColumn(removeButton, 3);
            fields.Children.Add(removeButton);
            Import = new FarmImportEditor(options, () => NormalizedRokId, source is null);
            var content = new StackPanel();
            content.Children.Add(fields);
            content.Children.Add(Import.Panel);
            _expander.Content = content;
            // New farms open expanded so their empty fields are visible; existing farms start
            // collapsed.
            _expander.IsExpanded = source is null;
            _name.TextChanged += (_, _) => UpdateHeader();
            _rokId.TextChanged += (_, _) => UpdateHeader();
            _kingdom.TextChanged += (_, _) => UpdateHeader();
            UpdateHeader();
            Panel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(37, 42, 50)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(65, 74, 88)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = _expander
            };
        }
        /// <summary>
        /// Empty fields show "New farm" or a dash, so an unfilled card still has a readable header.
        /// </summary>
        private void UpdateHeader() =>
            _expander.Header = $"{(Name.Length == 0 ? "New farm" : Name)} · RoK ID: {(NormalizedRokId.Length == 0 ? "—" : NormalizedRokId)} · Kingdom: {(Kingdom.Length == 0 ? "—" : Kingdom)}";
        private static void AddField(Grid grid, string label, Control control, int column)
        {
            var field = new StackPanel();
            field.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(184, 196, 214)) });
            control.Margin = new Thickness(0, 4, 8, 0);
            field.Children.Add(control);
            Grid.SetColumn(field, column);
            grid.Children.Add(field);
        }
        /// <summary>
        /// Expands the card on failure so the invalid field can be seen.
        /// </summary>
        public bool Validate(out string error)
        {
            var valid = ValidateFields(out error);
            if (!valid) _expander.IsExpanded = true;
            return valid;
        }
        /// <summary>
        /// Checks name, RoK ID, kingdom and color in that order, and then the VIP level through the
        /// nested import editor.
        /// </summary>
        private bool ValidateFields(out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(_name.Text)) { error = "A manual farm name cannot be empty."; return false; }
            if (NormalizedRokId.Length == 0) { error = "Manual farm '" + _name.Text.Trim() + "' needs a RoK ID."; return false; }
            if (string.IsNullOrWhiteSpace(_kingdom.Text)) { error = "Manual farm '" + _name.Text.Trim() + "' needs a Kingdom."; return false; }
            if (!TryColor(_color.Text)) { error = "Manual farm '" + _name.Text.Trim() + "' has an invalid accent color."; return false; }
            return Import.Validate(out error);
        }
        /// <summary>
        /// Keeps the source's resources and checklist only when its stored RoK ID equals the
        /// normalized ID. Changing the ID to another farm starts with empty collections. Items are
        /// copied, never shared.
        /// </summary>
        public LocalFarmSettings Build(IReadOnlyList<KingdomProfile> kingdoms)
        {
            var keepSource = _source is not null && _source.RokId == NormalizedRokId;
            return new LocalFarmSettings
            {
                RokId = NormalizedRokId,
                Name = _name.Text.Trim(),
                Kingdom = _kingdom.Text.Trim(),
                KingdomId = kingdoms.FirstOrDefault(item => string.Equals(item.Number, _kingdom.Text.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? "",
                AccentColor = NormalizeColor(_color.Text),
                Resources = keepSource ? new Dictionary<string, string>(_source!.Resources, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Checklist = keepSource
                    ? _source!.Checklist.Select(item => new FarmChecklistDraftItem { Id = item.Id, Text = item.Text, IsCompleted = item.IsCompleted, RecurrenceKey = item.RecurrenceKey, Recurrence = item.Recurrence, KeepCompletedVisible = item.KeepCompletedVisible }).ToList()
                    : new List<FarmChecklistDraftItem>(),
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
        }
    }
}
