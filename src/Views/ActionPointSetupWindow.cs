/*
 * A modal dialog for one account's action point (AP) tracking and KvK healing settings. The
 * constructor pre-fills its fields from the estimated balance, the account's economic buffs and
 * the combat settings in effect now. Save checks every input and only then stores the results in
 * the public properties and closes with a true result. The caller should then invoke Apply, which
 * writes those results into the configuration; before a successful save, Apply does nothing
 * because CombatChange is still null.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;

namespace RokAccountNotes.Views;

public sealed class ActionPointSetupWindow : Window
{
    /// <summary>
    /// Stays null when AP tracking needs no new observation: Current AP was left blank and the
    /// maximum, recovery rate and daily-grant flag are unchanged.
    /// </summary>
    public ActionPointBaseline? Baseline { get; private set; }
    public CombatSettingsChange? CombatChange { get; private set; }
    public decimal? HealingStock { get; private set; }
    public bool NotifyWhenFull { get; private set; }

    public ActionPointSetupWindow(AppConfiguration configuration, string id, string name, ActionPointLedger.Balance? balance, decimal potionStock = 0, Func<ActionPointLedger.Result>? loadLog = null)
    {
        Title = $"AP & Healing · {name}";
        Width = 700;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 850;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = new SolidColorBrush(Media::Color.FromRgb(0x1C, 0x1F, 0x26));
        Foreground = Brushes.WhiteSmoke;

        var panel = new StackPanel { Margin = new Thickness(20) };
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        // This is the combat settings snapshot at the moment the dialog opens; Save builds
        // CombatChange from it with a with-expression, so fields the dialog does not edit carry
        // over.
        var state = CombatSettings.At(configuration, id, DateTimeOffset.UtcNow);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        panel.Children.Add(grid);
        var apPanel = Panel("Action points", 0);
        var current = Box(apPanel, "Current AP", "");
        current.ToolTip = balance?.Current is double estimated ? $"Estimated AP now: {estimated:N0}. Enter the in-game value to record a new observation." : "Enter the current in-game AP to start tracking.";
        var account = configuration.Accounts.FirstOrDefault(a => a.RokId.Trim() == id);
        var apLimit = account?.Buffs.Economic.FirstOrDefault(b => b.Name == "Action Point Limit" || b.Key == "action-point-limit");
        var sourceValue = apLimit?.Sources.FirstOrDefault(s => s.Name == "VIP")?.Value ?? apLimit?.Total;
        // Prefers the VIP source of the AP limit buff, then the buff total, then zero. Commas and
        // a leading plus are stripped, so "+1,000" parses as 1000; any text that still fails to
        // parse leaves bonus at 0.
        double.TryParse((sourceValue ?? "0").Replace(",", "").Trim().TrimStart('+'), NumberStyles.Number, CultureInfo.InvariantCulture, out var bonus);
        // With no current estimate the default maximum is 1500 plus the buff bonus, for example
        // 2500 for a bonus of 1000; otherwise the tracked maximum is shown. Save compares against
        // this same expression to detect a changed limit.
        var maximum = Box(apPanel, "Maximum AP", Number(balance?.Current is null ? 1500 + bonus : balance.Maximum));
        var seconds = Box(apPanel, "Seconds per AP", Number(balance?.SecondsPerPoint ?? 30));
        apPanel.Children.Add(new TextBlock { Text = "Observation time (UTC)", Margin = new Thickness(0, 4, 0, 5) });
        var time = new TextBox { Text = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), Foreground = Brushes.White, Background = new SolidColorBrush(Media::Color.FromRgb(0x19, 0x1C, 0x22)), Padding = new Thickness(7) };
        apPanel.Children.Add(time);
        var used = new CheckBox { Content = new TextBlock { Text = "500 free AP already used on this UTC day", Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap }, Foreground = Brushes.WhiteSmoke, IsChecked = balance?.DailyGrantUsed ?? false, Margin = new Thickness(0, 12, 0, 8) };
        apPanel.Children.Add(used);
        apPanel.Children.Add(new TextBlock { Text = "Leave Current AP blank to keep tracking. Changes to the limit, recovery or daily bonus setting use the estimated AP at save time.", Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        var notify = new CheckBox { Content = "Notify when AP is full", Foreground = Brushes.WhiteSmoke, IsChecked = configuration.ActionPoints.GetValueOrDefault(id)?.NotifyWhenFull == true, Margin = new Thickness(0, 10, 0, 0) };
        apPanel.Children.Add(notify);
        if (loadLog is not null)
        {
            var log = new Button { Content = "Open AP log", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10, 6, 10, 6) };
            // The log window takes loadLog rather than a snapshot, so it gets fresh data each time
            // it opens.
            log.Click += (_, _) => new ActionPointLogWindow(id, name, loadLog) { Owner = this }.ShowDialog();
            apPanel.Children.Add(log);
        }
        var healingPanel = Panel("KvK & healing", 1);
        var kvk = new CheckBox { Content = "KvK active", Foreground = Brushes.WhiteSmoke, IsChecked = state.Kvk, Margin = new Thickness(0, 0, 0, 16) };
        healingPanel.Children.Add(kvk);
        var potions = Box(healingPanel, "Current healing potions", "", 110);
        potions.ToolTip = $"Estimated stock: {potionStock:N0}. Leave blank to keep tracking, or enter the current stock to correct it from now.";
        healingPanel.Children.Add(new TextBlock { Text = $"Estimated: {potionStock:N0} · 100 potions / unit", Foreground = Brushes.Silver, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) });
        var resources = Box(healingPanel, "Resources / healed unit", state.ResourcesPerUnit.ToString(CultureInfo.InvariantCulture));
        healingPanel.Children.Add(new TextBlock { Text = "A KvK change resets potion stock. Enter your current stock when joining an ongoing KvK. Leave blank to keep tracking.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, FontSize = 12 });
        var costs = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var width in new double[] { 2, 1, 1 }) costs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) costs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Places an element in a given row and column of the three-column AP cost grid.
        void Add(UIElement element, int r, int col) { Grid.SetRow(element, r); Grid.SetColumn(element, col); costs.Children.Add(element); }
        Add(new TextBlock { Text = "AP per report", FontSize = 17, Foreground = Media::Brushes.LightSkyBlue }, 0, 0);
        Add(new TextBlock { Text = "Outside KvK" }, 0, 1); Add(new TextBlock { Text = "During KvK" }, 0, 2);
        Add(new TextBlock { Text = "Barbarians", VerticalAlignment = VerticalAlignment.Center }, 1, 0);
        Add(new TextBlock { Text = "Forts", VerticalAlignment = VerticalAlignment.Center }, 2, 0);
        // Wraps an unlabeled Box in its own StackPanel, because Box appends to a panel, and
        // returns the text box for one grid cell.
        TextBox Slot(string value, int r, int col) { var stack = new StackPanel(); var box = Box(stack, "", value); Add(stack, r, col); return box; }
        var barb = Slot(state.BarbAp.ToString(), 1, 1); var kb = Slot(state.KvkBarbAp.ToString(), 1, 2);
        var fort = Slot(state.FortAp.ToString(), 2, 1); var kf = Slot(state.KvkFortAp.ToString(), 2, 2);
        panel.Children.Add(costs);
        panel.Children.Add(new TextBlock { Text = "Combat settings and potion corrections apply from now. Earlier reports keep their history.", Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        panel.Children.Add(buttons);
        var save = new Button { Content = "Save", IsDefault = true, Padding = new Thickness(24, 7, 24, 7) };
        buttons.Children.Add(save);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(18, 7, 18, 7) });
        save.Click += (_, _) =>
        {
            // Comma is accepted as the decimal separator for resources. AllowDecimalPoint rejects
            // signs and thousands separators, so "1,5" becomes 1.5 while "-1" fails. Each of the
            // four AP costs must be an integer from 1 to 1000. Any failure leaves all properties
            // unset and the dialog open.
            if (!decimal.TryParse(resources.Text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var resourcesPerUnit) || resourcesPerUnit < 0 || resourcesPerUnit > 100_000m || !int.TryParse(barb.Text, out var b) || b is < 1 or > 1000 || !int.TryParse(kb.Text, out var kbv) || kbv is < 1 or > 1000 || !int.TryParse(fort.Text, out var f) || f is < 1 or > 1000 || !int.TryParse(kf.Text, out var kfv) || kfv is < 1 or > 1000) { status.Text = "Resources: 0–100,000; AP costs: 1–1,000."; return; }
            decimal? healing = null;
            if (!string.IsNullOrWhiteSpace(potions.Text))
            {
                // A potion correction is rejected unless KvK is checked, so stock is only recorded
                // together with an active KvK.
                if (!decimal.TryParse(potions.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stock) || stock < 0 || stock > 1_000_000_000_000m || kvk.IsChecked != true) { status.Text = "Enable KvK and enter a whole potion stock from 0 to 1,000,000,000,000."; return; }
                healing = stock;
            }
            ActionPointBaseline? apBaseline = null;
            var parsedMaximum = TryNumber(maximum.Text, out var max) && max is >= 1 and <= 100000;
            var parsedSeconds = TryNumber(seconds.Text, out var sec) && sec is >= 1 and <= 3600;
            if (!parsedMaximum || !parsedSeconds) { status.Text = "Check maximum AP and seconds per AP."; return; }
            // A scalar change is detected by comparing against the same defaults used to pre-fill
            // the fields. Toggling the daily-grant box alone is enough to force a new baseline.
            var changedScalar = max != (balance?.Current is null ? 1500 + bonus : balance.Maximum) || sec != (balance?.SecondsPerPoint ?? 30) || used.IsChecked != (balance?.DailyGrantUsed ?? false);
            if (!string.IsNullOrWhiteSpace(current.Text) || changedScalar)
            {
                var rawAp = current.Text;
                // With Current AP blank but settings changed, the AP is re-estimated from a
                // freshly loaded log when one is available, otherwise from the balance the dialog
                // opened with. The time is reset to now so the estimate and timestamp match.
                if (string.IsNullOrWhiteSpace(rawAp))
                {
                    // There is no estimate to carry forward, so the user must type a value.
                    if (balance?.Current is null) { status.Text = "Enter Current AP to start tracking with the new settings."; return; }
                    var estimate = loadLog?.Invoke().Balances.GetValueOrDefault(id)?.Current ?? balance.Current.Value;
                    rawAp = Number(estimate);
                    time.Text = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // The observation must parse in the exact pattern as UTC, must not lie in the
                // future and must not be earlier than GatheringEntry.ImportStart. AP is limited to
                // 0 through 1,000,000.
                if (!TryNumber(rawAp, out var ap) || ap is < 0 or > 1_000_000 || !DateTimeOffset.TryParseExact(time.Text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var observed) || observed > DateTimeOffset.UtcNow || observed < GatheringEntry.ImportStart)
                { status.Text = "Check AP, maximum, recovery and UTC observation time."; return; }
                apBaseline = new ActionPointBaseline { AtUtc = observed, Current = ap, Maximum = max, SecondsPerPoint = sec, DailyGrantAlreadyUsed = used.IsChecked == true };
            }
            // Outputs are assigned only after every check has passed. Setting DialogResult closes
            // the modal window and makes ShowDialog return true.
            Baseline = apBaseline; HealingStock = healing; NotifyWhenFull = notify.IsChecked == true;
            CombatChange = state with { AtUtc = DateTimeOffset.UtcNow, Kvk = kvk.IsChecked == true, ResourcesPerUnit = resourcesPerUnit, BarbAp = b, KvkBarbAp = kbv, FortAp = f, KvkFortAp = kfv };
            DialogResult = true;
        };

        StackPanel Panel(string title, int column)
        {
            // This local panel shadows the outer panel; it is the inner content of one bordered
            // card.
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 17, Foreground = Media::Brushes.LightSkyBlue, Margin = new Thickness(0, 0, 0, 12) });
            // Only the left card gets a right margin, which creates the 12-pixel gap between the
            // two columns.
            var border = new Border { Child = panel, Background = new SolidColorBrush(Media::Color.FromRgb(0x25, 0x2A, 0x32)), Margin = new Thickness(0, 0, column == 0 ? 12 : 0, 12) };
            Grid.SetColumn(border, column); grid.Children.Add(border);
            return panel;
        }
    }

    /// <summary>
    /// Expects the dialog to have been saved; the pattern match on CombatChange is what turns a
    /// cancelled dialog into a no-op.
    /// </summary>
    public void Apply(AppConfiguration configuration, string id)
    {
        if (CombatChange is not { } combat) return;
        CombatSettings.Record(configuration, id, combat);
        if (!configuration.ActionPoints.TryGetValue(id, out var actionSettings)) configuration.ActionPoints[id] = actionSettings = new();
        // Changing the notify preference clears FullNotificationSent, so a newly enabled
        // notification can fire even if one was sent earlier.
        if (actionSettings.NotifyWhenFull != NotifyWhenFull) actionSettings.FullNotificationSent = false;
        actionSettings.NotifyWhenFull = NotifyWhenFull;
        if (Baseline is not null)
        {
            if (!configuration.ActionPoints.TryGetValue(id, out var settings)) configuration.ActionPoints[id] = settings = new();
            // An existing baseline with the same timestamp is replaced rather than duplicated.
            settings.Baselines.RemoveAll(b => b.AtUtc == Baseline.AtUtc); settings.Baselines.Add(Baseline);
        }
        if (HealingStock is { } s)
        {
            if (!configuration.HealingPotionObservations.TryGetValue(id, out var list)) configuration.HealingPotionObservations[id] = list = [];
            // The potion observation uses the combat change timestamp, so the stock correction and
            // the settings change share one instant.
            list.Add(new HealingPotionObservation(CombatChange!.AtUtc, s));
        }
    }
    /// <summary>
    /// Builds a label-and-textbox row. The box is docked right at a fixed width, the label fills
    /// the remaining space, and the row is appended to the panel. The returned box is used to read
    /// input at save time.
    /// </summary>
    internal static TextBox Box(StackPanel panel, string label, string value, double width = 92)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var box = new TextBox { Text = value, Width = width, Padding = new Thickness(7, 4, 7, 4), Foreground = Brushes.White, Background = new SolidColorBrush(Media::Color.FromRgb(0x19, 0x1C, 0x22)), BorderBrush = Brushes.Gray };
        DockPanel.SetDock(box, Dock.Right); row.Children.Add(box);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(row); return box;
    }
    /// <summary>
    /// Formats with at most two decimals and invariant culture, so 30 becomes "30" and 2.345
    /// becomes "2.35".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// A comma is treated as the decimal point. Because only AllowDecimalPoint is given, signed or
    /// thousands-grouped input fails, and NaN or infinity is rejected by the IsFinite check.
    /// </summary>
    internal static bool TryNumber(string text, out double value) => double.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
