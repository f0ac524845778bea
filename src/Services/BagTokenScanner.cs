/*
 * Recognizes VIP, gem and AP token tiles in bag screenshots and totals them into editable rows.
 * Scan skips byte-identical files, keeps gold tiles whose size repeats at least three times in one
 * row, and fingerprints each as a 12×10 RGB grid. It classifies each tile by the nearest template
 * and reads its value and count through one shared Tesseract engine. Each screenshot becomes one
 * list of observations. Merge then folds those lists into rows, so a stack seen in overlapping
 * screenshots is counted once.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Linq;
using System.Drawing.Imaging;
using System.Globalization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>One cropped token seen in one screenshot. Visual identity matters because one screenshot can contain two same-valued tiles.</summary>
public sealed record BagTokenObservation(string Kind, int Value, long? Count, string Source, string Image, byte[] Signature);
/// <summary>
/// One merged token stack; Count is text and is left empty when no count was read or when reads
/// disagreed.
/// </summary>
public sealed class BagTokenScanRow
{
    public bool Include { get; set; } = true;
    public int Value { get; set; }
    public string Kind { get; set; } = "VIP";
    public string Count { get; set; } = "";
    public string Source { get; set; } = "";
    public string Image { get; set; } = "";
    public byte[] Signature { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Every distinct count read for this stack across merged screenshots, in first-seen order.
    /// </summary>
    public List<long> ReadCounts { get; set; } = new();
    public HashSet<long> AcceptedCounts { get; } = new();
    public string Note { get; set; } = "";
}

/// <summary>Recognizes VIP, gem and AP token badges from bag screenshots and merges overlaps.</summary>
public static class BagTokenScanner
{
    /// <summary>
    /// Samples only the central part of the tile, x from 25.5% to 76.5% and y from 27.3% to 67.3%,
    /// so 120 points of 3 bytes give 360 bytes; e.g. a 120-pixel-wide tile samples column 0 at x
    /// offset (int)(120 × 0.27625) = 33.
    /// </summary>
    static byte[] Signature(Bitmap bitmap, Rectangle tile)
    {
        // Card animation can scale the same badge by several pixels. Size-independent relative
        // sampling keeps one authoritative fingerprint while continuing to distinguish the
        // visually different VIP and gem badges.
        var bytes = new byte[360];
        var next = 0;
        for (var row = 0; row < 10; row++)
        for (var column = 0; column < 12; column++)
        {
            var x = tile.X + (int)(tile.Width * (0.255 + (column + 0.5) * 0.51 / 12));
            var y = tile.Y + (int)(tile.Height * (0.273 + (row + 0.5) * 0.40 / 10));
            var pixel = bitmap.GetPixel(x, y);
            bytes[next++] = pixel.R; bytes[next++] = pixel.G; bytes[next++] = pixel.B;
        }
        return bytes;
    }

    /// <summary>
    /// Samples the whole embedded image at the centers of a 12×10 grid with no inset, producing the
    /// same 360-byte RGB layout as Signature so the two compare byte by byte.
    /// </summary>
    static byte[] Template(string name)
    {
        using var stream = typeof(BagTokenScanner).Assembly.GetManifestResourceStream("RokAccountNotes.BagTokens." + name + ".png")!;
        using var tile = new Bitmap(stream);
        var bytes = new byte[360]; var next = 0;
        for (var row = 0; row < 10; row++)
        for (var column = 0; column < 12; column++)
        {
            var pixel = tile.GetPixel((int)((column + 0.5) * tile.Width / 12), (int)((row + 0.5) * tile.Height / 10));
            bytes[next++] = pixel.R; bytes[next++] = pixel.G; bytes[next++] = pixel.B;
        }
        return bytes;
    }
    /// <summary>
    /// Mean absolute byte difference, 0 to 255; mismatched or empty arrays score 255, so they never
    /// win a nearest match; e.g. bytes differing by 36 on half the positions give 18.
    /// </summary>
    static double Distance(byte[] a, byte[] b) => a.Length == b.Length && a.Length > 0
        ? a.Zip(b, (x, y) => Math.Abs(x - y)).Average()
        : 255;

    /// <summary>
    /// Within one screen, each observation claims the closest unclaimed row of the same kind and
    /// value, or starts a new row. Two same-valued stacks in one screenshot therefore stay apart,
    /// while matching stacks in later screenshots merge into them.
    /// </summary>
    public static List<BagTokenScanRow> Merge(IEnumerable<IReadOnlyList<BagTokenObservation>> screens)
    {
        var rows = new List<BagTokenScanRow>();
        foreach (var screen in screens)
        {
            // Reset per screen: rows are claimable again by the next screenshot.
            var used = new HashSet<BagTokenScanRow>();
            foreach (var item in screen)
            {
                var row = rows.Where(r => !used.Contains(r) && r.Kind == item.Kind && r.Value == item.Value)
                    .OrderBy(r => Distance(r.Signature, item.Signature)).FirstOrDefault();
                // An unread count leaves Count empty and asks the user for the quantity.
                if (row is null) rows.Add(row = new BagTokenScanRow { Kind = item.Kind, Value = item.Value,
                    Count = item.Count?.ToString(CultureInfo.InvariantCulture) ?? "", Source = item.Source,
                    Image = item.Image, Signature = item.Signature, Note = item.Count is null ? "Enter quantity" : "" });
                else
                {
                    row.Source += "; " + item.Source;
                    // Compares invariant-culture text; e.g. an earlier 12 and a new read of 15
                    // clear Count and record the note "Counts 12 / 15: review overlap, or add a
                    // distinct stack".
                    if (row.Count != item.Count?.ToString(CultureInfo.InvariantCulture))
                    {
                        var first = string.IsNullOrEmpty(row.Count) ? "unreadable" : row.Count;
                        row.Count = "";
                        row.Note = $"Counts {first} / {item.Count?.ToString(CultureInfo.InvariantCulture) ?? "unreadable"}: review overlap, or add a distinct stack";
                    }
                    else row.Note = "Overlap counted once";
                    // The merge still happens, but a mean pixel difference above 18 adds a warning
                    // that the tiles may be different stacks.
                    if (Distance(row.Signature, item.Signature) > 18)
                        row.Note += " · Verify same stack; add a separate row if different";
                }
                if (item.Count is { } count && !row.ReadCounts.Contains(count)) row.ReadCounts.Add(count);
                used.Add(row);
            }
        }
        return rows;
    }

    /// <summary>Reads constant badge rows independently so barbarian/ice cards cannot shift the whole grid.</summary>
    public static List<BagTokenScanRow> Scan(IEnumerable<string> paths)
    {
        // Holds SHA-256 hashes of file contents, so the same image under another name is scanned
        // only once.
        var seenImages = new HashSet<string>();
        var screens = new List<IReadOnlyList<BagTokenObservation>>();
        var tessdata = RokStatisticsScreenshotService.EnsureOcrRuntime();
        Tesseract.TesseractEnviornment.CustomSearchPath = tessdata;
        // One engine serves every value and quantity read and is disposed after all files.
        using var engine = new Tesseract.TesseractEngine(Path.Combine(tessdata, "tessdata"), "eng", Tesseract.EngineMode.LstmOnly);
        engine.SetVariable("tessedit_char_whitelist", "0123456789,.");
        // apTemplate is loaded from the vip resource, and its distance, kept as distance, decides
        // VIP; AP instead uses the list of signatures loaded below.
        var apTemplate = Template("vip");
        var gemTemplate = Template("gems");
        using var apStream = typeof(BagTokenScanner).Assembly.GetManifestResourceStream("RokAccountNotes.BagTokens.ap-signatures.json")!;
        var apSignatures = JsonSerializer.Deserialize<byte[][]>(apStream)!;
        foreach (var path in paths)
        {
            if (!seenImages.Add(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))))) continue;
            using var loaded = new Bitmap(path);
            var cards = ResourceChestScreenshotScanner.FindTiles(loaded, gold: true, minimumSize: 60, closeGaps: false);
            var locatedBadges = new List<BagTokenObservation>();
            // Reading order, top then left, decides which tile claims the closest row first in
            // Merge.
            foreach (var tile in cards.OrderBy(t => t.Top).ThenBy(t => t.Left))
            {
                // Only tiles whose size repeats at least three times in the same row are tokens.
                if (cards.Count(t => Math.Abs(t.Width - tile.Width) < 10 && Math.Abs(t.Height - tile.Height) < 10 && Math.Abs(t.Top - tile.Top) < 10) < 3) continue;
                var sig = Signature(loaded, tile);
                var distance = Distance(sig, apTemplate);
                var gemDistance = Distance(sig, gemTemplate);
                var apDistance = apSignatures.Min(t => Distance(sig, t));
                // A tile farther than 35 from every template is not treated as a token.
                if (Math.Min(apDistance, Math.Min(distance, gemDistance)) > 35) continue;
                // AP needs a strictly lower distance than both other templates, and a tie between
                // VIP and gems yields Gems; e.g. AP 20, VIP 12, gems 15 gives VIP.
                var kind = apDistance < Math.Min(distance, gemDistance) ? "AP" : distance < gemDistance ? "VIP" : "Gems";
                // Reads dark digits on the top plaque, 4.5% to 28.5% of the tile height, across
                // 80% of its width.
                var parsedValue = ReadNumber(loaded, engine, new Rectangle(tile.X + tile.Width / 10, tile.Y + (int)(tile.Height * .045), (int)(tile.Width * .8), (int)(tile.Height * .24)), white: false);
                // Retry with a narrower crop further right when the full plaque is unreadable.
                parsedValue ??= ReadNumber(loaded, engine, new Rectangle(tile.X + (int)(tile.Width * .30), tile.Y + (int)(tile.Height * .045), (int)(tile.Width * .61), (int)(tile.Height * .24)), white: false);
                // Unread values and values outside 1 to 1,000,000 become 0, so value is never null
                // after this point.
                var value = parsedValue is >= 1 and <= 1_000_000 ? parsedValue : 0;
                if (kind == "AP" && !BagTokenSnapshot.IsApValue((int)value!)) value = 0;
                long? count = null;
                // A quantity the scanner rejects with InvalidDataException leaves count null,
                // which Merge marks as "Enter quantity".
                try { count = ResourceChestScreenshotScanner.ReadQuantity(loaded, engine, new Rectangle(tile.X + tile.Width / 15, tile.Y + (int)(tile.Height * .67), (int)(tile.Width * .88), (int)(tile.Height * .29)), conservative: true); } catch (InvalidDataException) { }
                var crop = loaded.Clone(tile, PixelFormat.Format24bppRgb);
                using var crop2 = crop; byte[]? png;
                // The PNG crop is stored as base64 in Image.
                using (var buffer = new MemoryStream()) { crop.Save(buffer, ImageFormat.Png); png = buffer.ToArray(); }
                locatedBadges.Add(new(kind, (int)value!, count, Path.GetFileName(path), Convert.ToBase64String(png), sig));
                if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine($"{tile} {kind} {value} x {count}; match {distance:0}/{gemDistance:0}/{apDistance:0}");
            }
            // One screenshot without tokens aborts the whole scan, and earlier screenshots return
            // nothing.
            if (locatedBadges.Count == 0) throw new InvalidDataException("No complete VIP, gem or AP tokens recognized in " + Path.GetFileName(path) + ". Show the bag grid with token values and counts fully visible.");
            screens.Add(locatedBadges);
        }
        return Merge(screens);
    }
    /// <summary>
    /// Binarizes the crop at three thresholds, enlarges it 4× and OCRs a single line. It returns
    /// only a value that at least two passes agree on; e.g. reads 500, 500, 5000 give 500, while
    /// 500, 50 and no read give null.
    /// </summary>
    static long? ReadNumber(Bitmap bitmap, Tesseract.TesseractEngine engine, Rectangle crop, bool white)
    {
        var values = new List<long>();
        foreach (var threshold in new[] { 150, 190, 220 })
        {
            using var enlarged = new Bitmap(crop.Width * 4, crop.Height * 4);
            for (var y = 0; y < crop.Height; y++)
            for (var x = 0; x < crop.Width; x++)
            {
                var pixel = bitmap.GetPixel(crop.X + x, crop.Y + y);
                // With white false, foreground means all channels are below 255 − threshold: under
                // 105 at 150, and under 35 at 220.
                var foreground = white ? pixel.R > threshold && pixel.G > threshold && pixel.B > threshold : pixel.R < 255 - threshold && pixel.G < 255 - threshold && pixel.B < 255 - threshold;
                var value = foreground ? Color.Black : Color.White;
                for (var yy = 0; yy < 4; yy++)
                for (var xx = 0; xx < 4; xx++) enlarged.SetPixel(x * 4 + xx, y * 4 + yy, value);
            }
            using var buffer = new MemoryStream();
            enlarged.Save(buffer, ImageFormat.Png);
            using var pix = Tesseract.Pix.LoadFromMemory(buffer.ToArray());
            using var page = engine.Process(pix, Tesseract.PageSegMode.SingleLine);
            // Strips commas, periods and whitespace, so "1,500" parses as 1500; parses outside 0
            // to 1,000,000,000 are ignored.
            if (long.TryParse(Regex.Replace(page.GetText(), "[,.\\s]", ""), out var parsed) && parsed is >= 0 and <= 1_000_000_000) values.Add(parsed);
        }
        var repeated = values.GroupBy(n => n).OrderByDescending(g => g.Count()).FirstOrDefault();
        return repeated is null || repeated.Count() < 2 ? null : repeated.Key;
    }
}
