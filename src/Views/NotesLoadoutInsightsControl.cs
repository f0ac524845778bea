using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// A march's equipment and armaments beside what ROK Notes observations show for the same
/// commander pairing. Pointing at a slot shows its comparison in the panel on the right.
/// </summary>
public sealed class NotesLoadoutInsightsControl : UserControl
{
    private readonly int? _primary, _secondary;
    private readonly EquipmentSet? _set;
    private readonly string _troopType;
    private readonly StackPanel _body = new();
    private ContentControl _details = new();
    private string _selected = "weapon";
    private string? _error;

    public NotesLoadoutInsightsControl(int? primary, int? secondary, EquipmentSet? set, string troopType)
    {
        _primary = primary; _secondary = secondary; _set = set; _troopType = troopType;
        Content = _body;
        // Cached observations show at once; the refresh runs each time the control is shown and
        // rebuilds when it ends, whether it succeeded or failed.
        Loaded += async (_, _) =>
        {
            Build();
            if (_primary is not { } first || _secondary is not { } second) return;
            try { await NotesLoadoutInsights.RefreshAsync(first, second); _error = null; }
            catch (Exception ex) { _error = ex.Message; }
            Build();
        };
        Build();
    }

    private static TextBlock Text(string text, double size = 13, string color = "#C7D2E3") => new()
    {
        Text = text, FontSize = size, Foreground = (Brush)new BrushConverter().ConvertFromString(color)!, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7)
    };

    /// <summary>
    /// Both selectors report to the same panel; the last slot pointed at stays shown across
    /// rebuilds.
    /// </summary>
    private void Show(string key, UIElement details)
    {
        _selected = key;
        _details.Content = details;
    }

    private void Build()
    {
        _body.Children.Clear();
        // A fresh panel per build, because the previous one still belongs to the old grid.
        _details = new ContentControl { Margin = new Thickness(20, 0, 0, 0) };
        var data = _primary is { } first && _secondary is { } second ? NotesLoadoutInsights.Get(first, second) : null;
        _body.Children.Add(Text(_primary is null || _secondary is null ? "Commander IDs for this pairing are unknown, so no observations can be loaded. Commander IDs can be updated in Settings."
            : data is null ? _error ?? "No local observations yet. Loading in the background…"
            : $"ROK Notes · Observations #: {data.AccessorySamples:N0}", 12));
        if (data is not null && _error is not null) _body.Children.Add(Text(_error, 13, "#FFC078"));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var equipment = EquipmentUsageView.Selector(_set, data, Show, _selected);
        var armaments = ArmamentUsageView.Selector(_set?.Armaments, data, _troopType, Show, _selected);
        ((FrameworkElement)armaments).Margin = new Thickness(20, 0, 0, 0);
        Grid.SetColumn(armaments, 1);
        Grid.SetColumn(_details, 2);
        grid.Children.Add(equipment);
        grid.Children.Add(armaments);
        grid.Children.Add(_details);
        _body.Children.Add(new Border
        {
            Child = grid, Padding = new Thickness(20), Background = (Brush)new BrushConverter().ConvertFromString("#20252D")!,
            BorderBrush = (Brush)new BrushConverter().ConvertFromString("#405263")!, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
        });
    }
}
