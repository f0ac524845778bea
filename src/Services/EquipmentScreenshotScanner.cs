/*
 * Reads an equipment detail view from one to eight game screenshots with Tesseract OCR and turns
 * it into an EquipmentScanResult. Scan OCRs the left strip of each page into text rows and redraws
 * the iconic tier markers by counting dark strokes. It joins continuation pages onto the first by
 * matching overlapping rows, then splits the merged rows at section headers into attributes,
 * iconic tiers, special talent and set bonuses, and crops the item icon at fixed fractions of
 * screen height. ScanIsolatedAsync runs a scan in a child copy of the current executable and reads
 * back a JSON WorkerEnvelope of the shape RunWorkerAsync writes. ValidateReplacement checks a
 * finished scan against a saved entry before it may replace it.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;
using Tesseract;

namespace RokAccountNotes.Services;

public static partial class EquipmentScreenshotScanner
{
    /// <summary>
    /// Wraps a single path in a one-element list so both overloads share the same pipeline.
    /// </summary>
    public static EquipmentScanResult Scan(string path, string slotKey) => Scan([path], slotKey);

    /// <summary>
    /// Every failure surfaces as an InvalidOperationException whose message is meant for the user;
    /// nothing is returned partially.
    /// </summary>
    public static EquipmentScanResult Scan(IReadOnlyList<string> paths, string slotKey)
    {
        // SlotNames and EquipmentImageCenters hold the same eight keys, so passing this check also
        // guarantees the indexer lookup in GetEquipmentImageArea finds the slot.
        if (!SlotNames.ContainsKey(slotKey)) throw new InvalidOperationException("ROK Notes received an invalid target equipment slot.");
        using ScanPages pages = new(paths);
        // The first page is the reference: its size is checked here and its height drives every
        // later fraction, including for continuation pages.
        var source = pages.Images[0]; if (source.Width < 900 || source.Height < 500) throw new InvalidOperationException("The screenshot is too small. Please use the complete equipment details screen.");
        // Only the left 25.5% of the width is OCR'd, on every page; for a 1920-wide screenshot
        // that is round(489.6) = 490 pixels.
        var header = new Rectangle(0, 0, Math.Min(source.Width, (int)Math.Round(source.Width * 0.255)), source.Height);
        // The runtime folder is set as the native search path before the engine below is
        // constructed, and its tessdata subfolder supplies the language data.
        string runtime = RokStatisticsScreenshotService.EnsureOcrRuntime(); TesseractEnviornment.CustomSearchPath = runtime;
        // One engine is reused for all pages and disposed when Scan returns.
        using var engine = new TesseractEngine(Path.Combine(runtime, "tessdata"), "eng", EngineMode.LstmOnly);
        var lines = ReadLines(engine, source, header);
        // Markers are redrawn per page because the stroke count reads that page's own pixels.
        lines = NormalizePageMarkers(lines, source);
        // Reassigned for each continuation, so the final value reflects only the last page.
        bool pageIncomplete = NeedsContinuation(source, lines);
        // latestLines keeps the previous page's raw rows for the duplicate check, while lines
        // accumulates the merged result.
        var latestLines = lines;
        // The first page's name is the reference every continuation must repeat.
        string name = NormalizeName(ReadName(lines, source.Height), slotKey);
        for (int p = 1; p < pages.Images.Count; p++)
        {
            // Same size is required because merging and all position fractions use the first
            // page's height.
            var page = pages.Images[p]; if (page.Size != source.Size) throw new InvalidOperationException("Use the same game resolution for every continuation screenshot.");
            var pageLines = ReadLines(engine, page, header); pageLines = NormalizePageMarkers(pageLines, page);
            // Identical row text means the view was not scrolled, so nothing new could be merged.
            if (pageLines.Select(line => line.Text).SequenceEqual(latestLines.Select(line => line.Text))) throw new InvalidOperationException("This is the same equipment view. Scroll down inside the description before capturing the continuation. Nothing was imported.");
            // Compared case-insensitively after the helmet name fix; a name read empty on one page
            // but not the other also fails here.
            if (!string.Equals(name, NormalizeName(ReadName(pageLines, page.Height), slotKey), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The continuation screenshot shows a different item or its name could not be read. Nothing was imported.");
            pageIncomplete = NeedsContinuation(page, pageLines);
            // MergePages returns a new list and drops footer rows, so the merged list never
            // includes the footer area of earlier pages.
            lines = MergePages(lines, pageLines, source.Height);
            latestLines = pageLines;
        }
        // Setting ROK_NOTES_OCR_DEBUG to 1 dumps the merged rows to standard error.
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.Error.WriteLine("Equipment OCR: " + string.Join(" | ", lines.Select(line => line.Text)));
        // Headers are found by substring, taking the first matching row.
        int equipmentHeader = IndexOf(lines, "Equipment Attributes");
        int iconicHeader = IndexOf(lines, "Iconic Attributes");
        if (equipmentHeader < 0) throw new InvalidOperationException("ROK Notes could not identify Equipment Attributes on the screenshot.");
        // An iconic header found at or before the equipment header is treated as absent.
        if (iconicHeader <= equipmentHeader) iconicHeader = -1;
        // The slot row is optional; only when it was read must it name the clicked slot.
        var selectedSlot = lines.FirstOrDefault(line => line.Text.Contains("Equipment Slot", StringComparison.OrdinalIgnoreCase));
        if (selectedSlot is not null && !SlotTextMatches(slotKey, selectedSlot.Text)) throw new InvalidOperationException($"The selected screenshot does not match the clicked {slotKey} slot.");
        // The returned name is read again from the merged rows, still using the first page's
        // height for the name band.
        string latestName = NormalizeName(ReadName(lines, source.Height), slotKey);
        // Accessory slots keep their equipment section as free text instead of parsed attributes.
        bool accessory = slotKey.StartsWith("accessory", StringComparison.OrdinalIgnoreCase);
        // Special Talent and Set Effects are searched only after the iconic header, or after the
        // equipment header when there is none.
        int iconicStart = iconicHeader >= 0 ? iconicHeader + 1 : equipmentHeader + 1;
        int specialIndex = lines.FindIndex(iconicStart, line => line.Text.Contains("Special Talent", StringComparison.OrdinalIgnoreCase));
        int setIndex = lines.FindIndex(iconicStart, line => line.Text.Contains("Set Effects", StringComparison.OrdinalIgnoreCase));
        // The equipment section ends at the nearest later section; with equipmentHeader 5,
        // iconicHeader 12, no talent and setIndex 20, the candidates are 12 and 20, so it ends at
        // 12.
        int iconicEnd = new[] { iconicHeader, specialIndex, setIndex }.Where(index => index > equipmentHeader).DefaultIfEmpty(lines.Count).Min();
        // Takes only the rows strictly between the equipment header and that end.
        var equipmentRows = lines.Skip(equipmentHeader + 1).Take(iconicEnd - equipmentHeader - 1).ToList();
        // This flag is passed as hasSpecialTalent, which lets the parsers keep a second number on
        // a row as the talent value.
        bool requireCompleteIconics = specialIndex >= 0 || pageIncomplete;
        string equipmentDescription = accessory ? NormalizeDescription(equipmentRows) : "";
        // Level 0 puts ParseAttributes into plain attribute mode, where rows without a value are
        // skipped.
        var attributes = accessory ? new List<EquipmentAttribute>() : ParseAttributes(equipmentRows, 0, source, requireCompleteIconics);
        var iconicAttributes = new List<EquipmentAttribute>();
        if (iconicHeader >= 0)
        {
            // The iconic section ends at the talent or set header, whichever comes first after it,
            // else at the end of the rows.
            int iconicEndForParsing = new[] { specialIndex, setIndex }.Where(index => index > iconicHeader).DefaultIfEmpty(lines.Count).Min();
            var iconicRows = lines.Skip(iconicHeader + 1).Take(iconicEndForParsing - iconicHeader - 1);
            // On an incomplete view a failed tier read yields no iconics instead of failing; on a
            // complete view the error propagates.
            try { iconicAttributes = ParseIconicAttributes(iconicRows, source, requireCompleteIconics); }
            catch (InvalidOperationException) when (pageIncomplete) { iconicAttributes = []; }
        }
        // The talent type comes from the header row itself, e.g. the text inside its parentheses.
        string specialTalentType = specialIndex >= 0 ? ParseSpecialTalent(lines[specialIndex].Text) : "";
        // If the talent header is scrolled out of view but talent values were read, a generic type
        // is recorded.
        if (pageIncomplete && specialIndex < 0 && attributes.Concat(iconicAttributes).Any(attribute => attribute.SpecialTalentValue > 0)) specialTalentType = "Special Talent";
        // ParseSet returns an empty name and list when setIndex is -1.
        var set = ParseSet(lines, setIndex);
        // && binds tighter than ||: the scan fails on an empty name, or when a complete view
        // yielded no attributes, no iconics and no description.
        if (string.IsNullOrWhiteSpace(latestName) || !pageIncomplete && attributes.Count == 0 && iconicAttributes.Count == 0 && string.IsNullOrWhiteSpace(equipmentDescription)) throw new InvalidOperationException("ROK Notes could not read the equipment name and attributes from this screenshot.");
        var crop = GetEquipmentImageArea(source, slotKey);
        // Confidence example: 3 attributes, a name longer than 3, iconics present and no
        // description give .35 + .36 + .15 + .08 = .94; six attributes would reach 1.30 and clamp
        // to 1.
        return new() { SlotKey = slotKey, Name = latestName, ImagePngBase64 = EncodeCrop(source, crop), Attributes = attributes, IconicAttributes = iconicAttributes, EquipmentDescription = equipmentDescription, SpecialTalentType = specialTalentType, SetName = set.Name, SetBonuses = set.Bonuses,
            RequiresContinuation = pageIncomplete, Confidence = Math.Clamp(.35 + attributes.Count * .12 + (latestName.Length > 3 ? .15 : 0) + (iconicAttributes.Count > 0 ? .08 : 0) + (equipmentDescription.Length > 20 ? .12 : 0), 0, 1) };
    }

    /// <summary>
    /// Single-path overload of the isolated scan.
    /// </summary>
    public static Task<EquipmentScanResult> ScanIsolatedAsync(string path, string slotKey) => ScanIsolatedAsync([path], slotKey);

    /// <summary>
    /// The temp folder is deleted in the finally block whether the worker succeeded or not, and any
    /// failure deleting it is ignored.
    /// </summary>
    public static async Task<EquipmentScanResult> ScanIsolatedAsync(IReadOnlyList<string> paths, string slotKey)
    {
        // The "N" GUID format gives 32 hex digits without hyphens, so concurrent scans get
        // separate folders and result files.
        string root = Path.Combine(Path.GetTempPath(), "rok-notes-equipment-ocr", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string output = Path.Combine(root, "result.json");
        try
        {
            // Environment.ProcessPath can be null, in which case no worker is started.
            var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The OCR worker executable could not be located.")) { UseShellExecute = false, CreateNoWindow = true };
            // Argument order is flag, first path, output file, slot key, then continuation paths,
            // matching RunWorkerAsync's input, output, slotKey and continuation parameters.
            info.ArgumentList.Add("--equipment-scan-worker"); info.ArgumentList.Add(paths[0]); info.ArgumentList.Add(output); info.ArgumentList.Add(slotKey);
            foreach (string continuation in paths.Skip(1)) info.ArgumentList.Add(continuation);
            using var process = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("The equipment OCR worker could not be started.");
            // The exit code is not inspected; whether the result file exists decides success.
            await process.WaitForExitAsync();
            // A missing file means the worker ended before writing its envelope.
            if (!File.Exists(output)) throw new InvalidOperationException("The equipment OCR worker stopped unexpectedly.");
            var envelope = JsonSerializer.Deserialize<WorkerEnvelope>(await File.ReadAllTextAsync(output)) ?? throw new InvalidOperationException("The equipment OCR worker returned no result.");
            // A worker-side error message is rethrown unchanged in this process.
            if (!string.IsNullOrWhiteSpace(envelope.Error)) throw new InvalidOperationException(envelope.Error);
            return envelope.Result ?? throw new InvalidOperationException("The equipment OCR worker returned no scan data.");
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    /// <summary>
    /// Every exception is caught, so an envelope is written even when the scan fails.
    /// </summary>
    public static async Task RunWorkerAsync(string input, string output, string slotKey, string[]? continuation = null)
    {
        var envelope = new WorkerEnvelope();
        // GetBaseException reports the innermost exception's message; a null continuation becomes
        // just the single input path.
        try { envelope.Result = Scan([input, .. continuation ?? []], slotKey); } catch (Exception error) { envelope.Error = error.GetBaseException().Message; }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(envelope));
    }

    /// <summary>
    /// Serialized and read with default JsonSerializer options on both sides, so property names
    /// match; RunWorkerAsync sets exactly one of the two properties.
    /// </summary>
    private sealed class WorkerEnvelope { public EquipmentScanResult? Result { get; set; } public string? Error { get; set; } }
    /// <summary>Owns isolated backing bitmaps across multi-page parsing.</summary>
    private sealed class ScanPages : IDisposable
    {
        /// <summary>
        /// Bitmaps are kept in path order, so index 0 is always the reference page.
        /// </summary>
        public List<Bitmap> Images { get; } = [];
        public ScanPages(IReadOnlyList<string> paths)
        {
            // Allows one to eight pages.
            if (paths.Count is < 1 or > 8) throw new InvalidOperationException("Select between one and eight equipment screenshots.");
            // If any path fails to load, bitmaps already opened are disposed before the error is
            // rethrown, since Scan's using never receives this object.
            try { foreach (string path in paths) Images.Add(new Bitmap(path)); } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Disposes every loaded bitmap.
        /// </summary>
        public void Dispose() { foreach (Bitmap image in Images) image.Dispose(); }
    }
    /// <summary>
    /// X is measured leftward from the right edge and Y downward from the top, both as fractions of
    /// screen height; for 1920x1080 the helmet centre is 1920 - 303 = 1617 across and 373 down.
    /// </summary>
    private static readonly Dictionary<string, (double X, double Y)> EquipmentImageCenters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["helmet"] = (.281, .345), ["chest"] = (.281, .466), ["weapon"] = (.354, .538), ["gloves"] = (.208, .538),
        ["legs"] = (.281, .611), ["accessory1"] = (.354, .684), ["accessory2"] = (.208, .684), ["shoes"] = (.281, .756)
    };
    /// <summary>
    /// Values are the words accepted in the Equipment Slot row; both accessory slots share the same
    /// words, so that row cannot tell them apart.
    /// </summary>
    private static readonly Dictionary<string, string[]> SlotNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["helmet"] = ["helm", "helmet"], ["chest"] = ["chest", "armor"], ["legs"] = ["legs", "leg"], ["gloves"] = ["glove", "gloves"],
        ["shoes"] = ["shoe", "shoes", "boots"], ["weapon"] = ["weapon"], ["accessory1"] = ["accessory", "accessories"], ["accessory2"] = ["accessory", "accessories"]
    };

    /// <summary>
    /// Box is in page pixels; HeaderBox keeps a tier's first-row box after rows are merged; Page is
    /// the bitmap a row came from, so pixel checks still read the right page after merging.
    /// </summary>
    internal sealed record OcrLine(string Text, Rectangle Box, Rectangle? HeaderBox = null, Bitmap? Page = null);

    private static List<OcrLine> ReadLines(TesseractEngine engine, Bitmap source, Rectangle area)
    {
        // Crops the text strip into a 24-bit copy that PrepareText can read.
        using var crop = source.Clone(area, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // PrepareText doubles the size, so Tesseract's coordinates are halved below.
        using var prepared = PrepareText(crop);
        using var stream = new MemoryStream();
        prepared.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        // The PNG round trip converts the prepared bitmap into a Pix that Tesseract accepts.
        using var pix = Pix.LoadFromMemory(stream.ToArray());
        // Sparse text mode finds scattered words without assuming a single column.
        using var page = engine.Process(pix, PageSegMode.SparseText);
        using var iterator = page.GetIterator();
        iterator.Begin();
        var words = new List<(string Text, Rectangle Box)>();
        do
        {
            string text = Clean(iterator.GetText(PageIteratorLevel.Word));
            // continue in a do-while jumps to the while condition, so the iterator still advances
            // past empty words.
            if (text.Length == 0 || !iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box)) continue;
            // Maps back to page pixels: a word at X1 = 400 in the doubled image sits 200 pixels
            // right of area.X; sizes never fall below 1.
            words.Add((text, new Rectangle(area.X + box.X1 / 2, area.Y + box.Y1 / 2, Math.Max(1, (box.X2 - box.X1) / 2), Math.Max(1, (box.Y2 - box.Y1) / 2))));
        } while (iterator.Next(PageIteratorLevel.Word));
        // Group words into rows by their vertical position, then keep the
        // words of each row in left-to-right order.
        var rows = new List<List<(string Text, Rectangle Box)>>();
        // Words are processed top-down so rows form greedily.
        foreach (var word in words.OrderBy(value => value.Box.Top))
        {
            // Tolerance is half the word height but at least 7 pixels; a 20-pixel word may join a
            // row whose mean top is within 10 pixels.
            int tolerance = Math.Max(7, word.Box.Height / 2);
            // A word joins the first row within tolerance of that row's current mean top, and the
            // mean shifts as words join.
            var row = rows.FirstOrDefault(items => Math.Abs(items.Average(value => value.Box.Top) - word.Box.Top) <= tolerance);
            if (row is null) rows.Add([word]); else row.Add(word);
        }
        // Rows come out top to bottom, each with words joined left to right and a box that is the
        // union of its words.
        return rows.OrderBy(group => group.Average(value => value.Box.Top)).Select(group =>
        {
            var orderedWords = group.OrderBy(value => value.Box.Left).ToList();
            int left = orderedWords.Min(value => value.Box.Left); int top = orderedWords.Min(value => value.Box.Top);
            int right = orderedWords.Max(value => value.Box.Right); int bottom = orderedWords.Max(value => value.Box.Bottom);
            string text = Clean(string.Join(' ', orderedWords.Select(value => value.Text)));
            return new OcrLine(text, new Rectangle(left, top, right - left, bottom - top), null, source);
        }).ToList();
    }

    /// <summary>
    /// Returns a new bitmap the caller must dispose: a bicubic 2x enlargement reduced to pure black
    /// and white.
    /// </summary>
    private static Bitmap PrepareText(Bitmap source)
    {
        var output = new Bitmap(source.Width * 2, source.Height * 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(output))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, output.Width, output.Height);
        }
        for (int y = 0; y < output.Height; y++) for (int x = 0; x < output.Width; x++)
        {
            var pixel = output.GetPixel(x, y);
            // Integer luma with .299/.587/.114 weights; pure red (255,0,0) gives 76 and becomes
            // ink, while grey 200 stays white.
            bool ink = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000 < 172;
            output.SetPixel(x, y, ink ? Color.Black : Color.White);
        }
        return output;
    }

    /// <summary>
    /// Collects rows whose top lies between 14.5% and 23% of the height (156.6 to 248.4 at 1080)
    /// and, when a LEGENDARY or Equipment Level row exists, that come before it.
    /// </summary>
    private static string ReadName(List<OcrLine> lines, int height)
    {
        int start = lines.FindIndex(line => line.Text.Contains("LEGENDARY", StringComparison.OrdinalIgnoreCase) || line.Text.Contains("Equipment Level", StringComparison.OrdinalIgnoreCase));
        // Strips characters other than letters, digits, space, apostrophe, ampersand and hyphen,
        // and drops fragments of three characters or fewer.
        var parts = lines.Where((line, index) => line.Box.Top >= height * .145 && line.Box.Top <= height * .23 && (start < 0 || index < start)).Select(line => Regex.Replace(line.Text, @"[^A-Za-z0-9 '&\-]", "").Trim()).Where(text => text.Length > 3 && !text.Contains("LEGENDARY", StringComparison.OrdinalIgnoreCase)).ToList();
        return string.Join(' ', parts).Trim();
    }

    /// <summary>
    /// For helmets only, reorders a name read as "Helm Gold X" into "Gold Helm X".
    /// </summary>
    private static string NormalizeName(string name, string slotKey) => slotKey.Equals("helmet", StringComparison.OrdinalIgnoreCase) && name.StartsWith("Helm Gold ", StringComparison.OrdinalIgnoreCase) ? "Gold Helm " + name["Helm Gold ".Length..] : name;

    /// <summary>
    /// With iconicStartLevel 0 rows without values are skipped; a positive start enables tier
    /// counting, row joining and text-only tiers.
    /// </summary>
    private static List<EquipmentAttribute> ParseAttributes(IEnumerable<OcrLine> sourceLines, int iconicStartLevel, Bitmap source, bool hasSpecialTalent)
    {
        var attributes = new List<EquipmentAttribute>();
        var lines = sourceLines.ToList();
        var valueRegex = ValueRegex();
        int iconicLevel = iconicStartLevel;
        for (int index = 0; index < lines.Count; index++)
        {
            // In tier mode parsing stops after level 5.
            if (iconicStartLevel > 0 && iconicLevel > 5) break;
            string text = Clean(lines[index].Text).Replace("—", "-");
            // In tier mode a row without values is joined with the next row when that row starts
            // with a number, and the next row is consumed.
            if (iconicStartLevel > 0 && valueRegex.Matches(text).Count == 0 && index + 1 < lines.Count && Regex.IsMatch(lines[index + 1].Text, @"^\s*\+?\d", RegexOptions.CultureInvariant)) text += " " + lines[++index].Text;
            // The tier level advances once per consumed row in tier mode and is 0 otherwise.
            int iconicLevelForLine = iconicStartLevel > 0 ? iconicLevel++ : 0;
            // Removes a leading roman-numeral marker and its common misreadings such as "Il",
            // pipes or ones.
            text = Regex.Replace(text, @"^(?:III|IV|II|Il|V|I|\|+|1{1,3})\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            text = Regex.Replace(text, @"^[^A-Za-z]+", "", RegexOptions.CultureInvariant);
            var matches = valueRegex.Matches(text);
            if (matches.Count == 0)
            {
                // In tier mode a text-only row becomes a tier with a label and no value.
                if (iconicStartLevel > 0 && text.Length > 2) attributes.Add(new() { Label = Regex.Replace(text, @"^[^A-Za-z]+", ""), IconicLevel = iconicLevelForLine, Unit = "" });
                continue;
            }
            var first = matches[0];
            // The label is the text before the first number: "Infantry Attack +5%" gives label
            // "Infantry Attack", value 5 and unit "%".
            string label = NormalizeAttributeLabel(Regex.Replace(Clean(text[..first.Index]).Trim('-', ':', ' '), @"^[^A-Za-z]+", ""));
            // Rows whose label is shorter than two characters or whose number fails to parse are
            // skipped.
            if (label.Length < 2 || !TryValue(first, out decimal value, out string unit)) continue;
            // A second number on the row is the talent value: "Infantry Attack +5% +2.5%" records
            // 2.5.
            decimal specialTalentValue = hasSpecialTalent && matches.Count > 1 && TryValue(matches[1], out decimal special, out _) ? special : 0;
            attributes.Add(new EquipmentAttribute { Label = label, Value = value, SpecialTalentValue = specialTalentValue, Unit = unit, IconicLevel = iconicLevelForLine });
        }
        return attributes;
    }

    /// <summary>
    /// Rewrites an OCR'd I, II or III by counting dark vertical strokes in a strip at markerLeft;
    /// lines without a marker-like prefix pass through unchanged, and results are produced lazily.
    /// </summary>
    internal static IEnumerable<OcrLine> ReadIconicMarkers(IEnumerable<OcrLine> lines, Bitmap source, int markerLeft)
    {
        foreach (var line in lines)
        {
            Bitmap page = line.Page ?? source;
            var marker = Regex.Match(line.Text, @"^\s*[IiLl1|0]+\s+", RegexOptions.CultureInvariant);
            if (!marker.Success) { yield return line; continue; }
            var pageBounds = new Rectangle(0, 0, source.Width, source.Height);
            var area = Rectangle.Intersect(pageBounds,
                new Rectangle(markerLeft, line.Box.Top, Math.Max(8, (int)Math.Round(page.Height * .022)), line.Box.Height));
            int strokes = 0;
            bool stroke = false;
            for (int x = area.Left; x < area.Right; x++)
            {
                int dark = 0;
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    var pixel = page.GetPixel(x, y);
                    if (pixel.R < 110 && pixel.G < 110 && pixel.B < 110) dark++;
                }
                // A column counts as a stroke when at least 65% of its pixels are dark, at least
                // 4; a 20-pixel row needs 13.
                bool current = dark >= Math.Max(4, (int)Math.Ceiling(area.Height * .65));
                // Strokes are counted on rising edges, so adjacent dark columns form one stroke.
                if (current && !stroke) strokes++;
                stroke = current;
            }
            if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.Error.WriteLine($"Iconic marker: {line.Text} => {strokes} strokes ({area})");
            // Only one to three strokes replace the marker with that many I's; other counts, such
            // as IV or V, keep the OCR text.
            yield return strokes is >= 1 and <= 3 ? line with { Text = new string('I', strokes) + " " + line.Text[marker.Length..] } : line;
        }
    }

    /// <summary>
    /// The marker column is the left edge of the Iconic Attributes header, or 5% of the height when
    /// that header is not on the page.
    /// </summary>
    private static List<OcrLine> NormalizePageMarkers(List<OcrLine> lines, Bitmap source)
    {
        var header = lines.FirstOrDefault(line => line.Text.Contains("Iconic Attributes", StringComparison.OrdinalIgnoreCase));
        return ReadIconicMarkers(lines, source, header?.Box.Left ?? (int)Math.Round(source.Height * .05)).ToList();
    }

    /// <summary>
    /// The description counts as cut off if any of three footer signals appear: text, dark pixels
    /// or the scroll chevrons.
    /// </summary>
    internal static bool NeedsContinuation(Bitmap source, IEnumerable<OcrLine> lines)
    {
        // Text counts when a row overlaps the band from 82.6% to 84.5% of the height, has two
        // consecutive letters and is not a known boilerplate line.
        bool textAtFooter = lines.Any(line => line.Box.Top < source.Height * .845 && line.Box.Bottom >= source.Height * .826 && Regex.IsMatch(line.Text, "[A-Za-z]{2,}") && !IsIgnoredDescription(line.Text));
        int darkPixels = 0;
        // Scans the same band from 5% to 35% of the height across, clipped to the page width.
        for (int y = (int)(source.Height * .826); y < source.Height * .843; y++) for (int x = (int)(source.Height * .05); x < Math.Min(source.Width, source.Height * .35); x++)
        {
            var pixel = source.GetPixel(x, y);
            if (pixel.R < 95 && pixel.G < 95 && pixel.B < 95) darkPixels++;
        }
        return textAtFooter
            || darkPixels >= Math.Max(20, 35 * Math.Pow(source.Height / 946.0, 2))
            || HasDownChevrons(source);
    }

    /// <summary>
    /// Looks for a grey downward V at (186, 699) in 946-high coordinates, trying offsets of ±3
    /// across and ±4 down.
    /// </summary>
    internal static bool HasDownChevrons(Bitmap source)
    {
        static bool Grey(Bitmap page, int x, int y)
        {
            // Points outside the page never count as grey.
            if (x < 0 || y < 0 || x >= page.Width || y >= page.Height) return false;
            var pixel = page.GetPixel(x, y);
            byte min = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)), max = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
            // Grey means mid brightness (above 65, below 190) with channels within 25 of each
            // other.
            return min > 65 && max < 190 && max - min < 25;
        }
        double scale = source.Height / 946.0;
        for (int xOffset = -3; xOffset <= 3; xOffset++) for (int yOffset = -4; yOffset <= 4; yOffset++)
        {
            int matches = 0;
            for (int row = 0; row < 2; row++) for (int offset = -9; offset <= 9; offset++)
            {
                // y rises half a pixel per step toward the centre, so the middle sample is lowest,
                // tracing a V; a second row sits 5 pixels lower.
                int x = (int)Math.Round((186 + xOffset + offset) * scale), y = (int)Math.Round((699 + yOffset + row * 5 - Math.Abs(offset) * .5) * scale);
                if (Grey(source, x, y) || Grey(source, x, y + 1)) matches++;
            }
            // 33 of the 38 samples, two rows of 19, must be grey.
            if (matches >= 33) return true;
        }
        return false;
    }

    internal static List<OcrLine> MergePages(List<OcrLine> first, List<OcrLine> next, int height)
    {
        // Start after the repeated subject panel.
        var repeatedSubject = next.FirstOrDefault(line => line.Text.Contains("Equipment Slot", StringComparison.OrdinalIgnoreCase));
        // Without a repeated slot row, content is assumed to start below 26.4% of the height.
        int headerBottom = repeatedSubject?.Box.Bottom ?? (int)(height * .264);
        var continuation = next.Where(line => line.Box.Top > headerBottom && line.Box.Bottom < height * .845 && !IsIgnoredDescription(line.Text) && Regex.IsMatch(line.Text, "[A-Za-z]{2,}")).ToList();
        // existing is everything merged so far, minus footer rows and boilerplate.
        var existing = first.Where(line => line.Box.Bottom < height * .845 && !IsIgnoredDescription(line.Text)).ToList();
        // Keys ignore case, spaces and punctuation but keep digits and %.
        static string Key(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9%]+", "");
        int bestLength = 0, prefixCount = -1, overlapStart = -1;
        // Tries every start in existing against the first 12 continuation rows, counting
        // consecutive rows with equal keys.
        for (int start = 0; start < existing.Count; start++) for (int candidate = 0; candidate < Math.Min(continuation.Count, 12); candidate++)
        {
            int count = 0, length = 0;
            while (start + count < existing.Count && candidate + count < continuation.Count && Key(existing[start + count].Text) == Key(continuation[candidate + count].Text))
            {
                length += Key(continuation[candidate + count].Text).Length; count++;
            }
            // An overlap needs 35 key characters and either two rows or 45 characters; rows of 20
            // and 18 characters pass, a lone row of 40 does not; ties go to the later start.
            if (length >= 35 && (count >= 2 || length >= 45) && length >= bestLength)
            {
                bestLength = length; prefixCount = start; overlapStart = candidate;
            }
        }
        if (prefixCount < 0) throw new InvalidOperationException("The continuation could not be matched safely. Scroll only partway so several complete lines overlap the previous screenshot. Nothing was imported.");
        // Rows before the overlap stay; the overlap and everything after it come from the new
        // page.
        return existing.Take(prefixCount).Concat(continuation.Skip(overlapStart)).ToList();
    }

    /// <summary>
    /// Reads at most five tiers in strict order; a locked tier ends parsing, but any gap or
    /// unreadable unlocked tier throws.
    /// </summary>
    internal static List<EquipmentAttribute> ParseIconicAttributes(IEnumerable<OcrLine> sourceLines, Bitmap source, bool hasSpecialTalent)
    {
        var attributes = new List<EquipmentAttribute>();
        // MergeIconicLines folds wrapped rows into their tier before the five-tier limit applies.
        var lines = MergeIconicLines(sourceLines).Take(5).ToList();
        var valueRegex = ValueRegex();
        int expectedLevel = 1;
        foreach (var rawLine in lines)
        {
            int level = ParseIconicLevel(rawLine.Text);
            if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1") Console.Error.WriteLine($"Iconic tier {level}, expected {expectedLevel}, unlocked {IsUnlockedIconic(rawLine, source)}: {rawLine.Text}");
            if (!IsUnlockedIconic(rawLine, source))
            {
                // lines.Skip(expectedLevel) looks at tiers after the current one; an unlocked tier
                // after a locked one means rows were misread.
                if (lines.Skip(expectedLevel).Any(next => IsUnlockedIconic(next, source))) throw IncompleteIconics();
                break;
            }
            // Tiers must arrive as 1, 2, 3 and so on.
            if (level != expectedLevel) throw IncompleteIconics();
            string text = NormalizeScannedText(rawLine.Text);
            text = IconicMarkerRegex().Replace(text, "");
            text = Regex.Replace(text, @"^[^A-Za-z]+", "", RegexOptions.CultureInvariant);
            // Tier 5 is text only and needs more than two characters.
            if (level == 5)
            {
                if (text.Length <= 2) throw IncompleteIconics();
                attributes.Add(new EquipmentAttribute { Label = text, IconicLevel = level, Unit = "" });
                expectedLevel++;
                continue;
            }
            var matches = valueRegex.Matches(text);
            if (matches.Count == 0) throw IncompleteIconics();
            var first = matches[0];
            string label = NormalizeAttributeLabel(Regex.Replace(Clean(text[..first.Index]).Trim('-', ':', ' '), @"^[^A-Za-z]+", ""));
            if (label.Length < 2 || !TryValue(first, out decimal value, out string unit)) throw IncompleteIconics();
            decimal talentValue = hasSpecialTalent && matches.Count > 1 && TryValue(matches[1], out decimal special, out _) ? special : 0;
            attributes.Add(new EquipmentAttribute { Label = label, Value = value, SpecialTalentValue = talentValue, Unit = unit, IconicLevel = level });
            expectedLevel++;
        }
        return attributes;
    }

    /// <summary>
    /// Starts a tier at each marker row and appends following rows to it until a boilerplate line
    /// ends the section.
    /// </summary>
    private static List<OcrLine> MergeIconicLines(IEnumerable<OcrLine> sourceLines)
    {
        var lines = new List<OcrLine>();
        foreach (var rawLine in sourceLines)
        {
            string text = NormalizeScannedText(rawLine.Text);
            if (IsIgnoredDescription(text)) break;
            if (text.Length == 0) continue;
            // A lone digit after a line without values is skipped.
            if (lines.Count > 0 && Regex.IsMatch(text, @"^\d$", RegexOptions.CultureInvariant) && ValueRegex().Matches(lines[^1].Text).Count == 0) continue;
            // Rows before the first marker are dropped.
            if (lines.Count == 0 && !IconicMarkerRegex().IsMatch(text)) continue;
            if (IconicMarkerRegex().IsMatch(text)) { lines.Add(rawLine with { Text = text }); continue; }
            var previous = lines[^1];
            // HeaderBox keeps the first row's box so the unlock check looks at the tier marker
            // row, not the whole merged block.
            lines[^1] = previous with { Text = Clean(previous.Text + " " + text), Box = Rectangle.Union(previous.Box, rawLine.Box), HeaderBox = previous.HeaderBox ?? previous.Box };
        }
        return lines;
    }

    /// <summary>
    /// Maps marker misreadings to a level: "Il" becomes "IL", then "II" and 2; "Vv" becomes 5; no
    /// marker gives 0.
    /// </summary>
    private static int ParseIconicLevel(string text)
    {
        string marker = Regex.Match(text, @"^\s*(?<roman>III|IV|II|I[l|]|Vv|V|I|\|{1,3}|1{1,3})[)\]}]?\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Groups["roman"].Value
            .ToUpperInvariant().Replace("VV", "V").Replace('L', 'I').Replace('|', 'I').Replace('1', 'I');
        return marker switch { "I" => 1, "II" => 2, "III" => 3, "IV" => 4, "V" => 5, _ => 0 };
    }

    internal static string NormalizeAttributeLabel(string label)
    {
        label = Clean(label);
        // Strip short roman-numeral noise in front of a troop type, but only
        // when the prefix consists solely of such pieces, so longer names
        // such as "Carbine Archer" are not truncated.
        label = Regex.Replace(label, @"^(?:(?:[WwVvIiLl|]{1,2})\s*)+(?=(?:Cavalry|Infantry|Archer|Siege)\b)", "", RegexOptions.CultureInvariant);
        // A second pass drops one to three one- or two-letter words before a troop type, matched
        // case-insensitively: "Xy Infantry Health" becomes "Infantry Health".
        var marker = Regex.Match(label, @"\b(?:Cavalry|Infantry|Archer|Siege)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (marker.Success && marker.Index > 0 && Regex.IsMatch(label[..marker.Index].Trim(), @"^(?:[A-Za-z]{1,2}\s*){1,3}$", RegexOptions.CultureInvariant))
            label = label[marker.Index..];
        return Clean(label);
    }

    private static bool IsUnlockedIconic(OcrLine line, Bitmap source)
    {
        source = line.Page ?? source;
        var pageBounds = new Rectangle(0, 0, source.Width, source.Height);
        // The tier text is tinted when unlocked and grey when not.
        var area = Rectangle.Intersect(pageBounds, Rectangle.Inflate(line.HeaderBox ?? line.Box, 2, 2));
        int tinted = 0, visible = 0;
        for (int y = area.Top; y < area.Bottom; y++) for (int x = area.Left; x < area.Right; x++)
        {
            var pixel = source.GetPixel(x, y);
            if (pixel.R < 85 && pixel.G < 85 && pixel.B < 85) tinted++;
            if (pixel.R < 160 && pixel.G < 160 && pixel.B < 160) visible++;
        }
        // Unlocked needs at least an eighth of visible pixels, minimum 2, to be very dark; 400
        // visible pixels need 50 below 85.
        return visible > 0 && tinted >= Math.Max(2, visible / 8);
    }

    /// <summary>
    /// Strips leading symbols except "(" and "+", drops boilerplate rows, joins the rest and
    /// repairs two known OCR phrasings.
    /// </summary>
    internal static string NormalizeDescription(IEnumerable<OcrLine> lines) => Regex.Replace(Regex.Replace(Clean(string.Join(' ', lines.Select(line => NormalizeScannedText(Regex.Replace(line.Text, @"^[^A-Za-z0-9(+]+", ""))).Where(text => text.Length > 0 && !IsIgnoredDescription(text)))).Trim('_', ' ', '-'), @"\bcommander\s+a\s+who\b", "commander who", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), @"\bevery\s+[§S]\s+seconds\b", "every 5 seconds", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string NormalizeScannedText(string text)
    {
        // Collapses whitespace and turns em dashes into hyphens before the word repair.
        text = Clean(text).Replace("—", "-");
        // OCR can read "the" as "th4".
        return Regex.Replace(text, @"\bth4\b", "the", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// These phrases mark game boilerplate; they end the iconic section and are filtered out of
    /// descriptions and merges.
    /// </summary>
    private static bool IsIgnoredDescription(string text) => text.Contains("Equipment exclusive to", StringComparison.OrdinalIgnoreCase) || text.Contains("Season of Conquest", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts "(", "{" or "i" as the opening bracket and returns a generic label when no type is
    /// found.
    /// </summary>
    private static string ParseSpecialTalent(string text)
    {
        var match = Regex.Match(text, @"Special\s+Talent\s*[({i](?<type>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? Clean(match.Groups["type"].Value) : "Special Talent";
    }

    private static (string Name, List<EquipmentSetBonus> Bonuses) ParseSet(List<OcrLine> lines, int setHeader)
    {
        if (setHeader < 0) return ("", []);
        // The set title is the first row after the header shaped like "Name Set (2/6)".
        int titleIndex = lines.FindIndex(setHeader + 1, line => SetNameRegex().IsMatch(line.Text));
        if (titleIndex < 0) return ("", []);
        var name = SetNameRegex().Match(lines[titleIndex].Text);
        var bonuses = new List<EquipmentSetBonus>();
        foreach (var line in lines.Skip(titleIndex + 1))
        {
            var match = SetBonusRegex().Match(line.Text);
            // Every later row is tried as "2/4/6 pieces: label +value"; rows that do not match are
            // skipped.
            if (!match.Success || !decimal.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)) continue;
            // The pieces group is a single digit 2, 4 or 6, so int.Parse succeeds.
            bonuses.Add(new EquipmentSetBonus { RequiredPieces = int.Parse(match.Groups["pieces"].Value, CultureInfo.InvariantCulture), Label = Clean(match.Groups["label"].Value), Value = value, Unit = match.Groups["unit"].Value.Length == 0 ? "" : "%" });
        }
        return (Clean(name.Groups["name"].Value), bonuses);
    }

    /// <summary>
    /// A decimal comma is read as a point under invariant culture, so "2,5" gives 2.5; the unit is
    /// "%" or empty.
    /// </summary>
    private static bool TryValue(Match match, out decimal value, out string unit) { unit = match.Groups["unit"].Value.Length == 0 ? "" : "%"; return decimal.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value); }
    private static int IndexOf(List<OcrLine> lines, string text) => lines.FindIndex(line => line.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
    private static bool SlotTextMatches(string slotKey, string text) => SlotNames.TryGetValue(slotKey, out string[]? names) && names.Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Null becomes empty; runs of whitespace collapse to one space.
    /// </summary>
    private static string Clean(string? value) => Regex.Replace((value ?? "").Trim(), @"\s+", " ");
    /// <summary>
    /// Matches any number with an optional sign and percent, e.g. "+12.5 %".
    /// </summary>
    [GeneratedRegex(@"(?<sign>[+\-])?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>%)?", RegexOptions.CultureInvariant)] private static partial Regex ValueRegex();
    /// <summary>
    /// Same marker pattern ParseIconicLevel uses, so both agree on what starts a tier.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:III|IV|II|I[l|]|Vv|V|I|\|{1,3}|1{1,3})[)\]}]?\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex IconicMarkerRegex();

    private static Rectangle GetEquipmentImageArea(Bitmap source, string slotKey)
    {
        var (x, y) = EquipmentImageCenters[slotKey];
        // The square is at least 48 pixels, else 10.8% of the height: 117 at 1080.
        int size = Math.Max(48, (int)Math.Round(source.Height * .108));
        int centerX = source.Width - (int)Math.Round(source.Height * x);
        int centerY = (int)Math.Round(source.Height * y);
        var icon = new Rectangle(centerX - size / 2, centerY - size / 2, size, size);
        // Clipped to the page bounds.
        return Rectangle.Intersect(new(0, 0, source.Width, source.Height), icon);
    }

    /// <summary>
    /// Returns the cropped area as base64-encoded PNG.
    /// </summary>
    private static string EncodeCrop(Bitmap source, Rectangle area)
    {
        using var crop = source.Clone(area, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var stream = new MemoryStream();
        crop.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// The lazy name group stops at the first "Set (n/m)" or "Set {n/m}".
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+?)\s+Set\s*[({]\s*\d+\s*/\s*\d+\s*[)}]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex SetNameRegex();
    [GeneratedRegex(@"(?<pieces>[246])\s*pieces?\s*:\s*(?<label>.+?)\s*\+?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>%)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex SetBonusRegex();
    /// <summary>
    /// Shared error for any incomplete tier read.
    /// </summary>
    private static InvalidOperationException IncompleteIconics() => new("ROK Notes could not read all unlocked Iconic tiers. Nothing was imported. Please capture the complete equipment details again.");
    /// <summary>
    /// confirmUncertain bypasses only the incomplete-view check; the emptiness and tier checks
    /// always apply.
    /// </summary>
    internal static void ValidateReplacement(EquipmentEntry target, EquipmentScanResult scan, bool confirmUncertain = false)
    {
        if (scan.RequiresContinuation && !confirmUncertain) throw new InvalidOperationException("The equipment description is still incomplete. Nothing was imported.");
        if (string.IsNullOrWhiteSpace(scan.Name) || scan.Attributes.Count == 0 && scan.IconicAttributes.Count == 0 && string.IsNullOrWhiteSpace(scan.EquipmentDescription))
            throw new InvalidOperationException("No usable equipment data was recognized. Nothing was imported.");
        // Only for the same item (whitespace-normalized, case-insensitive name): each saved tier
        // level must also appear in the scan.
        if (string.Equals(Clean(target.Name), Clean(scan.Name), StringComparison.OrdinalIgnoreCase) && target.IconicAttributes.Any(old => !scan.IconicAttributes.Any(current => current.IconicLevel == old.IconicLevel)))
            throw new InvalidOperationException("The screenshot contains fewer Iconic tiers than the saved item. Nothing was imported. Please capture all tiers; to intentionally replace it with a lower-tier copy, clear this slot first.");
    }
}
