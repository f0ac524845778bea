using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Finds the commanders whose cards chest screenshots show.</summary>
public static class CommanderFragmentCatalog
{
    /// <summary>Image paths of the catalog commanders.</summary>
    public static IReadOnlyList<string> CatalogImagePaths(AppConfiguration configuration) =>
        CommanderCatalog.GetEntries(configuration).Select(entry => entry.ImagePath).ToArray();

    /// <summary>
    /// Game names of the catalog commanders with one of the given images whose name appears in any
    /// of the texts, ignoring case. Each commander is listed once, in catalog order.
    /// </summary>
    public static List<string> ResolveIrladChestCards(IReadOnlyList<IReadOnlyList<string>> texts, IReadOnlyList<string> imagePaths)
    {
        var text = string.Join('\n', texts.SelectMany(item => item));
        return CommanderCatalog.Entries
            .Where(entry => imagePaths.Contains(entry.ImagePath) && text.Contains(entry.Name, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Name)
            .Distinct()
            .ToList();
    }
}
