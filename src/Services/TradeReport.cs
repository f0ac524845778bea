/*
 * Turns a loosely typed mail dictionary into a TradeReport. It returns null for any other mail
 * type and throws InvalidDataException when a required field is missing or malformed. FromMail
 * reads identity, time and direction, then the nested body/content table, using Table to require
 * sub-tables and Integer to require whole non-negative numbers.
 */
using System.IO;
namespace RokAccountNotes.Services;

public sealed record TradeReport(string Receiver, string ReportId, DateTimeOffset ReportAtUtc, bool Outgoing,
string CounterpartyId, string CounterpartyName, decimal Food, decimal Wood, decimal Stone, decimal Gold, double Tax)
{
public static TradeReport? FromMail(Dictionary<string, object?> mail)
{
if (mail.GetValueOrDefault("type") as string != "CarriageSentReport") return null;
var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
var reportId = mail.GetValueOrDefault("id") as string ?? "";
// Receiver must be "player_" followed by one or more ASCII digits, and only the digits are kept,
// so "player_42" becomes "42".
if (receiver is not ['p', 'l', 'a', 'y', 'e', 'r', '_', .. { Length: > 0 } localId]
|| localId.Any(c => !char.IsAsciiDigit(c)) || string.IsNullOrWhiteSpace(reportId))
throw new InvalidDataException("Missing trade report identity.");
var sentTicks = Integer(mail, "time");
// Time counts microseconds since the Unix epoch, so 1,000,000 gives one second past it; checked
// makes an overflowing value throw.
var reportAtUtc = DateTimeOffset.UnixEpoch.AddTicks(checked(sentTicks * TimeSpan.TicksPerMicrosecond));
var body = Table(Table(mail, "body"), "content");
if (body.GetValueOrDefault("Active") is not bool outgoing)
throw new InvalidDataException("Missing trade direction.");
var counterpartyAccount = Integer(body, "SendPlayerId");
if (counterpartyAccount <= 0) throw new InvalidDataException("Missing trade counterparty.");
var totals = new decimal[4];
var resources = Table(body, "Ress");
if (resources.Count == 0) throw new InvalidDataException("Empty trade resource list.");
foreach (var value in resources.Values)
{
if (value is not Dictionary<string, object?> resource) throw new InvalidDataException("Invalid trade resource.");
var type = Integer(resource, "Type");
if (type is < 1 or > 4) throw new InvalidDataException("Unsupported trade resource type.");
// Types 1 to 4 fill the Food, Wood, Stone and Gold slots, and repeated types add up.
totals[type - 1] += Integer(resource, "Value");
}
// A Tax value that is missing, not a double, or not finite becomes 0.
var tax = body.GetValueOrDefault("Tax") is double parsedTax
&& double.IsFinite(parsedTax) ? parsedTax : 0;
return new TradeReport(localId, reportId, reportAtUtc, outgoing,
counterpartyAccount.ToString(System.Globalization.CultureInfo.InvariantCulture),
body.GetValueOrDefault("SenderName") as string ?? "", totals[0], totals[1], totals[2], totals[3], tax);
}
static Dictionary<string, object?> Table(Dictionary<string, object?> table, string key)
=> table.GetValueOrDefault(key) as Dictionary<string, object?>
?? throw new InvalidDataException($"Missing trade {key} table.");
static long Integer(Dictionary<string, object?> table, string key)
{
// Numbers arrive as doubles, so 3.0 passes while 3.5, -1 or NaN throw.
if (table.GetValueOrDefault(key) is not double number || !double.IsFinite(number) || number < 0
|| number != Math.Truncate(number))
throw new InvalidDataException($"Invalid trade {key}.");
return checked((long)number);
}
}
