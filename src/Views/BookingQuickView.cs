using System.IO;
using System.Windows;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Gives a balance cell a tooltip with the last bookings of its balance. The account is set once on
/// the tile row and inherited by every cell inside it; the key names the balance of one cell.
/// </summary>
public static class BookingQuickView
{
    public static readonly DependencyProperty AccountProperty = DependencyProperty.RegisterAttached(
        "Account", typeof(string), typeof(BookingQuickView), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(BookingQuickView), new PropertyMetadata(null, KeyChanged));

    public static void SetAccount(DependencyObject element, string value) => element.SetValue(AccountProperty, value);
    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);

    /// <summary>
    /// The journal is read each time the tooltip opens, so it shows bookings made since the
    /// dashboard was drawn. The handler is attached only when the first key is set.
    /// </summary>
    private static void KeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.OldValue is not null) return;
        element.ToolTipOpening += (_, _) =>
        {
            var account = (string)element.GetValue(AccountProperty);
            var key = (string)element.GetValue(KeyProperty);
            try
            {
                var store = new GatheringStore(Path.Combine(ProtectedProfile.DirectoryPath, "gathering.sqlite"));
                element.ToolTip = BalanceQuickView.Format(store.ReadBalanceBookings(account, key), account, key);
            }
            catch (Exception ex) { element.ToolTip = key + " · Could not read bookings: " + ex.Message; }
        };
    }
}
