/*
 * Turns one decoded battle-report mail, held as nested string-keyed dictionaries with numbers as
 * doubles, into one record per attack on a barbarian or marauder NPC. FromMail checks the mail's
 * identity, filters by report time and receiver, then walks the Attacks table and reads timing,
 * loot and experience through the Table, Number and Integer helpers, which throw
 * InvalidDataException on missing or malformed values. The computed properties derive grouping,
 * labels, local time and a reward summary from the stored fields.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed record BarbarianEntry(
    string Receiver, string ReportId, string AttackId, DateTimeOffset ReportAtUtc, DateTimeOffset BattleAtUtc,
    int NpcType, int Level, double CommanderExperience, bool RewardLimited, List<BarbarianReward> Rewards, string RawAttackJson)
{
    public int NpcBattleType { get; init; }
    public bool IsMarauder => NpcBattleType == 15;
    /// <summary>
    /// Marauders all share group -1, so they group together whatever their level.
    /// </summary>
    public int LevelGroup => IsMarauder ? -1 : Level;
    public string LevelLabel => IsMarauder ? "Marauders" : $"Lvl {Level}";
    public string ParentReportId { get; init; } = "";
    public double ServerId { get; init; }
    public double PrimaryCommanderId { get; init; }
    public double SecondaryCommanderId { get; init; }
    public double BattleClockStart { get; init; }
    public double BattleUnixStart { get; init; }
    /// <summary>
    /// Needs the Windows zone id to resolve on the host system, or the conversion throws.
    /// </summary>
    public DateTime BattleTime => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(BattleAtUtc, "W. Europe Standard Time").DateTime;
    /// <summary>
    /// Ignored rewards are dropped from both the emptiness test and the joined list.
    /// </summary>
    public string RewardSummary => Rewards.Any(r => !BarbarianRewardCatalog.IsIgnored(r)) ? string.Join(" · ", Rewards.Where(r => !BarbarianRewardCatalog.IsIgnored(r)).Select(BarbarianRewardCatalog.Detail)) : "No item rewards";

    /// <summary>
    /// A null cutoff falls back to GatheringEntry.ImportStart in the overload.
    /// </summary>
    public static List<BarbarianEntry> FromMail(Dictionary<string, object?> mail) => FromMail(mail, null);
    public static List<BarbarianEntry> FromMail(Dictionary<string, object?> mail, DateTimeOffset? reportsSinceUtc)
    {
        // Non-battle mails give an empty list instead of throwing.
        if (mail.GetValueOrDefault("type") as string != "Battle") return [];
        var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        var reportId = mail.GetValueOrDefault("id") as string ?? "";
        // The receiver must be "player_" followed by one or more ASCII digits, and those digits
        // become Receiver, e.g. "player_123" gives "123".
        if (!receiver.StartsWith("player_") || receiver.Length <= 7 || !receiver[7..].All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(reportId))
            throw new InvalidDataException("Missing battle report identity.");
        // The raw time is divided by 1000 before being read as milliseconds, e.g.
        // 1,700,000,000,000,000 becomes 1,700,000,000,000 ms, and any fraction is truncated.
        var reportAt = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(Number(mail, "time") / 1000)));
        if (reportAt < (reportsSinceUtc ?? GatheringEntry.ImportStart)) return [];
        var body = Table(mail, "body");
        var content = Table(body, "content");
        // Reports whose own character id differs from the receiver digits are skipped.
        if (Number(Table(content, "SelfChar"), "PId").ToString(System.Globalization.CultureInfo.InvariantCulture) != receiver[7..]) return [];
        var attacks = Table(content, "Attacks");
        var result = new List<BarbarianEntry>();
        double npcType = -1;
        foreach (var item in attacks)
        {
            var attack = item.Value as Dictionary<string, object?> ?? throw new InvalidDataException("Invalid attack table.");
            var combat = Table(attack, "CIdt");
            var opponent = combat.GetValueOrDefault("PId");
            // Only attacks whose opponent PId is -2 and that carry a numeric NpcBType go on.
            if (!(opponent is double opp && opp == -2) || combat.GetValueOrDefault("NpcBType") is not double npcObj)
                continue;
            npcType = npcObj;
            // Types 1 and 15 pass, and 15 later marks the entry as a marauder.
            if (!(IsBarbarianNpcType(npcType))) continue;
            // Bts is the battle's Unix start and Btk the battle clock at that moment, so Bts
            // 1,700,000,000, Btk 500 and Ets 620 give 1,700,000,120.
            var attackAt = DateTimeOffset.FromUnixTimeSeconds(checked((long)(Number(content, "Bts") + Number(attack, "Ets") - Number(content, "Btk"))));
            // The cutoff is checked again per attack, not only per report.
            if (attackAt < (reportsSinceUtc ?? GatheringEntry.ImportStart)) continue;
            var rewards = new List<BarbarianReward>();
            if (attack.TryGetValue("NpcKillLoot", out var lootObj))
            {
                var loot = lootObj as Dictionary<string, object?> ?? throw new InvalidDataException("Invalid loot table.");
                foreach (var reward in loot.Values)
                {
                    var r = reward as Dictionary<string, object?> ?? throw new InvalidDataException("Invalid loot item.");
                    var amount = Number(r, "Value");
                    // Loot amounts must be non-negative whole numbers.
                    if (amount < 0 || amount != Math.Truncate(amount)) throw new InvalidDataException("Invalid reward amount.");
                    rewards.Add(new BarbarianReward(Integer(r, "Type"), Integer(r, "SubType"), amount));
                }
            }
            // A missing experience key counts as zero.
            var exp = attack.ContainsKey("NpcAtkExp") ? Number(attack, "NpcAtkExp") : 0d;
            if (exp < 0) throw new InvalidDataException("Invalid commander experience.");
            // AttackId is the attack's key in the Attacks table, and RewardLimited is set only by
            // a boolean true.
            result.Add(new BarbarianEntry(
                receiver[7..],
                reportId,
                item.Key,
                reportAt,
                attackAt,
                Integer(combat, "NpcType"),
                Integer(combat, "HLv"),
                exp,
                attack.GetValueOrDefault("RewardLimited") is true,
                rewards,
                JsonSerializer.Serialize(attack))
            {
                NpcBattleType = (int)npcType,
                ParentReportId = mail.GetValueOrDefault("parentId") as string ?? "",
                ServerId = mail.GetValueOrDefault("serverId") is double sid ? sid : 0,
                PrimaryCommanderId = Table(content, "SelfChar").GetValueOrDefault("HId") is double hid ? hid : 0,
                SecondaryCommanderId = Table(content, "SelfChar").GetValueOrDefault("HId2") is double hid2 ? hid2 : 0,
                BattleClockStart = Number(content, "Btk"),
                BattleUnixStart = Number(content, "Bts")
            });
        }
        // Empty when no attack in the report qualifies.
        return result;
    }
    static bool IsBarbarianNpcType(double value) => value == 1 || value == 15;

    /// <summary>
    /// Throws when the key is absent or holds something other than a nested table.
    /// </summary>
    static Dictionary<string, object?> Table(Dictionary<string, object?> source, string key) =>
        source.GetValueOrDefault(key) as Dictionary<string, object?> ?? throw new InvalidDataException($"Missing {key} table.");

    static double Number(Dictionary<string, object?> source, string key)
    {
        // NaN and infinities count as invalid, as do non-double values.
        if (source.GetValueOrDefault(key) is double value && double.IsFinite(value)) return value;
        throw new InvalidDataException($"Missing or invalid {key}.");
    }

    static int Integer(Dictionary<string, object?> source, string key)
    {
        var value = Number(source, key);
        if (value < 0 || value != Math.Truncate(value)) throw new InvalidDataException($"Invalid {key}.");
        // Values above int.MaxValue throw OverflowException.
        return checked((int)value);
    }
}
