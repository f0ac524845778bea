/*
 * Turns one decoded system mail, held as nested dictionaries with numbers as doubles, into a
 * gathering bonus entry with its reward list. FromMail returns null for mails other than the two
 * subtype 47 titles, or for mails older than the cutoff. It throws InvalidDataException when a
 * matching mail has a bad receiver, id, table or number, as checked by the Table, Number and
 * Integer helpers. The whole mail is kept as JSON so StockRewardsSince can reread its attachments.
 */
using System.IO;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed record GatheringBonusEntry(
    string Receiver,
    string ReportId,
    DateTimeOffset ReportAtUtc,
    string Source,
    List<BarbarianReward> Rewards,
    string RawMailJson)
{
    public Dictionary<string, DateTimeOffset> AttachmentCredits { get; init; } = new();

    /// <summary>
    /// Yields all attachment rewards when the entry's own report time lies after since and at or
    /// before now, and nothing otherwise.
    /// </summary>
    public IEnumerable<BarbarianReward> StockRewardsSince(DateTimeOffset since, DateTimeOffset now) =>
        MailRewardAttachments.Read(RawMailJson, false)
            .Where(attachment => ReportAtUtc > since && ReportAtUtc <= now)
            .SelectMany(attachment => attachment.Rewards);

    public DateTime ReportTime => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(ReportAtUtc,
        "W. Europe Standard Time").DateTime;

    /// <summary>
    /// Uses the default cutoff GatheringEntry.ImportStart.
    /// </summary>
    public static GatheringBonusEntry? FromMail(Dictionary<string, object?> mail) =>
        FromMail(mail, null);

    /// <summary>
    /// Parses one gathering bonus system mail (subtype 47).
    /// Receiver ID, mail id, mail time and per-resource loot amounts are
    /// taken verbatim from the mail; nothing is guessed or estimated.
    /// </summary>
    public static GatheringBonusEntry? FromMail(
        Dictionary<string, object?> mail,
        DateTimeOffset? reportsSinceUtc)
    {
        if (mail.GetValueOrDefault("type") as string != "System" ||
            mail.GetValueOrDefault("body") is not Dictionary<string, object?> body ||
            body.GetValueOrDefault("subType") is not double subType || subType != 47 ||
            body.GetValueOrDefault("title") as string is not ("Gifts of the Nile" or "The Peasants' King")) return null;

        var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        var id = mail.GetValueOrDefault("id") as string ?? "";
        // Receiver must be "player_" followed by at least one digit and nothing else, so
        // "player_123" is stored as "123"; an empty or blank id is also rejected.
        if (!receiver.StartsWith("player_") || receiver.Length <= 7 ||
            !receiver[7..].All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(id))
            throw new InvalidDataException("Missing gathering bonus identity.");

        var time = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(Number(mail, "time") / 1000)));
        if (time < (reportsSinceUtc ?? GatheringEntry.ImportStart)) return null;
        var rewards = new List<BarbarianReward>();
        // Walks each attachment table and every loot entry in it; any entry that is not a table
        // makes the whole mail throw.
        foreach (var attachment in Table(mail, "attachments").Values)
            foreach (var reward in Table(attachment as Dictionary<string, object?> ?? throw new InvalidDataException("Invalid bonus attachment."), "loot").Values)
            {
                var resource = reward as Dictionary<string, object?> ?? throw new InvalidDataException("Invalid bonus reward.");
                rewards.Add(new((int)Integer(resource, "Type"), (int)Integer(resource, "SubType"),
                    Integer(resource, "Value")));
            }
        return new GatheringBonusEntry(receiver[7..], id, time, (string)body["title"]!, rewards,
            JsonSerializer.Serialize(mail));
    }

    private static Dictionary<string, object?> Table(Dictionary<string, object?> source, string key) =>
        source.GetValueOrDefault(key) as Dictionary<string, object?> ?? throw new InvalidDataException($"Missing {key} table.");

    private static double Number(Dictionary<string, object?> source, string key) =>
        source.GetValueOrDefault(key) is double value && double.IsFinite(value)
            ? value : throw new InvalidDataException($"Invalid {key}.");

    private static int Integer(Dictionary<string, object?> source, string key)
    {
        var value = Number(source, key);
        // Accepts only non-negative whole values: 3.0 gives 3, while 3.5 or -1 throw
        // InvalidDataException, and values beyond int range throw OverflowException.
        return value >= 0 && value == Math.Truncate(value) ? checked((int)value) :
            throw new InvalidDataException($"Invalid {key}.");
    }
}
