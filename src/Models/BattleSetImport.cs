/*
 * Immutable record of one imported report: identifiers, revision, times and JSON snapshots;
 * BeforePairingJson defaults to null.
 */
namespace RokAccountNotes.Models;

public sealed record BattleSetImport(
    string Receiver,
    string ReportId,
    int Revision,
    double? ReportTime,
    System.DateTimeOffset ImportedUtc,
    string CharacterJson,
    string BeforeSetJson,
    string? BeforePairingJson = null);
