using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Lists the alliance's fake identities. Resolve asks the window for a profile scan of the real
/// player; Delete removes the fake identity on the website.
/// </summary>
public sealed class FakeIdsControl : UserControl
{
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly Button _resolve = new() { Content = "Resolve with profile scan", IsEnabled = false };
    private readonly Button _delete = new() { Content = "Delete", IsEnabled = false };
    private readonly Button _reload = new() { Content = "Reload" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private bool _busy;

    public AllianceScannerClient? Client { get; set; }

    /// <summary>Raised with the identity whose real player should be scanned.</summary>
    public event Action<FakeIdentity>? ResolveRequested;

    public FakeIdsControl()
    {
        Foreground = Brushes.WhiteSmoke;
        Background = new SolidColorBrush(Color.FromRgb(29, 33, 39));
        foreach (var button in new[] { _resolve, _delete, _reload }) button.SetResourceReference(StyleProperty, "ScannerButton");
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fake ID", Binding = new System.Windows.Data.Binding(nameof(FakeIdentity.FakeId)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding(nameof(FakeIdentity.PlayerName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Power", Binding = new System.Windows.Data.Binding(nameof(FakeIdentity.PowerText)) });
        var root = new DockPanel { Margin = new Thickness(12) };
        var buttons = new WrapPanel { Children = { _resolve, _delete, _reload } };
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(buttons);
        root.Children.Add(_status);
        root.Children.Add(_grid);
        Content = root;
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        _resolve.Click += (_, _) => { if (_grid.SelectedItem is FakeIdentity identity) ResolveRequested?.Invoke(identity); };
        _delete.Click += async (_, _) => await DeleteAsync();
        _reload.Click += async (_, _) => await RefreshAsync();
        // The list is read the first time the tab is shown.
        Loaded += async (_, _) => { if (_grid.ItemsSource is null) await RefreshAsync(); };
    }

    public async Task RefreshAsync()
    {
        if (_busy || Client is null) return;
        _busy = true;
        UpdateButtons();
        try
        {
            var payload = await Client.GetFakeIdentitiesAsync();
            // A power that is missing or null shows as "—".
            _grid.ItemsSource = payload.GetProperty("identities").EnumerateArray().Select(item => new FakeIdentity(
                item.GetProperty("fake_id").GetString()!,
                item.GetProperty("player_name").GetString() ?? "",
                item.TryGetProperty("power", out var power) && power.ValueKind == JsonValueKind.Number ? power.GetUInt64() : null)).ToList();
            _status.Text = _grid.Items.Count == 0 ? "No fake IDs." : $"{_grid.Items.Count} fake IDs.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; UpdateButtons(); }
    }

    /// <summary>Reports which real player a resolved fake identity turned out to be.</summary>
    public void ShowResolved(FakeIdentity identity, string playerId)
    {
        _status.Text = $"{identity.FakeId} ({identity.PlayerName}) was resolved as player {playerId}.";
    }

    private async Task DeleteAsync()
    {
        if (_busy || Client is null || _grid.SelectedItem is not FakeIdentity identity) return;
        if (ToolDialog.Show(Window.GetWindow(this), $"Delete {identity.FakeId} ({identity.PlayerName}) from the website?", "Delete fake ID",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _busy = true;
        UpdateButtons();
        try
        {
            await Client.DeleteFakeIdentityAsync(identity.FakeId);
            _busy = false;
            await RefreshAsync();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; UpdateButtons(); }
    }

    private void UpdateButtons()
    {
        _resolve.IsEnabled = _delete.IsEnabled = !_busy && _grid.SelectedItem is FakeIdentity;
        _reload.IsEnabled = !_busy;
    }
}
