/*
 * Immutable records hold the display data for a dashboard account card and its open tasks. Most
 * values arrive as preformatted strings, and each task carries an OwnerKey string next to its own
 * Id.
 */
using System.Collections.Generic;

namespace RokAccountNotes.ViewModels;

public sealed record DashboardAccountCard(
    string Key,
    int? Slot,
    bool IsFarm,
    string Name,
    string Identity,
    string Type,
    string AccentColor,
    int TaskPercent,
    string TaskText,
    string ProgressText,
    string TroopPower,
    string ResourceTotal,
    string Speedups,
    string Pairings,
    string Gear,
    string Freshness,
    bool IsStandardAccount,
    string History,
    IReadOnlyList<DashboardIconValue> ResourceValues,
    IReadOnlyList<DashboardIconValue> SpeedupValues,
    string OpenTaskEmptyText,
    IReadOnlyList<DashboardOpenTask> OpenTasks);

/// <summary>
/// IsRewardTask defaults to false, so a task built without that argument reports CanDelete as true.
/// </summary>
public sealed record DashboardOpenTask(
    string OwnerKey,
    string Id,
    string Text,
    bool IsCompleted,
    bool IsFuture,
    bool IsRewardTask = false)
{
    /// <summary>
    /// Derived on each read rather than stored, so it cannot disagree with IsRewardTask.
    /// </summary>
    public bool CanDelete => !IsRewardTask;
}
