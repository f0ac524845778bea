/*
 * Serves equipment catalog entries from an embedded JSON resource, loads sprite PNGs through
 * application pack URIs with a per-name cache, and formats stat objects as display text.
 */
using System.Text.Json;

namespace RokAccountNotes.Services;

/// <summary>Embedded equipment data and PNG sprites.</summary>
public static class EquipmentGameCatalog
{
    private static readonly Lazy<JsonDocument> Data = new(() =>
        JsonDocument.Parse(typeof(EquipmentGameCatalog).Assembly
            .GetManifestResourceStream("RokAccountNotes.EquipmentCatalog")!));

    public static JsonElement Document => Data.Value.RootElement;
    /// <summary>
    /// Building this array during static initialization forces the JSON parse as soon as the class
    /// is first used.
    /// </summary>
    public static IReadOnlyList<JsonElement> Entries { get; } = Document.GetProperty("Entries").EnumerateArray().ToArray();

    /// <summary>Cached, frozen sprite from the application resources.</summary>
    public static System.Windows.Media.Imaging.BitmapImage Image(string name)
    {
        if (Images.TryGetValue(name, out var image)) return image;
        image = new System.Windows.Media.Imaging.BitmapImage(new Uri(
            $"pack://application:,,,/ROK Notes;component/Resources/EquipmentCatalog/Images/{name}.png"));
        // Frozen bitmaps are immutable, so one cached instance can be shared.
        image.Freeze();
        Images[name] = image;
        return image;
    }

    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> Images = [];

    /// <summary>A non-null stat's label and display value, or an empty string.</summary>
    public static string Stat(JsonElement stat)
    {
        if (stat.ValueKind == JsonValueKind.Null) return "";
        // Percent values are scaled by 100 with up to three decimals, so 0.125 shows 12.5%. Other
        // values get grouped whole numbers.
        var value = stat.GetProperty("Value").GetDouble();
        return $"{stat.GetProperty("Label").GetString()}: "
            + (stat.GetProperty("Percent").GetBoolean() ? $"{value * 100:0.###}%" : $"{value:N0}");
    }
}
