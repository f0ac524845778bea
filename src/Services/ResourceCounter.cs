using System;
using System.Globalization;

namespace RokAccountNotes.Services;

/// <summary>
/// Ein Grundwert (<see cref="Main"/>) plus ein Rest (<see cref="Remainder"/>).
/// Ganze 100-Mio.-Sprünge des Unterschieds werden in den Grundwert übernommen.
/// </summary>
public sealed record ResourceCounter(decimal Main, decimal Remainder)
{
    public const decimal Step = 100_000_000m;

    public static ResourceCounter From(decimal baseline, decimal current)
    {
        var delta = current - baseline;
        // Truncate rounds toward zero, so negative differences carry too: baseline 500, current
        // 250,000,700 gives delta 250,000,200, carried 200,000,000, remainder 50,000,200. Main +
        // Remainder always equals current.
        var carried = decimal.Truncate(delta / 100_000_000m) * 100_000_000m; // ganze 100-Mio.-Sprünge
        return new ResourceCounter(baseline + carried, delta - carried);
    }

    /// <summary>Hauptteil kompakt in B, M oder K, darunter exakt mit Trennzeichen.</summary>
    public string MainText
    {
        get
        {
            // Bounds are checked from largest to smallest; negative Main values skip every branch
            // and fall through to Exact.
            if (Main >= 1_000_000_000m) return (Main / 1_000_000_000m).ToString("0.#########", CultureInfo.InvariantCulture) + " B";
            if (Main >= 1_000_000m)     return (Main / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture) + " M";
            if (Main >= 1_000m)         return (Main / 1_000m).ToString("0.###", CultureInfo.InvariantCulture) + " K";
            return Exact(Main);
        }
    }

    public string RemainderText => Compact(Remainder);

    /// <summary>Kompakte Zahldarstellung: ab einer Million in M bzw. ab einer Milliarde
    /// in B mit drei abgeschnittenen Nachkommastellen, darunter exakt.</summary>
    public static string Compact(decimal value)
    {
        var a = Math.Abs(value);
        var unit = a >= 1_000_000_000m ? 1_000_000_000m
             : a >= 1_000_000m         ? 1_000_000m
             : 1m;
        if (unit == 1m) return Exact(value);

        var suffix = unit == 1_000_000m ? " M" : " B";
        // Immer genau drei Nachkommastellen, abgeschnitten statt gerundet.
        var main = decimal.Truncate(value / unit * 1000m) / 1000m;
        // Uses a German decimal comma, while Exact uses US thousands commas, so both forms can
        // show a comma with different meanings.
        return main.ToString("0.000", CultureInfo.GetCultureInfo("de-DE")) + suffix;
    }

    public static string Exact(decimal value) => value.ToString("#,0.###", CultureInfo.GetCultureInfo("en-US"));
}

/// <summary>Eine Material-Zeile mit jeweils eigenem Wert für Truhe und Stadthalle.</summary>
public sealed record ResourceCounterRow(string Name, ResourceCounter Bag, ResourceCounter City)
{
    public string Icon => $"pack://application:,,,/ROK Notes;component/Resources/Dashboard/{Name.ToLowerInvariant()}.png";
    public string BagMain    => Bag?.MainText     ?? "—";
    public string BagCounter => Bag?.RemainderText ?? "0";
    public string CityMain    => City?.MainText     ?? "—";
    public string CityCounter => City?.RemainderText ?? "0";
    /// <summary>
    /// A missing counter shows "0" here, but Total shows "—" when either side is missing.
    /// </summary>
    public string BagCounterExact  => Bag?.Remainder  is { } r ? ResourceCounter.Exact(r)  : ResourceCounter.Exact(0);
    public string CityCounterExact => City?.Remainder is { } r ? ResourceCounter.Exact(r) : ResourceCounter.Exact(0);
    /// <summary>
    /// Sums both full amounts, so Total equals the bag's current value plus the city's current
    /// value.
    /// </summary>
    public string Total => Bag is null || City is null
        ? "—"
        : ResourceCounter.Exact(Bag.Main + Bag.Remainder + City.Main + City.Remainder);
}
