/*
 * Picks a task column count for a multi-binding: one column unless the rows, at an estimated 36
 * units each, would need more than the available height, and one for any missing, non-positive or
 * NaN input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace RokAccountNotes.Views;

public sealed class AdaptiveTaskColumnConverter : IMultiValueConverter
{
    private const double EstimatedTaskRowHeight = 36;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not int rowCount || values[1] is not double availableHeight
            || availableHeight <= 0 || double.IsNaN(availableHeight))
        {
            return 1;
        }

        // Example: 10 rows need 360, so an available height of 300 gives 2 columns and 400 gives
        // 1.
        return rowCount * EstimatedTaskRowHeight > availableHeight ? 2 : 1;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();
}
