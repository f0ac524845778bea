/*
 * Enumerates the statistics screen categories a screenshot can be sorted into.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using RokAccountNotes.Services;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace RokAccountNotes.Services;

public enum RokStatisticsScreenType
{
    /// <summary>
    /// This is the first member, so an unassigned value defaults to Resources rather than Unknown.
    /// </summary>
    Resources,
    Speedups,
    Buffs,
    Troops,
    Armaments,
    Equipment,
    Chests,
    SeriouslyInjured,
    Trap,
    /// <summary>A screenshot whose screen was not recognized.</summary>
    Unknown
}
