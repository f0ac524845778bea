/*
 * Builds the WPF visuals that show one armament set: a header with the equipped formation and its
 * usage share, a canvas of slot icons around a formation emblem, and a per-slot comparison panel
 * with inscription usage and buff rolls. CreateCore serves both entry points. Without a callback,
 * each slot carries its comparison as a rich tooltip inside a bordered card. With a callback,
 * hovering or clicking a slot hands its comparison to the caller. Category classifies a slot's
 * inscriptions by name from the embedded catalog, and falls back to measuring the colours of the
 * inscription's badge image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RokAccountNotes.Models;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

internal static class ArmamentUsageView
{
    /// <summary>
    /// Parses a colour string such as "#20252D" through BrushConverter and casts the result to a
    /// solid brush.
    /// </summary>
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Shared label factory: wrapping text with a 7-pixel bottom gap, white 13-point by default.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, string color = "#FFFFFF") => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 7)
    };

    /// <summary>
    /// Standalone card mode: with no callback, every slot gets its comparison as a hover tooltip.
    /// </summary>
    internal static UIElement Create(ArmamentSet set, RokAccountNotes.Services.BattleInsights? data, string troop) => CreateCore(set, data, troop, null, "");

    /// <summary>
    /// Selector mode: the caller's callback receives each slot's key and comparison, and `selected`
    /// names the slot to show at once.
    /// </summary>
    internal static UIElement Selector(ArmamentSet? set, RokAccountNotes.Services.BattleInsights? data, string troop, Action<string, UIElement> show, string selected) => CreateCore(set, data, troop, show, selected);

    private static UIElement CreateCore(ArmamentSet? set, RokAccountNotes.Services.BattleInsights? data, string troop, Action<string, UIElement>? show, string selected)
    {
        var container = new StackPanel();
        var formation = set?.Formation ?? "";
        // Usage data counts only when it covers at least one period, so an empty record reads the
        // same as no data.
        var usage = data?.FormationUsage is { Periods: > 0 } item ? item : null;
        // Matches after stripping the " Formation" suffix, case-insensitively, so "Wedge" and
        // "wedge formation" refer to the same entry.
        var used = usage?.Formations.FirstOrDefault(item => FormationName(item.Label).Equals(FormationName(formation), StringComparison.OrdinalIgnoreCase));
        // A formation the catalog knows but the usage list lacks reads as 0 %. An unknown or blank
        // formation, or missing usage, gives null, which is shown as "—".
        var usedPercent = used?.Percent ?? (usage != null && RokAccountNotes.Services.FormationCatalog.Descriptions.ContainsKey(FormationName(formation)) ? (double?)0 : null);
        // Most-used formation with a positive share, ties broken by label; null when every share
        // is zero.
        var most = usage?.Formations.Where(item => item.Percent > 0).OrderByDescending(item => item.Percent).ThenBy(item => item.Label).FirstOrDefault();
        var info = new WrapPanel { };
        info.Children.Add(Text("Formation: " + (!string.IsNullOrWhiteSpace(formation) ? formation : "—") + "  " + (usedPercent == null ? "—" : Percent(usedPercent.Value)), 17, "#7ECFFF"));
        // Shows the leader in amber only when the equipped formation is unknown or trails it, e.g.
        // equipped 12.50 % against a leader at 40.00 %.
        if (most != null && (usedPercent == null || usedPercent.Value < most.Percent))
            info.Children.Add(Text("  (" + FormationName(most.Label) + " " + Percent(most.Percent) + ")", 17, "#FFC247"));
        container.Children.Add(info);
        var ring = new Canvas { Width = 300, Height = 358, HorizontalAlignment = HorizontalAlignment.Center };
        // Iterates the fixed slot list, not the set's own slots, so every ring position is drawn
        // even when the set is null or lacks a slot; a missing slot appears empty.
        foreach (var empty in ArmamentSet.CreateSlots())
        {
            var slot = set?.Slots.FirstOrDefault(item => item.Key == empty.Key) ?? empty;
            var row = new ArmamentSlotRow(slot, null, null);
            var icon = new ArmamentSlotIconControl
            {
                DataContext = row,
                Width = 102,
                Height = 125,
                Background = Brushes.Transparent,
                ToolTip = show == null ? (object)new ToolTip { Content = Comparison(slot, data?.Armaments, troop, data?.IsNotesObservations ?? false), Placement = System.Windows.Controls.Primitives.PlacementMode.Right, Padding = new Thickness(16), Background = Brush("#20252D"), BorderBrush = Brush("#405263"), MaxWidth = 850 } : slot.DisplayLabel + ": " + row.RingName + string.Concat(slot.Inscriptions.Select(item => "\n" + item.Name))
            };
            Canvas.SetLeft(icon, row.RingX); Canvas.SetTop(icon, row.RingY);
            AutomationProperties.SetName(icon, slot.DisplayLabel + ": " + row.RingName);
            ToolTipService.SetInitialShowDelay(icon, 150);
            // int.MaxValue keeps the wide comparison tooltip open for as long as the pointer stays
            // over the icon.
            ToolTipService.SetShowDuration(icon, int.MaxValue);
            if (show != null)
            {
                void pin() => show(slot.Key, Comparison(slot, data?.Armaments, troop, data?.IsNotesObservations ?? false));
                icon.MouseEnter += (_, _) => pin();
                icon.MouseLeftButtonDown += (_, _) => pin();
                // The preselected slot is pushed to the caller while the view is still being
                // built, so the detail area starts filled.
                if (slot.Key == selected) pin();
            }
            ring.Children.Add(icon);
        }
        var center = new Grid
        {
            Width = 142,
            Height = 142,
            ToolTip = formation
        };
        center.Children.Add(new Ellipse
        {
            Stroke = Brush("#369ABD"),
            StrokeThickness = 1.8,
            Fill = Brush("#182D39")
        });
        center.Children.Add(new Ellipse
        {
            Stroke = Brush("#369ABD"),
            StrokeThickness = 0.6,
            Margin = new Thickness(5),
            Opacity = 0.5
        });
        center.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri(RokAccountNotes.Services.ArmamentArtwork.Formation(formation))),
            Margin = new Thickness(22),
            Stretch = Stretch.Uniform
        });
        RenderOptions.SetBitmapScalingMode(center, BitmapScalingMode.HighQuality);
        // Left 79 centres the 142-wide emblem on the 300-wide canvas, since (300 − 142) / 2 = 79.
        Canvas.SetLeft(center, 79);
        Canvas.SetTop(center, 118);
        ring.Children.Add(center);
        container.Children.Add(ring);
        // The selector's container goes inside the caller's own layout, so only card mode adds the
        // border and padding.
        if (show != null) return container;
        return new Border { Child = container, Padding = new Thickness(20), Background = Brush("#20252D"), BorderBrush = Brush("#405263"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
    }

    internal static UIElement Comparison(ArmamentSlot slot, List<RokAccountNotes.Services.BattleArmament>? references, string troop, bool notesObservations = false)
    {
        // Maps slot keys to the numeric slot ids used by the reference data; an unrecognised key
        // becomes 0.
        var slotId = slot.Key switch { "scroll" => 1, "flag" => 2, "instrument" => 3, "emblem" => 4, _ => 0 };
        RokAccountNotes.Services.BattleArmament? reference = references?.FirstOrDefault(item => item.Slot == slotId);
        var root = new StackPanel();
        var observations = reference != null ? reference.Periods.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        root.Children.Add(Text(slot.DisplayLabel + (string.IsNullOrWhiteSpace(slot.Name) ? "" : " · " + slot.Name) + " · " + observations + " Observations", 18, "#FFFFFF"));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(305) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(455) });
        var inscription = new StackPanel { Margin = new Thickness(0, 8, 36, 0) };
        inscription.Children.Add(Text("Inscription usage · " + observations + " Observations", 14, "#7ECFFF"));
        var category = Category(slot);
        // Inscription rows appear only when the reference has at least one period; otherwise a
        // single dash stands in.
        if (reference is { Periods: > 0 })
        {
            var rows = reference.Inscriptions.ToList();
            // Appends the slot's own category at 0 % when no reference uses it, so the arrow
            // marker always has a row to point at.
            if (category != null && rows.All(item => item.Label != category)) rows.Add(new(category, 0));
            foreach (var item in rows)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                row.Children.Add(Text(item.Label == category ? "➜" : "", 14, "#45D565"));
                var name = Text(item.Label); Grid.SetColumn(name, 1); row.Children.Add(name);
                var percent = Text(Percent(item.Percent)); percent.TextAlignment = TextAlignment.Right; Grid.SetColumn(percent, 2); row.Children.Add(percent);
                inscription.Children.Add(row);
            }
        }
        else inscription.Children.Add(Text("—"));
        grid.Children.Add(inscription);
        var rolls = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        rolls.Children.Add(Text("Buff rolls", 14, "#7ECFFF"));
        foreach (var value in slot.Attributes.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var comparison = RokAccountNotes.Services.ArmamentComparison.Compare(value, troop, references, slot.Key, notesObservations);
            var row = new Grid();
            // Fixed column widths keep Label, Own, Reference and Marker aligned from one roll row
            // to the next.
            foreach (var width in new[] { 205, 70, 95, 85 }) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            var cells = new[] { comparison.Label, comparison.Own, comparison.Reference, comparison.Marker };
            for (int i = 0; i < cells.Length; i++)
            {
                // Only the Own value (column 1) and the Marker (column 3) take the comparison
                // colour; the label and reference stay white.
                var cell = Text(cells[i], 13, i == 1 || i == 3 ? comparison.Color : "#FFFFFF");
                cell.ToolTip = comparison.Explanation;
                if (i is >= 1 and <= 2) cell.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(cell, i);
                row.Children.Add(cell);
            }
            rolls.Children.Add(row);
        }
        // Shows a dash when the slot has no non-blank attribute, matching the filter used in the
        // loop above.
        if (!slot.Attributes.Any(value => !string.IsNullOrWhiteSpace(value))) rolls.Children.Add(Text("—"));
        Grid.SetColumn(rolls, 1);
        grid.Children.Add(rolls);
        root.Children.Add(grid);
        return root;
    }

    /// <summary>
    /// "Wedge Formation" becomes "Wedge"; the removal ignores case and trims what remains.
    /// </summary>
    private static string FormationName(string value) => value.Replace(" Formation", "", StringComparison.OrdinalIgnoreCase).Trim();
    /// <summary>
    /// Two decimals in the current culture plus " %", e.g. 12.5 becomes "12.50 %".
    /// </summary>
    private static string Percent(double value) => value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " %";

    // Category per inscription name, taken from the embedded catalog's Type;
    // names that map to more than one type yield null.
    private static readonly Lazy<Dictionary<string, string>> InscriptionCategories = new(() =>
    {
        // The catalog is read from the assembly's embedded resource once, on first access to the
        // Lazy value.
        using var document = System.Text.Json.JsonDocument.Parse(typeof(ArmamentUsageView).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")!);
        var items = document.RootElement.GetProperty("Inscriptions");
        // Grouping on the trimmed name without regard to case merges duplicate catalog entries
        // before their types are compared.
        return items.EnumerateArray().GroupBy(element => element.GetProperty("NameText").GetString()!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group =>
            {
                var types = group.Select(element => element.GetProperty("Type").GetInt32()).Distinct().ToArray();
                return types.Length == 1
                    ? types[0] switch { 0 => "Common", 1 => "Special", 2 => "Rare", _ => null }
                    : null;
            }, StringComparer.OrdinalIgnoreCase)!;
    });

    internal static string? Category(ArmamentSlot slot)
    {
        // Catalog lookup comes first. A name that is missing from it or maps to more than one type
        // yields null, and only then is the badge image analysed.
        var categories = slot.Inscriptions.Select(item => InscriptionCategories.Value.GetValueOrDefault(item.Name.Trim()) ?? BadgeCategory(item.ImagePngBase64)).ToArray();
        // A slot with no inscriptions reports "None" rather than null.
        if (categories.Length == 0) return "None";
        // One unclassified inscription makes the whole result null, so no partial category is
        // shown.
        if (categories.Any(item => item == null)) return null;
        // Puts Common last and sorts the rest ordinally, e.g. Common, Special, Rare gives "Rare +
        // Special + Common".
        return string.Join(" + ", categories.OrderBy(s => s == "Common" ? 1 : 0).ThenBy(s => s, StringComparer.Ordinal));
    }

    private static string? BadgeCategory(string? encoded)
    {
        // Returns null for anything that does not decode to a bitmap of at least 10×4 pixels.
        if (new Base64PngToImageSourceConverter().Convert(encoded, typeof(ImageSource), null!, System.Globalization.CultureInfo.InvariantCulture) is not BitmapSource source || source.PixelWidth < 10 || source.PixelHeight < 4)
            return null;
        // Converting to Bgra32 fixes the byte order per pixel as blue, green, red, alpha, which
        // the offsets below rely on.
        var bitmap = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null!, 0);
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        int blue = 0, purple = 0, gold = 0, warm = 0;
        // Samples only the central region: rows from one quarter to three quarters of the height,
        // columns from one fifth to four fifths of the width. A 40×20 badge gives y 5–14 and x
        // 8–31.
        for (int y = bitmap.PixelHeight / 4; y < bitmap.PixelHeight * 3 / 4; y++)
            for (int x = bitmap.PixelWidth / 5; x < bitmap.PixelWidth * 4 / 5; x++)
            {
                var offset = (y * bitmap.PixelWidth + x) * 4;
                // Skips pixels with alpha below 220 and those whose brightest channel is under 80;
                // every other pixel counts toward `warm`.
                if (pixels[offset + 3] < 220) continue;
                int b = pixels[offset], g = pixels[offset + 1], r = pixels[offset + 2];
                var max = Math.Max(r, Math.Max(g, b));
                if (max < 80) continue;
                warm++;
                // Buckets are tested in order, so a pixel counts in at most one of blue, purple
                // and gold.
                if (b > 100 && b - r > 30 && b - g > 15 && g >= r - 10) blue++;
                else if (r > 120 && g > 80 && r > b + 35 && g > b + 20 && r >= g - 10) purple++;
                else if (max - Math.Min(r, Math.Min(g, b)) < 22 && r > 95) gold++;
            }
        // With no qualifying pixel there is nothing to judge, so no category is given.
        if (warm == 0) return null;
        // A bucket wins only with a clear majority. For example, warm 100, purple 40 and blue 10
        // gives "Special", since 40 > 30 and 40 > 20. Gold needs more than 60 % of the pixels and
        // more than twice blue and purple together.
        if (purple > warm * 0.3 && purple > blue * 2) return "Special";
        if (blue > warm * 0.3 && blue > purple * 2) return "Rare";
        if (gold > warm * 0.6 && gold > (blue + purple) * 2) return "Common";
        return null;
    }
}
