/*
 * Builds a WPF picture of an equipment set and shows how each equipped item compares with the
 * battle usage statistics in BattleInsights. CreateCore places one icon per slot on a fixed canvas
 * and wires each icon to the details panel that Details builds. Create puts those details in
 * tooltips and wraps the canvas in a border. Selector instead passes them to a show callback on
 * hover or click. Details uses Comparison for item, iconic tier and special talent shares, and
 * adds AccessoryCombinations for accessory slots; both list the top five rows, the user's own row
 * and an "Other" remainder.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

internal static class EquipmentUsageView
{
    /// <summary>
    /// The array index is the tier number, from 0 (no iconic) to 5 (Iconic V); Comparison indexes
    /// it by the parsed tier and sorts tier rows by it.
    /// </summary>
    private static readonly string[] Tiers = ["No Iconic", "Iconic I", "Iconic II", "Iconic III", "Iconic IV", "Iconic V"];
    /// <summary>
    /// Rows take colors by position, so the eighth row wraps back to the first color.
    /// </summary>
    private static readonly string[] Colors = ["#3980FF", "#8B5CF6", "#22B8CF", "#22C58B", "#F5A623", "#F15B83", "#8795AB"];

    private static SolidColorBrush Brush(string value) => (SolidColorBrush)new BrushConverter().ConvertFromString(value);
    private static TextBlock Text(string value, double size = 13, string color = "#FFFFFF") => new()
    {
        Text = value,
        FontSize = size,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 7)
    };
    /// <summary>
    /// Keeps only letters and digits, in upper case, so "iron-helm 2" and "Iron Helm2" both become
    /// "IRONHELM2".
    /// </summary>
    private static string Normalize(string value) => new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// These numbers are matched against BattleEquipment.Slot. Both accessory keys share 7, and an
    /// unknown key gives 0, which Comparison turns into an empty label.
    /// </summary>
    private static int Slot(string key) => key switch
    {
        "weapon" => 1,
        "helmet" => 2,
        "chest" => 3,
        "gloves" => 4,
        "legs" => 5,
        "shoes" => 6,
        "accessory1" or "accessory2" => 7,
        _ => 0
    };

    internal static UIElement Create(EquipmentSet? set, BattleInsights? data) => CreateCore(set, data, null);
    internal static UIElement Selector(EquipmentSet? set, BattleInsights? data, Action<string, UIElement> show, string selected) => CreateCore(set, data, show, selected);

    private static UIElement CreateCore(EquipmentSet? set, BattleInsights? data, Action<string, UIElement>? show, string selected = "")
    {
        Canvas canvas = new() { Width = 176, Height = 352, HorizontalAlignment = HorizontalAlignment.Left };
        // The template entries fix which slots are drawn, so a slot missing from the set still
        // shows, as its empty template entry.
        foreach (EquipmentEntry empty in EquipmentSetup.CreateEntries())
        {
            EquipmentEntry entry = set?.Entries.FirstOrDefault(item => item.Key == empty.Key) ?? empty;
            EquipmentSlotRow slot = new(entry);
            EquipmentIconControl icon = new() { DataContext = slot, Width = 76, Height = 80, Background = Brushes.Transparent };
            if (show == null)
            {
                icon.ToolTip = new ToolTip
                {
                    Content = Details(entry, set, data),
                    Background = Brush("#20252D"),
                    BorderBrush = Brush("#405263"),
                    Padding = new Thickness(16),
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    MaxWidth = 850
                };
            }

            // These delays are set in both modes, but only tooltip mode attaches a tooltip;
            // int.MaxValue keeps it open for as long as the pointer stays on the icon.
            ToolTipService.SetInitialShowDelay(icon, 150);
            ToolTipService.SetShowDuration(icon, int.MaxValue);
            if (show != null)
            {
                // Details is rebuilt on every hover and click, so the panel always reflects the
                // set and data captured by this call.
                icon.MouseEnter += (_, _) => show(entry.Key, Details(entry, set, data));
                icon.MouseLeftButtonDown += (_, _) => show(entry.Key, Details(entry, set, data));
                // Pushes the preselected slot's details while the canvas is still being built, so
                // the host's pane is filled before any mouse action.
                if (entry.Key == selected) show(entry.Key, Details(entry, set, data));
            }
            AutomationProperties.SetName(icon, entry.Label + (string.IsNullOrWhiteSpace(entry.Name) ? "" : ": " + entry.Name));
            // Slot positions come from EquipmentSlotRow; the 2 px shift offsets every icon alike
            // within the 176-wide canvas.
            Canvas.SetLeft(icon, slot.X + 2);
            Canvas.SetTop(icon, slot.Y);
            canvas.Children.Add(icon);
        }

        // Selector mode returns the bare canvas for the host to frame; tooltip mode wraps it in a
        // padded, rounded border.
        if (show != null) return canvas;
        Border container = new()
        {
            Child = canvas,
            Padding = new Thickness(20),
            Background = Brush("#20252D"),
            BorderBrush = Brush("#405263"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        return container;
    }

    private static UIElement Details(EquipmentEntry entry, EquipmentSet? set, BattleInsights? data)
    {
        // When the data holds notes observations, the second accessory has its own statistics
        // under slot 8; in every other case both accessories read slot 7.
        int slot = data?.IsNotesObservations == true && entry.Key == "accessory2" ? 8 : Slot(entry.Key);
        StackPanel panel = (StackPanel)Comparison(entry, data?.Equipment.FirstOrDefault(item => item.Slot == slot));
        // Both accessory slots append the pair statistics below their single-item comparison.
        if (Slot(entry.Key) == 7) panel.Children.Add(AccessoryCombinations(set, data));
        return panel;
    }

    internal static UIElement AccessoryCombinations(EquipmentSet? set, BattleInsights? data)
    {
        StackPanel panel = new() { MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 24, 0, 0), Width = 440 };
        panel.Children.Add(Text("Accessory combinations · " + (data?.AccessorySamples.ToString("N0", CultureInfo.CurrentCulture) ?? "—") + " Observations", 14, "#7ECFFF"));
        // A combination can only be matched when both accessory names are filled in.
        string[] names = set?.Entries.Where(item => Slot(item.Key) == 7).Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray() ?? [];
        // Comparable ignores order and punctuation, so the label "B + A" matches the names [a, b].
        BattleSlice? own = names.Length == 2 ? data?.Accessories.FirstOrDefault(item => Comparable(item.Label.Split(" + ")) == Comparable(names)) : null;
        List<BattleSlice> rows = data?.Accessories.OrderByDescending(item => item.Count).ThenBy(item => item.Label).Take(5).ToList() ?? [];
        if (own != null && !rows.Contains(own)) rows.Add(own);
        // Every combination not shown is summed into "Other". For example, counts 40, 30, 20, 10,
        // 5, 3 and 2 keep the top five and turn the remaining 2 into the "Other" row.
        long remainder = data == null ? 0 : data.Accessories.Except(rows).Sum(item => item.Count);
        if (remainder > 0) rows.Add(new BattleSlice("Other", remainder));
        for (int line = 0; line < rows.Count; line++)
        {
            BattleSlice item = rows[line];
            // Shares use AccessorySamples as the denominator: 30 of 120 gives "25.00%"; with no
            // samples every row shows "—".
            panel.Children.Add(UsageRow(item.Label, data?.AccessorySamples > 0 ? (100.0 * item.Count / data.AccessorySamples).ToString("0.00", CultureInfo.CurrentCulture) + "%" : "—", item == own, Colors[line % Colors.Length]));
        }
        if (rows.Count == 0) panel.Children.Add(Text("—"));
        // An equipped pair missing from the data is still listed and marked, with no percentage.
        if (own == null && names.Length == 2) panel.Children.Add(UsageRow(string.Join(" + ", names), "—", true, "#8795AB"));
        return panel;
    }

    internal static UIElement Comparison(EquipmentEntry entry, BattleEquipment? source)
    {
        StackPanel root = new();
        string[] slots = ["", "Weapons", "Helms", "Chest", "Gloves", "Legs", "Boots", "Accessories"];
        // The slots array is indexed by Slot(), with index 0 covering unknown keys. Per-item
        // sources split accessories into "Accessory 1" and "Accessory 2".
        string label = source?.ByItem != null && Slot(entry.Key) == 7 ? "Accessory " + (entry.Key == "accessory2" ? "2" : "1") : slots[Slot(entry.Key)];
        root.Children.Add(Text(label + " · " + (source?.Samples.ToString("N0", CultureInfo.CurrentCulture) ?? "—") + " Observations", 18));
        if (source == null)
        {
            root.Children.Add(Text("No usage data available yet.", 13, "#C7D2E3"));
            return root;
        }
        Grid columns = new();
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(310) });
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(215) });
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(235) });
        // For per-item sources an empty slot is matched against an "Empty" row.
        string ownName = source.ByItem != null && string.IsNullOrWhiteSpace(entry.Name) ? "Empty" : entry.Name;
        BattleSlice? own = source.Items.FirstOrDefault(item => Normalize(item.Label) == Normalize(ownName));
        List<BattleSlice> items = source.Items.Take(5).ToList();
        if (own != null && !items.Contains(own)) items.Add(own);
        // Everything outside the top five and the user's own row becomes one "Other" row, as in
        // AccessoryCombinations.
        long rest = source.Items.Except(items).Sum(item => item.Count);
        if (rest > 0) items.Add(new BattleSlice("Other", rest));
        StackPanel left = Distribution("In slot used", items, source.Samples, own?.Label);
        if (own == null && !string.IsNullOrWhiteSpace(entry.Name)) left.Children.Add(UsageRow(entry.Name, "—", true, "#8795AB"));
        columns.Children.Add(left);
        // "Iconic III" becomes "III" and then 3; "Iconic 4" parses directly to 4; any other text
        // gives -1, so no tier row is marked.
        string level = entry.IconicLevel.Trim().ToUpperInvariant().Replace("ICONIC", "").Trim();
        int tier = int.TryParse(level, out int parsed) ? parsed : level switch
        {
            "I" => 1,
            "II" => 2,
            "III" => 3,
            "IV" => 4,
            "V" => 5,
            "" => 0,
            _ => -1
        };
        // With no level text, the highest attribute level is used instead, so attributes at levels
        // 2 and 4 give tier 4.
        if (tier == 0 && entry.IconicAttributes.Count > 0) tier = entry.IconicAttributes.Max(item => item.IconicLevel);
        bool named = !string.IsNullOrWhiteSpace(entry.Name);
        // Tier rows go from Iconic V down to No Iconic, and labels outside Tiers sort last. The
        // denominator is the legendary count unless the source is per item. The own marker needs a
        // named item and a tier from 0 to 5.
        StackPanel middle = Distribution("Iconic Tier", source.Iconic.OrderByDescending(item => Array.IndexOf(Tiers, item.Label)).ToList(), source.ByItem != null ? source.Samples : source.Legendary, named && tier >= 0 && tier <= 5 ? Tiers[tier] : null);
        Grid.SetColumn(middle, 1);
        columns.Children.Add(middle);
        // Only a named item is marked, by whether it has a special talent.
        StackPanel right = Distribution("Special Talent", source.Talents, source.Samples, named ? entry.HasSpecialTalent ? "Special Talent" : "No Special Talent" : null);
        Grid.SetColumn(right, 2);
        columns.Children.Add(right);
        root.Children.Add(columns);
        return root;
    }

    private static StackPanel Distribution(string title, List<BattleSlice> values, long total, string? own)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 8, 36, 0) };
        panel.Children.Add(Text(title, 14, "#7ECFFF"));
        for (int line = 0; line < values.Count; line++)
        {
            BattleSlice item = values[line];
            // The own marker compares labels exactly, so the caller must pass the label as stored
            // in the data.
            panel.Children.Add(UsageRow(item.Label, total > 0 ? (100.0 * item.Count / total).ToString("0.00", CultureInfo.CurrentCulture) + "%" : "—", item.Label == own, Colors[line % Colors.Length]));
        }
        return panel;
    }

    private static Grid UsageRow(string name, string percent, bool own, string color)
    {
        Grid row = new() { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = new GridLength(62) });
        // The first column shows the arrow only on the user's own row; it stays empty otherwise,
        // so rows align.
        row.Children.Add(Text(own ? "➜" : "", 14, "#45D565"));
        TextBlock marker = Text("●", 10, color);
        Grid.SetColumn(marker, 1);
        row.Children.Add(marker);
        TextBlock nameText = Text(name, 12);
        Grid.SetColumn(nameText, 2);
        row.Children.Add(nameText);
        TextBlock value = Text(percent, 12);
        value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(value, 3);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Gives an order-independent key: ["b x", "A-y"] becomes "AY|BX".
    /// </summary>
    internal static string Comparable(IEnumerable<string> values) => string.Join("|", values.Select(Normalize).OrderBy(value => value, StringComparer.Ordinal));
}
