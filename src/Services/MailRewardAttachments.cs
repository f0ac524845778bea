/*
 * Enumerates reward attachments from a mail's JSON, yielding each attachment key with its loot
 * entries as rewards. Claimed narrows this to attachments with status 1. The iterator is lazy, so
 * parsing and any JsonException happen on first enumeration, and the document is disposed when
 * enumeration ends.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace RokAccountNotes.Services;
internal static class MailRewardAttachments
{
    // Only status 1 means the owning account claimed this mail's rewards.
    public static IEnumerable<(string Key, List<BarbarianReward> Rewards)> Claimed(string raw) => Read(raw, true);
    public static IEnumerable<(string Key, List<BarbarianReward> Rewards)> Read(string raw, bool claimedOnly = false)
    {
        using var document = JsonDocument.Parse(raw);
        if (!document.RootElement.TryGetProperty("attachments", out var attachments) || attachments.ValueKind != JsonValueKind.Object) yield break;
        foreach (var item in attachments.EnumerateObject())
        {
            var value = item.Value;
            // A missing or non-integer status is treated as unclaimed.
            if (claimedOnly && (!value.TryGetProperty("status", out var status) || !status.TryGetInt32(out var code) || code != 1)) continue;
            // Attachments without a loot object are skipped.
            if (!value.TryGetProperty("loot", out var loot) || loot.ValueKind != JsonValueKind.Object) continue;
            // Every loot entry must have integer Type and SubType and a numeric Value, or
            // GetProperty or the getters throw mid-enumeration.
            yield return (item.Name, [.. loot.EnumerateObject().Select(p => new BarbarianReward(p.Value.GetProperty("Type").GetInt32(), p.Value.GetProperty("SubType").GetInt32(), p.Value.GetProperty("Value").GetDouble()))]);
        }
    }
}
