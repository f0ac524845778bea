using System.Collections.Generic;

namespace RokAccountNotes.ViewModels;

public sealed record DashboardFarmSummary(
    string Title,
    string Subtitle,
    string Resources,
    string Tasks,
    IReadOnlyList<DashboardFarmMiniRow> Farms);

public sealed record DashboardFarmMiniRow(
    string Name,
    string Resources,
    string Tasks,
    string AccentColor);

/// <summary>
/// One account per row. Key identifies the row, while Slot stays nullable. SearchText is kept
/// separate from the display fields.
/// </summary>
public sealed record DashboardAccountRow(
    string Key,
    int? Slot,
    bool IsFarm,
    string Name,
    string Identity,
    string Type,
    string Resources,
    IReadOnlyList<DashboardIconValue> ResourceValues,
    IReadOnlyList<DashboardIconValue> SpeedupValues,
    string SpeedupsFallback,
    string Troops,
    string Tasks,
    string Pairings,
    string Gear,
    string Updated,
    string AccentColor,
    string SearchText);

/// <summary>
/// Item flagged for attention. Slot picks the account; OpensFarms, SectionIndex and OpensAlarms
/// choose the target view. SectionIndex and OpensAlarms default to null and false, so callers that
/// omit them get neither. AlarmCountdown marks an alarm whose due time (DueAtUtc) is shown as a countdown.
/// </summary>
public sealed record DashboardAttentionItem(
    string Title,
    string Detail,
    string Kind,
    string AccentColor,
    int? Slot,
    bool OpensFarms,
    int? SectionIndex = null,
    bool OpensAlarms = false,
    bool AlarmCountdown = false,
    DateTimeOffset? DueAtUtc = null);
