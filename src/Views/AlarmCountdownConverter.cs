using System.Globalization;
using System.Windows.Data;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// The time left until an alarm's due time (the first value). The second value is the dashboard's
/// clock, bound only so that the text is worked out again every second.
/// </summary>
public sealed class AlarmCountdownConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values[0] is DateTimeOffset due && due > DateTimeOffset.UtcNow ? "in " + FarmRunAnalytics.Duration(due - DateTimeOffset.UtcNow) : "due";

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => [];
}
