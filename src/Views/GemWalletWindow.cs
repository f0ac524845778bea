using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Sets an account's available gems and records manual gem additions on top of that balance.
/// Later report gains are added by GemWalletBalance.
/// </summary>
public sealed class GemWalletWindow : Window
{
    public GemWalletWindow(AppConfiguration config, string key, string name, Func<decimal?> current, Action changed)
    {
        Title = "Available gems - " + name; Width = 520; Height = 520; Background = new SolidColorBrush(Color.FromRgb(29, 34, 41)); Foreground = Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(18) }; Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var available = new TextBlock { FontSize = 20, Margin = new Thickness(0, 0, 0, 4) }; root.Children.Add(available);
        var captured = new TextBlock { Foreground = Brushes.LightSteelBlue, TextWrapping = TextWrapping.Wrap }; root.Children.Add(captured);
        root.Children.Add(new TextBlock { Text = "Gems from reports, Daily Chests and the additions below are added to the balance automatically. Setting the balance again starts a new balance and clears the additions.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, Margin = new Thickness(0, 8, 0, 8) });
        var balance = Box("Current gems in the game"); var setBalance = new Button { Content = "Set balance", Margin = new Thickness(0, 6, 0, 0) }; root.Children.Add(setBalance);
        var addition = Box("Gems to add (negative to subtract)"); var add = new Button { Content = "Add", Margin = new Thickness(0, 6, 0, 0) }; root.Children.Add(add);
        TextBox Box(string label) { root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 3) }); var box = new TextBox { Foreground = Brushes.Black, Padding = new Thickness(5) }; root.Children.Add(box); return box; }
        var status = new TextBlock { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; root.Children.Add(status);
        var history = new StackPanel(); root.Children.Add(history);
        root.Children.Add(new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(15, 4, 15, 4), Margin = new Thickness(0, 12, 0, 0) });
        void Refresh()
        {
            var wallet = config.GemWallets.GetValueOrDefault(key);
            available.Text = current() is { } gems ? $"Available gems: {gems:N0}" : "Available gems: not set";
            captured.Text = wallet is null ? "No balance set yet." : $"Balance of {wallet.Amount:N0} set {wallet.CapturedAtUtc.ToLocalTime():dd.MM.yy HH:mm}";
            history.Children.Clear();
            if (wallet is null || wallet.Additions.Count == 0) return;
            history.Children.Add(new TextBlock { Text = "Additions", FontWeight = FontWeights.Bold });
            foreach (var item in wallet.Additions.OrderByDescending(a => a.AtUtc))
                history.Children.Add(new TextBlock { Text = $"{item.AtUtc.ToLocalTime():dd.MM.yy HH:mm}  {item.Amount.ToString("+#,0;-#,0", CultureInfo.CurrentCulture)}" });
        }
        // Amounts are whole gems; a balance cannot be negative, an addition cannot be zero.
        setBalance.Click += (_, _) =>
        {
            if (!decimal.TryParse(balance.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)) { status.Text = "Enter the whole number of gems without separators."; return; }
            config.GemWallets[key] = new GemWalletState { Amount = value, CapturedAtUtc = DateTimeOffset.UtcNow };
            balance.Text = ""; status.Text = "Balance saved."; changed(); Refresh();
        };
        add.Click += (_, _) =>
        {
            if (!config.GemWallets.TryGetValue(key, out var wallet)) { status.Text = "Set the balance first."; return; }
            if (!decimal.TryParse(addition.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value == 0) { status.Text = "Enter a whole number of gems other than 0."; return; }
            wallet.Additions.Add(new GemWalletAddition(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, value));
            addition.Text = ""; status.Text = "Addition saved."; changed(); Refresh();
        };
        Refresh();
    }
}
