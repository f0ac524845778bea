/*
 * Turns screenshots of the buff screen into per-module totals and per-source breakdowns using
 * Tesseract OCR. Scan runs each large enough image through ScanImage. ScanImage guesses the
 * image's category from the brightness of two areas and finds dark header bands. For each band it
 * reads a module name and total, then reads the fixed-height source rows below it until the next
 * header. Layout positions are given on a 1350x759 reference and scaled to each image. Merge then
 * combines repeated readings of a module, preferring one whose rows add up to its total.
 */
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using Tesseract;

namespace RokAccountNotes.Services;

public static partial class BuffScreenshotScanner
{
    /// <summary>
    /// Candidate header names for fuzzy matching. KnownModuleNames returns this list only for
    /// BuffCategory.Economic.
    /// </summary>
    private static readonly string[] EconomicModules =
    [
        "Building Speed", "Research Speed", "Training Speed", "Healing Speed", "Food Production", "Wood Production", "Stone Production", "Gold Production", "Action Point Limit", "Material Production Speed", "Crystal Mine Work Speed", "Food Gathering Speed", "Wood Gathering Speed", "Stone Gathering Speed", "Gold Gathering Speed", "Gem Gathering Speed", "Troop Load", "Resource Protection Capacity", "Resource Gathering Speed", "Hospital Capacity", "Action Point Recovery", "Ally Garrison Capacity", "Crystal Research Cost", "Bastion Quest Crystal Gain"
    ];
    /// <summary>
    /// Returned for every category other than Economic.
    /// </summary>
    private static readonly string[] MilitaryModules =
    [
        "Infantry Attack", "Infantry Defense", "Infantry Health", "Healing Resource Cost", "Cavalry Attack", "Cavalry Defense", "Cavalry Health", "Archer Attack", "Archer Defense", "Archer Health", "Siege Unit Attack", "Siege Unit Defense", "Siege Unit Health", "March Speed", "Unit Capacity", "Damage From Infantry Reduction", "Damage From Cavalry Reduction", "Damage From Archers Reduction", "Damage From Siege Units Reduction", "Damage Bonus vs Cavalry", "Damage Bonus vs Archers", "Damage Bonus vs Infantry", "Damage Bonus vs Siege Units", "Scout March Speed", "Reduced Earnings", "Limited Assistance", "Prohibited Assistance", "Restricted Conflict", "Rallied Army Damage"
    ];
    /// <summary>
    /// Candidate labels for source rows, matched with a looser 0.58 threshold than module names.
    /// </summary>
    private static readonly string[] SourceNames =
    [
        "Title [ Prime Minister ]", "Title [ Duke ]", "Rune", "Kingdom Buff", "Alliance Technology", "Crystal Technologies", "Technology", "Building", "Holy Site", "VIP", "Special Theme", "Civilization Feature", "Past Glory", "Bastions", "Premium Season Crystal Supply", "Tides"
    ];

    public static IReadOnlyList<string> KnownModuleNames(BuffCategory category) =>
        category == BuffCategory.Economic ? EconomicModules : MilitaryModules;

    /// <summary>
    /// EnsureOcrRuntime must run before the search path is set and the engines are built. Both
    /// engines are shared by all images and disposed after the last one.
    /// </summary>
    public static IReadOnlyList<ScannedBuffModule> Scan(IEnumerable<string> paths)
    {
        string runtime = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = runtime;
        using TesseractEngine textEngine = new(Path.Combine(runtime, "tessdata"), "eng", EngineMode.LstmOnly);
        textEngine.SetVariable("preserve_interword_spaces", "1");
        using TesseractEngine numberEngine = new(Path.Combine(runtime, "tessdata"), "eng", EngineMode.LstmOnly);
        // The number engine may only emit signs, digits, separators and percent, which keeps
        // letters out of ParseValue's input.
        numberEngine.SetVariable("tessedit_char_whitelist", "+-0123456789.,%");
        numberEngine.SetVariable("classify_bln_numeric_mode", "1");
        List<Observation> observations = [];
        foreach (string path in paths)
        {
            using Bitmap bitmap = new(path);
            // Images under 800x450 are skipped silently and add no observations.
            if (bitmap.Width < 800 || bitmap.Height < 450)
            {
                continue;
            }
            observations.AddRange(ScanImage(bitmap, textEngine, numberEngine));
        }
        return Merge(observations);
    }

