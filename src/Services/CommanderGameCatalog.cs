/*
 * Loads the embedded game commander data once into an id-keyed dictionary, serves lookups and
 * embedded image bytes from it, and resolves names or catalog ids to those game ids, returning an
 * id only when the game data holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class CommanderGameCatalog
{
    /// <summary>
    /// Built on first access; a missing resource or a null document throws InvalidDataException,
    /// and a duplicate CommanderId makes ToDictionary throw.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, GameCommander>> Data = new(() =>
    {
        using var stream = typeof(CommanderGameCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.CommanderCatalog.game-data.json")
                           ?? throw new InvalidDataException("Game commander catalog is missing.");
        return (JsonSerializer.Deserialize<Document>(stream) ?? throw new InvalidDataException("Invalid game commander catalog."))
               .Commanders.ToDictionary(c => c.CommanderId);
    });

    public static IReadOnlyCollection<GameCommander> Entries => Data.Value.Values.ToArray();
    /// <summary>
    /// Null and unknown ids both give null.
    /// </summary>
    public static GameCommander? Get(int? id) => id is { } value ? Data.Value.GetValueOrDefault(value) : null;

    public static byte[]? Image(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Slashes become dots to match manifest resource names, so "icons/a.png" looks up
        // "RokAccountNotes.CommanderCatalog.icons.a.png".
        using var stream = typeof(CommanderGameCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.CommanderCatalog." + path.Replace('/', '.'));
        if (stream is null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Null for an unknown commander, an empty slot or a missing icon path.
    /// </summary>
    public static byte[]? SkillImage(int? commander, int slot)
        => Image(Get(commander)?.Skills.FirstOrDefault(s => s.Slot == slot)?.IconPath);

    private sealed record Document(List<GameCommander> Commanders);
}

public static class CommanderIdentity
{
    /// <summary>
    /// Strips accents and non-alphanumerics and lowercases, so "Zhuge-Liang" becomes "zhugeliang".
    /// </summary>
    private static string Normalize(string value) => new(value.Normalize(System.Text.NormalizationForm.FormD)
        .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
        .Select(char.ToLowerInvariant).ToArray());

    public static int? Resolve(string? name, string? catalogId, AppConfiguration? configuration = null)
    {
        // A non-blank catalog id decides alone, and the name is ignored.
        if (!string.IsNullOrWhiteSpace(catalogId)) return CommanderCatalog.ById(catalogId)?.SkillCommanderId is { } id && CommanderGameCatalog.Get(id) is not null ? id : null;
        var key = Normalize(name ?? "");
        if (key.Length == 0) return null;
        // Several app entries with one normalized name are ambiguous; a single match recurses
        // through its catalog id.
        var entries = (configuration is null ? CommanderCatalog.Entries : CommanderCatalog.GetEntries(configuration)).Where(e => Normalize(e.Name) == key).ToArray();
        if (entries.Length > 1) return null;
        if (entries.Length == 1) return Resolve(entries[0].Name, entries[0].Id, configuration);
        // Short forms are expanded before searching game data, e.g. "lc" to "liuche".
        key = key switch { "scippy" => "scipioafricanusprime", "lc" => "liuche", "ww" => "williamwallace", "zuge" => "zhugeliang", "arthur" => "arthurpendragon", "ivan" => "ivaniv", "qsh" => "qinshihuang", "ysg" => "yiseonggye", _ => key };
        // Matches original or German names; zero or several distinct ids give null.
        var ids = CommanderGameCatalog.Entries.Where(e => Normalize(e.OriginalName) == key || (e.GermanName is { } german && Normalize(german) == key)).Select(e => e.CommanderId).Distinct().ToArray();
        return ids.Length == 1 ? ids[0] : null;
    }

    public static bool IsPeacekeeping(double commanderId)
    {
        // Rejects non-positive, out-of-range and fractional values such as 12.5; NaN fails because
        // it never equals its own truncation.
        if (commanderId is <= 0 or > int.MaxValue || commanderId != Math.Truncate(commanderId)) return false;
        var id = (int)commanderId;
        return CommanderGameCatalog.Get(id) is not null && TalentCatalog.CommanderTrees(id).Contains(8);
    }
}
