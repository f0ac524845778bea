/*
 * Immutable positional records with value equality carry dashboard display data; a resource page
 * nests distributions, each with its own share list, plus time-stamped history points.
 */
using System;
using System.Collections.Generic;

namespace RokAccountNotes.ViewModels;

/// <summary>
/// Slot and SectionIndex are nullable, so an item may carry neither.
/// </summary>
public sealed record DashboardFocusItem(string Key, string Title, string Summary, string Priority, string AccentColor, int? Slot, bool OpensFarms, int? SectionIndex);

public sealed record DashboardTaskProgress(string Name, string Type, string AccentColor, int Completed, int Total, int Percent, string Status, int? Slot, bool IsFarm);

public sealed record DashboardResourceDistribution(string Label, string Total, string AccentColor, string Icon, IReadOnlyList<DashboardResourceShare> Shares);
public sealed record DashboardResourcePage(string Header, string Subtitle, IReadOnlyList<DashboardResourceDistribution> Distributions, IReadOnlyList<DashboardResourceHistoryPoint> History);

/// <summary>
/// Each point holds one decimal amount per resource for a single capture time.
/// </summary>
public sealed record DashboardResourceHistoryPoint(DateTimeOffset CapturedAtUtc, decimal Food, decimal Wood, decimal Stone, decimal Gold);
