// Joint restore of notes and battle archive: shared records.
using System;
using System.Collections.Generic;

namespace RokAccountNotes.Persistence
{
    /// <summary>One already-validated report, as the owner index needs it.</summary>
    public sealed record BattleArchiveSummary(
        string Receiver,
        string ReportId,
        int Revision,
        string Hash,
        double? ReportTime,
        string PlayerId,
        string PrimaryCommander,
        string SecondaryCommander,
        string SourcePath,
        DateTimeOffset ObservedUtc);

    /// <summary>The full JSON of one report revision, with its original bytes
    /// where they were kept.</summary>
    public sealed record BattleArchiveRevision(string Json, byte[]? OriginalBytes);

    /// <summary>A finished import of one boundary object.</summary>
    public sealed record ImportReceipt(
        string Key,
        string Kind,
        bool OwnerDone,
        string[] CeroliAccounts,
        DateTimeOffset? ExcludedBefore = null,
        Dictionary<string, DateTimeOffset>? CeroliExcludedBefore = null,
        int BattleRewardsVersion = 0);

    /// <summary>
    /// The outcome of one joint restore: the directories the notes and the battle archive were
    /// restored into, plus the warnings collected on the way. Record equality compares the Warnings
    /// array by reference, so two results with equal warning text are still unequal.
    /// </summary>
    public sealed record JointRestoreResult(string NotesDirectory, string ArchiveDirectory, string[] Warnings);
}
