/*
 * Lays out children in rows that wrap when the next child would go past the available width, then
 * stretches each row to the full width. Measure and arrange both call CreateRows, which uses the
 * DesiredSize from the unconstrained measure pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RokAccountNotes.Views;

public sealed class ContentWidthTabPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // Measuring with infinite size gives each child its natural width, which is what the
        // wrapping decisions use.
        foreach (UIElement child in InternalChildren)
            if (child.Visibility != Visibility.Collapsed)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var rows = CreateRows(availableSize.Width);
        return new Size(
            rows.Count == 0 ? 0 : rows.Max(row => row.Sum(child => child.DesiredSize.Width)),
            rows.Sum(row => row.Max(child => child.DesiredSize.Height)));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var y = 0.0;
        foreach (var row in CreateRows(finalSize.Width))
        {
            var height = row.Max(child => child.DesiredSize.Height);
            // Leftover width is split evenly across the row: a width of 300 with children of 80
            // and 100 gives each child 60 extra.
            var extraWidth = Math.Max(0, finalSize.Width - row.Sum(child => child.DesiredSize.Width)) / row.Count;
            var x = 0.0;
            for (var index = 0; index < row.Count; index++)
            {
                var child = row[index];
                // The last child takes whatever remains, 300 - 140 = 160 in that example. On an
                // overfull row this is clamped at 0.
                var width = index == row.Count - 1
                    ? Math.Max(0, finalSize.Width - x)
                    : child.DesiredSize.Width + extraWidth;
                child.Arrange(new Rect(x, y, width, height));
                x += width;
            }
            y += height;
        }
        return finalSize;
    }

    private List<List<UIElement>> CreateRows(double availableWidth)
    {
        var rows = new List<List<UIElement>>();
        var currentRow = new List<UIElement>();
        var currentWidth = 0.0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // A child wider than the whole width still gets a row of its own, because wrapping
            // only happens once the current row is non-empty.
            if (currentRow.Count > 0 && currentWidth + child.DesiredSize.Width > availableWidth)
            {
                rows.Add(currentRow);
                currentRow = [];
                currentWidth = 0;
            }
            currentRow.Add(child);
            currentWidth += child.DesiredSize.Width;
        }
        if (currentRow.Count > 0) rows.Add(currentRow);
        return rows;
    }
}
