/*
 * Lets a user look up an alliance member and book a manual A-Point change through the client.
 * ReloadAsync fetches the member and reason catalog, the search box filters the cached members,
 * and the reason comes either from a template, whose default points prefill the amount, or as free
 * text. BookAsync turns the form into a pending booking that survives failures, and SetBusy keeps
 * the fields and reload locked while that booking is pending or a request is running.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed record ManualPointMember(string Id, string Name, string Balance)
{
    public string Display => $"{Name} · {Id}";
}

/// <summary>
/// DefaultPoints stays a string as received and is parsed with the invariant culture in FillPoints.
/// </summary>
public sealed record ManualPointReason(int Id, string Name, string DefaultPoints)
{
    public string Display => $"{Name} ({DefaultPoints} AP)";
}

public partial class ManualPointsControl : UserControl
{
    private List<ManualPointMember> _members = [];
    private ManualPointMember? _member;
    private ManualPointBooking? _pending;
    /// <summary>
    /// _busy blocks overlapping requests, _loaded turns true after the first successful catalog
    /// load, and _selecting marks the moment Member_Selected writes into the search box so
    /// MemberSearch_Changed doesn't drop the member just chosen.
    /// </summary>
    private bool _busy, _loaded, _selecting;
    public AllianceScannerClient? Client { get; set; }

    public ManualPointsControl() => InitializeComponent();

    private async void Control_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is shown again; only until the first successful
        // load does it fetch the catalog by itself.
        if (!_loaded) await ReloadAsync();
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async Task ReloadAsync()
    {
        // Does nothing while a request runs, without a client, or while a booking is waiting to be
        // retried.
        if (_busy || Client is null || _pending is not null) return;
        SetBusy(true);
        try
        {
            var catalog = await Client.GetManualPointsAsync();
            // The catalog must hold "members" and "reasons" arrays; a missing property throws and
            // ends up in the status line through the catch.
            _members = [.. catalog.GetProperty("members").EnumerateArray().Select(m => new ManualPointMember(
                m.GetProperty("id").GetString()!,
                m.GetProperty("name").GetString()!,
                m.GetProperty("balance").GetString()!))];
            ReasonTemplate.ItemsSource = catalog.GetProperty("reasons").EnumerateArray().Select(r => new ManualPointReason(
                r.GetProperty("id").GetInt32(),
                r.GetProperty("name").GetString()!,
                r.GetProperty("default_points").GetString()!)).ToList();
            _loaded = true;
            _member = null;
            // Clearing the search also runs MemberSearch_Changed, which empties and hides the
            // results.
            MemberSearch.Clear();
            MemberBalance.Text = "Select a member from the results.";
            Status.Text = "Ready. No A-Points have been booked.";
        }
        catch (Exception ex)
        {
            // On failure _loaded keeps its old value, so a control that never loaded keeps its
            // fields disabled.
            Status.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void MemberSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // The handler can run while the XAML is still being built and MemberResults does not exist
        // yet.
        if (_selecting || MemberResults is null) return;
        _member = null;
        MemberBalance.Text = "Select a member from the results.";
        var query = MemberSearch.Text.Trim();
        MemberResults.ItemsSource = query.Length == 0
            ? new List<ManualPointMember>()
            : _members.Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || m.Id.Contains(query, StringComparison.Ordinal)).Take(30).ToList();
        MemberResults.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Member_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (MemberResults.SelectedItem is not ManualPointMember member) return;
        _member = member; _selecting = true; MemberSearch.Text = member.Display; _selecting = false;
        MemberBalance.Text = $"Current A-Points: {member.Balance}";
        MemberResults.Visibility = Visibility.Collapsed;
    }

    private void ReasonMode_Changed(object sender, RoutedEventArgs e)
    {
        // Mode events can fire during InitializeComponent before these elements exist.
        if (ReasonTemplate is null || FreeReason is null || Points is null) return;
        var free = FreeMode.IsChecked == true;
        FreeReason.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
        ReasonTemplate.Visibility = free ? Visibility.Collapsed : Visibility.Visible;
        // Switching mode always clears the amount; template mode then refills it from the selected
        // reason.
        Points.Clear();
        if (!free && ReasonTemplate.SelectedItem is ManualPointReason reason) FillPoints(reason);
    }

    private void FillPoints(ManualPointReason reason) =>
        Points.Text = decimal.Parse(reason.DefaultPoints, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.CurrentCulture);

    private void Reason_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateMode.IsChecked == true && ReasonTemplate.SelectedItem is ManualPointReason reason) FillPoints(reason);
    }

    public static string ParsePoints(string value)
    {
        value = value.Trim().Replace('−', '-');
        // Allows an optional sign, up to four integer digits and one or two decimals after a dot
        // or comma.
        if (!Regex.IsMatch(value, @"^[+-]?[0-9]{1,4}([.,][0-9]{1,2})?$"))
            throw new InvalidOperationException("Enter a non-zero A-Point change with at most two decimal places.");
        var amount = decimal.Parse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        if (amount == 0 || Math.Abs(amount) > 9999.99m)
            throw new InvalidOperationException("Enter a non-zero change between -9999.99 and 9999.99.");
        // Rounds to the nearest half point: 2.3 doubles to 4.6, rounds to 5 and halves to 2.5;
        // 0.25 gives 0.5, while 0.2 gives 0.
        amount = decimal.Round(amount * 2, 0, MidpointRounding.AwayFromZero) / 2;
        // 9999.99 doubles to 19999.98, rounds to 20000 and halves to 10000, which is over the
        // limit.
        if (Math.Abs(amount) > 9999.99m) throw new InvalidOperationException("The rounded A-Point change exceeds the supported limit.");
        if (amount == 0) throw new InvalidOperationException("This amount rounds to 0 AP. No points were booked.");
        // Always two decimals with a dot, so 2.5 is sent as "2.50".
        return amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private async void Apply_Click(object sender, RoutedEventArgs e) => await BookAsync();

    /// <summary>
    /// Books the entered change for the selected member. A failed booking stays pending and is
    /// sent again with the same request id, so a retry never books twice.
    /// </summary>
    private async Task BookAsync()
    {
        if (_busy || Client is null) return;
        // A new booking with a fresh id is built only when none is pending; a retry resends the
        // stored one.
        if (_pending is null)
        {
            if (_member is null) { Status.Text = "Select a member from the results."; return; }
            var template = ReasonTemplate.SelectedItem as ManualPointReason;
            var free = FreeMode.IsChecked == true;
            var reason = free ? FreeReason.Text.Trim() : template?.Name ?? "";
            if (reason.Length == 0) { Status.Text = free ? "Enter a reason." : "Select a reason."; return; }
            try
            {
                // template is not null here, because in template mode a missing template leaves an
                // empty reason and returns above.
                _pending = new ManualPointBooking(Guid.NewGuid().ToString(), _member.Id, free ? null : template!.Id, reason, ParsePoints(Points.Text));
            }
            catch (InvalidOperationException ex) { Status.Text = ex.Message; return; }
        }
        var booking = _pending;
        // Captured before the reload, which clears _member, so the confirmation can still name the
        // member.
        var member = _member;
        SetBusy(true);
        try
        {
            await Client.BookManualPointsAsync(booking);
            // The pending booking is dropped only after the client call completes without an
            // exception.
            _pending = null;
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message + " The booking is kept; click Retry booking to send it again.";
            // Returning skips the reload; finally still runs, and SetBusy then labels the button
            // "Retry booking".
            return;
        }
        finally
        {
            SetBusy(false);
        }
        // The reload shows the new balance; the confirmation is written after it, because the
        // reload resets the status line.
        await ReloadAsync();
        Status.Text = $"Booked {booking.Points} A-Points for {member?.Name}: {booking.Reason}";
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Fields stay locked while a booking is pending, so the form cannot change under the
        // booking being retried.
        Fields.IsEnabled = _loaded && !busy && _pending is null;
        ReloadButton.IsEnabled = !busy && _pending is null;
        // Apply stays enabled while a booking is pending so the user can retry it.
        ApplyButton.IsEnabled = _loaded && !busy;
        ApplyButton.Content = _pending is null ? "Book A-Points" : "Retry booking";
    }
}
