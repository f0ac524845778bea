/*
 * Lists stock tokens read from an embedded JSON resource. It can filter them by kind and by
 * whether they are speedups, sorted by value, and each token gets a short display label.
 */
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed record StockToken(int Id, string Kind, bool Speedups, decimal Value, string Sprite, string Background)
{
    /// <summary>
    /// Speedup values are minutes: 30 gives "30m", 120 gives "2h", 2880 gives "2d". Other values
    /// use en-US grouping, so 1500000 gives "1,500,000".
    /// </summary>
    public string Label => Speedups
        ? Value < 60 ? $"{Value:0}m" : Value < 1440 ? $"{Value / 60:0}h" : $"{Value / 1440:0}d"
        : Value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
}

/// <summary>Stock token catalog loaded from an embedded resource.</summary>
public static class StockTokenCatalog
{
    /// <summary>
    /// Loaded once when the class is first used. A missing resource throws at that point.
    /// </summary>
    private static readonly StockToken[] Tokens = Load();
    private static StockToken[] Load()
    {
        using var stream = typeof(StockTokenCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.StockTokens") ?? throw new InvalidOperationException("Stock token catalog is missing.");
        return JsonSerializer.Deserialize<StockToken[]>(stream) ?? [];
    }
    public static IReadOnlyList<StockToken> For(string kind, bool speedups) => Tokens.Where(t => t.Kind == kind && t.Speedups == speedups).OrderBy(t => t.Value).ToArray();
}