    private static IEnumerable<Observation> ScanImage(Bitmap bitmap, TesseractEngine textEngine, TesseractEngine numberEngine)
    {
        List<Observation> observations = [];
        // Category is detected once, so every module read from this image shares it.
        BuffCategory category = DetectCategory(bitmap);
        List<Band> headers = DetectHeaderBands(bitmap);
        for (int index = 0; index < headers.Count; index++)
        {
            Band header = headers[index];
            // The name area spans reference x 386 to 825. It starts 2 px above the band and is 5
            // px taller than it. Canonical returns empty only for text under 3 characters, so an
            // unmatched but longer reading is kept as raw text.
            string name = Canonical(ReadLine(textEngine, bitmap, ScaleX(bitmap, 386), header.Top - 2, ScaleX(bitmap, 825) - ScaleX(bitmap, 386), header.Bottom - header.Top + 5, false, KnownModuleNames(category)), KnownModuleNames(category), 0.70);
            if (name.Length == 0)
            {
                continue;
            }
            // Total comes from the right-hand column at the header's height and is null when no
            // number is found.
            ParsedValue? total = ParseValue(ReadLine(numberEngine, bitmap, ScaleX(bitmap, 842), header.Top - 2, ScaleX(bitmap, 963) - ScaleX(bitmap, 842), header.Bottom - header.Top + 5, true));
            List<Detail> details = [];
            int rowTop = header.Bottom + 1;
            // Rows under the last header stop at reference y 585.
            int nextHeaderTop = index + 1 < headers.Count ? headers[index + 1].Top - 1 : ScaleY(bitmap, 585);
            // At 759 px high a row is 38 px. At 450 px it would be round(22.53) = 23, so the 26 px
            // floor applies.
            int rowHeight = Math.Max(26, ScaleY(bitmap, 38));
            // A row is read only if at least 70% of it fits before the next header. With 38 px
            // rows, that needs 26.6 px left.
            for (int rowY = rowTop; rowY + rowHeight * 0.7 <= nextHeaderTop; rowY += rowHeight)
            {
                // The final row is clipped so it never reaches into the next header.
                int height = Math.Min(rowHeight, nextHeaderTop - rowY + 1);
                string sourceName = Canonical(ReadLine(textEngine, bitmap, ScaleX(bitmap, 400), rowY, ScaleX(bitmap, 815) - ScaleX(bitmap, 400), height, false, SourceNames), SourceNames, 0.58);
                ParsedValue? value = ParseValue(ReadLine(numberEngine, bitmap, ScaleX(bitmap, 842), rowY, ScaleX(bitmap, 963) - ScaleX(bitmap, 842), height, true));
                // A row needs both a label and a number, otherwise it is dropped.
                if (sourceName.Length > 0 && value is not null)
                {
                    details.Add(new Detail(sourceName, value.Value));
                }
            }
            observations.Add(new Observation(category, name, total, details));
        }
        return observations;
    }

    /// <summary>
    /// Compares two 38x70 reference areas centred at (270,250) and (270,350). If the upper one is
    /// darker the image is Military. Equal brightness gives Economic.
    /// </summary>
    private static BuffCategory DetectCategory(Bitmap bitmap)
    {
        double first = Brightness(bitmap, 270, 250, 38, 70);
        double second = Brightness(bitmap, 270, 350, 38, 70);
        return first < second ? BuffCategory.Military : BuffCategory.Economic;
    }

    /// <summary>
    /// Scans rows from reference y 244 to 585. Header-coloured rows form a run, and gaps of up to
    /// maxGap non-header rows stay inside it. A longer gap closes the run.
    /// </summary>
    private static List<Band> DetectHeaderBands(Bitmap bitmap)
    {
        List<Band> bands = [];
        int start = ScaleY(bitmap, 244);
        int end = ScaleY(bitmap, 585);
        int runStart = -1;
        int previousHeader = -1;
        int maxGap = Math.Max(8, ScaleY(bitmap, 16));
        for (int y = start; y <= end; y++)
        {
            if (IsHeaderRow(bitmap, y))
            {
                // Keeps the first header row of a run. Later rows only advance previousHeader.
                runStart = runStart < 0 ? y : runStart;
                previousHeader = y;
            }
            else if (runStart >= 0 && y - previousHeader > maxGap)
            {
                // Runs spanning fewer than ScaleY(22) rows are discarded.
                if (previousHeader - runStart >= ScaleY(bitmap, 22))
                {
                    bands.Add(new Band(runStart, previousHeader));
                }
                runStart = -1;
                previousHeader = -1;
            }
        }
        // Closes a run still open when the scan reaches the end.
        if (runStart >= 0 && previousHeader - runStart >= ScaleY(bitmap, 22))
        {
            bands.Add(new Band(runStart, previousHeader));
        }
        return bands;
    }

