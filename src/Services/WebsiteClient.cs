namespace RokAccountNotes.Services;

public sealed record WebsiteMember(string RokId, string Name, string AllianceTag)
{
    /// <summary>
    /// Whether the website reports this member as an alliance administrator.
    /// </summary>
    public bool IsAllianceAdministrator { get; init; }

    /// <summary>
    /// The externally granted "Learning Issues" capability.
    /// </summary>
    public bool LearningIssuesAccess { get; internal init; }

    /// <summary>Whether this identity may use the alliance features: an official admin,
    /// or the account explicitly granted Learning Issues access.</summary>
    public bool CanUseAlliance =>
        IsAllianceAdministrator || RokId == "10000001" &&
        LearningIssuesAccess;

    /// <summary>
    /// The website connection this member authenticated through.
    /// </summary>
    public string WebsiteConnectionId { get; init; } = "k00-example";

    /// <summary>
    /// The website's own name for <see cref="WebsiteConnectionId"/>.
    /// </summary>
    public string WebsiteName { get; init; } = "K00 Example";

    /// <summary>
    /// For example, with the default website name this gives "Name - 123 · K00 Example".
    /// </summary>
    public string DisplayLabel => $"{Name} - {RokId} · {WebsiteName}";
}

/// <summary>
/// Transient marks a failure that may succeed if retried. Success with a null Member is not ruled
/// out by the type.
/// </summary>
public sealed record AuthenticationResult(
    bool Success,
    WebsiteMember? Member,
    string? Error,
    bool Transient = false);

public sealed record NotificationDeleteResult(bool Success, string? Error);

/// <summary>
/// Identifies the farm owner whose shared data is being read, independently from the
/// ROK account performing the request.
/// </summary>
public sealed record WebsiteFarmOwner(string WebsiteConnectionId, string MainRokId);
