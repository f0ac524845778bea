/*
 * Builds fort report records from game mails and derives reward figures from them. ParseMail reads
 * a mail already decoded into nested dictionaries. It accepts either a battle mail that holds
 * exactly one matching attack or a level-tagged system reward mail, and it returns null for mails
 * that don't qualify. EncampmentReward instead reads the stored JSON of an OtherRewardReport. Each
 * record keeps the mail's raw JSON, and PrimaryCommanderId, ClaimedAttachmentIds and StockRewards
 * parse that JSON again each time they are used.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public sealed record FortReport(
    string Receiver,
    string ReportId,
    string Kind,
    DateTimeOffset ReportAtUtc,
    long ServerId,
    double? X,
    double? Y,
    int? FortLevel,
    long? RallySeverelyWounded,
    List<BarbarianReward> Rewards,
    string RawMailJson)
{
    public bool IsEncampment { get; init; }

    /// <summary>
    /// Returns null unless the mail is a System mail whose body has subType 11, subParam 3 and a
    /// targetName of "Level" followed by digits. Past that check, a missing position, X, Y or
    /// serverId makes GetProperty throw. The level comes from the text after the first five
    /// characters, so "Level25" gives 25.
    /// </summary>
    public static FortReport EncampmentReward(OtherRewardReport report)
    {
        if (report.MailType != "System")
            return null;

        using var document = JsonDocument.Parse(report.RawMailJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("body", out var body)
            || !body.TryGetProperty("subType", out var subType) || subType.GetDouble() != 11
            || !body.TryGetProperty("subParam", out var subParam) || subParam.GetDouble() != 3
            || !body.TryGetProperty("targetName", out var targetName)
            || !Regex.IsMatch(targetName.GetString() ?? "", "^Level\\d+$"))
            return null;

        var position = body.GetProperty("position");
        return new FortReport(
            report.Receiver,
            report.ReportId,
            "reward",
            report.ReportAtUtc,
            root.GetProperty("serverId").GetInt64(),
            position.GetProperty("X").GetDouble(),
            position.GetProperty("Y").GetDouble(),
            int.Parse(targetName.GetString().Substring(5), CultureInfo.InvariantCulture),
            null,
            report.Attachments.SelectMany(a => a.Rewards).ToList(),
            report.RawMailJson)
        {
            // The content text is read as a string, so the body content must be a JSON string for
            // GetString to succeed.
            IsEncampment = true,
            DamagePercent = ParseDamage(body.GetProperty("content").GetString())
        };
    }

    public long? PersonalSeverelyWounded { get; init; }
    public string TroopType { get; init; }
    public int? TroopTier { get; init; }
    public int? ActionPointCost { get; init; }

    [JsonIgnore]
    public double PrimaryCommanderId
    {
        // The raw JSON is parsed on every read. The value is the SelfChar HId only when the
        // SelfChar PId, formatted invariantly, equals Receiver; otherwise it is 0. The listed
        // parse and lookup failures also give 0.
        get
        {
            try
            {
                using var document = JsonDocument.Parse(RawMailJson);
                var self = document.RootElement.GetProperty("body").GetProperty("content").GetProperty("SelfChar");
                var playerId = self.GetProperty("PId").GetDouble();
                return playerId.ToString(CultureInfo.InvariantCulture) == Receiver
                    ? self.GetProperty("HId").GetDouble()
                    : 0;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return 0;
            }
        }
    }

    public List<string> ParticipantIds { get; init; } = new();
    public double? DamagePercent { get; init; }
    public Dictionary<string, DateTimeOffset> AttachmentCredits { get; init; } = new();

    /// <summary>
    /// Only reward reports count here; battle reports give 0. Amounts of matching entries are
    /// summed, so entries of 3 and 1 give 4.
    /// </summary>
    [JsonIgnore]
    public double ApBottles50 => Kind == "reward"
        ? Rewards.Where(r => r.Type == 2 && r.SubType == 182).Sum(r => r.Amount)
        : 0;

    [JsonIgnore]
    public double ApBottles100 => Kind == "reward"
        ? Rewards.Where(r => r.Type == 2 && r.SubType == 124).Sum(r => r.Amount)
        : 0;

    /// <summary>
    /// For example, 4 and 1 from the two counts above give 4*50 + 1*100 = 300.
    /// </summary>
    [JsonIgnore]
    public double AwardedAp => ApBottles50 * 50 + ApBottles100 * 100;

    /// <summary>
    /// This is a lazy iterator, so the JSON is parsed only when enumeration starts and the document
    /// is disposed when it ends. It yields the keys of attachments whose status is the integer 1,
    /// and yields nothing when attachments is missing or is not an object.
    /// </summary>
    public IEnumerable<string> ClaimedAttachmentIds()
    {
        using var document = JsonDocument.Parse(RawMailJson);
        if (!document.RootElement.TryGetProperty("attachments", out var attachments)
            || attachments.ValueKind != JsonValueKind.Object)
            yield break;

        foreach (var attachment in attachments.EnumerateObject())
        {
            if (attachment.Value.TryGetProperty("status", out var status)
                && status.TryGetInt32(out var value)
                && value == 1)
                yield return attachment.Name;
        }
    }

    /// <summary>
    /// Only reward reports inside the window (since, now] return anything: a report exactly at
    /// since is excluded, while one exactly at now is included.
    /// </summary>
    public IEnumerable<BarbarianReward> StockRewards(DateTimeOffset? since = null, DateTimeOffset? now = null)
    {
        if (Kind != "reward"
            || since.HasValue && ReportAtUtc <= since.Value
            || now.HasValue && ReportAtUtc > now.Value)
            return Array.Empty<BarbarianReward>();

        return MailRewardAttachments.Read(RawMailJson, false).SelectMany(a => a.Item2);
    }

    public static FortReport FromMail(Dictionary<string, object> mail) => FromMail(mail, null);

    public static FortReport FromMail(Dictionary<string, object> mail, DateTimeOffset? reportsSinceUtc) =>
        ParseMail(mail, reportsSinceUtc, false);

    /// <summary>
    /// MinValue as the cutoff means the report time never excludes an encampment battle.
    /// </summary>
    public static FortReport EncampmentBattle(Dictionary<string, object> mail) =>
        ParseMail(mail, DateTimeOffset.MinValue, true);

    private static FortReport ParseMail(Dictionary<string, object> mail, DateTimeOffset? reportsSinceUtc, bool encampment)
    {
        var body = Table(mail, "body");
        var type = mail.GetValueOrDefault("type") as string;
        Dictionary<string, object> castle = null;
        Dictionary<string, object> attack = null;
        var content = Table(body, "content");

        // A Battle mail must hold exactly one qualifying attack: with NpcBType 16 for encampments,
        // or with IsFort true and NpcBType 2 otherwise. Any other mail must be a System mail with
        // subType 11, subParam 1 and a LevelN target, and an encampment request never takes that
        // path.
        if (type == "Battle")
        {
            var attacks = Table(content, "Attacks").Values
                .OfType<Dictionary<string, object>>()
                .Where(a => encampment
                    ? Number(Table(a, "CIdt"), "NpcBType") == 16
                    : Table(a, "CIdt").GetValueOrDefault("IsFort") is true && Number(Table(a, "CIdt"), "NpcBType") == 2)
                .ToList();
            if (attacks.Count != 1)
                return null;
            attack = attacks[0];
            castle = Table(attack, "CIdt");
        }
        else if (encampment
            || type != "System"
            || Number(body, "subType") != 11
            || Number(body, "subParam") != 1
            || !Regex.IsMatch(body.GetValueOrDefault("targetName") as string ?? "", "^Level\\d+$"))
        {
            return null;
        }

        var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        var reportId = mail.GetValueOrDefault("id") as string ?? "";
        // Identity failures throw instead of returning null. "player_123" passes and gives player
        // id "123"; "player_" alone or "player_12a" throws.
        if (!receiver.StartsWith("player_")
            || receiver.Length <= 7
            || !receiver.Substring(7).All(char.IsAsciiDigit)
            || string.IsNullOrWhiteSpace(reportId))
            throw new InvalidDataException("Missing fort report identity.");

        var playerId = receiver.Substring(7);
        // A battle is kept only if the player is the SelfChar or one of the STs participants. Ids
        // are compared as invariant strings, so 123.0 matches "123".
        if (type == "Battle"
            && Number(Table(content, "SelfChar"), "PId")?.ToString(CultureInfo.InvariantCulture) != playerId
            && !Table(content, "STs").Values.OfType<Dictionary<string, object>>()
                .Any(participant => Number(participant, "PId")?.ToString(CultureInfo.InvariantCulture) == playerId))
            return null;

        var time = Number(mail, "time") ?? throw new InvalidDataException("Missing fort report time.");
        // Time is divided by 1000 before it is read as Unix milliseconds, so 1700000000000000
        // becomes 1700000000000 ms. The checked cast throws on overflow.
        var reportAt = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(time / 1000)));
        if (reportAt < (reportsSinceUtc ?? GatheringEntry.ImportStart))
            return null;

        // Table returns an empty dictionary when a key is missing, so a missing position leaves X
        // and Y null instead of throwing.
        var position = type == "Battle" ? Table(castle, "CastlePos") : Table(body, "position");
        var rewards = new List<BarbarianReward>();
        // Rewards are collected only from System mails. Any attachment or loot entry that is not a
        // table throws, and the checked casts throw when Type or SubType exceed int.
        if (type == "System")
        {
            foreach (var attachmentValue in Table(mail, "attachments").Values)
            {
                if (attachmentValue is not Dictionary<string, object> attachment)
                    throw new InvalidDataException("Invalid fort attachment.");
                foreach (var lootValue in Table(attachment, "loot").Values)
                {
                    if (lootValue is not Dictionary<string, object> loot)
                        throw new InvalidDataException("Invalid fort reward.");
                    rewards.Add(new BarbarianReward(
                        checked((int)Integer(loot, "Type")),
                        checked((int)Integer(loot, "SubType")),
                        Integer(loot, "Value")));
                }
            }
        }

        // The regex check above has already confirmed that targetName is "Level" followed by
        // digits for System mails, so Substring(5) leaves only the digits.
        int? fortLevel = type == "System"
            ? int.Parse(((string)body["targetName"]).Substring(5), CultureInfo.InvariantCulture)
            : null;

        return new FortReport(
            playerId,
            reportId,
            type == "Battle" ? "battle" : "reward",
            reportAt,
            Integer(mail, "serverId"),
            Number(position, "X"),
            Number(position, "Y"),
            fortLevel,
            attack != null ? OptionalInteger(Table(attack, "Damage"), "BadHurt") : null,
            rewards,
            JsonSerializer.Serialize(mail))
        {
            // Participant ids are the positive, distinct PIds from STs. In battle mails the
            // content is a table, not a string, so DamagePercent ends up null there.
            IsEncampment = encampment,
            ParticipantIds = Table(content, "STs").Values
                .OfType<Dictionary<string, object>>()
                .Select(p => Number(p, "PId"))
                .Where(p => p > 0)
                .Select(p => p.Value.ToString(CultureInfo.InvariantCulture))
                .Distinct()
                .ToList(),
            DamagePercent = ParseDamage(body.GetValueOrDefault("content") as string)
        };
    }

    private static double? ParseDamage(string text)
    {
        // Only the first "You dealt N%" match counts, and case is ignored. A value outside 0 to
        // 100, such as 150, gives null.
        var match = Regex.Match(text ?? "", "You dealt\\s+(\\d+(?:\\.\\d+)?)%", RegexOptions.IgnoreCase);
        if (!match.Success
            || !double.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            || !(value >= 0)
            || !(value <= 100))
            return null;
        return value;
    }

    /// <summary>
    /// A missing or non-table value yields a new empty dictionary, so lookups can be chained
    /// without null checks; writes to that dictionary are lost.
    /// </summary>
    private static Dictionary<string, object> Table(Dictionary<string, object> source, string key) =>
        source.GetValueOrDefault(key) as Dictionary<string, object> ?? new Dictionary<string, object>();

    /// <summary>
    /// Only a boxed finite double counts; values of other boxed types, NaN and infinities give
    /// null.
    /// </summary>
    private static double? Number(Dictionary<string, object> source, string key) =>
        source.GetValueOrDefault(key) is double value && double.IsFinite(value) ? value : null;

    private static long Integer(Dictionary<string, object> source, string key) =>
        OptionalInteger(source, key) ?? throw new InvalidDataException("Missing fort " + key + ".");

    /// <summary>
    /// An absent value gives null, 7.0 gives 7, and a negative or fractional value such as 3.5
    /// throws. Integer turns a null result into an exception.
    /// </summary>
    private static long? OptionalInteger(Dictionary<string, object> source, string key)
    {
        var value = Number(source, key);
        if (!value.HasValue)
            return null;
        if (value < 0 || value != Math.Truncate(value.Value))
            throw new InvalidDataException("Invalid fort " + key + ".");
        return checked((long)value.Value);
    }
}
