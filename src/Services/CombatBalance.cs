/*
 * Tallies battle reports of the player's own marches into account-wide and per-march casualty
 * totals, and reports an opponent-to-own casualty ratio. Add takes each receiver and report id
 * pair only once. It counts malformed or foreign reports as excluded and adds only attacks whose
 * opponent passes the player check.
 */
using System.Globalization;
using System.Text.Json;

namespace RokAccountNotes.Services;

/// <summary>
/// Aggregates battle reports of the player's own marches against enemy players.
/// Attacks against non-player units are not counted.
/// </summary>
public sealed class CombatBalance
{
    private readonly Dictionary<(string ReceiverName, string? CommanderId, string? CommanderId2, string? ReportId), CombatMarchBalance> _marches = new();
    public IReadOnlyCollection<CombatMarchBalance> Marches => _marches.Values;
    public CombatCasualties Own { get; } = new();
    public CombatCasualties Opponent { get; } = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public int Reports { get; private set; }
    public int Encounters { get; private set; }
    public int Excluded { get; private set; }
    public int Unavailable { get; set; }

    private static JsonElement Field(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
    /// <summary>
    /// Returns text only for numeric properties, so an id stored as a JSON string reads as null.
    /// </summary>
    private static string? Id(JsonElement e, string key) =>
        Field(e, key).ValueKind == JsonValueKind.Number ? Field(e, key).ToString() : null;
    internal static long? Number(JsonElement e, string key)
    {
        var value = Field(e, key);
        // Accepts only whole non-negative numbers that fit a long: 12.0 gives 12, while 12.5, -1
        // or a string give null.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var decimalValue) ||
            decimalValue < 0 || decimalValue > long.MaxValue || decimalValue != decimal.Truncate(decimalValue))
            return null;
        return (long)decimalValue;
    }

    public void Add(string receiver, string reportId, string json)
    {
        // A duplicate returns before parsing, so a repeated report changes no counter, not even
        // Excluded.
        if (!_seen.Add(receiver + ":" + reportId)) return;
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 128 });
        var root = doc.RootElement;
        var content = Field(Field(root, "body"), "content");
        var own = Field(content, "SelfChar");
        var attacks = Field(content, "Attacks");
        if (Field(root, "type").ToString() != "Battle" || Field(root, "receiver").ToString() != "player_" + receiver ||
            Field(root, "id").ToString() != reportId || Id(own, "PId") != receiver ||
            Field(content, "DataOmit").ValueKind == JsonValueKind.True ||
            attacks.ValueKind != JsonValueKind.Object)
        { Excluded++; return; }

        var targets = Field(content, "STs");
        // The report is excluded when any entry under STs carries a player id other than the
        // receiver.
        if (targets.ValueKind == JsonValueKind.Object &&
            targets.EnumerateObject().Any(p => Id(p.Value, "PId") != receiver)) { Excluded++; return; }
        int encounters = 0;
        var commanderId = Id(own, "HId");
        var secondaryCommanderId = Id(own, "HId2");
        // HId 101 with HId2 202 shares the key (receiver, 101, 202, null) across reports. A
        // missing id or a primary id of 0 puts the report id in the key, so that report gets its
        // own march.
        var key = (receiver, commanderId, secondaryCommanderId,
                   commanderId == null || commanderId == "0" || secondaryCommanderId == null ? reportId : null);
        CombatMarchBalance? march = null;
        foreach (var attack in attacks.EnumerateObject())
        {
            if (!RoKMailArchive.BattleArchivePolicy.IsPlayerOpponent(Field(attack.Value, "CIdt"))) continue;
            // The march is looked up or created on the first counted attack, so a report without
            // player opponents adds no march.
            if (march == null && !_marches.TryGetValue(key, out march))
                _marches.Add(key, march = new CombatMarchBalance(receiver, Field(own, "PName").ToString(), commanderId, secondaryCommanderId));
            Own.Add(Field(attack.Value, "Damage"));
            Opponent.Add(Field(attack.Value, "Kill"));
            march.Own.Add(Field(attack.Value, "Damage"));
            march.Opponent.Add(Field(attack.Value, "Kill"));
            encounters++;
        }
        // march is non-null whenever encounters grew, and a report counts once however many
        // attacks it held.
        if (encounters > 0) { Reports++; Encounters += encounters; march!.Reports++; march.Encounters += encounters; }
    }

    public string Ratio => CasualtyRatio(Own, Opponent, Encounters);
    internal static string CasualtyRatio(CombatCasualties ownStats, CombatCasualties opponentStats, int encounters)
    {
        // Needs both totals and at least one encounter. Own 200 and opponent 500 give "2.50 : 1",
        // and the invariant culture keeps the dot as separator.
        if (ownStats.Casualties is { } own && opponentStats.Casualties is { } opponent && encounters != 0)
            return own == 0 ? (opponent <= 0 ? "—" : "No own casualties")
                : (opponent / (decimal)own).ToString("0.00", CultureInfo.InvariantCulture) + " : 1";
        return "Not available";
    }
}
