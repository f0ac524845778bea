/*
 * Turns a bound string into armament artwork through ArmamentArtwork. The converter parameter
 * selects the inscription colour or the formation, and binding back does nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class ArmamentArtworkConverter : IValueConverter
{
    /// <summary>
    /// Non-string values reach the lookup as null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        parameter as string == "inscription"
            ? ArmamentArtwork.InscriptionColor(value as string)
            : ArmamentArtwork.Formation(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
