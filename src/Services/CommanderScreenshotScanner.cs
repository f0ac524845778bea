/*
 * Reads commander data from game screenshots with Tesseract OCR: a museum card's buffs and relic
 * image, a skill's name, type, requirement, description, upgrade values, icon and level, and the
 * talent Overview lines. Each scan loads the bitmap, cuts regions given as fractions of the image
 * size, binarizes them with Prepare, OCRs them with ReadText and parses the text with regular
 * expressions. The Isolated methods start this same executable as a worker process, and the
 * matching Run*WorkerAsync method writes the result or the error message to a JSON file, which the
 * caller reads back. Merge and MergeText combine a skill read from two screenshots.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static partial class CommanderScreenshotScanner
{
    /// <summary>
    /// Runs seven OCR passes over the buff region with different thresholds, colour filters and
    /// segmentation modes, then keeps the parse that found the most buffs, so a single bad
    /// threshold does not lose entries.
    /// </summary>
    public static CommanderMuseum ScanMuseum(string path)
    {
        using var source = new Bitmap(path);
        // Rejects small images and images that are not clearly portrait. For example, 600x800
        // passes because 600 ≤ 680, but 700x800 is rejected.
        if (source.Width < 100 || source.Height < 200 || source.Width > source.Height * 0.85)
        {
            throw new InvalidOperationException("Select a cropped museum card: include the relic at the top, commander and all buffs below, and the View button at the bottom.");
        }

        var candidates = new List<string>();
        // On a 1000x1400 card this region is (100, 840, 880, 308).
        var area = Relative(source, .10, .60, .88, .22);

        foreach (var threshold in new[] { 180, 150, 210 })
        {
            candidates.Add(ReadText(source, area, true, PageSegMode.SingleBlock, threshold, false));
        }
        foreach (var threshold in new[] { 140, 170, 200 })
        {
            candidates.Add(ReadText(source, area, true, PageSegMode.SingleBlock, threshold, true));
        }
        candidates.Add(ReadText(source, Relative(source, .10, .48, .88, .36), true, PageSegMode.SparseText, 180));
        var parsedCandidates = candidates.Select(ParseMuseumBuffs).ToList();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
        {
            for (var i = 0; i < candidates.Count; i++)
            {
                Console.Error.WriteLine($"Museum OCR {i}: {candidates[i]} => {string.Join(" | ", parsedCandidates[i])}");
            }
        }
        // Ties on buff count go to the candidate whose buffs also appear in the most other
        // candidates, so the reading the passes agree on wins.
        var buffs = parsedCandidates
            .OrderByDescending(candidate => candidate.Count)
            .ThenByDescending(candidate => candidate.Sum(buff => parsedCandidates.Count(other => other.Contains(buff))))
            .First();
        if (buffs.Count == 0)
        {
            throw new InvalidOperationException("No museum buffs could be read. Crop the complete individual museum card like the example, including its View button, and try again.");
        }
        // Counts raw lines that end in "+number" with an optional %, taking the highest count over
        // all candidates. If fewer buffs were parsed than that, some labels were lost, and the
        // scan fails instead of returning a partial list.
        var expectedCount = candidates.Max(text => Regex.Matches(text, @"[+]\s*\d+(?:[.,]\d+)?\s*%?\s*(?=\r?$)", RegexOptions.Multiline).Count);
        if (buffs.Count < expectedCount)
        {
            throw new InvalidOperationException("Some museum buff names could not be read reliably. Please crop the complete museum card more clearly and try again; the existing buffs have not been changed.");
        }
        var relicArea = MuseumRelicArea(source);
        return new CommanderMuseum { ImagePngBase64 = EncodeCrop(source, relicArea), Buffs = buffs, LastImportUtc = DateTimeOffset.UtcNow };
    }

    internal static Rectangle MuseumRelicArea(Bitmap source) => Relative(source, .16, .17, .68, .22);

    /// <summary>
    /// Turns OCR text into entries like "Infantry Attack +5%". A buff may span lines: "Cavalry
    /// Defense" followed by "+3%" builds the pending text "Cavalry Defense +3%", which then
    /// matches. Text before the first category word is dropped, and a label is kept only if it
    /// names a stat such as Attack or Speed.
    /// </summary>
    internal static List<string> ParseMuseumBuffs(string text)
    {
        var buffs = new List<string>();
        var pending = "";
        foreach (var rawLine in Lines(text))
        {
            // Corrects the common OCR misreads "Darnage" and "Darvage" to "Damage".
            var line = Regex.Replace(rawLine, @"\bDa(?:rn|rv)age\b", "Damage", RegexOptions.IgnoreCase);
            var category = Regex.Match(line, @"\b(?:Infantry|Cavalry|Archer|Archers|Siege|Troop|All|Active|Passive|Skill|Normal|Counterattack|Damage|March|Healing|Rage|Health|Defense|Attack|Ranged|Smite|Combo)\b", RegexOptions.IgnoreCase);
            // A line that begins with a category word, with no two-letter word before it, starts a
            // new buff and discards any unfinished one.
            if (category.Success && !Regex.IsMatch(line[..category.Index], @"[A-Za-z]{2,}"))
            {
                pending = "";
            }
            if (pending.Length == 0)
            {
                if (!category.Success || Regex.IsMatch(line[..category.Index], @"[A-Za-z]{2,}"))
                {
                    continue;
                }
                pending = line[category.Index..];
            }
            else
            {
                pending = pending + " " + line;
            }
            var match = Regex.Match(pending, @"^(?<label>[A-Za-z][A-Za-z '\-]*?)\s*\+\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>%)?$", RegexOptions.CultureInvariant);
            if (match.Success)
            {
                var label = match.Groups["label"].Value.Trim();
                if (Regex.IsMatch(label, @"\b(?:Attack|Defense|Health|Damage|Reduction|Speed|Capacity|Healing|Rage|Factor|Resistance)\b", RegexOptions.IgnoreCase))
                    buffs.Add($"{label} +{match.Groups["value"].Value.Replace(',', '.')}{match.Groups["unit"].Value}");
                pending = "";
                continue;
            }
            // A '+' line that still did not complete a buff, or pending text over 100 characters,
            // is abandoned so it cannot swallow the following buffs.
            if (line.Contains('+') || pending.Length > 100)
            {
                pending = "";
            }
        }
        // Duplicates are removed ignoring case, and the first spelling is kept.
        return buffs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static Task<CommanderMuseum> ScanMuseumIsolatedAsync(string path) =>
        RunIsolatedAsync<CommanderMuseum>("--commander-museum-scan-worker", path);

    public static async Task RunMuseumWorkerAsync(string input, string output) =>
        await WriteWorkerAsync(output, () => ScanMuseum(input));

    /// <summary>
    /// Reads the skill details panel line by line. The name is the first line longer than two
    /// characters before the "Active/Passive/Expertise Skill" line. The description runs from after
    /// the type or requirement line, whichever is later, up to "Upgrade Preview". When neither line
    /// is found it starts at the top.
    /// </summary>
    public static CommanderSkillScanResult ScanSkill(string path, int slot)
    {
        using var source = new Bitmap(path);
        Validate(source);
        var detailsArea = Relative(source, .615, .175, .365, .43);
        // Text from "Simplified" to the end of each line is cut off before indexing.
        var detailLines = Lines(ReadText(source, detailsArea, false, PageSegMode.Auto))
            .Select(line => Regex.Replace(line, @"\s*Simplified\b.*$", "", RegexOptions.IgnoreCase).Trim())
            .Where(line => line.Length > 0)
            .ToList();
        var headerIndex = detailLines.FindIndex(line => line.Contains("Upgrade Preview", StringComparison.OrdinalIgnoreCase));
        var requirementIndex = detailLines.FindIndex(line => line.Contains("Requirement", StringComparison.OrdinalIgnoreCase));
        var typeIndex = detailLines.FindIndex(line => Regex.IsMatch(line, @"\b(?:Active|Passive|Expertise)\s+Skill\b", RegexOptions.IgnoreCase));
        // If the type line is first (index 0) or missing, no name is taken.
        var name = typeIndex > 0 ? detailLines.Take(typeIndex).FirstOrDefault(line => line.Length > 2) ?? "" : "";
        var descriptionStart = Math.Max(typeIndex, requirementIndex) + 1;
        if (descriptionStart <= 0)
        {
            descriptionStart = 0;
        }
        var descriptionEnd = headerIndex < 0 ? detailLines.Count : headerIndex;
        var description = Join(detailLines.Skip(descriptionStart).Take(Math.Max(0, descriptionEnd - descriptionStart)));
        var previewLines = headerIndex < 0
            ? new List<string>()
            : detailLines.Skip(headerIndex + 1).ToList();
        // CurrentUpgradeValues reduces each preview row to its last value.
        var preview = headerIndex < 0 ? "" : CurrentUpgradeValues(Join(previewLines));

        var imageArea = SkillImageArea(source, slot);
        var skill = new CommanderSkill
        {
            Slot = slot,
            Name = Clean(name),
            Type = typeIndex >= 0 ? Clean(detailLines[typeIndex]) : "",
            Requirement = requirementIndex >= 0 ? Clean(detailLines[requirementIndex]) : "",
            Description = Clean(description),
            UpgradePreview = preview,
            ImagePngBase64 = EncodeCrop(source, imageArea),
            Level = slot <= 4 ? ReadPreviewLevel(source, detailsArea) : 1,
            LastImportUtc = DateTimeOffset.UtcNow
        };
        // Dark pixels where the down chevrons sit mean the panel continues. The caller is expected
        // to scan a second screenshot and combine the two with Merge.
        return new CommanderSkillScanResult { Skill = skill, RequiresContinuation = HasDownChevrons(source) };
    }

    /// <summary>
    /// Finds the "Overview" row in the left column and returns the rows below it. "Talent Points"
    /// rows and rows of two characters or fewer are dropped, and wrapped rows are rejoined by
    /// JoinTalentLines. It fails if the heading or any values are missing.
    /// </summary>
    public static CommanderTalentOverview ScanTalent(string path)
    {
        using var source = new Bitmap(path);
        Validate(source);
        var overviewArea = Relative(source, .008, .065, .205, .62);
        var rows = Lines(ReadText(source, overviewArea, true, PageSegMode.Auto, 150));
        var overviewIndex = rows.FindIndex(line => line.Contains("Overview", StringComparison.OrdinalIgnoreCase));
        if (overviewIndex < 0)
        {
            throw new InvalidOperationException("ROK Notes could not find the talent Overview on the left side of this screenshot.");
        }

        var overview = rows
            .Skip(overviewIndex + 1)
            .Select(Clean)
            .Where(line => line.Length > 2 && !line.Contains("Talent Points", StringComparison.OrdinalIgnoreCase));
        var lines = JoinTalentLines(overview);
        if (lines.Count == 0)
        {
            throw new InvalidOperationException("ROK Notes found the talent screen, but could not read any Overview values.");
        }

        return new CommanderTalentOverview { Lines = lines, LastImportUtc = DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// Scalar fields take the first scan's value unless it is blank or shorter than the
    /// continuation's. The text fields are stitched with MergeText. The icon always comes from the
    /// first scan, and its level is used when it is above 0.
    /// </summary>
    public static CommanderSkill Merge(CommanderSkill first, CommanderSkill continuation)
    {
        string Prefer(string firstValue, string secondValue)
            => string.IsNullOrWhiteSpace(firstValue)
                ? secondValue
                : (firstValue.Length < secondValue.Length ? secondValue : firstValue);

        return new CommanderSkill
        {
            Slot = first.Slot,
            Name = Prefer(first.Name, continuation.Name),
            Type = Prefer(first.Type, continuation.Type),
            Requirement = Prefer(first.Requirement, continuation.Requirement),
            Description = MergeText(first.Description, continuation.Description),
            UpgradePreview = CurrentUpgradeValues(MergeText(first.UpgradePreview, continuation.UpgradePreview)),
            ImagePngBase64 = first.ImagePngBase64,
            Level = first.Level > 0 ? first.Level : continuation.Level,
            LastImportUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Keeps one entry per label, in order of first appearance, with the last number of that
    /// label's value list. For example, "Damage Factor: 100 / 200 / 300 Healing: 5 / 10" becomes
    /// "Damage Factor: 300" and "Healing: 10" on separate lines. A repeated label overwrites the
    /// earlier value. If nothing matches, the cleaned input is returned.
    /// </summary>
    public static string CurrentUpgradeValues(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var order = new List<string>();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in UpgradeSectionRegex().Matches(Clean(text)))
        {
            var label = Clean(match.Groups["label"].Value);
            var numbers = NumberValueRegex().Matches(match.Groups["values"].Value).Select(match => match.Value).ToList();
            if (label.Length == 0 || numbers.Count == 0)
            {
                continue;
            }

            if (!values.ContainsKey(label))
            {
                order.Add(label);
            }
            values[label] = $"{label}: {numbers[^1]}";
        }

        return values.Count > 0
            ? string.Join(Environment.NewLine, order.Select(label => values[label]))
            : Clean(text);
    }

    public static Task<CommanderSkillScanResult> ScanSkillIsolatedAsync(string path, int slot) =>
        RunIsolatedAsync<CommanderSkillScanResult>("--commander-skill-scan-worker", path, slot.ToString());

    public static Task<CommanderTalentOverview> ScanTalentIsolatedAsync(string path) =>
        RunIsolatedAsync<CommanderTalentOverview>("--commander-talent-scan-worker", path);

    public static async Task RunSkillWorkerAsync(string input, string output, int slot) =>
        await WriteWorkerAsync(output, () => ScanSkill(input, slot));

    public static async Task RunTalentWorkerAsync(string input, string output) =>
        await WriteWorkerAsync(output, () => ScanTalent(input));

    /// <summary>
    /// Runs a scan in a separate copy of this executable, passing the mode argument, the input
    /// path, a result path in a fresh temp folder and any extra values. It throws if no result file
    /// appears, if the envelope holds an error, or if the result is null. The temp folder is always
    /// deleted, and failures during that cleanup are ignored.
    /// </summary>
    private static async Task<T> RunIsolatedAsync<T>(string argument, string input, params string[] extra)
    {
        var root = Path.Combine(Path.GetTempPath(), "rok-notes-commander-ocr", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var output = Path.Combine(root, "result.json");
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The OCR worker executable could not be located.")) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add(argument);
            start.ArgumentList.Add(input);
            start.ArgumentList.Add(output);
            foreach (var value in extra)
            {
                start.ArgumentList.Add(value);
            }
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The commander OCR worker could not be started.");
            await process.WaitForExitAsync();
            if (!File.Exists(output))
            {
                throw new InvalidOperationException("The commander OCR worker stopped unexpectedly.");
            }
            var envelope = JsonSerializer.Deserialize<WorkerEnvelope<T>>(await File.ReadAllTextAsync(output)) ?? throw new InvalidOperationException("The commander OCR worker returned no result.");
            if (!string.IsNullOrWhiteSpace(envelope.Error))
            {
                throw new InvalidOperationException(envelope.Error);
            }
            return envelope.Result ?? throw new InvalidOperationException("The commander OCR worker returned no scan data.");
        }
        finally
        {
            try
            {
                Directory.Delete(root, true);
            }
            catch
            {
            }
        }
    }

    private sealed class WorkerEnvelope<T>
    {
        public T? Result { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Every outcome becomes a result file: success fills Result, and an exception stores only its
    /// base exception's message in Error. RunIsolatedAsync rethrows that message in the calling
    /// process.
    /// </summary>
    private static async Task WriteWorkerAsync<T>(string output, Func<T> scan)
    {
        var envelope = new WorkerEnvelope<T>();
        try
        {
            envelope.Result = scan();
        }
        catch (Exception ex)
        {
            envelope.Error = ex.GetBaseException().Message;
        }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(envelope));
    }

    /// <summary>
    /// Builds a new Tesseract engine (English, LSTM only) for each call, using the data folder that
    /// EnsureOcrRuntime returns, and OCRs the prepared crop sent as PNG bytes.
    /// </summary>
    private static string ReadText(Bitmap source, Rectangle area, bool lightText = false, PageSegMode segmentation = PageSegMode.Auto, int lightThreshold = 150, bool neutralText = false)
    {
        var data = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = data;
        using var engine = new TesseractEngine(Path.Combine(data, "tessdata"), "eng", EngineMode.LstmOnly);
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        using var prepared = Prepare(crop, lightText, lightThreshold, neutralText);
        using var memory = new MemoryStream();
        prepared.Save(memory, ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(memory.ToArray());
        using var page = engine.Process(pix, segmentation);
        return page.GetText() ?? "";
    }

    /// <summary>
    /// Doubles the size with bicubic scaling, then sets each pixel to black (text) or white using
    /// the weighted lightness (299R+587G+114B)/1000. With lightText, pixels brighter than the
    /// threshold count as text; otherwise pixels darker than 220 do. neutralText also requires a
    /// channel spread under 45. So (250,200,50) has lightness 197, which passes threshold 170, but
    /// it is rejected for its spread of 200.
    /// </summary>
    private static Bitmap Prepare(Bitmap source, bool lightText, int lightThreshold = 150, bool neutralText = false)
    {
        var output = new Bitmap(source.Width * 2, source.Height * 2, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(output))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, output.Width, output.Height);
        }
        for (var y = 0; y < output.Height; y++)
        {
            for (var x = 0; x < output.Width; x++)
            {
                var pixel = output.GetPixel(x, y);
                var lightness = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                var isText = lightText ? lightness > lightThreshold : lightness < 220;
                if (neutralText)
                {
                    isText &= Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) - Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) < 45;
                }
                output.SetPixel(x, y, isText ? Color.Black : Color.White);
            }
        }
        return output;
    }

    private static Rectangle SkillImageArea(Bitmap source, int slot)
    {
        if (slot < 1 || slot > 5)
        {
            throw new InvalidOperationException("The commander skill slot is invalid.");
        }

        // Horizontal icon centres, as fractions of the width, for slots 1 to 5.
        double[] icons = [.801, .842, .881, .920, .960];
        // For a 1920x1080 shot, size is round(66.96) = 67, and slot 1 gives the rectangle (1504,
        // 658, 67, 67).
        var size = Math.Max(42, (int)Math.Round(source.Height * .062));
        var x = (int)Math.Round(source.Width * icons[slot - 1] - size / 2.0);
        var y = (int)Math.Round(source.Height * .640 - size / 2.0);
        return Clamp(source, new Rectangle(x, y, size, size));
    }

    /// <summary>
    /// Finds the level by seeing which of the five upgrade values is printed darker. It first
    /// locates each row under "Upgrade Preview" that contains a colon, then OCRs every row symbol
    /// by symbol. Returns 0 unless every such row has exactly five numbers with exactly one dark
    /// number, and all rows agree. For example, a dark third number gives level 3.
    /// </summary>
    internal static int ReadPreviewLevel(Bitmap source, Rectangle area)
    {
        var data = RokStatisticsScreenshotService.EnsureOcrRuntime();
        TesseractEnviornment.CustomSearchPath = data;
        using var engine = new TesseractEngine(Path.Combine(data, "tessdata"), "eng", EngineMode.LstmOnly);
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        using var prepared = Prepare(crop, false);
        using var memory = new MemoryStream();
        prepared.Save(memory, ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(memory.ToArray());
        var rows = new List<Rectangle>();
        using (var page = engine.Process(pix, PageSegMode.SingleBlock))
        using (var iterator = page.GetIterator())
        {
            var inPreview = false;
            iterator.Begin();
            do
            {
                var text = iterator.GetText(PageIteratorLevel.TextLine) ?? "";
                if (text.Contains("Upgrade Preview", StringComparison.OrdinalIgnoreCase))
                {
                    inPreview = true;
                    continue;
                }
                if (inPreview && text.Contains(':') && iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var row))
                {
                    // Rows are padded by 6 px and clamped to the prepared image. Their coordinates
                    // are in the doubled-size image.
                    rows.Add(Clamp(prepared, new Rectangle(row.X1 - 6, row.Y1 - 6, row.Width + 12, row.Height + 12)));
                }
            }
            while (iterator.Next(PageIteratorLevel.TextLine));
        }

        var levels = new List<int>();
        foreach (var row in rows)
        {
            using var rowImage = prepared.Clone(row, PixelFormat.Format24bppRgb);
            using var rowMemory = new MemoryStream();
            rowImage.Save(rowMemory, ImageFormat.Png);
            using var rowPix = Pix.LoadFromMemory(rowMemory.ToArray());
            using var page = engine.Process(rowPix, PageSegMode.SingleLine);
            using var iterator = page.GetIterator();
            var rowText = "";
            var rowBoxes = new List<Rectangle>();
            iterator.Begin();
            do
            {
                var text = iterator.GetText(PageIteratorLevel.Symbol) ?? "";
                if (!iterator.TryGetBoundingBox(PageIteratorLevel.Symbol, out var box))
                {
                    continue;
                }
                rowText += text;
                // One box is added per character so that rowBoxes stays index-aligned with
                // rowText. Row offsets turn the boxes back into prepared-image coordinates.
                rowBoxes.AddRange(text.Select(_ => new Rectangle(box.X1 + row.X, box.Y1 + row.Y, box.Width, box.Height)));
            }
            while (iterator.Next(PageIteratorLevel.Symbol));
            var colon = rowText.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            var numbers = Regex.Matches(rowText[(colon + 1)..], @"\d+(?:[.,]\d+)?");
            if (numbers.Count != 5)
            {
                continue;
            }
            var matches = new List<int>();
            for (var index = 0; index < numbers.Count; index++)
            {
                var number = numbers[index];
                var strongPixels = 0;
                var pixels = 0;
                // The box index is colon + 1 + number.Index, because the number matches are found
                // in the text after the colon.
                foreach (var box in rowBoxes.Skip(colon + 1 + number.Index).Take(number.Length))
                {
                    // Halving the prepared coordinates maps back to the original crop, whose real
                    // colours are checked here instead of the black-and-white image.
                    for (var y = box.Top / 2; y < (box.Bottom + 1) / 2 && y < crop.Height; y++)
                    {
                        for (var x = box.Left / 2; x < (box.Right + 1) / 2 && x < crop.Width; x++)
                        {
                            var color = crop.GetPixel(x, y);
                            var value = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                            if (value < 220)
                            {
                                pixels++;
                            }
                            if (value < 100)
                            {
                                strongPixels++;
                            }
                        }
                    }
                }
                // A number counts as highlighted when at least 3 pixels have lightness under 100,
                // and these are more than 30% of its non-background pixels.
                if (strongPixels >= 3 && strongPixels > pixels * .30)
                {
                    matches.Add(index + 1);
                }
            }
            // Zero or several highlighted numbers makes the whole level unreadable, not just this
            // row.
            if (matches.Count != 1)
            {
                return 0;
            }
            levels.Add(matches[0]);
        }
        return levels.Count > 0 && levels.Distinct().Count() == 1 ? levels[0] : 0;
    }

    /// <summary>
    /// Counts pixels with an average channel value under 195 in a small fixed region. The result is
    /// true when more than 4.5% are dark; for a 20x30 region, that means more than 27 pixels.
    /// </summary>
    private static bool HasDownChevrons(Bitmap source)
    {
        var area = Relative(source, .79, .568, .020, .030);
        var dark = 0;
        for (var y = area.Top; y < area.Bottom; y++)
        {
            for (var x = area.Left; x < area.Right; x++)
            {
                var color = source.GetPixel(x, y);
                if ((color.R + color.G + color.B) / 3 < 195)
                {
                    dark++;
                }
            }
        }
        return dark > area.Width * area.Height * .045;
    }

    private static string EncodeCrop(Bitmap source, Rectangle area)
    {
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        using var memory = new MemoryStream();
        crop.Save(memory, ImageFormat.Png);
        return Convert.ToBase64String(memory.ToArray());
    }

    /// <summary>
    /// Converts fractional coordinates to pixels, truncating them, and clips the result to the
    /// image.
    /// </summary>
    private static Rectangle Relative(Bitmap source, double x, double y, double width, double height) =>
        Clamp(source, new Rectangle((int)(source.Width * x), (int)(source.Height * y), (int)(source.Width * width), (int)(source.Height * height)));

    /// <summary>
    /// Anything outside the bitmap is cut off. A rectangle fully outside becomes empty.
    /// </summary>
    private static Rectangle Clamp(Bitmap source, Rectangle area) =>
        Rectangle.Intersect(new Rectangle(0, 0, source.Width, source.Height), area);

    private static void Validate(Bitmap source)
    {
        if (source.Width < 1100 || source.Height < 600)
        {
            throw new InvalidOperationException("Please select the complete commander screenshot in the original game resolution.");
        }
    }

    private static List<string> Lines(string text) =>
        Regex.Split(text ?? "", @"\r?\n").Select(Clean).Where(line => line.Length > 0).ToList();

    private static string Join(IEnumerable<string> values) => Clean(string.Join(' ', values));

    /// <summary>
    /// Replaces '|' with 'I', trims, and collapses each whitespace run to one space. A null value
    /// becomes "".
    /// </summary>
    private static string Clean(string value) =>
        Regex.Replace((value ?? "").Replace('|', 'I').Trim(), @"\s+", " ");

    /// <summary>
    /// Joins two OCR passes of overlapping text. Blank or contained text returns the other side.
    /// Otherwise the longest shared run of at least three words, at the end of the first and start
    /// of the second, is written once. For example, "a b c d e" and "c d e f" give "a b c d e f".
    /// Without such an overlap the two texts are simply concatenated.
    /// </summary>
    private static string MergeText(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first)) return second;
        if (string.IsNullOrWhiteSpace(second) || first.Contains(second, StringComparison.OrdinalIgnoreCase)) return first;
        if (second.Contains(first, StringComparison.OrdinalIgnoreCase)) return second;

        var firstWords = Clean(first).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var secondWords = Clean(second).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var overlap = Math.Min(firstWords.Length, secondWords.Length); overlap >= 3; overlap--)
        {
            if (firstWords[^overlap..].SequenceEqual(secondWords[..overlap], StringComparer.OrdinalIgnoreCase))
            {
                return Clean(string.Join(' ', firstWords.Concat(secondWords.Skip(overlap))));
            }
        }
        return Clean(first + " " + second);
    }

    /// <summary>
    /// Collects lines until the joined text holds a signed percentage. For example, "Infantry
    /// Attack" then "+3%" becomes "Infantry Attack +3%". Any leftover text is still added as a last
    /// line.
    /// </summary>
    private static List<string> JoinTalentLines(IEnumerable<string> lines)
    {
        var result = new List<string>();
        var pending = "";
        foreach (var line in lines)
        {
            pending = Clean(pending + " " + line);
            if (Regex.IsMatch(pending, @"[+-]\d+(?:[.,]\d+)?\s*%"))
            {
                result.Add(pending);
                pending = "";
            }
        }
        if (!string.IsNullOrWhiteSpace(pending))
        {
            result.Add(pending);
        }
        return result;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpaceRegex();

    /// <summary>
    /// Matches a label, a colon and the text up to the next label and colon, or to the end of the
    /// input. CurrentUpgradeValues uses it to split preview rows.
    /// </summary>
    [GeneratedRegex(@"(?<label>[A-Za-z][A-Za-z0-9 /'()\-]+?):\s*(?<values>.*?)(?=(?:[A-Za-z][A-Za-z0-9 /'()\-]+?):|$)", RegexOptions.CultureInvariant)]
    private static partial Regex UpgradeSectionRegex();

    [GeneratedRegex(@"[+-]?\d+(?:[.,]\d+)?%?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberValueRegex();
}
