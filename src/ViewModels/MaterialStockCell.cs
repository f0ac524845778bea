/*
 * Records for material stock cells, rows and resource chest entries that a view binds to. A chest
 * entry turns its definition into a header total, icon path, label, background color and tooltip.
 * Edited count text is normalized and parsed, then passed to the supplied SaveCount callback only
 * if it differs from the current count. A small base class raises property change notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed record MaterialStockCell(string Icon, string Color, string Count, string BookingKey);
public sealed record MaterialStockRow(string Name, IReadOnlyList<MaterialStockCell> Cells);
public sealed record AccountResourceChest(ResourceChestDefinition Definition, long? Count)
{
    public static string Header(IEnumerable<AccountResourceChest> chests)
    {
        var known = chests.Where(c => c.Count is not null).ToArray();
        // Chests with unknown counts are skipped; the total is count times maximum resource value,
        // in billions, e.g. 2 chests at 500,000,000 give "1 B", and no known counts give a dash.
        return "Resource Chests · " + (known.Length == 0 ? "—" : (known.Sum(c => c.Count!.Value * c.Definition.MaximumResourceValue) / 1_000_000_000m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " B");
    }

    public string BookingKey => $"{Definition.Name} (unopened)";
    public string Icon => $"pack://application:,,,/ROK Notes;component/Resources/ResourceChests/{Definition.Key}.png";
    /// <summary>
    /// Unlisted keys use the formula, e.g. key -13 gives "Pick One · Lvl 3".
    /// </summary>
    public string Label => Definition.Key switch { -1 => "Pack A · Lvl 1", -2 => "Pack B · Lvl 1", 7005 => "Pack C · Lvl 1", 7006 => "Pack · Lvl 2", _ => $"Pick One · Lvl {(-Definition.Key) - 10}" };
    public Action<long>? SaveCount { get; init; }
    public string CountText
    {
        get => Count is null ? "" : ResourceCounter.Exact(Count.Value);
        set
        {
            // Commas, dots and spaces are stripped first, so "1,200" and "1.200" both become 1200;
            // NumberStyles.None then rejects signs and other characters.
            var text = (value ?? "").Trim().Replace(",", "").Replace(".", "").Replace(" ", "");
            if (!long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                throw new ArgumentException("Enter a whole non-negative chest count.");
            // A null current count always differs from the parsed value, so the first entry is
            // saved.
            if (parsed != Count)
                SaveCount?.Invoke(parsed);
        }
    }
    public string QualityBackground => Definition.Key switch
    {
        -1 or -2 or 7005 => "#FF686C72",
        -11 or -12 or 7006 => "#FF237D38",
        -13 or -14 => "#FF1573A6",
        _ => "#FF8432A0"
    };
    public string Tooltip => Definition.Name + "\n" + Definition.Contents + "\nEnter the current unopened chest count below. Later tracked rewards are added automatically.";
}

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
