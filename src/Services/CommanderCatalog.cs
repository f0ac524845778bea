/*
 * Loads a commander list once from a JSON resource embedded in the assembly, and layers each
 * configuration's display names, portraits and hidden-portrait markers over it. ById and
 * OriginalName read the embedded list directly. GetEntries and the two-argument Find apply the
 * configuration's name overrides, so callers see edited names while the game IDs stay fixed.
 * SaveEntry and the portrait methods change the AppConfiguration they are given, then raise
 * CatalogChanged or PortraitChanged. ResolveEntry maps a stored name and/or ID back to a single
 * entry and returns null when the match is ambiguous.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class CommanderCatalog
{
    private const string ResourcePrefix = "RokAccountNotes.CommanderCatalog.";

    /// <summary>
    /// The resource is read and validated on first access to Catalog.Value. If that first read
    /// throws, Lazy caches the exception, so every later access throws it again.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CommanderCatalogEntry>> Catalog = new(() =>
    {
        using Stream stream = typeof(CommanderCatalog).Assembly.GetManifestResourceStream(ResourcePrefix + "catalog.json") ?? throw new InvalidOperationException("The commander catalog is missing.");
        Document document = JsonSerializer.Deserialize<Document>(stream) ?? throw new InvalidOperationException("The commander catalog could not be read.");
        // Legacy entries are exempt from validation but still kept in the list, so ById can find
        // them even though Entries hides them.
        CommanderCatalogEntry[] knownEntries = document.Entries.Where(e => !e.IsLegacy).ToArray();
        // Each non-legacy Id must be the invariant-culture text of its SkillCommanderId; for
        // example, SkillCommanderId 17 requires Id "17". A duplicate Id also fails the check.
        if (knownEntries.Any(e => e.Id != e.SkillCommanderId?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ||
            knownEntries.Select(e => e.Id).Distinct().Count() != knownEntries.Length)
            throw new InvalidDataException("Commander catalog IDs must be unique original game IDs.");
        // An entry without a RokBattlesName takes its own Name, so that field is filled for every
        // loaded entry.
        return document.Entries.Select(entry => entry with { RokBattlesName = entry.RokBattlesName ?? entry.Name }).ToArray();
    });

    /// <summary>
    /// Builds a new filtered array on every access. Legacy entries are reachable only through ById,
    /// OriginalName and the fallback in Find.
    /// </summary>
    public static IReadOnlyList<CommanderCatalogEntry> Entries => Catalog.Value.Where(e => !e.IsLegacy).ToArray();

    public static CommanderCatalogEntry? ById(string? id) => Catalog.Value.FirstOrDefault(e => e.Id == id);
    /// <summary>
    /// Ignores any override and returns the embedded name for the entry's ID. If the ID is not in
    /// the list, the passed entry's own Name is returned.
    /// </summary>
    public static string OriginalName(CommanderCatalogEntry entry) => Catalog.Value.FirstOrDefault(e => e.Id == entry.Id)?.Name ?? entry.Name;

    public static IReadOnlyList<CommanderCatalogEntry> GetEntries(AppConfiguration configuration) =>
        Entries.Select(entry => DisplayEntry(configuration, entry)).ToArray();

    /// <summary>
    /// Only the Name of a stored override is used. Rarity and the other fields always come from the
    /// embedded entry.
    /// </summary>
    private static CommanderCatalogEntry DisplayEntry(AppConfiguration configuration, CommanderCatalogEntry entry) =>
        entry with { Name = configuration.CommanderCatalogOverrides?.GetValueOrDefault(entry.Id)?.Name ?? entry.Name };

    public static CommanderCatalogEntry? ResolveEntry(AppConfiguration configuration, string? name, string? id)
    {
        IReadOnlyList<CommanderCatalogEntry> entries = GetEntries(configuration);
        id = ById(id)?.Id ?? id;
        // Only non-legacy display entries are searched here, so a legacy or unknown ID falls
        // through to the next check.
        CommanderCatalogEntry? exact = entries.FirstOrDefault(entry => entry.Id == id);
        if (exact is not null) return exact;
        // An explicit persisted game identity is authoritative; it must not be
        // reinterpreted by an old display name or by battle telemetry.
        if (!string.IsNullOrEmpty(id)) return null;
        // Without an ID, the trimmed name is compared case-insensitively against display names, so
        // "  boudica " matches "Boudica". If two entries share a display name, the result is null.
        CommanderCatalogEntry[] named = entries.Where(entry => entry.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (named.Length == 1) return named[0];
        if (named.Length > 1 || string.IsNullOrWhiteSpace(name)) return null;
        // As a last resort, CommanderIdentity maps the name to a battle identifier and maps each
        // entry the same way using its ID. An entry is returned only if exactly one shares the
        // name's identifier.
        int? battleId = CommanderIdentity.Resolve(name, null, configuration);
        if (battleId is null) return null;
        CommanderCatalogEntry[] matches = entries.Where(entry => CommanderIdentity.Resolve(entry.Name, entry.Id, configuration) == battleId).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    public static event Action<AppConfiguration>? CatalogChanged;

    /// <summary>Adjust an original game commander.</summary>
    public static CommanderCatalogEntry SaveEntry(AppConfiguration configuration, string? id, string name, string rarity)
    {
        // Trimming comes before the emptiness check, so an all-space name is rejected. The rarity
        // must exactly match one of the four listed strings, including case.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Enter a commander name.");
        if (rarity is not ("Advanced" or "Elite" or "Epic" or "Legendary")) throw new ArgumentException("Choose a valid rarity.");
        configuration.CustomCommanders ??= [];
        configuration.CommanderCatalogOverrides ??= new(StringComparer.Ordinal);
        id = ById(id)?.Id ?? id;
        // Find throws ArgumentException when no catalog entry has this ID, so SaveEntry only
        // renames existing commanders. The result carries the current display name, which the loop
        // below compares against.
        CommanderCatalogEntry original = Find(configuration, id ?? "");
        CommanderCatalogEntry updated = original with { Name = name };
        // Keyed by the entry's ID, the new override replaces any earlier one.
        configuration.CommanderCatalogOverrides[original.Id] = updated;
        if (original is not null)
        {
            foreach (AccountSettings account in configuration.Accounts)
                foreach (MarchEntry entry in MarchVisibilityService.Entries(account))
                {
                    // A pairing slot is renamed only when its catalog ID matches and its name
                    // still equals the previous display name. A slot whose name the user changed
                    // locally keeps that name.
                    if (entry.Pairing.PrimaryCatalogId == id && entry.Pairing.PrimaryCommander == original.Name) entry.Pairing.PrimaryCommander = name;
                    if (entry.Pairing.SecondaryCatalogId == id && entry.Pairing.SecondaryCommander == original.Name) entry.Pairing.SecondaryCommander = name;
                }
        }
        CatalogChanged?.Invoke(configuration);
        return updated;
    }

    /// <summary>
    /// Returns only the embedded portrait, not portraits stored in the configuration; the
    /// configuration is used just to resolve the entry. Returns null when the entry has no
    /// ImagePath.
    /// </summary>
    public static byte[] GetPortrait(AppConfiguration configuration, string id)
    {
        CommanderCatalogEntry entry = Find(configuration, id);
        id = entry.Id;
        if (entry.ImagePath is null) return null!;
        // The extension is forced to .png and slashes become dots to form the resource name. For
        // example, "portraits/a.jpg" becomes the prefix followed by "portraits.a.png".
        string resourcePath = Path.ChangeExtension(entry.ImagePath, ".png");
        using Stream stream = typeof(CommanderCatalog).Assembly.GetManifestResourceStream(ResourcePrefix + resourcePath.Replace('/', '.')) ?? throw new InvalidOperationException("Missing portrait for " + entry.Name + ".");
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    public static void SetPortrait(AppConfiguration configuration, string id, byte[] png)
    {
        Find(configuration, id);
        using (var stream = new MemoryStream(png, false))
        {
            // OnLoad makes the decoder read the whole image before the stream is disposed. Bytes
            // that are not PNG throw here, so nothing gets stored.
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) throw new ArgumentException("The portrait must contain a PNG image.", nameof(png));
        }
        configuration.CommanderPortraitsPngBase64 ??= new(StringComparer.Ordinal);
        // Stored as Base64 under the caller's id, replacing any earlier image. Any hide marker for
        // the id is then cleared so the new image can show.
        configuration.CommanderPortraitsPngBase64[id] = Convert.ToBase64String(png);
        configuration.HiddenCommanderPortraits?.Remove(id);
        PortraitChanged?.Invoke(id);
    }

    public static event Action<string>? PortraitChanged;

    public static void RemovePortrait(AppConfiguration configuration, string id)
    {
        Find(configuration, id);
        configuration.CommanderPortraitsPngBase64?.Remove(id);
        configuration.HiddenCommanderPortraits ??= new(StringComparer.Ordinal);
        // Hiding drops any custom image and records the ID. RestorePortrait, by contrast, clears
        // both records so the embedded portrait returns.
        configuration.HiddenCommanderPortraits.Add(id);
        PortraitChanged?.Invoke(id);
    }

    public static void RestorePortrait(AppConfiguration configuration, string id)
    {
        Find(configuration, id);
        configuration.CommanderPortraitsPngBase64?.Remove(id);
        configuration.HiddenCommanderPortraits?.Remove(id);
        PortraitChanged?.Invoke(id);
    }
    /// <summary>
    /// With no configuration, the name comes from the embedded list; with one, the overridden
    /// display name is used. The caller's id is stored as given, and a new AppConfiguration is
    /// passed to Attach when none was supplied.
    /// </summary>
    public static void ApplyName(CommanderPairing pairing, bool primary, string id, AppConfiguration? configuration = null)
    {
        CommanderCatalogEntry entry = configuration is null ? Find(id) : Find(configuration, id);
        if (primary)
        {
            pairing.PrimaryCommander = entry.Name;
            pairing.PrimaryCatalogId = id;
        }
        else
        {
            pairing.SecondaryCommander = entry.Name;
            pairing.SecondaryCatalogId = id;
        }
        CommanderSkillCatalog.Attach(pairing, configuration ?? new());
    }

    private static CommanderCatalogEntry Find(string id) => ById(id) ?? throw new ArgumentException("Unknown commander catalog ID.", nameof(id));

    /// <summary>
    /// Looks first among non-legacy display entries, then falls back to the embedded list so legacy
    /// IDs still resolve. Overrides apply in both cases.
    /// </summary>
    private static CommanderCatalogEntry Find(AppConfiguration configuration, string id) =>
        GetEntries(configuration).FirstOrDefault(entry => entry.Id == id) ?? DisplayEntry(configuration, ById(id) ?? throw new ArgumentException("Unknown commander catalog ID.", nameof(id)));

    /// <summary>
    /// Matches the resource's top-level JSON shape; only Entries is used.
    /// </summary>
    private sealed record Document(string SourceUrl, string ImportedOn, List<CommanderCatalogEntry> Entries);
}
