/*
 * Downloads an owner's pending chest reward records, stores each as a JSON file under the profile
 * folder and acknowledges it to the endpoint, returning how many files were newly written. A
 * static semaphore lets only one receive run at a time, and any validation or HTTP failure throws,
 * leaving records handled before it stored and acknowledged.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public static class ChestRewardInbox
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public static async Task<int> ReceiveAsync(HttpClient client, Uri endpoint, string owner, string profile, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
        using var response = await client.GetAsync($"{endpoint}?action=feed&player={Uri.EscapeDataString(owner)}", token);
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // The feed must report success and name the requested owner; its csrf value is sent with
        // every acknowledgement.
        if (!body.RootElement.GetProperty("success").GetBoolean() || body.RootElement.GetProperty("owner").GetString() != owner)
            throw new InvalidDataException("Chest reward account mismatch.");
        var csrf = body.RootElement.GetProperty("csrf").GetString();
        var directory = Path.Combine(profile, "chest-rewards", owner);
        Directory.CreateDirectory(directory);
        var imported = 0;
        foreach (var row in body.RootElement.GetProperty("records").EnumerateArray())
        {
            var id = row.GetProperty("id").GetString();
            // Ids must be exactly 48 lowercase hex characters, so each id forms a single file name
            // inside the owner's folder.
            if (!Regex.IsMatch(id!, "^[a-f0-9]{48}$") || row.GetProperty("owner").GetString() != owner)
                throw new InvalidDataException("Invalid chest reward transfer.");
            var path = Path.Combine(directory, id + ".json");
            var text = row.GetRawText();
            if (!File.Exists(path))
            {
                // Writing a .tmp file and then moving it means the final name appears only with
                // complete content; the move will not overwrite an existing file.
                var temporary = path + ".tmp";
                await File.WriteAllTextAsync(temporary, text, token);
                File.Move(temporary, path, false);
                imported++;
            }
            else
            {
                // A record already on disk is not rewritten, but must keep the same id and
                // identical items text or the receive stops.
                using var existing = JsonDocument.Parse(await File.ReadAllTextAsync(path, token));
                if (existing.RootElement.GetProperty("id").GetString() != id ||
                    existing.RootElement.GetProperty("items").GetRawText() != row.GetProperty("items").GetRawText())
                    throw new InvalidDataException("Chest reward transfer changed after import.");
            }
            // Every record, newly written or already stored, is acknowledged, and the reply must
            // echo its id.
            using var ack = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}?player={Uri.EscapeDataString(owner)}");
            ack.Headers.Add("X-CSRF-Token", csrf);
            ack.Content = JsonContent.Create(new { action = "ack", id, eventId = row.GetProperty("event").GetInt32() });
            using var acknowledged = await client.SendAsync(ack, token);
            acknowledged.EnsureSuccessStatusCode();
            using var result = JsonDocument.Parse(await acknowledged.Content.ReadAsStringAsync(token));
            if (!result.RootElement.GetProperty("success").GetBoolean() || result.RootElement.GetProperty("id").GetString() != id)
                throw new InvalidDataException("Chest reward receipt was not acknowledged.");
        }
        return imported;
        }
        finally { Gate.Release(); }
    }
}
