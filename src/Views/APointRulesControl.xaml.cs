/*
 * Shows two season setup tabs and a switch between KvK and offseason mode, which is checked
 * against the server every three seconds while the control is visible. SyncModeAsync fetches the
 * mode and DisplayMode shows it. The checkbox is overwritten only when the server's settings
 * change, so an unsaved local edit survives polling. SaveMode_Click sends the checked state and
 * sets _modeBusy to block polling until the save ends. Setting Client resets the loaded state and
 * hands the client to both setup tabs.
 */
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public partial class APointRulesControl : UserControl
{
    private readonly SeasonSetupControl _offseason = new("offseason");
    private readonly SeasonSetupControl _kvk = new("kvk");
    private AllianceScannerClient? _client;
    private bool _modeBusy, _showingMode;
    /// <summary>
    /// Null means no mode is loaded for the current client yet, which keeps saving disabled.
    /// </summary>
    private bool? _savedMode;
    private readonly DispatcherTimer _modeTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Raw JSON of the last settings shown, compared on each poll to notice server-side changes.
    /// </summary>
    private string _modeStamp = "";

    public AllianceScannerClient? Client
    {
        get => _client;
        set
        {
            _client = value;
            // Clearing these makes the next DisplayMode overwrite the checkbox with the new
            // client's mode.
            _savedMode = null;
            _modeStamp = "";
            _offseason.Client = value;
            _kvk.Client = value;
            // When hidden, the IsVisibleChanged handler syncs once the control is shown.
            if (IsVisible) _ = SyncModeAsync();
        }
    }

    public APointRulesControl()
    {
        InitializeComponent();
        SeasonTabs.Items.Add(new TabItem { Header = "Offseason Setup", Content = _offseason });
        SeasonTabs.Items.Add(new TabItem { Header = "KvK Setup", Content = _kvk });
        _modeTimer.Tick += async (_, _) => await SyncModeAsync();
        Loaded += async (_, _) => { _modeTimer.Start(); await SyncModeAsync(); };
        Unloaded += (_, _) => _modeTimer.Stop();
        IsVisibleChanged += async (_, _) => { if (IsVisible) { _modeTimer.Start(); await SyncModeAsync(); } else _modeTimer.Stop(); };
    }

    private void ModeChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // _showingMode suppresses this while DisplayMode sets IsChecked in code. Save is enabled
        // only when idle, loaded, and the box differs from the saved mode.
        if (!_showingMode && SaveMode is not null)
            SaveMode.IsEnabled = !_modeBusy && _savedMode is not null && KvkMode.IsChecked != _savedMode;
    }

    private void DisplayMode(JsonElement payload, bool force)
    {
        JsonElement settings = payload.GetProperty("settings");
        bool enabled = settings.GetProperty("kvk_mode_enabled").GetBoolean();
        string stamp = settings.GetRawText();
        _showingMode = true;
        // If the user unchecks the box and a poll returns identical settings text, the edit is
        // kept. Changed text or force replaces it.
        if (force || _savedMode is null || stamp != _modeStamp) KvkMode.IsChecked = enabled;
        _savedMode = enabled;
        _modeStamp = stamp;
        ModeStatus.Text = enabled ? "Active" : "Offseason";
        _showingMode = false;
    }

    private async Task SyncModeAsync()
    {
        // Polling is skipped during a save so an older server state cannot overwrite the pending
        // choice.
        if (_modeBusy || Client is not { } client) return;
        try { DisplayMode(await client.GetSeasonModeAsync(), false); }
        catch { ModeStatus.Text = "Offline"; }
    }

    private async void SaveMode_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_modeBusy || _savedMode is null || Client is not { } client) return;
        _modeBusy = true;
        SaveMode.IsEnabled = KvkMode.IsEnabled = false;
        try
        {
            JsonElement saved = await client.SaveSeasonModeAsync(KvkMode.IsChecked == true);
            // If Client was replaced while saving, the reply belongs to the old client and is not
            // shown.
            if (client == Client) DisplayMode(saved, true);
        }
        catch (Exception exception)
        {
            ModeStatus.Text = "Save failed";
            ModeStatus.ToolTip = exception.Message;
        }
        finally { _modeBusy = false; KvkMode.IsEnabled = true; ModeChanged(this, new()); }
    }
}
