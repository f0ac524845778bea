/*
 * Result of a farm sync call: success, returned farms, optional error, conflict flag, plus
 * per-connection and per-owner successes.
 */
namespace RokAccountNotes.Services;

public sealed record FarmSyncResult(bool Success, IReadOnlyList<WebsiteFarm> Farms, string? Error, bool Conflict = false)
{
    public IReadOnlyList<string> SuccessfulWebsiteConnectionIds { get; init; } = [];

    public IReadOnlyList<WebsiteFarmOwner> SuccessfulFarmOwners { get; init; } = [];
}
