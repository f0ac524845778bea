using System.Windows;
using System.Windows.Controls;

namespace RokAccountNotes.Views;

/// <summary>
/// Lays farm cards out in equal columns across the panel width. As many columns are used as leave
/// every card at least MinColumnWidth wide, but never more than there are cards; each row is as
/// tall as its tallest card.
/// </summary>
public sealed class ResponsiveFarmPanel : Panel
{
    private const double MinColumnWidth = 420, Gap = 12;

    /// <summary>
    /// For example, 1300 wide gives (1300 + 12) / (420 + 12) = 3.04, so 3 columns of about 425;
    /// with only 2 cards it gives 2 columns.
    /// </summary>
    private static int Columns(double width, int count) =>
        Math.Max(1, Math.Min(count, (int)((width + Gap) / (MinColumnWidth + Gap))));

    private List<UIElement> Cards() => InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToList();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Until the dashboard sets an explicit width, an unbounded width lays the cards out in a
        // single column.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : MinColumnWidth;
        var cards = Cards();
        var columns = Columns(width, cards.Count);
        var columnWidth = Math.Max(0, (width - Gap * (columns - 1)) / columns);
        foreach (var card in cards) card.Measure(new Size(columnWidth, double.PositiveInfinity));
        var height = cards.Chunk(columns).Sum(row => row.Max(card => card.DesiredSize.Height) + Gap);
        return new Size(width, Math.Max(0, height - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cards = Cards();
        var columns = Columns(finalSize.Width, cards.Count);
        var columnWidth = Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns);
        var y = 0.0;
        foreach (var row in cards.Chunk(columns))
        {
            var height = row.Max(card => card.DesiredSize.Height);
            for (var column = 0; column < row.Length; column++)
                row[column].Arrange(new Rect(column * (columnWidth + Gap), y, columnWidth, height));
            y += height + Gap;
        }
        return finalSize;
    }
}
