/*
 * Merges OCR-scanned buff modules into an account's economic and military module lists, then
 * reorders both lists and returns counts of what changed. Apply matches each candidate to an
 * existing module by key, ignoring case, and creates the module if none matches. Sort ranks
 * modules by the scanner's known names after normalising them with Key. Format and
 * FormatManualValue render numbers as signed invariant-culture text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Applies scanned values to an account's buff setup.</summary>
public static partial class BuffImportService
{
    public static BuffImportSummary Apply(AccountSettings account, IEnumerable<ScannedBuffModule> scanned, DateTimeOffset importedAtUtc)
    {
        // Creates the setup when it is null so the lists below can be read.
        account.Buffs ??= new BuffSetup();
        int updated = 0, headlines = 0, rejected = 0;
        foreach (var candidate in scanned)
        {
            var list = candidate.Category == BuffCategory.Economic ? account.Buffs.Economic : account.Buffs.Military;
            var module = list.FirstOrDefault(m => string.Equals(m.Key, candidate.Key, StringComparison.OrdinalIgnoreCase));
            if (!candidate.IsValidated)
            {
                rejected++;
                // Unvalidated candidates never overwrite values; they only add an empty
                // placeholder, counted as a headline, when no module with that key exists yet.
                if (module == null) { list.Add(new BuffModule { Key = candidate.Key, Name = candidate.Name }); headlines++; }
                continue;
            }
            if (module == null) { module = new BuffModule { Key = candidate.Key, Name = candidate.Name }; list.Add(module); }
            module.Total = candidate.Total;
            // Prefers the civilization buff id and falls back to the civilization id.
            module.IncludedCivilizationBuffId = account.CivilizationBuffId ?? account.CivilizationId;
            module.Sources = candidate.Sources.Select(s => new BuffSourceValue { Name = s.Name, Value = s.Value }).ToList();
            module.LastImportUtc = importedAtUtc;
            updated++;
        }
        account.Buffs.Economic = Sort(account.Buffs.Economic, BuffCategory.Economic);
        account.Buffs.Military = Sort(account.Buffs.Military, BuffCategory.Military);
        // A run that only rejects candidates for existing modules leaves the timestamp unchanged.
        if (updated > 0 || headlines > 0) account.Buffs.LastImportUtc = importedAtUtc;
        return new BuffImportSummary(updated, headlines, rejected);
    }

    /// <summary>
    /// Example: " Troop Attack+ " is lowercased to "troop attack+", becomes "troop-attack-", then
    /// "troop-attack" after trimming.
    /// </summary>
    public static string Key(string value) => KeyRegex().Replace((value ?? "").Trim().ToLowerInvariant(), "-").Trim('-');

    /// <summary>Orders modules in the known RoK popup order, with unknown modules last by name.</summary>
    private static List<BuffModule> Sort(IEnumerable<BuffModule> modules, BuffCategory category)
    {
        // ToDictionary throws if two known names normalise to the same key.
        var order = BuffScreenshotScanner.KnownModuleNames(category)
            .Select((name, index) => (Key: Key(name), index))
            .ToDictionary(item => item.Key, item => item.index, StringComparer.OrdinalIgnoreCase);
        return modules.OrderBy(module => order.TryGetValue(module.Key, out var i) ? i : int.MaxValue)
            .ThenBy(module => module.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static string Format(decimal value, bool percent)
    {
        // 12 gives "+12", 2.456 gives "+2.46", and -3.5 gives "-3.5"; zero also gets a plus sign.
        var number = value.ToString(value == decimal.Truncate(value) ? "0" : "0.##", CultureInfo.InvariantCulture);
        return (value >= 0 ? "+" : "") + number + (percent ? "%" : "");
    }

    public static string FormatManualValue(string text)
    {
        var value = text.Trim();
        if (value.EndsWith('%')) value = value[..^1].TrimEnd();
        // Commas count as decimal points, so "1,5 %" becomes "+1.5%"; text that fails to parse is
        // returned unchanged.
        return !decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n)
            ? text : Format(n, true);
    }

    /// <summary>
    /// Key lowercases its input first, so uppercase letters survive this pattern.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex KeyRegex();
}
