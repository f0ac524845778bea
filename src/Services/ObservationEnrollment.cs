/*
 * Enrolls this installation for observation uploads at most once: it skips when an upload token
 * exists, otherwise reuses or creates a pending random secret, posts only its digest, and promotes
 * the secret to the final credential once the server echoes that digest back.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

public static class ObservationEnrollment
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails at EnsureSuccessStatusCode; each attempt
    /// is limited to 20 seconds.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task EnsureAsync(CancellationToken token)
    {
        if (!string.IsNullOrEmpty(BattleObservationSync.UploadToken())) return;
        await Gate.WaitAsync(token);
        try
        {
            // Rechecked under the gate because a caller that waited may find enrollment finished
            // by the one ahead of it.
            if (!string.IsNullOrEmpty(BattleObservationSync.UploadToken())) return;
            var credentials = new WindowsCredentialStore();
            // Reuse an already-generated pending secret so a retried enrollment
            // does not register another anonymous installation.
            var pending = credentials.Read("notes-observations-pending", "uploader");
            var secret = pending?.Password;
            if (string.IsNullOrEmpty(secret))
            {
                // 32 random bytes give 64 lowercase hex characters, stored as pending before the
                // request so a failed attempt leaves it for the retry.
                secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                    .ToLowerInvariant();
                credentials.Save("notes-observations-pending", "uploader", secret);
            }
            var digest = BattleObservations.Digest(secret);
            // Enrollment carries only the sender-side hash of a per-installation
            // high-entropy secret.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "https://service.example/observations/v1/installations")
            {
                Content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(new { token_sha256 = digest }),
                    System.Text.Encoding.UTF8, "application/json")
            };
            using var response = await Client.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // A missing registered or token_sha256 property throws from GetProperty; only
            // registered true with the identical digest passes.
            if (!json.RootElement.GetProperty("registered").GetBoolean()
                || json.RootElement.GetProperty("token_sha256").GetString() != digest)
                throw new InvalidDataException("Community registration was not acknowledged.");
            // Promote only after the server confirms this exact installation and
            // this exact generated uploader token.
            credentials.Save("notes-observations", "uploader", secret!);
            credentials.Delete("notes-observations-pending", "uploader");
        }
        finally { Gate.Release(); }
    }
}
