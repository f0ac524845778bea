using System;
using System.Collections.Generic;
using System.Linq;

namespace RokAccountNotes.Services;

/// <summary>
/// A confirmed seven-day material supply. Its progress mail is inbox-only and always belongs
/// to this account, so the mail itself proves both account ownership and completion.
/// </summary>
public sealed record MaterialSupplyPurchase(
    string Receiver,
    string ReportId,
    DateTimeOffset PurchasedAtUtc
)
{
    /// <summary>
    /// Returns null unless the mail is a system mail with subtype 26, subparam 17 and a subtitle
    /// containing the supply name.
    /// </summary>
    public static MaterialSupplyPurchase? FromMail(Dictionary<string, object?> mail)
    {
        if (mail.GetValueOrDefault("type") as string != "System"
            || mail.GetValueOrDefault("sender") as string != "system"
            || mail.GetValueOrDefault("body") is not Dictionary<string, object?> body
            || body.GetValueOrDefault("subType") is not double subType || subType != 26
            || body.GetValueOrDefault("subParam") is not double subParam || subParam != 17
            || body.GetValueOrDefault("subTitle") is not string title
            || !title.Contains("7-Day Material Supply", StringComparison.Ordinal))
            return null;
        string receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        string id = mail.GetValueOrDefault("id") as string ?? "";
        // The receiver must be "player_" followed by at least one ASCII digit; only that digit
        // part is kept as the receiver.
        if (!receiver.StartsWith("player_", StringComparison.Ordinal) || receiver.Length <= 7
            || !receiver[7..].All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(id)
            || mail.GetValueOrDefault("time") is not double microseconds
            || !double.IsFinite(microseconds))
            return null;
        // The mail time is in microseconds; dividing by 1000 gives milliseconds, e.g.
        // 1700000000000000 becomes 1700000000000.
        return new MaterialSupplyPurchase(receiver[7..], id,
            DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(microseconds / 1000d))));
    }
}
