/*
 * Turns commander pairings into tooltip text. Format trims both commander names, drops blank ones
 * and joins the rest as "March n: A + B", returning null when none is left. FormatGroup applies
 * Format to a sequence and relabels each line.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class PairingTooltipFormatter
{
    public static string? Format(CommanderPairing? pairing, int marchNumber)
    {
        if (pairing is null)
        {
            return null;
        }

        var primary = FormatCommander(pairing.PrimaryCommander);
        var secondary = FormatCommander(pairing.SecondaryCommander);
        var commanders = new[] { primary, secondary }
            .Where(value => value is not null)
            .ToArray();

        return commanders.Length == 0
            ? null
            : $"March {marchNumber}: {string.Join(" + ", commanders)}";
    }

    public static string? FormatGroup(
        IEnumerable<CommanderPairing> pairings,
        string label)
    {
        // Numbering follows position, so skipped entries leave gaps: pairings A+B, blank, C with
        // label Rally give lines Rally 1 and Rally 3.
        var values = pairings
            .Select((pairing, index) => Format(pairing, index + 1))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Replace("March ", $"{label} "));
        var text = string.Join(Environment.NewLine, values);

        // An empty group yields null, the same as Format gives for an empty pairing.
        return text.Length == 0 ? null : text;
    }

    public static bool IsConfigured(CommanderPairing? pairing)
        => pairing is not null &&
           (!string.IsNullOrWhiteSpace(pairing.PrimaryCommander) ||
            !string.IsNullOrWhiteSpace(pairing.SecondaryCommander));

    private static string? FormatCommander(string? name)
    {
        name = name?.Trim();

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }
}
