namespace RokAccountNotes.Services;

/// <summary>One manual point booking.</summary>
public sealed record ManualPointBooking(string RequestId, string MemberId, int? ReasonId,
    string Reason, string Points);
