/*
 * Reads the selected-armament detail panel from a game screenshot with Tesseract OCR and returns
 * an ArmamentScanResult holding a name, a formation, up to three attributes and up to two
 * inscriptions with PNG crops. Scan crops the right-hand detail column and groups recognised words
 * into lines. It then uses the formation, inscription and attributes headings to split those lines
 * into sections. Inscription names come from separately located bright badge shapes, each read at
 * several thresholds. ScanIsolatedAsync runs the scan in a child copy of the current executable,
 * and RunWorkerAsync, whose parameters match the arguments passed, writes a JSON envelope that the
 * parent reads back before deleting its temp folder.
 */
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static partial class ArmamentScreenshotScanner
{
    /// <summary>
    /// Valid target slots. Scan matches slotKey against Key ignoring case and copies both Key and
    /// Label into the result.
    /// </summary>
    private static readonly (string Key, string Label)[] Slots =
    [
        ("scroll", "Scroll"),
        ("instrument", "Instrument"),
        ("flag", "Flag"),
        ("emblem", "Emblem")
    ];

    /// <summary>
    /// One recognised text line with its box in full-screenshot coordinates, so the box can be
    /// reused to crop the original image.
    /// </summary>
    private sealed record OcrLine(string Text, Rectangle Box);

    public static ArmamentScanResult Scan(string path, string slotKey)
    {
        using var image = new Bitmap(path);
        // Screenshots below 900x500 are rejected before OCR, because the proportional crops below
        // would be too small to read.
        if (image.Width < 900 || image.Height < 500)
            throw new InvalidOperationException("The screenshot is too small. Please use the complete Select Armament screen.");
        // FirstOrDefault over value tuples yields a tuple with a null Key when nothing matches, so
        // the Key check below is what detects an unknown slot.
        var slot = Slots.FirstOrDefault(value => string.Equals(value.Key, slotKey, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(slot.Key))
            throw new InvalidOperationException("ROK Notes received an invalid target armament slot.");

        // Only the right-hand detail column contains the selected item's
        // Formation/Inscriptions/Attributes block, so scan only that column.
        var detailArea = new Rectangle(
            (int)(image.Width * 0.70), (int)(image.Height * 0.15),
            (int)(image.Width * 0.295), (int)(image.Height * 0.45));

        // CustomSearchPath must be set before the engine is created, because it tells the wrapper
        // where to load its native libraries. The English model is read from the tessdata
        // subfolder of the same directory.
        var ocrRuntime = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = ocrRuntime;
        using var engine = new TesseractEngine(Path.Combine(ocrRuntime, "tessdata"), "eng", EngineMode.LstmOnly);
        var lines = ReadLines(engine, image, detailArea);
        // Setting ROK_NOTES_OCR_DEBUG to 1 prints the recognised lines to standard error.
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Armament OCR: " + string.Join(" | ", lines.Select(line => line.Text)));
        // Each heading index is the first matching line. The attributes heading matches either
        // "Armament Attributes" anywhere in a line or a line that is exactly "Attributes".
        var formationIndex = lines.FindIndex(line => FormationRegex().IsMatch(line.Text));
        var inscriptionIndex = lines.FindIndex(line => line.Text.Contains("Inscription", StringComparison.OrdinalIgnoreCase));
        var attributesIndex = lines.FindIndex(line => line.Text.Contains("Armament Attributes", StringComparison.OrdinalIgnoreCase)
                                                      || line.Text.Equals("Attributes", StringComparison.OrdinalIgnoreCase));
        if (formationIndex < 0 || inscriptionIndex < 0 || attributesIndex < 0)
            throw new InvalidOperationException("ROK Notes could not identify formation, inscriptions and attributes on this armament screenshot.");

        // Group 1 is the lazy text before "Formation" with an optional leading "For" removed. For
        // example, "For Wedge Formation" gives "Wedge".
        var formationMatch = FormationRegex().Match(lines[formationIndex].Text);
        var formation = formationMatch.Success ? formationMatch.Groups[1].Value.Trim() : "";
        // The name joins every line above the formation line after CleanName. One-character
        // fragments, the screen title and the Compare button label are dropped.
        var name = string.Join(' ', lines.Take(formationIndex).Select(line => CleanName(line.Text))
            .Where(text => text.Length > 1 && !text.Contains("Select Armament", StringComparison.OrdinalIgnoreCase)
                           && !text.Equals("Compare", StringComparison.OrdinalIgnoreCase)));

        // Keeps up to two non-empty lines between the inscription and attributes headings.
        // Math.Max turns a reversed heading order into an empty slice.
        var inscriptionLines = lines.Skip(inscriptionIndex + 1).Take(Math.Max(0, attributesIndex - inscriptionIndex - 1))
            .Where(line => Clean(line.Text).Length > 0).Take(2).ToList();
        // Inscriptions are rendered inside circular artwork boxes, so OCR often returns a
        // stray badge outline, icon fragment or character. Locate those visual badge circles
        // and recognise each thumbnail independently instead of trusting adjacent text lines.
        var badgeRegion = Rectangle.Intersect(detailArea, new Rectangle(detailArea.Left, lines[inscriptionIndex].Box.Top + Math.Max(8, (int)(image.Height * 0.018)),
            detailArea.Width, Math.Max(0, lines[attributesIndex].Box.Top - lines[inscriptionIndex].Box.Top
            - Math.Max(8, (int)(image.Height * 0.018)) - 2)));
        // Found badges replace the text lines with "Inscription" placeholders. The loop below
        // reads those placeholders only from the badge image and never falls back to their text.
        var badgeAreas = FindInscriptionBadges(image, badgeRegion);
        if (badgeAreas.Count > 0)
            inscriptionLines = badgeAreas.Select(area => new OcrLine("Inscription", area)).Take(2).ToList();
        // Takes the first three normalised lines after the heading, skipping the equipped status
        // and the Enhance and Remove button labels.
        var attributes = lines.Skip(attributesIndex + 1)
            .Select(line => CleanAttribute(line.Text))
            .Where(text => text.Length > 0
                           && !text.Contains("Equipped", StringComparison.OrdinalIgnoreCase)
                           && !text.Equals("Enhance", StringComparison.OrdinalIgnoreCase)
                           && !text.Equals("Remove", StringComparison.OrdinalIgnoreCase))
            .Take(3).ToList();

        if (string.IsNullOrWhiteSpace(name) || attributes.Count == 0)
            throw new InvalidOperationException("ROK Notes could not read enough armament details from this screenshot.");
        // Finds the first attribute that names a troop type and carries a percentage above 3.5. A
        // comma decimal is read as a point, so "Infantry Defense +4,00%" parses as 4.00 and
        // rejects the whole scan.
        var outsideCap = attributes.FirstOrDefault(attribute => TroopTypeAttributeRegex().IsMatch(attribute)
            && AttributeValueRegex().Match(attribute) is { Success: true } valueMatch
            && decimal.TryParse(valueMatch.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent) && percent > 3.50m);
        if (outsideCap is not null)
            throw new InvalidOperationException($"The detected troop-type armament value '{outsideCap}' is above the maximum of 3.5% and was not imported.");

        var result = new ArmamentScanResult
        {
            SlotKey = slot.Key,
            SlotLabel = slot.Label,
            Name = name,
            Formation = formation,
            Attributes = attributes,
            Confidence = Math.Clamp(0.35 + inscriptionLines.Count * 0.15 + attributes.Count * 0.10, 0, 1)
        };
        foreach (var inscriptionLine in inscriptionLines)
        {
            // Pads the box by 10 px horizontally and 6 px vertically on each side, then clips it
            // to the image so Clone stays in bounds.
            var badgeArea = Rectangle.Intersect(new Rectangle(0, 0, image.Width, image.Height),
                new Rectangle(inscriptionLine.Box.X - 10, inscriptionLine.Box.Y - 6, inscriptionLine.Box.Width + 20, inscriptionLine.Box.Height + 12));
            // Badge OCR wins when plausible. A real text line is the next choice, and the literal
            // "Inscription" is the last resort.
            var badgeName = ReadBadgeText(engine, image, badgeArea);
            if (!PlausibleInscriptionName().IsMatch(badgeName) && !inscriptionLine.Text.Equals("Inscription", StringComparison.OrdinalIgnoreCase))
                badgeName = Clean(inscriptionLine.Text);
            if (!PlausibleInscriptionName().IsMatch(badgeName))
                badgeName = "Inscription";
            result.Inscriptions.Add(new ArmamentInscriptionScan
            {
                Name = string.IsNullOrWhiteSpace(badgeName) ? Clean(inscriptionLine.Text) : badgeName,
                ImagePngBase64 = EncodeCrop(image, badgeArea)
            });
        }
        return result;
    }

    /// <summary>
    /// Runs Scan in a separate process. A worker that exits without writing result.json is reported
    /// as stopped unexpectedly.
    /// </summary>
    public static async Task<ArmamentScanResult> ScanIsolatedAsync(string path, string slotKey)
    {
        // Each call gets its own GUID-named folder, so concurrent scans never share a result file.
        var root = Path.Combine(Path.GetTempPath(), "rok-notes-armament-ocr", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var output = Path.Combine(root, "result.json");
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The OCR worker executable could not be located."))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--armament-scan-worker");
            startInfo.ArgumentList.Add(path);
            startInfo.ArgumentList.Add(output);
            startInfo.ArgumentList.Add(slotKey);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The armament OCR worker could not be started.");
            // Only the presence and content of the result file decide the outcome; the exit code
            // is not read.
            await process.WaitForExitAsync();
            if (!File.Exists(output))
                throw new InvalidOperationException("The armament OCR worker stopped unexpectedly.");

            var json = await File.ReadAllTextAsync(output);
            var envelope = JsonSerializer.Deserialize<WorkerEnvelope>(json) ?? throw new InvalidOperationException("The armament OCR worker returned no result.");
            // A worker-side error message is rethrown here as the caller's exception.
            if (!string.IsNullOrWhiteSpace(envelope.Error)) throw new InvalidOperationException(envelope.Error);
            return envelope.Result ?? throw new InvalidOperationException("The armament OCR worker returned no scan data.");
        }
        finally
        {
            // Cleanup errors are swallowed, so a failed delete cannot replace the scan result or
            // the original exception.
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Always writes the output file, even when Scan throws. The innermost exception message goes
    /// into Error, so the parent reports it instead of a missing result.
    /// </summary>
    public static async Task RunWorkerAsync(string input, string output, string slotKey)
    {
        var envelope = new WorkerEnvelope();
        try { envelope.Result = Scan(input, slotKey); }
        catch (Exception exception) { envelope.Error = exception.GetBaseException().Message; }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(envelope));
    }

    /// <summary>
    /// Serialised with default System.Text.Json options on both sides of the worker boundary. After
    /// RunWorkerAsync, exactly one of Result and Error is set.
    /// </summary>
    private sealed class WorkerEnvelope
    {
        public ArmamentScanResult? Result { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// OCR runs on a 2x binarised copy of the area, so word boxes are halved and offset by the area
    /// origin. For example, a prepared box (100,40)-(180,60) in an area at (1344,162) becomes
    /// x=1394, y=182, size 40x10.
    /// </summary>
    private static List<OcrLine> ReadLines(TesseractEngine engine, Bitmap source, Rectangle area)
    {
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        using var prepared = PrepareText(crop);
        using var stream = new MemoryStream();
        prepared.Save(stream, ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(stream.ToArray());
        using var page = engine.Process(pix, PageSegMode.SparseText);
        using var iterator = page.GetIterator();
        // The iterator must be positioned with Begin. The do-while reads the current word before
        // advancing.
        iterator.Begin();
        var words = new List<(string Text, Rectangle Box)>();
        do
        {
            var text = Clean(iterator.GetText(PageIteratorLevel.Word));
            if (text.Length > 0 && iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box))
                words.Add((text, new Rectangle(area.X + box.X1 / 2, area.Y + box.Y1 / 2,
                    Math.Max(1, (box.X2 - box.X1) / 2), Math.Max(1, (box.Y2 - box.Y1) / 2))));
        } while (iterator.Next(PageIteratorLevel.Word));

        var grouped = new List<List<(string Text, Rectangle Box)>>();
        foreach (var word in words.OrderBy(value => value.Box.Top))
        {
            // Words are visited top-down, and each joins the first line whose average top is
            // within max(7, half its height). A word with top 300 and height 20 joins a line
            // averaging between 290 and 310.
            var tolerance = Math.Max(7, word.Box.Height / 2);
            var match = grouped.FirstOrDefault(group => Math.Abs(group.Average(value => value.Box.Top) - word.Box.Top) <= tolerance);
            if (match is null) grouped.Add([word]);
            else match.Add(word);
        }
        // Lines are ordered by average top and words within a line by left edge. The line box is
        // the union of its word boxes.
        return grouped.OrderBy(group => group.Average(value => value.Box.Top)).Select(group =>
        {
            var ordered = group.OrderBy(value => value.Box.Left).ToList();
            var left = ordered.Min(value => value.Box.Left);
            var top = ordered.Min(value => value.Box.Top);
            var right = ordered.Max(value => value.Box.Right);
            var bottom = ordered.Max(value => value.Box.Bottom);
            return new OcrLine(string.Join(' ', ordered.Select(value => value.Text)), new Rectangle(left, top, right - left, bottom - top));
        }).ToList();
    }

    /// <summary>
    /// Doubles the crop with bicubic scaling, then binarises it. Pixels with a max channel of at
    /// least 145 and brightness of at least 0.38 become black, so light text turns into black on
    /// white. The caller disposes the returned bitmap.
    /// </summary>
    private static Bitmap PrepareText(Bitmap crop)
    {
        var enlarged = new Bitmap(crop.Width * 2, crop.Height * 2, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(enlarged))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(crop, 0, 0, enlarged.Width, enlarged.Height);
        }
        for (var y = 0; y < enlarged.Height; y++)
            for (var x = 0; x < enlarged.Width; x++)
            {
                var pixel = enlarged.GetPixel(x, y);
                var text = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) >= 145 && pixel.GetBrightness() >= 0.38;
                enlarged.SetPixel(x, y, text ? Color.Black : Color.White);
            }
        return enlarged;
    }

    /// <summary>
    /// The area must lie inside source. Every caller passes a clipped rectangle.
    /// </summary>
    private static string EncodeCrop(Bitmap source, Rectangle area)
    {
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        using var stream = new MemoryStream();
        crop.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// A column counts as dense when at least max(2, height/10) of its pixels are bright, meaning
    /// every channel is at least 120 and brightness is at least 0.55. For a 99 px band that is 9
    /// pixels.
    /// </summary>
    private static List<Rectangle> FindInscriptionBadges(Bitmap source, Rectangle region)
    {
        if (region.Width <= 0 || region.Height <= 0) return [];
        var minimumPixels = Math.Max(2, region.Height / 10);
        var dense = new bool[region.Width];
        for (var x = 0; x < region.Width; x++)
        {
            var count = 0;
            for (var y = region.Top; y < region.Bottom; y++)
            {
                var pixel = source.GetPixel(region.Left + x, y);
                if (pixel.R >= 120 && pixel.G >= 120 && pixel.B >= 120 && pixel.GetBrightness() >= 0.55) count++;
            }
            dense[x] = count >= minimumPixels;
        }
        // Runs of dense columns narrower than max(28, 1.8% of width) are ignored. On a 1920 px
        // screenshot the minimum width is 34.
        var minimumWidth = Math.Max(28, (int)(source.Width * 0.018));
        var badges = new List<Rectangle>();
        for (var x = 0; x < dense.Length; )
        {
            if (!dense[x]) { x++; continue; }
            var left = x;
            while (x < dense.Length && dense[x]) x++;
            var right = x - 1;
            // x already points past the run, so skipping a narrow run simply resumes the scan.
            if (right - left + 1 < minimumWidth) continue;
            var top = region.Bottom;
            var bottom = region.Top;
            // The badge's vertical extent is the first and last row holding a bright pixel
            // anywhere in the run.
            for (var columnX = left; columnX <= right; columnX++)
                for (var y = region.Top; y < region.Bottom; y++)
                {
                    var pixel = source.GetPixel(region.Left + columnX, y);
                    if (pixel.R >= 120 && pixel.G >= 120 && pixel.B >= 120 && pixel.GetBrightness() >= 0.55)
                    {
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            if (bottom >= top)
                badges.Add(Rectangle.Intersect(new Rectangle(0, 0, source.Width, source.Height),
                    new Rectangle(region.Left + left - 4, top - 4, right - left + 9, bottom - top + 9)));
        }
        // Only the two leftmost badges are returned.
        return badges.OrderBy(area => area.Left).Take(2).ToList();
    }

    /// <summary>
    /// Null becomes empty; the value is then trimmed and whitespace runs collapse to single spaces.
    /// </summary>
    private static string Clean(string value) => Regex.Replace((value ?? "").Trim(), @"\s+", " ");
    /// <summary>
    /// Also drops a trailing single letter, so "Shield a" becomes "Shield".
    /// </summary>
    private static string CleanName(string value) => Regex.Replace(Clean(value), @"\s+[A-Za-z]$", "");
    internal static string CleanAttribute(string value) => ArmamentAttributeNormalizer.Normalize(value);

    /// <summary>
    /// Insets the crop by width/14 and height/8 to leave out the badge outline. A 50x50 crop gives
    /// insets of 3 and 6 and an inner area of 44x38.
    /// </summary>
    private static string ReadBadgeText(TesseractEngine engine, Bitmap source, Rectangle area)
    {
        using var circle = source.Clone(area, PixelFormat.Format24bppRgb);
        var horizontalInset = Math.Max(2, circle.Width / 14);
        var verticalInset = Math.Max(1, circle.Height / 8);
        var innerArea = new Rectangle(horizontalInset, verticalInset,
            Math.Max(1, circle.Width - horizontalInset * 2), Math.Max(1, circle.Height - verticalInset * 2));
        using var crop = circle.Clone(innerArea, PixelFormat.Format24bppRgb);
        var candidates = new List<(string Text, float Confidence)>();
        // Four thresholds times two segmentation modes give eight candidates per badge.
        foreach (var threshold in new[] { 0.54, 0.58, 0.62, 0.66 })
        {
            using var prepared = PrepareBadgeText(crop, threshold);
            using var stream = new MemoryStream();
            prepared.Save(stream, ImageFormat.Png);
            using var pix = Pix.LoadFromMemory(stream.ToArray());
            foreach (var mode in new[] { PageSegMode.SingleLine, PageSegMode.SingleWord })
            {
                using var page = engine.Process(pix, mode);
                candidates.Add((NormalizeBadgeCandidate(page.GetText()), page.GetMeanConfidence()));
            }
        }
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Armament badge OCR: " + string.Join(" | ", candidates.Select(candidate => $"{candidate.Text} ({candidate.Confidence:P0})")));
        // Score is mean confidence plus 0.02 per non-space character, capped at 10 characters.
        // "Bold" at 0.70 scores 0.78 and beats "Boldly" at 0.60 (0.72). The result is empty when
        // no candidate is plausible.
        return candidates.Where(candidate => PlausibleInscriptionName().IsMatch(candidate.Text)
                && !candidate.Text.Equals("Inscription", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.Confidence + Math.Min(10, candidate.Text.Replace(" ", "").Length) * 0.02f)
            .Select(candidate => candidate.Text).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Strips leading non-letters, trailing characters other than letters and periods, and then a
    /// trailing lone letter. For example, "©Valor 3" becomes "Valor".
    /// </summary>
    private static string NormalizeBadgeCandidate(string value)
    {
        var text = Clean(value);
        text = Regex.Replace(text, "^[^A-Za-z]+|[^A-Za-z.]+$", "");
        return Regex.Replace(text, @"\s+[A-Za-z]$", "");
    }

    /// <summary>
    /// Enlarges 4x and marks pixels darker than the threshold as black, without inverting. A higher
    /// threshold treats more pixels as text.
    /// </summary>
    private static Bitmap PrepareBadgeText(Bitmap source, double threshold)
    {
        var enlarged = new Bitmap(source.Width * 4, source.Height * 4, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(enlarged))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, enlarged.Width, enlarged.Height);
        }
        for (var y = 0; y < enlarged.Height; y++)
            for (var x = 0; x < enlarged.Width; x++)
            {
                var pixel = enlarged.GetPixel(x, y);
                var text = pixel.GetBrightness() < threshold;
                enlarged.SetPixel(x, y, text ? Color.Black : Color.White);
            }
        return enlarged;
    }

    [GeneratedRegex(@"(?:For\s+)?(.+?)\s+Formation", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FormationRegex();

    /// <summary>
    /// Starts with a letter, followed by 2 to 30 letters, spaces, periods, apostrophes or hyphens,
    /// for 3 to 31 characters in total.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z .'\-]{2,30}$", RegexOptions.CultureInvariant)]
    private static partial Regex PlausibleInscriptionName();

    /// <summary>
    /// Captures a number with an optional point or comma decimal directly before a percent sign.
    /// </summary>
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*%", RegexOptions.CultureInvariant)]
    private static partial Regex AttributeValueRegex();

    /// <summary>
    /// Matches whole-word troop types in any case.
    /// </summary>
    [GeneratedRegex(@"\b(?:Infantry|Cavalry|Archer)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TroopTypeAttributeRegex();
}