    /// <summary>
    /// Averages three pixels at reference x 520, 650 and 780. The row counts as a header when mean
    /// green is below 91 and mean blue below 130.
    /// </summary>
    private static bool IsHeaderRow(Bitmap bitmap, int y)
    {
        Color[] samples = new[] { 520, 650, 780 }.Select(x => bitmap.GetPixel(ScaleX(bitmap, x), y)).ToArray();
        return samples.Average(color => color.G) < 91 && samples.Average(color => color.B) < 130;
    }

    /// <summary>
    /// Groups by category plus BuffImportService.Key of the name, ignoring case. A validated
    /// observation with the most rows is preferred, otherwise any observation with the most rows.
    /// Ties keep input order. Category and display name come from the group's first observation,
    /// which need not be the preferred one.
    /// </summary>
    private static IReadOnlyList<ScannedBuffModule> Merge(IEnumerable<Observation> observations) =>
        observations.GroupBy(item => $"{item.Category}:{BuffImportService.Key(item.Name)}", StringComparer.OrdinalIgnoreCase).Select(group =>
        {
            Observation? validated = group.Where(IsValidated).OrderByDescending(item => item.Details.Count).FirstOrDefault();
            Observation preferred = validated
                ?? group.OrderByDescending(item => item.Details.Count).First();
            ParsedValue? total = preferred.Total;
            List<Detail> details = preferred.Details.ToList();
            // A missing total becomes an empty string and 0. The final flag is true only when a
            // validated observation was found.
            return new ScannedBuffModule(group.First().Category, BuffImportService.Key(group.First().Name), group.First().Name, total is null ? "" : BuffImportService.Format(total.Value.Numeric, total.Value.Percent), total?.Numeric ?? 0, details.Select(source => new ScannedBuffSource(source.Name, BuffImportService.Format(source.Value.Numeric, source.Value.Percent), source.Value.Numeric)).ToList(), validated is not null);
        }).ToList();

    /// <summary>
    /// A reading is valid when its total parsed and either the total is zero with no rows, or there
    /// are rows that all share the total's percent flag and sum to it within 0.01. For example, a
    /// 12.5% total with rows 10% and 2.5% passes.
    /// </summary>
    private static bool IsValidated(Observation observation)
    {
        if (observation.Total is not ParsedValue total)
        {
            return false;
        }
        if (total.Numeric == 0 && observation.Details.Count == 0)
        {
            return true;
        }
        return observation.Details.Count > 0 && observation.Details.All(source => source.Value.Percent == total.Percent) && Math.Abs(observation.Details.Sum(source => source.Value.Numeric) - total.Numeric) <= 0.01m;
    }

