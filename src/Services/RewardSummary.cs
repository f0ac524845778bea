/*
 * Records describing reward kinds, and per-name totals with formatted text plus numeric and
 * estimated values.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record RewardDefinition(string Name, string Category, decimal Units, string Unit);
public sealed record RewardTotal(string Name, string Total, string Breakdown)
{
    public double Value { get; init; }
    public double EstimatedValue { get; init; }
}
