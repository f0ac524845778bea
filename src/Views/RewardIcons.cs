using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RokAccountNotes.Services;

namespace RokAccountNotes.Windows;

/// <summary>
/// Icon paths, relative to the Resources folder, for reward items and booked balances.
/// </summary>
public static class RewardIcons
{
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The label is the item size drawn over the icon, for example "50" for a 50 AP recovery,
    /// "15m" for a 15-minute speedup or "10K" for 10,000 food. Single units have no label. Rewards
    /// without a known icon give null.
    /// </summary>
    public static (string Path, string Label)? For(BarbarianReward reward)
    {
        var definition = BarbarianRewardCatalog.Describe(reward);
        var category = definition.Category;
        var units = definition.Units;
        if (category.StartsWith("Speedups – ", StringComparison.Ordinal))
            return ("Dashboard/speedup-" + category["Speedups – ".Length..].ToLowerInvariant() + ".png",
                units < 60 ? $"{units:0}m" : units < 1440 ? $"{units / 60:0.#}h" : $"{units / 1440:0.#}d");
        if (definition.Unit == "gray units")
        {
            // The gray-unit factor of the material gives its quality, e.g. 16 is blue (quality 2).
            var quality = Enumerable.Range(0, 5).First(q => MaterialUnits.GrayFactor(q) == units);
            return ($"MaterialStock/{Slug(category)}-{quality}.png", "");
        }
        string? path = category switch
        {
            "Food" or "Wood" or "Stone" or "Gold" => $"Dashboard/{category.ToLowerInvariant()}.png",
            "Gems" => "Dashboard/gems.png",
            "Crystals" => "Dashboard/crystals.png",
            "Healing potions" => "Dashboard/healing-potions.png",
            "Action point recovery" => "Dashboard/ap.png",
            "VIP points" => "BagTokens/vip.png",
            _ => null,
        };
        if (path is null) return null;
        return (path, units == 1 ? "" : units >= 1_000_000 ? $"{(units / 1_000_000).ToString("0.#", English)}M"
            : units >= 1000 ? $"{(units / 1000).ToString("0.#", English)}K" : units.ToString("0.##", English));
    }

    /// <summary>
    /// City and Bag balances share the resource icon, and material balances use the gray icon.
    /// Balances without an icon, such as Gold heads or unopened chests, give null.
    /// </summary>
    public static string? Balance(string name)
    {
        var key = name.StartsWith("City / ", StringComparison.Ordinal) ? name["City / ".Length..]
            : name.StartsWith("Bag / ", StringComparison.Ordinal) ? name["Bag / ".Length..] : name;
        if (key.StartsWith("Random material chests (", StringComparison.Ordinal)) return "MaterialStock/random.png";
        if (key.StartsWith("Choice material chests (", StringComparison.Ordinal)) return "MaterialStock/choice.png";
        if (key.EndsWith(" (min)", StringComparison.Ordinal)) return "Dashboard/speedup-" + key[..^" (min)".Length].ToLowerInvariant() + ".png";
        if (key.EndsWith(" (gray)", StringComparison.Ordinal)) return $"MaterialStock/{Slug(key[..^" (gray)".Length])}-0.png";
        return key switch
        {
            "Food" or "Wood" or "Stone" or "Gold" => $"Dashboard/{key.ToLowerInvariant()}.png",
            "Available gems" => "Dashboard/gems.png",
            "Gems" => "BagTokens/gems.png",
            "VIP points" => "BagTokens/vip.png",
            "Bottled AP" => "Dashboard/ap.png",
            _ => null,
        };
    }

    /// <summary>
    /// WPF keeps decoded pack images in its own cache, so repeated paths are not read again.
    /// </summary>
    public static ImageSource Image(string path) => new BitmapImage(new Uri("pack://application:,,,/ROK Notes;component/Resources/" + path));

    /// <summary>
    /// "Iron Ore" becomes "iron-ore", matching the MaterialStock file names.
    /// </summary>
    private static string Slug(string material) => material.ToLowerInvariant().Replace(' ', '-');
}
