/*
 * Turns one decoded mail table into a gathering record, returning null for mail that is not a
 * gathering report or is older than the import cutoff, and throwing InvalidDataException when a
 * gathering report lacks required fields. The numeric checks rely on Number, which accepts only
 * finite double values, the numeric form MailCacheReader produces. The computed properties then
 * format the stored values for display: a resource name, whole-number amounts and the report time
 * in that zone.
 */
using System.IO;
namespace RokAccountNotes.Services;
public sealed record GatheringEntry(string Receiver, string ReportId, DateTimeOffset ReportAtUtc, int ResourceType, double Amount, double Bonus)
{
    // Reports before this start are ignored without failing the import.
    public static readonly DateTimeOffset ImportStart = new(2026, 9, 12, 0, 0, 0, TimeSpan.FromHours(2));
    public static GatheringEntry? FromMail(Dictionary<string, object?> mail) => FromMail(mail, null);
    /// <summary>Returns null for other mail types and for reports older than reportsSinceUtc (or ImportStart).</summary>
    public static GatheringEntry? FromMail(Dictionary<string, object?> mail, DateTimeOffset? reportsSinceUtc)
    {
        // Other mail types give null before any field is checked, so only gathering reports can
        // fail the import.
        if (mail.GetValueOrDefault("type") as string != "Rss") return null;
        var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        var id = mail.GetValueOrDefault("id") as string ?? "";
        // The receiver must be "player_" followed by at least one ASCII digit, e.g. "player_123"
        // keeps "123" while "player_" alone fails the length test.
        if (!receiver.StartsWith("player_") || !receiver[7..].All(char.IsAsciiDigit) || receiver.Length <= 7 || string.IsNullOrWhiteSpace(id)) throw new InvalidDataException("Missing report identity.");
        // The raw time is divided by 1000 and truncated before being read as Unix milliseconds,
        // e.g. 1.5e15 becomes 1.5e12 ms; the checked cast throws OverflowException when the
        // quotient exceeds the long range.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(Number(mail, "time") / 1000)));
        // The cutoff test runs before the body is read, so old reports with a broken body are
        // skipped instead of failing.
        if (at < (reportsSinceUtc ?? ImportStart)) return null;
        if (mail.GetValueOrDefault("body") is not Dictionary<string, object?> body || body.GetValueOrDefault("content") is not Dictionary<string, object?> content) throw new InvalidDataException("Missing gathering content.");
        // A missing talentAdd means no bonus, but a present non-numeric one still throws.
        var resourceType = Number(content, "ResType"); var amount = Number(content, "ResValue"); var bonus = content.ContainsKey("talentAdd") ? Number(content, "talentAdd") : 0;
        // ResType must be a whole number from 1 to 5, so 2.5 or 6 is rejected and the int cast
        // below never truncates.
        if (resourceType < 1 || resourceType > 5 || resourceType != Math.Truncate(resourceType) || amount < 0) throw new InvalidDataException("Invalid gathering amounts.");
        return new(receiver[7..], id, at, (int)resourceType, amount, bonus);
    }
    /// <summary>
    /// The fallback name is reached only through the record constructor, since FromMail rejects
    /// types outside 1 to 5.
    /// </summary>
    public string Resource => ResourceType switch { 1 => "Food", 2 => "Wood", 3 => "Stone", 4 => "Gold", 5 => "Gems", _ => $"Resource {ResourceType}" };
    // Amounts are shown as whole numbers.
    public double GatheredAmount => Math.Floor(Amount);
    public double BonusAmount => Math.Floor(Bonus);
    // Report times are shown in Central European time.
    public DateTime ReportTime => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(ReportAtUtc, "W. Europe Standard Time").DateTime;
    internal static double Number(Dictionary<string, object?> source, string key) { if (source.GetValueOrDefault(key) is not double number || !double.IsFinite(number)) throw new InvalidDataException($"Missing or invalid {key}."); return number; }
}
