/*
 * Reads resource chest types and owned counts from inventory screenshots with Tesseract OCR. Scan
 * handles a screenshot with one chest selected. It reads the right-hand detail panel to choose a
 * chest key, then takes the count from the "Owned" text or, failing that, from the number on the
 * cyan-highlighted tile. ScanOverview finds the gold-bordered grid, checks tile colors against a
 * fixed sequence, reads each tile's count and compares the selected chest with Scan on the same
 * file. FindTiles locates tiles for both paths, and ReadQuantity votes among several OCR passes
 * over one crop. Recognition failures surface as InvalidDataException with a hint for the user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static class ResourceChestScreenshotScanner
{
    /// <summary>
    /// Key identifies the chest type, Count is the owned quantity and FileName is the screenshot
    /// name without its directory.
    /// </summary>
    public sealed record ScanResult(int Key, long Count, string FileName);

    /// <summary>
    /// ScanSelected returns null only when no chest-name pattern matched. Its other failures throw
    /// from inside it.
    /// </summary>
    public static ScanResult Scan(string path) => ScanSelected(path)
        ?? throw new InvalidDataException("Resource chest name not recognized. Select a chest so its full name is visible on the right.");

    private static ScanResult? ScanSelected(string path)
    {
        using var bitmap = new Bitmap(path);
        // The OCR runtime folder is assigned as the search path before the engine is built, and
        // tessdata is loaded from that same folder.
        var toolsPath = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = toolsPath;
        using var engine = new TesseractEngine(Path.Combine(toolsPath, "tessdata"), "eng", EngineMode.LstmOnly);
        // The selected chest's name and owned count are shown in the detail panel on the right.
        var detailsX = Math.Max(0, (int)(bitmap.Width * 0.72));
        // The crop runs from 72% of the width to the right edge. For a 1920-pixel-wide image it
        // starts at x 1382 and is 538 wide.
        using var detailPanel = bitmap.Clone(new Rectangle(detailsX, 0, bitmap.Width - detailsX,
            bitmap.Height), PixelFormat.Format24bppRgb);
        // The panel is upscaled three times before OCR.
        using var detailZoom = new Bitmap(detailPanel, detailPanel.Width * 3, detailPanel.Height * 3);
        using var stream = new MemoryStream();
        // Pix loads from encoded bytes, so the bitmap is round-tripped through PNG in memory.
        detailZoom.Save(stream, ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(stream.ToArray());
        string text;
        // Sparse-text segmentation picks up scattered labels in the panel instead of assuming a
        // single text block.
        using (var page = engine.Process(pix, PageSegMode.SparseText))
            text = page.GetText();
        // Every run of non-alphanumeric characters becomes one space and the text is lowercased,
        // so "Level 3 Pick-One" becomes "level 3 pick one".
        var normal = Regex.Replace(text, @"[^a-zA-Z0-9]+", " ").ToLowerInvariant();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine(normal);
        // Patterns are tried in order, with pick-one first. "Level 4 pick one" gives -14. The
        // class lv[l1i] accepts l, 1 or i as the last letter, and \b stops "a", "b" or "c" from
        // matching the start of a longer word. No match yields 0, which makes the method return
        // null.
        var pick = Regex.Match(normal, @"level\s*([1-5])\s*pick\s*one");
        var key = pick.Success ? -10 - int.Parse(pick.Groups[1].Value)
            : Regex.IsMatch(normal, @"lv[l1i]\s*1\s*resource\s*pack\s*a\b") ? -1
            : Regex.IsMatch(normal, @"lv[l1i]\s*1\s*resource\s*pack\s*b\b") ? -2
            : Regex.IsMatch(normal, @"lv[l1i]\s*1\s*resource\s*pack\s*c\b") ? 7005
            : Regex.IsMatch(normal, @"lv[l1i]\s*2\s*resource\s*pack\b") ? 7006 : 0;
        if (key == 0) return null;
        // The owned count is matched on the raw text because normalization removes the colon.
        // Commas and periods are then stripped, so "1,234" parses as 1234.
        var ownedMatch = Regex.Match(text, @"\bOwned\s*:\s*([0-9][0-9,.]*)", RegexOptions.IgnoreCase);
        if (ownedMatch.Success && long.TryParse(ownedMatch.Groups[1].Value.Replace(",", "").Replace(".", ""), out var owned))
            return new ScanResult(key, owned, Path.GetFileName(path));
        // Without a readable Owned value, the count comes from the highlighted tile itself.
        var tile = FindSelectedTile(bitmap);
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine(tile);
        // The crop spans 10% to 90% of the tile's width and 64% to 88% of its height. A 120x120
        // tile at (300,200) gives a 96x28 box at (312,276).
        var crop = new Rectangle(tile.Left + tile.Width / 10, tile.Top + (int)(tile.Height * 0.64),
            (int)(tile.Width * 0.8), (int)(tile.Height * 0.24));
        return new ScanResult(key, ReadQuantity(bitmap, engine, crop), Path.GetFileName(path));
    }

    // Finds the chest tiles from the inventory layout instead of reading their names.
    private static Rectangle[] OverviewTiles(Bitmap bitmap)
    {
        // Gold tiles are sorted by top edge and grouped into rows. A tile joins the current row
        // when its top is within 10 pixels of that row's first tile, and rows with fewer than six
        // tiles are dropped.
        var rows = FindTiles(bitmap, gold: true).OrderBy(r => r.Top).Aggregate(
            new List<List<Rectangle>>(),
            (groups, tile) =>
            {
                if (groups.Count == 0 || Math.Abs(groups[^1][0].Top - tile.Top) > 10) groups.Add([]);
                groups[^1].Add(tile);
                return groups;
            }).Where(row => row.Count >= 6).ToList();

        if (rows.Count < 2) throw new InvalidDataException("Show the complete six-column inventory with all resource chests at the top.");
        // Only the leftmost six tiles of each of the first two qualifying rows are used.
        var first = rows[0].OrderBy(r => r.Left).Take(6).ToArray();
        var second = rows[1].OrderBy(r => r.Left).Take(6).ToArray();
        // The inventory holds either three or two gray chests ahead of the green, blue and purple ones.
        var hasTwoGray = TileColor(bitmap, first[2]) == "gray";
        // If the third tile is gray, three second-row tiles are taken for nine in total. Otherwise
        // two are taken for eight.
        var chosen = first.Concat(second.Take(hasTwoGray ? 3 : 2)).ToArray();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine(string.Join(" | ", chosen));

        var expected = hasTwoGray ? new[] { "gray", "gray", "gray", "green", "green", "green", "blue", "blue", "purple" }
            : new[] { "gray", "gray", "green", "green", "green", "blue", "blue", "purple" };
        for (var index = 0; index < chosen.Length; index++)
        {
            var tile = chosen[index];
            // The color is sampled one sixth of the way in from the tile's top-left corner, the
            // same point TileColor uses.
            var color = bitmap.GetPixel(tile.Left + tile.Width / 6, tile.Top + tile.Height / 6);
            // The checks are ratio tests in order. For example, (60,150,70) is green because 150
            // exceeds both 78 and 91.
            var type = color.G > color.R * 1.3 && color.G > color.B * 1.3 ? "green"
                : color.B > color.R * 1.4 && color.G > color.R * 1.3 ? "blue"
                : color.R > color.G * 1.4 && color.B > color.G * 1.4 ? "purple" : "gray";
            if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine($"{index}: {color} => {type}");
            // The scan stops if the color deviates from the expected sequence, if the size differs
            // from the first tile by more than 10 pixels, or if a second-row tile is not aligned
            // within 10 pixels of the tile above it.
            if (type != expected[index] || Math.Abs(tile.Width - first[0].Width) > 10 || Math.Abs(tile.Height - first[0].Height) > 10
                || index >= 6 && Math.Abs(tile.Left - first[index - 6].Left) > 10)
                throw new InvalidDataException("Inventory layout differs from the known chest types. Import selected-chest screenshots instead.");
        }
        return chosen;
    }

    /// <summary>
    /// Uses the same sample point and thresholds as the loop in OverviewTiles.
    /// </summary>
    private static string TileColor(Bitmap bitmap, Rectangle tile)
    {
        var color = bitmap.GetPixel(tile.Left + tile.Width / 6, tile.Top + tile.Height / 6);
        return color.G > color.R * 1.3 && color.G > color.B * 1.3 ? "green"
            : color.B > color.R * 1.4 && color.G > color.R * 1.3 ? "blue"
            : color.R > color.G * 1.4 && color.B > color.G * 1.4 ? "purple" : "gray";
    }

    /// <summary>
    /// Returns one result per validated tile, then requires the selected chest's count to equal the
    /// grid reading for that key.
    /// </summary>
    public static IReadOnlyList<ScanResult> ScanOverview(string path)
    {
        using var bitmap = new Bitmap(path);
        var chosen = OverviewTiles(bitmap);
        // With eight tiles the definition with key -2 is removed, so definitions[index] pairs with
        // chosen[index].
        var definitions = ResourceChestCatalog.All.Where(d => chosen.Length == 9 || d.Key != -2).ToArray();
        var toolsPath = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = toolsPath;
        using var engine = new TesseractEngine(Path.Combine(toolsPath, "tessdata"), "eng", EngineMode.LstmOnly);
        var results = new List<ScanResult>(definitions.Length);
        for (var index = 0; index < chosen.Length; index++)
        {
            var tile = chosen[index];
            // The count crop spans 1/12 of the width inward and 72% to 94% of the height.
            var crop = new Rectangle(tile.Left + tile.Width / 12, tile.Top + (int)(tile.Height * 0.72),
                (int)(tile.Width * 0.85), (int)(tile.Height * 0.22));
            results.Add(new ScanResult(definitions[index].Key, ReadQuantity(bitmap, engine, crop), Path.GetFileName(path)));
        }
        // Scan reopens the file. Single throws if the selected key is not among the grid results.
        var selected = Scan(path);
        if (results.Single(r => r.Key == selected.Key).Count != selected.Count)
            throw new InvalidDataException("Inventory count and selected chest count disagree. Use a clearer screenshot.");
        return results;
    }

    /// <summary>
    /// Collects eight readings from three thresholded renders and one color render, each read in
    /// two segmentation modes, then returns the value most readings agree on.
    /// </summary>
    internal static long ReadQuantity(Bitmap bitmap, TesseractEngine engine, Rectangle crop, bool conservative = false)
    {
        // A single 4x buffer is reused, and each threshold pass overwrites every pixel of it.
        using var zoom = new Bitmap(crop.Width * 4, crop.Height * 4);
        // The digit whitelist stays set on the engine, so ScanSelected reads the chest name before
        // any ReadQuantity call on the same engine.
        engine.SetVariable("tessedit_char_whitelist", "0123456789,.");
        var readings = new List<(string Text, float Confidence)>();
        // Renderings vary by antialiasing. Testing multiple high-contrast thresholds
        // and repeated identical reads avoids losing a leading digit.
        foreach (var threshold in new[] { 175, 200, 225 })
        {
            for (var y = 0; y < crop.Height; y++)
                for (var x = 0; x < crop.Width; x++)
                {
                    var pixel = bitmap.GetPixel(crop.X + x, crop.Y + y);
                    // A pixel turns black only when all three channels exceed the threshold, so
                    // light digits become dark text on white. At 200, (210,220,205) turns black.
                    var shade = pixel.R > threshold && pixel.G > threshold && pixel.B > threshold ? Color.Black : Color.White;
                    for (var yy = 0; yy < 4; yy++)
                        for (var xx = 0; xx < 4; xx++)
                            zoom.SetPixel(x * 4 + xx, y * 4 + yy, shade);
                }
            ReadNumberImage(zoom, engine, readings);
        }
        // Preserve the original colors.
        using (var graphics = Graphics.FromImage(zoom))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(bitmap, new Rectangle(0, 0, zoom.Width, zoom.Height), crop, GraphicsUnit.Pixel);
        }
        ReadNumberImage(zoom, engine, readings);
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.WriteLine(string.Join(" | ", readings));

        // Parseable readings are grouped by identical text. The largest group wins, with ties
        // broken by the highest confidence. Three "1250" and two "250" give 1250.
        var consensus = readings.Where(r => long.TryParse(r.Text, out _)).GroupBy(r => r.Text)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(r => r.Confidence)).FirstOrDefault();
        if (consensus is null || consensus.Count() < 2) throw new InvalidDataException("Quantity readings disagree. Move the mouse away from the count and include the Owned value on the right.");
        // A repeated OCR result can still omit a leading digit. A materially more confident
        // longer reading points to that.
        if (conservative && readings.Any(r => r.Text.Length > consensus.Key.Length && long.TryParse(r.Text, out _)
            && r.Confidence > 0.2f && r.Confidence > consensus.Max(c => c.Confidence) + 0.15f))
            throw new InvalidDataException("A leading digit may be obscured. Review the quantity.");
        // A consensus of zero is rejected along with unparseable text.
        if (!long.TryParse(consensus.Key, out var value) || value < 1)
            throw new InvalidDataException("Selected chest quantity not recognized. Use a clear screenshot with the count visible.");
        return value;
    }

    /// <summary>
    /// The cyan highlight mask must yield exactly one tile.
    /// </summary>
    private static Rectangle FindSelectedTile(Bitmap bitmap)
    {
        var matches = FindTiles(bitmap, gold: false);
        if (matches.Count != 1) throw new InvalidDataException("Select exactly one resource chest with its cyan highlight fully visible.");
        return matches[0];
    }

    // The mask samples every second pixel. Components with nearby centers are merged into one tile.
    internal static List<Rectangle> FindTiles(Bitmap bitmap, bool gold, int minimumSize = 60, bool closeGaps = false)
    {
        // The mask holds every second pixel in each direction at index y*width+x. Rectangles are
        // scaled back by two afterwards.
        var width = bitmap.Width / 2; var height = bitmap.Height / 2;
        var mask = new bool[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var color = bitmap.GetPixel(x * 2, y * 2);
                // Gold needs a strong red over a weak blue, with red above green. Cyan needs high
                // green and blue with low red.
                mask[y * width + x] = gold ? color.R > 140 && color.G > 75 && color.B < 110 && color.R > color.G * 1.05
                    : color.G > 180 && color.B > 180 && color.R < 170 && color.G > color.R * 1.25;
            }
        // Binary dilation joins components that antialiasing split apart.
        if (closeGaps)
        {
            // Dilation reads from a copy so newly set pixels do not spread further within the same
            // pass. The outer border is skipped.
            var original = (bool[])mask.Clone();
            for (var y = 1; y + 1 < height; y++)
                for (var x = 1; x + 1 < width; x++)
                    mask[y * width + x] |= original[y * width + x - 1] || original[y * width + x + 1]
                        || original[(y - 1) * width + x] || original[(y + 1) * width + x];
        }
        var rectangles = new List<Rectangle>();
        // Runs a 4-connected breadth-first flood fill. Each pixel is cleared when it is enqueued,
        // so it is counted only once.
        for (var start = 0; start < mask.Length; start++)
        {
            if (!mask[start]) continue;
            var queue = new Queue<int>(); queue.Enqueue(start); mask[start] = false;
            int minX = width, maxX = 0, minY = height, maxY = 0, count = 0;
            while (queue.TryDequeue(out var current))
            {
                int x = current % width, y = current / width; minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); count++;
                foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    if (nx >= 0 && ny >= 0 && nx < width && ny < height && mask[ny * width + nx]) { mask[ny * width + nx] = false; queue.Enqueue(ny * width + nx); }
            }
            // Samples 100 to 159 on x give a rectangle at x 200 with width 120.
            var rect = new Rectangle(minX * 2, minY * 2, (maxX - minX + 1) * 2, (maxY - minY + 1) * 2);
            // Shrinking by 2 on each side offsets the growth added by dilation.
            if (closeGaps) rect.Inflate(-2, -2);
            // A component is kept only if it has more than 100 samples, both sides exceed
            // minimumSize, and neither side is 1.4 times the other.
            if (count > 100 && rect.Width > minimumSize && rect.Height > minimumSize
                && rect.Width < rect.Height * 1.4 && rect.Height < rect.Width * 1.4) rectangles.Add(rect);
        }
        // Merge rectangles whose centers lie close together.
        var unique = new List<Rectangle>();
        foreach (var candidate in rectangles)
        {
            // A candidate is merged when its center lies within a third of the smaller width and
            // height of a kept rectangle. The union then replaces that rectangle.
            var existing = unique.FindIndex(r => Math.Abs(r.Left + r.Width / 2 - candidate.Left - candidate.Width / 2)
                < Math.Min(r.Width, candidate.Width) / 3 && Math.Abs(r.Top + r.Height / 2 - candidate.Top - candidate.Height / 2)
                < Math.Min(r.Height, candidate.Height) / 3);
            if (existing < 0) unique.Add(candidate); else unique[existing] = Rectangle.Union(unique[existing], candidate);
        }
        return unique;
    }

    /// <summary>
    /// Reads the image as a single line and as a single word. Separators and whitespace are removed
    /// from the text before it is stored with the mean confidence.
    /// </summary>
    private static void ReadNumberImage(Bitmap source, TesseractEngine engine,
        List<(string Text, float Confidence)> readings)
    {
        using var stream = new MemoryStream();
        source.Save(stream, ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(stream.ToArray());
        foreach (var mode in new[] { PageSegMode.SingleLine, PageSegMode.SingleWord })
        {
            using var page = engine.Process(pix, mode);
            readings.Add((Regex.Replace(page.GetText(), @"[,.\s]", ""), page.GetMeanConfidence()));
        }
    }
}
