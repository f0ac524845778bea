using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Keeps the speedup balances read from screenshots, per account id, for the history chart.</summary>
public static class SpeedupHistory
{
    /// <summary>
    /// Adds a point when the account id is set, all five durations parse and the minutes differ
    /// from the account's last point. Returns true when a point was added.
    /// </summary>
    public static bool TryAdd(AppConfiguration configuration, SpeedupBreakdown parsed, string rokId)
    {
        if (string.IsNullOrWhiteSpace(rokId)
            || !SpeedupBalanceEstimate.TryMinutes(parsed.Building, out var building) || !SpeedupBalanceEstimate.TryMinutes(parsed.Research, out var research)
            || !SpeedupBalanceEstimate.TryMinutes(parsed.Training, out var training) || !SpeedupBalanceEstimate.TryMinutes(parsed.Healing, out var healing)
            || !SpeedupBalanceEstimate.TryMinutes(parsed.Universal, out var universal))
            return false;
        if (!configuration.SpeedupHistory.TryGetValue(rokId, out var history))
            configuration.SpeedupHistory[rokId] = history = [];
        // Reading the same screen again adds nothing, so the chart only shows changes.
        if (history.LastOrDefault() is { } last && last.Building == building && last.Research == research
            && last.Training == training && last.Healing == healing && last.Universal == universal)
            return false;
        history.Add(new SpeedupBalance { CapturedAtUtc = DateTimeOffset.UtcNow, Building = building, Research = research, Training = training, Healing = healing, Universal = universal });
        return true;
    }
}