    /// <summary>
    /// Clamps the rectangle into the bitmap and runs OCR once per threshold. With known names, the
    /// reading closest to any of them wins, then the higher confidence breaks ties. Without them,
    /// only confidence decides. Returns empty when no pass produced text.
    /// </summary>
    private static string ReadLine(TesseractEngine engine, Bitmap bitmap, int left, int top, int width, int height, bool numeric, IReadOnlyList<string>? known = null)
    {
        left = Math.Clamp(left, 0, bitmap.Width - 1);
        top = Math.Clamp(top, 0, bitmap.Height - 1);
        // Width and height are clamped after left and top, so the crop never runs past the right
        // or bottom edge.
        width = Math.Clamp(width, 1, bitmap.Width - left);
        height = Math.Clamp(height, 1, bitmap.Height - top);
        using Bitmap crop = bitmap.Clone(new Rectangle(left, top, width, height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        List<(string Text, float Confidence)> results = [];
        foreach (int threshold in numeric ? new[] { 55, 80, 110 } : new[] { 55, 75, 95 })
        {
            using Bitmap prepared = Prepare(crop, threshold);
            using MemoryStream stream = new();
            prepared.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            using Pix pix = Pix.LoadFromMemory(stream.ToArray());
            using Page page = engine.Process(pix, PageSegMode.SingleLine);
            string text = Regex.Replace(page.GetText().Trim(), @"\s+", " ");
            if (text.Length > 0)
            {
                results.Add((text, page.GetMeanConfidence()));
            }
        }
        // Without a known list every reading scores 0, leaving the choice to confidence.
        return results
            .OrderByDescending(item => known is null ? 0 : known.Max(value => Similarity(Normalize(item.Text), Normalize(value))))
            .ThenByDescending(item => item.Confidence)
            .Select(item => item.Text).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Upscales the crop 3x with bicubic smoothing, then binarizes on the red channel alone. Pixels
    /// with red at or above the threshold become black, the rest white. The caller disposes the
    /// returned bitmap.
    /// </summary>
    private static Bitmap Prepare(Bitmap crop, int redThreshold)
    {
        Bitmap scaled = new(crop.Width * 3, crop.Height * 3, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(crop, 0, 0, scaled.Width, scaled.Height);
        }
        for (int y = 0; y < scaled.Height; y++)
        {
            for (int x = 0; x < scaled.Width; x++)
            {
                Color pixel = scaled.GetPixel(x, y);
                scaled.SetPixel(x, y, pixel.R >= redThreshold ? Color.Black : Color.White);
            }
        }
        return scaled;
    }

    private static ParsedValue? ParseValue(string raw)
    {
        // Commas are treated as decimal points and spaces removed. "+1,5 %" becomes "+1.5%",
        // parsed as 1.5 with Percent true. The percent flag looks at the whole text, not just the
        // matched number.
        string text = (raw ?? "").Replace('O', '0').Replace('o', '0').Replace('−', '-').Replace(',', '.').Replace(" ", "");
        Match match = ValueRegex().Match(text);
        return match.Success && decimal.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal value)
            ? new ParsedValue(value, text.Contains('%'))
            : null;
    }

    /// <summary>
    /// Collapses whitespace. The known list must be non-empty, since First throws on an empty
    /// sequence.
    /// </summary>
    private static string Canonical(string raw, IReadOnlyList<string> known, double threshold)
    {
        string text = Regex.Replace((raw ?? "").Trim(), @"\s+", " ");
        if (text.Length < 3)
        {
            return "";
        }
        string normalized = Normalize(text);
        // Scores every candidate and keeps the best. Below the threshold the cleaned OCR text is
        // returned unchanged.
        var best = known.Select(value => (Value: value, Score: Similarity(normalized, Normalize(value)))).OrderByDescending(item => item.Score).First();
        return best.Score >= threshold ? best.Value : text;
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so "Title [ Duke ]" becomes "titleduke".
    /// </summary>
    private static string Normalize(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Levenshtein distance using one reused row, turned into 1 - distance / longer length. For
    /// example, "troopload" vs "tr00pload" has distance 2 over 9, about 0.78, which passes the 0.70
    /// name threshold.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            return 0;
        }
        int[] previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (int i = 1; i <= left.Length; i++)
        {
            // diagonal carries the previous row's value at j-1, which previous[j-1] no longer
            // holds once overwritten.
            int diagonal = previous[0];
            previous[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                int cached = previous[j];
                previous[j] = Math.Min(Math.Min(previous[j] + 1, previous[j - 1] + 1), diagonal + (left[i - 1] == right[j - 1] ? 0 : 1));
                diagonal = cached;
            }
        }
        return 1 - previous[right.Length] / (double)Math.Max(left.Length, right.Length);
    }

    /// <summary>
    /// Samples every fourth pixel in each direction of the scaled box and averages luma with
    /// weights 0.299, 0.587 and 0.114. The Math.Max guard returns 0 when no pixel is sampled.
    /// </summary>
    private static double Brightness(Bitmap bitmap, int centerX, int centerY, int width, int height)
    {
        double value = 0;
        int count = 0;
        for (int y = ScaleY(bitmap, centerY - height / 2); y < ScaleY(bitmap, centerY + height / 2); y += 4)
        {
            for (int x = ScaleX(bitmap, centerX - width / 2); x < ScaleX(bitmap, centerX + width / 2); x += 4)
            {
                Color color = bitmap.GetPixel(x, y);
                value += color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
                count++;
            }
        }
        return value / Math.Max(1, count);
    }

    /// <summary>
    /// Maps a reference x on a 1350-wide layout to this image, clamped inside it. At 2700 px wide,
    /// 386 becomes 772.
    /// </summary>
    private static int ScaleX(Bitmap bitmap, int x) => Math.Clamp((int)Math.Round(x * bitmap.Width / 1350d), 0, bitmap.Width - 1);
    private static int ScaleY(Bitmap bitmap, int y) => Math.Clamp((int)Math.Round(y * bitmap.Height / 759d), 0, bitmap.Height - 1);

    /// <summary>
    /// Captures the first number with an optional sign and optional fractional part.
    /// </summary>
    [GeneratedRegex(@"([+-]?\d+(?:\.\d+)?)", RegexOptions.CultureInvariant)]
    private static partial Regex ValueRegex();

    /// <summary>
    /// Top and Bottom are the first and last header rows of a run, both inclusive.
    /// </summary>
    private readonly record struct Band(int Top, int Bottom);
    private readonly record struct ParsedValue(decimal Numeric, bool Percent);

    private sealed record Detail(string Name, ParsedValue Value);
    /// <summary>
    /// One module header read from one image. Total is null when its number could not be parsed.
    /// </summary>
    private sealed record Observation(BuffCategory Category, string Name, ParsedValue? Total, IReadOnlyList<Detail> Details);
}
