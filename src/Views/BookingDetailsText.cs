/*
 * A wrapping text block that rebuilds its inline content each time its Value dependency property
 * changes, showing a booking's rewards and a list of balance changes. Rewards with the same type
 * and subtype are merged into one entry with a summed amount. Each is shown as an icon with a
 * quantity if RewardIcons knows it, else as text. After that comes one before, signed change and
 * after entry for each balance change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using RokAccountNotes.Services;
using RokAccountNotes.Windows;

namespace RokAccountNotes.Views;

/// <summary>
/// Text is shown only when Rewards is empty. Changes are always appended after the rewards or text.
/// </summary>
public sealed record BookingDetailsValue(string Text, List<BookingChange> Changes) {
    public List<BarbarianReward> Rewards { get; init; } = [];
}

public sealed class BookingDetailsText : TextBlock {
    /// <summary>
    /// The Changed callback runs on every new value, so bindings or code only need to set Value.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(BookingDetailsValue), typeof(BookingDetailsText), new PropertyMetadata(null, Changed));
    public BookingDetailsValue Value { get => (BookingDetailsValue)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public BookingDetailsText() { TextWrapping = TextWrapping.Wrap; Margin = new Thickness(5); }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        // Cleared first, so setting Value to null leaves the block empty.
        var t = (BookingDetailsText)d; t.Inlines.Clear();
        if (e.NewValue is not BookingDetailsValue v) return;
        if (v.Rewards.Count > 0) {
            // For example, two rewards of one type and subtype with amounts 100 and 50 become a
            // single entry of 150. Its other fields come from the first of the two.
            foreach (var group in v.Rewards.GroupBy(r => (r.Type, r.SubType))) {
                var reward = group.First() with { Amount = group.Sum(r => r.Amount) };
                var icon = RewardIcons.For(reward);
                if (icon is var (path, label)) {
                    var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 12, 2), ToolTip = BarbarianRewardCatalog.Detail(reward) };
                    panel.Children.Add(Icon(path, label));
                    var quantity = new TextBlock { Text = " × " + BarbarianRewardCatalog.Quantity(reward.Amount), VerticalAlignment = VerticalAlignment.Center };
                    // Binding the quantity text to this block's Foreground keeps it in step with
                    // the colour the block is given.
                    quantity.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(t.Foreground)) { Source = t });
                    panel.Children.Add(quantity);
                    t.Inlines.Add(new InlineUIContainer(panel) { BaselineAlignment = BaselineAlignment.Center });
                } else t.Inlines.Add(new Run(BarbarianRewardCatalog.Detail(reward) + ";  "));
            }
        } else if (v.Text.Length > 0) t.Inlines.Add(new Run(JournalText.Clean(v.Text)));
        for (int i = 0; i < v.Changes.Count; i++) {
            // Entries after the first are separated by ";  ".
            var c = v.Changes[i]; if (i > 0) t.Inlines.Add(new Run(";  "));
            if (RewardIcons.Balance(c.Name) is { } path) {
                var icon = Icon(path, ""); icon.ToolTip = JournalText.Chests(c.Name);
                // The City and Bag prefixes are written as text because the icon alone doesn't
                // show which one it is.
                if (c.Name.StartsWith("City / ")) t.Inlines.Add(new Run("City "));
                if (c.Name.StartsWith("Bag / ")) t.Inlines.Add(new Run("Bag "));
                t.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
                // A name containing "(min)" gets " min" and one containing "(gray)" gets " gray".
                // A material chest name keeps everything from its first '(', so "Random material
                // chests (x)" shows "(x)".
                string suffix = c.Name.Contains("(min)") ? " min" : c.Name.Contains("(gray)") ? " gray" :
                    c.Name.StartsWith("Random material chests (") || c.Name.StartsWith("Choice material chests (") ? c.Name[c.Name.IndexOf('(')..] : "";
                t.Inlines.Add(new Run(suffix + " "));
            } else t.Inlines.Add(new Run(JournalText.Chests(c.Name) + ": "));
            // A negative delta is coloured coral and a zero or positive one green, on both the
            // package text and the signed amount.
            var brush = c.Delta < 0 ? Brushes.LightCoral : Brushes.LightGreen;
            if (c.Packages.Length > 0) t.Inlines.Add(new Run(c.Packages + " · ") { Foreground = brush });
            t.Inlines.Add(new Run(BookingJournal.Number(c.Before) + " "));
            // The sign is written separately from the absolute value, with a true minus sign for
            // losses, e.g. before 100 and delta -30 read "100 −30 = 70".
            t.Inlines.Add(new Run((c.Delta < 0 ? "−" : "+") + BookingJournal.Number(Math.Abs(c.Delta))) { Foreground = brush, FontWeight = FontWeights.SemiBold });
            t.Inlines.Add(new Run(" = " + BookingJournal.Number(c.After)));
        }
    }
    private static FrameworkElement Icon(string path, string label) {
        // The 34-pixel grid holds a 32-pixel image. A non-empty label is laid over its top centre
        // on a dark, partly transparent background.
        var g = new Grid { Width = 34, Height = 34 }; g.Children.Add(new Image { Source = RewardIcons.Image(path), Width = 32, Height = 32 });
        if (label.Length > 0) g.Children.Add(new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(205, 20, 24, 30)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top });
        return g; }
}
