namespace RokAccountNotes.Services;

/// <summary>A request for scan results that are only shown, never stored; compared by reference.</summary>
public sealed class DebugArtifactRequest
{
    /// <summary>Show the scan results in a window and leave the account unchanged.</summary>
    public static DebugArtifactRequest Run { get; } = new();

    private DebugArtifactRequest() { }
}
