/*
 * Resolves pack URIs for armament, formation and inscription artwork by looking names up in an
 * embedded JSON catalog, and maps inscription types to colors. The catalog is parsed lazily on
 * first use and then kept for the process. Names are matched case-insensitively after trimming and
 * removing " Formation". Each image candidate is checked against the application's resources,
 * falling back to a generic formation-pattern image, or null when that is absent too.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace RokAccountNotes.Services;

public static class ArmamentArtwork
{
    private static readonly Lazy<JsonDocument> Catalog = new(() => JsonDocument.Parse(typeof(ArmamentArtwork).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")));

        /// <summary>
        /// Null becomes empty, so a catalog name with " Formation" matches the same name without
        /// it.
        /// </summary>
        private static string Normalize(string value) => (value ?? "").Trim().Replace(" Formation", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With no match this returns default(JsonElement), whose ValueKind is Undefined, which is why
    /// callers test for Object.
    /// </summary>
    private static JsonElement Find(string section, string name) => Catalog.Value.RootElement.GetProperty(section).EnumerateArray()
            .FirstOrDefault(item => item.TryGetProperty("NameText", out JsonElement itemName) && string.Equals(Normalize(itemName.GetString()), Normalize(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the URI only if its resource stream opens; a missing image yields null instead of a
    /// broken URI.
    /// </summary>
    private static string Resource(string icon)
    {
        if (string.IsNullOrEmpty(icon)) return null;
        string resource = "pack://application:,,,/ROK Notes;component/Resources/ArmamentImages/" + icon + ".png";
        try { using var stream = Application.GetResourceStream(new Uri(resource))?.Stream; return stream is null ? null : resource; }
        catch (IOException) { return null; }
    }

    public static string Slot(string key, string name)
    {
        JsonElement element = Find("Armaments", name);
        string resource = element.ValueKind == JsonValueKind.Object ? Resource(element.GetProperty("Icon").GetString()) : null;
        // Fallback pattern number by slot key: scroll 1, flag 2, instrument 4, any other key 3.
        return resource ?? Resource("img_FormationSettingPattern_" + (key == "scroll" ? "1" : key == "flag" ? "2" : key == "instrument" ? "4" : "3"));
    }

    public static string Formation(string name)
    {
        JsonElement element = Find("Formations", name);
        // Interface_Ui is tried before Small_Icon; the first that resolves wins, otherwise pattern
        // 0 is used.
        if (element.ValueKind == JsonValueKind.Object)
            foreach (string property in new[] { "Interface_Ui", "Small_Icon" })
                if (element.TryGetProperty(property, out JsonElement icon) && Resource(icon.GetString()) is string resource) return resource;
        return Resource("img_FormationSettingPattern_0");
    }

    public static string InscriptionColor(string name)
    {
        JsonElement element = Find("Inscriptions", name);
        // Types 1 and 2 get their own colors; any other type, or a name not in the catalog, gets
        // #E4E4E4.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty("Type", out JsonElement type)
            ? type.GetInt32() == 1 ? "#F9CF70" : type.GetInt32() == 2 ? "#BAC7FF" : "#E4E4E4"
            : "#E4E4E4";
    }
}
