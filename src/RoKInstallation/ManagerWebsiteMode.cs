/*
 * Controls the manager's website mode through files in its installation folder and summarizes
 * upload status for display. A disconnect is signalled only by the presence of
 * disconnect-request.json: RequestDisconnect creates it, DisconnectRequested checks it, and
 * Acknowledge deletes it. Status reads settings.json and turns its boolean flags into one message,
 * and a pending disconnect takes precedence. Each method accepts an optional home folder in place
 * of the default.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RoKMailArchive;

namespace RoKInstallation;

public static class ManagerWebsiteMode
{
    public static string Home => Path.GetDirectoryName(ManagerInstallation.Target)!;
    public static bool DisconnectRequested(string? home = null) => File.Exists(ControlRequest(home));
    public static void RequestDisconnect(string? home = null)
    {
        // The version gate runs only for the default folder when the executable is present. An
        // unreadable version counts as too old, so 1.0.3 or no version throws, while 1.0.4 passes.
        if (home is null && File.Exists(ManagerInstallation.Target))
        {
            var installed = Version.TryParse(FileVersionInfo.GetVersionInfo(ManagerInstallation.Target).FileVersion, out var value) ? value : null;
            if (installed is null || installed < new Version(1,0,4)) throw new IOException("Update Report Manager to 1.0.4 or later before switching modes. The older Manager cannot acknowledge a local disconnect request.");
        }
        ArchivePaths.Json(ControlRequest(home), new { Issued = DateTimeOffset.UtcNow });
    }
    public static void Acknowledge(string? home = null) => File.Delete(ControlRequest(home));
    static string ControlRequest(string? home) => Path.Combine(home ?? Home, "disconnect-request.json");

    public static string Status(string? home = null)
    {
        home ??= Home;
        if (DisconnectRequested(home))
            return "Website uploads are stopping on this PC. Device disconnect pending.";
        var settings = Path.Combine(home, "settings.json");
        if (!File.Exists(settings))
            return "Report Manager is not configured. Open it to select local sources.";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(settings));
            var state = document.RootElement;
            // A flag counts only when its JSON value is literally true; missing, false or string
            // values all read as false.
            bool Flag(string key) => state.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
            // Example: Connected and Paused both true give the paused text, while Connected absent
            // with ReconnectRequired true gives the reconnection text.
            var notice = Flag("Connected")
                ? Flag("Paused") ? "Website uploads paused." : "Website connected."
                : Flag("ReconnectRequired") ? "Website reconnection required; undelivered reports retained." : "No website uploads.";
            // A PendingRevocations value that is not an array throws InvalidOperationException, as
            // does a root that is not an object, and both fall through to the unavailable message.
            if (state.TryGetProperty("PendingRevocations", out var revocations) && revocations.GetArrayLength() > 0) notice += " Device disconnect awaiting server.";
            return notice + " Local collection continues from selected sources. Notes IMPACT contributions are independent.";
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return "Report Manager status unavailable. Open Report Manager to check.";
        }
    }

    public static void Open()
    {
        // Unlike Start, no tray argument is passed.
        Process.Start(new ProcessStartInfo(ManagerInstallation.Target)
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }
}
