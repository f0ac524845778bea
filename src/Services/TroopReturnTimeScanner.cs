/*
 * Reads troop return timers from screenshots with Tesseract OCR and returns the longest one that
 * repeated readings agree on. Each image of at least 800x450 is cropped to a fixed region and
 * turned into nine black-on-white variants: one white-text mask, plus four thresholds each in
 * plain and inverted form. Every variant is then read with two page segmentation modes.
 * AddDurations sorts hits into colon-separated and six-digit lists, and colon hits are used
 * whenever any exist. Readings are grouped by hour and minute, and the result comes from the
 * groups with enough support.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public static partial class TroopReturnTimeScanner
{
    public static TimeSpan ScanLongest(IEnumerable<string> paths)
    {
        var runtimePath = RokStatisticsScreenshotService.EnsureOcrRuntime();
        Tesseract.TesseractEnviornment.CustomSearchPath = runtimePath;
        using var engine = new Tesseract.TesseractEngine(
            Path.Combine(runtimePath, "tessdata"), "eng", Tesseract.EngineMode.LstmOnly);
        // The whitelist limits recognized characters to digits and colon, so other screen text
        // cannot form matches.
        engine.SetVariable("tessedit_char_whitelist", "0123456789:");
        var colonCandidates = new List<TimeSpan>();
        var compactCandidates = new List<TimeSpan>();
        foreach (var path in paths)
        {
            using var source = new System.Drawing.Bitmap(path);
            // Smaller images are skipped silently; if every image is skipped, the exception below
            // is thrown.
            if (source.Width < 800 || source.Height < 450) continue;
            // The crop starts at 49.5% of the width and 31% of the height and covers 17.5% by 49%.
            // For 1920x1080 this gives x=950, y=334, a width of 336 and a height of 529.
            var list = new System.Drawing.Rectangle(
                (int)(source.Width * 0.495), (int)(source.Height * 0.3100),
                (int)(source.Width * 0.1750), (int)(source.Height * 0.49));
            using var target = source.Clone(list, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var variants = new List<System.Drawing.Bitmap> { PrepareWhiteText(target) };
            foreach (var threshold in new[] { 95, 135, 175, 205 })
            {
                variants.Add(Prepare(target, threshold, false));
                variants.Add(Prepare(target, threshold, true));
            }
            foreach (var variant in variants)
            {
                // Each variant bitmap is disposed right after it has been read.
                using (variant)
                using (var buffer = new MemoryStream())
                {
                    variant.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
                    using var pix = Tesseract.Pix.LoadFromMemory(buffer.ToArray());
                    foreach (var segmentation in new[]
                                 { Tesseract.PageSegMode.SparseText, Tesseract.PageSegMode.SingleBlock })
                    {
                        using var page = engine.Process(pix, segmentation);
                        AddDurations(page.GetText(), colonCandidates, compactCandidates);
                    }
                }
            }
        }
        // Six-digit readings are only a fallback when no colon-separated time was found.
        var candidates = colonCandidates.Count > 0 ? colonCandidates : compactCandidates;
        if (candidates.Count == 0)
            throw new InvalidOperationException(
                "No valid troop return time was recognized in the selected screenshots.");
        // Choose the longest value only among those that at least two scans
        // agree on. This prevents one flattering OCR slip from becoming the longest
        // return while still using repeated confidence from the selected images.
        var ranked = candidates
            .GroupBy(duration => ((int)duration.TotalHours,
                duration.Minutes))
            .Select(group =>
            {
                // Within a group the largest seconds value is kept, so 02:15:07 and 02:15:41
                // become 02:15:41 with a count of 2.
                var duration = TimeSpan.FromHours(group.Key.Item1)
                    .Add(TimeSpan.FromMinutes(group.Key.Item2))
                    .Add(TimeSpan.FromSeconds(group.Max(value => value.Seconds)));
                return new { Duration = duration, Count = group.Count() };
            })
            .OrderByDescending(candidate => candidate.Count)
            .ThenByDescending(candidate => candidate.Duration)
            .ToList();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Troop timer candidates: " + string.Join(", ",
                ranked.Select(value => $"{value.Duration:hh\\:mm\\:ss} x{value.Count}")));
        // Support must be at least 2, or a third of the top count if that is larger: a top count
        // of 12 requires 4. If no group reaches this, for example when every reading is unique,
        // Max on the empty sequence throws InvalidOperationException.
        var minimumSupport = Math.Max(2, ranked[0].Count / 3);
        return ranked.Where(candidate => candidate.Count >= minimumSupport).Max(candidate => candidate.Duration);
    }

    private static void AddDurations(string raw, ICollection<TimeSpan> colonDurations,
        ICollection<TimeSpan> compactDurations)
    {
        foreach (var line in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Removing whitespace lets OCR output such as "02 : 15: 07" still match.
            var compact = Regex.Replace(line, @"\s+", "");
            foreach (Match match in TimeRegex().Matches(compact))
            {
                if (TryDuration(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value,
                        out var duration))
                    colonDurations.Add(duration);
            }
            foreach (System.Text.RegularExpressions.Match match in CompactTimeRegex().Matches(compact))
            {
                var value = match.Value;
                // Six digits are split as HHMMSS, so "021507" becomes 2 h 15 min 7 s.
                if (TryDuration(value[..2], value.Substring(2, 2), value[^2..], out var duration))
                    compactDurations.Add(duration);
            }
        }
    }

    private static bool TryDuration(string hoursText, string minutesText, string secondsText,
        out TimeSpan duration)
    {
        duration = default;
        // The colon regex already limits minutes and seconds, but six-digit hits rely on this
        // check, so "027512" is rejected.
        if (!int.TryParse(hoursText, out var hours) || !int.TryParse(minutesText, out var minutes)
            || !int.TryParse(secondsText, out var seconds) || minutes > 59 || seconds > 59)
            return false;
        duration = new TimeSpan(hours, minutes, seconds);
        return true;
    }

    private static System.Drawing.Bitmap Prepare(System.Drawing.Bitmap source, int threshold,
        bool invert)
    {
        // The image is upscaled three times before thresholding, and every pixel is read and
        // written one at a time with GetPixel and SetPixel.
        var scaled = new System.Drawing.Bitmap(source.Width * 3, source.Height * 3,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
        }
        for (var y = 0; y < scaled.Height; y++)
            for (var x = 0; x < scaled.Width; x++)
            {
                var color = scaled.GetPixel(x, y);
                // Brightness uses 299/587/114 weights. Pixels at or above the threshold become
                // black unless the variant is inverted. Gray (200,200,200) scores 200, so it turns
                // black at 175 and white at 205.
                var bright = (color.R * 299 + color.G * 587 + color.B * 114) / 1000 >= threshold;
                if (invert) bright = !bright;
                scaled.SetPixel(x, y, bright ? System.Drawing.Color.Black : System.Drawing.Color.White);
            }
        return scaled;
    }

    private static System.Drawing.Bitmap PrepareWhiteText(System.Drawing.Bitmap source)
    {
        var scaled = new System.Drawing.Bitmap(source.Width * 4, source.Height * 4,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
        }
        for (var y = 0; y < scaled.Height; y++)
            for (var x = 0; x < scaled.Width; x++)
            {
                var color = scaled.GetPixel(x, y);
                // Only bright, nearly colorless pixels count as text: each channel must exceed 175
                // and the channel spread must stay below 75. (240,230,200) passes with a spread of
                // 40, while (255,200,120) fails.
                var white = color.R > 175 && color.G > 175 && color.B > 175
                    && Math.Max(color.R, Math.Max(color.G, color.B))
                    - Math.Min(color.R, Math.Min(color.G, color.B)) < 75;
                scaled.SetPixel(x, y, white ? System.Drawing.Color.Black : System.Drawing.Color.White);
            }
        return scaled;
    }

    /// <summary>
    /// Hours must be exactly two digits, and the lookarounds keep a match from starting or ending
    /// inside a longer run of digits.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{2}):([0-5]\d):([0-5]\d)(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex TimeRegex();
    [GeneratedRegex(@"(?<!\d)\d{6}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex CompactTimeRegex();
}
