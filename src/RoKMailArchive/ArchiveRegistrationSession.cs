using System.IO;

namespace RoKMailArchive;

/// <summary>
/// Holds one profile's processing registration in the shared archive for the length of a session.
/// Each call returns false when the archive lock stays busy, so the caller retries later.
/// </summary>
public sealed class ArchiveRegistrationSession(string root, string configurationDirectory)
{
    /// <summary>
    /// Registers under the unique startup scope first and then under the real scope. The first step
    /// writes a fresh registration even when the file still carries this scope from an earlier
    /// session, so nothing counts as completed until this session has processed it again.
    /// </summary>
    public Task<bool> StartAsync(string startupScope, string scope, CancellationToken token) =>
        TryRegisterAsync([startupScope, scope], token);

    /// <summary>Keeps the registration on the current scope; a changed scope starts it afresh.</summary>
    public Task<bool> EnsureAsync(string scope, CancellationToken token) =>
        TryRegisterAsync([scope], token);

    private Task<bool> TryRegisterAsync(string[] scopes, CancellationToken token) => Task.Run(() =>
    {
        try
        {
            foreach (var scope in scopes)
                ArchiveProcessing.Register(root, configurationDirectory, scope, token);
            return true;
        }
        // Sharing and lock violations mean another process holds the archive lock.
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            return false;
        }
    }, token);
}
