/*
 * Holds the dashboard's display data as immutable objects. Three small records describe resource
 * cards, per-kingdom resource values and icon-value pairs, and a sealed view model bundles
 * preformatted strings with read-only lists. Every property is init-only, so a dashboard state is
 * built in one object initializer and replaced rather than edited. Unset properties fall back to
 * placeholder text and empty arrays, so a new instance can be shown before any data is supplied.
 */
using System;
using System.Collections.Generic;

namespace RokAccountNotes.ViewModels;

/// <summary>
/// All four fields are plain strings, so values arrive already formatted and AccentColor carries no
/// typed colour.
/// </summary>
public sealed record DashboardResourceCard(
    string Label,
    string Value,
    string Detail,
    string AccentColor);

public sealed record DashboardKingdomResource(string Kingdom, string Value);

public sealed record DashboardIconValue(string Icon, string Value, string ToolTip);

public sealed class DashboardViewModel
{
    public string UpdatedText { get; init; } = "";
    public string AccountCountText { get; init; } = "0";
    public string OpenTasksText { get; init; } = "0";
    public string AlarmCountText { get; init; } = "0";
    public string TroopPowerText { get; init; } = "0";
    public string InfantryText { get; init; } = "0";
    public string CavalryText { get; init; } = "0";
    public string ArcherText { get; init; } = "0";
    public string SpeedupsText { get; init; } = "–";
    public string DataCoverageText { get; init; } = "0 / 0";
    public string FarmStatusText { get; init; } = "Farms not loaded";
    public string NextAlarmText { get; init; } = "No alarms";
    public string NextAlarmAccountKey { get; init; } = "";
    public string OverviewMessage { get; init; } = "";
    /// <summary>
    /// Defaults to false, so the kingdom tabs stay hidden unless the builder sets it explicitly.
    /// </summary>
    public bool ShowResourceKingdomTabs { get; init; }

    /// <summary>
    /// Empty arrays instead of null let consumers enumerate every list without a null check.
    /// </summary>
    public IReadOnlyList<DashboardResourceCard> Resources { get; init; }
        = Array.Empty<DashboardResourceCard>();
    public IReadOnlyList<DashboardKingdomResource> KingdomResources { get; init; }
        = Array.Empty<DashboardKingdomResource>();

    public IReadOnlyList<DashboardAccountRow> Accounts { get; init; }
        = Array.Empty<DashboardAccountRow>();
    public IReadOnlyList<DashboardAttentionItem> AttentionItems { get; init; }
        = Array.Empty<DashboardAttentionItem>();

    public IReadOnlyList<DashboardAccountCard> AccountCards { get; init; }
        = Array.Empty<DashboardAccountCard>();
    public IReadOnlyList<DashboardFocusItem> FocusItems { get; init; }
        = Array.Empty<DashboardFocusItem>();
    public IReadOnlyList<DashboardTaskProgress> TaskProgress { get; init; }
        = Array.Empty<DashboardTaskProgress>();
    public IReadOnlyList<DashboardResourceDistribution> ResourceDistribution { get; init; }
        = Array.Empty<DashboardResourceDistribution>();
    public IReadOnlyList<DashboardResourcePage> ResourcePages { get; init; }
        = Array.Empty<DashboardResourcePage>();
    public IReadOnlyList<DashboardAccountProgression> AccountProgressions { get; init; }
        = Array.Empty<DashboardAccountProgression>();
    /// <summary>
    /// The default farm summary mirrors the zero state: no farms, placeholder values and an empty
    /// row list.
    /// </summary>
    public DashboardFarmSummary FarmSummary { get; init; }
        = new("0 Farms", "No synchronized farms", "–", "0 open",
            Array.Empty<DashboardFarmMiniRow>());
}
