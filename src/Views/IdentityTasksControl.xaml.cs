/*
 * Polls a scanner client every 60 seconds for groups of players that share an identity key, shows
 * them in a list and reports the group count through ConflictsChanged. StartMonitoring must run
 * once with a client to begin polling. StopMonitoring ends polling for good and cancels any
 * pending request. UpdateSession swaps the client used by later checks.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public partial class IdentityTasksControl : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Linked into each request's timeout source, so stopping also aborts a pending call.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private AllianceScannerClient? _client;
    private bool _checking;
    private bool _stopped;
    public int ConflictCount { get; private set; }
    public event Action<int>? ConflictsChanged;
    public event Action? ScanSettingsRequested;
    private void OpenScanSettings_Click(object sender, RoutedEventArgs e) => ScanSettingsRequested?.Invoke();

    public IdentityTasksControl()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public void StartMonitoring(AllianceScannerClient client)
    {
        // After a stop, or once a client is set, this does nothing, so the timer starts at most
        // once.
        if (_stopped || _client != null)
            return;
        _client = client;
        _timer.Start();
        // Checks at once instead of waiting a full interval for the first tick.
        _ = CheckAsync();
    }

    public void StopMonitoring()
    {
        _stopped = true;
        _timer.Stop();
        _stop.Cancel();
    }

    public void UpdateSession(AllianceScannerClient client)
        => _client = client;

    public void SetScanWarning(string message)
    {
        ScanWarningText.Text = message;
        ScanWarning.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public async Task CheckAsync()
    {
        // A tick that arrives while a check is still running returns here, so checks never
        // overlap.
        if (_checking || _stopped || _client == null) return;
        _checking = true;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        try
        {
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(15));
            var conflictResponse = await _client.GetIdentityConflictsAsync(timeoutSource.Token);
            // A reply that arrives after a stop is thrown away.
            if (_stopped) return;
            // A missing property throws and is shown as the refresh error below.
            var conflicts = conflictResponse.GetProperty("conflicts").EnumerateArray()
                .Select(group => new IdentityConflictGroup(
                    group.GetProperty("reduced_key").GetString(),
                    group.GetProperty("players").EnumerateArray()
                        .Select(player => new IdentityConflictPlayer(
                            player.GetProperty("player_id").GetString(),
                            player.GetProperty("player_name").GetString()))
                        .ToArray()))
                .ToArray();
            ConflictGroups.ItemsSource = conflicts;
            ConflictWarning.Visibility = conflicts.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ConflictCount = conflicts.Length;
            ConflictsChanged?.Invoke(ConflictCount);
            CheckError.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (_stopped)
        {
        }
        catch (Exception ex)
        {
            // A timeout while not stopped lands here and shows the retry message.
            if (_stopped) return;
            // Unauthorized or forbidden clears the list and reports zero. Other errors leave the
            // last results on screen.
            if (ex is ScannerRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden })
            {
                ConflictGroups.ItemsSource = null;
                ConflictWarning.Visibility = Visibility.Collapsed;
                ConflictCount = 0;
                ConflictsChanged?.Invoke(0);
            }
            CheckError.Text = "The player identity check could not refresh. It will retry automatically.";
            CheckError.Visibility = Visibility.Visible;
        }
        finally
        {
            _checking = false;
        }
    }

}
