/*
 * Turns a statistics screenshot into text values by running Tesseract OCR over fixed regions of
 * the image. Scan checks the image size, makes sure the OCR data and native libraries exist on
 * disk, then compares the brightness of two tab areas to decide between resources and speedups.
 * Each table cell is cropped at fixed fractions of the image size, upscaled, binarized at two
 * thresholds and recognized in two page modes. The most confident reading is normalized into an
 * amount or duration string, and the result pairs these strings by key with a confidence equal to
 * the share of fields that produced text.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

/// <summary>
/// Values keys look like Food.Total or Building and are looked up ignoring case; Confidence is the
/// fraction of expected fields that came back non-empty.
/// </summary>
public sealed class RokScreenshotImportResult {
    public RokStatisticsScreenType ScreenType { get; init; }
    public double Confidence { get; init; }
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Reads ROK statistics from a user-provided screenshot using a reproducible, local OCR pipeline.</summary>
public static partial class RokStatisticsScreenshotService {
    /// <summary>
    /// Throws InvalidOperationException for a too-small image, an unidentifiable tab or too few
    /// readable values, each with a message meant for the user.
    /// </summary>
    public static RokScreenshotImportResult Scan(string path) {
        using var source = new Bitmap(path);
        if (source.Width < 800 || source.Height < 450)
            throw new InvalidOperationException("The screenshot is too small. Please use the complete ROK screenshot containing the Your Resources & Speedups window.");

        var ocrRoot = EnsureOcrRuntime();
        // Set before the engine is constructed so the native libraries load from the folder
        // EnsureOcrRuntime returned.
        TesseractEnviornment.CustomSearchPath = ocrRoot;
        using var engine = new TesseractEngine(Path.Combine(ocrRoot, "tessdata"), "eng", EngineMode.LstmOnly);
        // The whitelist keeps digits, separators, the B/K/M suffixes and the d/h/m units, so other
        // letters cannot appear in readings.
        engine.SetVariable("tessedit_char_whitelist", "0123456789.,BKMbdhm ");
        engine.SetVariable("classify_bln_numeric_mode", "1");
        var screenType = DetectScreenType(source);
        if (screenType == RokStatisticsScreenType.Resources) {
            var values = ReadResources(engine, source);
            // Ten fields are read (five resources, each FromItems and Total), so at least 7 must
            // be non-empty; 8 readable fields give Confidence 0.8.
            var count = values.Count(pair => !string.IsNullOrWhiteSpace(pair.Value));
            if (count < 7)
                throw new InvalidOperationException("ROK Notes could not read enough resource values. Please use the complete Resources statistics screenshot.");
            var result = new RokScreenshotImportResult { ScreenType = RokStatisticsScreenType.Resources, Confidence = count / 10.0 };
            foreach (var value in values) result.Values[value.Key] = value.Value;
            return result;
        }

        // Anything not detected as Resources is read as Speedups: five fields with a minimum of 3,
        // so 4 readable give 0.8.
        var speedups = ReadSpeedups(engine, source);
        var speedupCount = speedups.Count(pair => !string.IsNullOrWhiteSpace(pair.Value));
        if (speedupCount < 3)
            throw new InvalidOperationException("ROK Notes could not read enough speedup values. Please use the complete Speedups statistics screenshot.");
        var speedupResult = new RokScreenshotImportResult { ScreenType = RokStatisticsScreenType.Speedups, Confidence = speedupCount / 5.0 };
        foreach (var value in speedups) speedupResult.Values[value.Key] = value.Value;
        return speedupResult;
    }
    internal static string EnsureOcrRuntime() {
        // Bundled files beside the executable are used only when all three exist; otherwise the
        // embedded copies are extracted under the user's application data folder and that folder
        // is returned.
        var bundledTessdata = Path.Combine(AppContext.BaseDirectory, "tessdata");
        var bundledNative = Path.Combine(AppContext.BaseDirectory, "x64");
        if (File.Exists(Path.Combine(bundledTessdata, "eng.traineddata"))
            && File.Exists(Path.Combine(bundledNative, "tesseract50.dll"))
            && File.Exists(Path.Combine(bundledNative, "leptonica-1.82.0.dll")))
            return AppContext.BaseDirectory;

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RokAccountNotes", "ocr-runtime-5.2.0");
        var tessdata = Path.Combine(root, "tessdata");
        var trainedData = Path.Combine(tessdata, "eng.traineddata");
        var native = Path.Combine(root, "x64");
        Directory.CreateDirectory(tessdata);
        Directory.CreateDirectory(native);
        ExtractEmbeddedFile("RokAccountNotes.Ocr.eng.traineddata", trainedData);
        ExtractEmbeddedFile("RokAccountNotes.Ocr.x64.tesseract50.dll", Path.Combine(native, "tesseract50.dll"));
        ExtractEmbeddedFile("RokAccountNotes.Ocr.x64.leptonica-1.82.0.dll", Path.Combine(native, "leptonica-1.82.0.dll"));
        return root;
    }
    private static void ExtractEmbeddedFile(string resourceName, string target) {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"The embedded OCR component '{resourceName}' is missing from ROK Notes.");
        // A file with the same length as the resource counts as already extracted, so later runs
        // skip the copy.
        if (File.Exists(target) && new FileInfo(target).Length == resource.Length) return;
        // Writing a temporary file and moving it over the target keeps a half-written file from
        // appearing at the final path.
        var temporary = target + ".tmp";
        using (var output = File.Create(temporary)) resource.CopyTo(output);
        File.Move(temporary, target, true);
    }
    private static RokStatisticsScreenType DetectScreenType(Bitmap source) {
        // Two bands at the tab positions are compared and the brighter one picks the screen type;
        // a gap under 8 brightness levels is treated as no tab identified.
        var resources = AverageBrightness(source, 0.420, 0.299, 0.105, 0.035);
        var speedups = AverageBrightness(source, 0.575, 0.299, 0.105, 0.035);
        if (Math.Abs(resources - speedups) < 8)
            throw new InvalidOperationException("ROK Notes could not identify the selected Resources or Speedups tab. Please use the complete in-game statistics screenshot.");
        return resources > speedups ? RokStatisticsScreenType.Resources : RokStatisticsScreenType.Speedups;
    }
    private static double AverageBrightness(Bitmap source, double centerX, double centerY, double widthRatio, double heightRatio) {
        // Fractions become pixels, clamped inside the image with at least one pixel each way;
        // width 1600 with center 0.420 and width 0.105 gives left 588, right 756.
        int left = Math.Clamp((int)(source.Width * (centerX - widthRatio / 2)), 0, source.Width - 1);
        int right = Math.Clamp((int)(source.Width * (centerX + widthRatio / 2)), left + 1, source.Width);
        int top = Math.Clamp((int)(source.Height * (centerY - heightRatio / 2)), 0, source.Height - 1);
        int bottom = Math.Clamp((int)(source.Height * (centerY + heightRatio / 2)), top + 1, source.Height);
        double total = 0;
        int count = 0;
        // Every third pixel in each direction is sampled and weighted 0.299 R + 0.587 G + 0.114 B,
        // giving a 0–255 luminance.
        for (var y = top; y < bottom; y += 3)
            for (var x = left; x < right; x += 3) {
                var color = source.GetPixel(x, y);
                total += (color.R * 299 + color.G * 587 + color.B * 114) / 1000.0;
                count++;
            }
        // Max keeps the division defined even though the clamping above already yields at least
        // one sample.
        return total / Math.Max(1, count);
    }
    private static Dictionary<string, string> ReadResources(TesseractEngine engine, Bitmap source) {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < ResourceKeys.Length; row++) {
            // Both columns use the row's entry in RowCenters, the same vertical fractions
            // ReadSpeedups uses.
            var fromItems = ReadLine(engine, source, 0.505, RowCenters[row], 0.105, 0.05);
            var total = ReadLine(engine, source, 0.682, RowCenters[row], 0.145, 0.05);
            values[$"{ResourceKeys[row]}.FromItems"] = NormalizeAmount(fromItems);
            values[$"{ResourceKeys[row]}.Total"] = NormalizeAmount(total);
        }
        return values;
    }
    private static Dictionary<string, string> ReadSpeedups(TesseractEngine engine, Bitmap source) {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < SpeedupKeys.Length; row++) {
            var total = ReadLine(engine, source, 0.665, RowCenters[row], 0.210, 0.05);
            values[SpeedupKeys[row]] = NormalizeDuration(total);
        }
        return values;
    }
    private static string ReadLine(TesseractEngine engine, Bitmap source, double centerX, double centerY, double widthRatio, double heightRatio) {
        // Crops are at least 40×18 and shifted to stay inside the image; width 1600, center 0.682
        // and width 0.145 give a 232-pixel crop starting at x 975.
        int width = Math.Max(40, (int)(source.Width * widthRatio));
        int height = Math.Max(18, (int)(source.Height * heightRatio));
        int left = Math.Clamp((int)(source.Width * centerX - width / 2.0), 0, source.Width - width);
        int top = Math.Clamp((int)(source.Height * centerY - height / 2.0), 0, source.Height - height);
        using var crop = source.Clone(new Rectangle(left, top, width, height), PixelFormat.Format24bppRgb);
        var candidates = new List<(string Text, float Confidence)>();
        // Two thresholds times two segmentation modes give up to four readings; empty ones are
        // dropped.
        foreach (var threshold in new[] { 105, 135 }) {
            using var prepared = Prepare(crop, threshold);
            using var stream = new MemoryStream();
            // The prepared bitmap goes through PNG bytes because the Pix is loaded from memory.
            prepared.Save(stream, ImageFormat.Png);
            using var pix = Pix.LoadFromMemory(stream.ToArray());
            foreach (var mode in new[] { PageSegMode.SingleLine, PageSegMode.SingleWord }) {
                using var page = engine.Process(pix, mode);
                var text = page.GetText().Trim();
                if (text.Length > 0) candidates.Add((text, page.GetMeanConfidence()));
            }
        }
        // Setting ROK_NOTES_OCR_DEBUG to 1 writes each crop box and all candidate readings to
        // standard error.
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine($"OCR {left},{top},{width},{height}: {string.Join(" | ", candidates.Select(candidate => $"{candidate.Text} ({candidate.Confidence:P0})"))}");
        // Highest mean confidence wins, ties go to the reading with more digits, and no readings
        // give an empty string, which Scan counts as unread.
        return candidates
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenByDescending(candidate => candidate.Text.Count(char.IsDigit))
            .Select(candidate => candidate.Text)
            .FirstOrDefault() ?? "";
    }
    private static Bitmap Prepare(Bitmap crop, int threshold) {
        // The caller owns the returned bitmap; a 232×22 crop becomes 928×88 before thresholding.
        var scaled = new Bitmap(crop.Width * 4, crop.Height * 4, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(scaled)) {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(crop, 0, 0, scaled.Width, scaled.Height);
        }
        for (var y = 0; y < scaled.Height; y++)
            for (var x = 0; x < scaled.Width; x++) {
                var color = scaled.GetPixel(x, y);
                // Pixels at or above the threshold turn black and the rest white, so bright glyphs
                // end up as dark text on a white background.
                var brightness = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                scaled.SetPixel(x, y, brightness >= threshold ? Color.Black : Color.White);
            }
        return scaled;
    }
    private static string NormalizeAmount(string raw) {
        // Letter O is read as zero and spaces are dropped, so "1 O5K" becomes "105K".
        var value = raw.ToUpperInvariant().Replace('O', '0').Replace(" ", "");
        // A trailing 8 after one decimal digit is taken as the B suffix: "2.58" becomes "2.5B".
        if (Regex.IsMatch(value, @"^\d+\.\d8$", RegexOptions.CultureInvariant)) {
            value = value[..^1] + "B";
        }
        // Exactly three digits after one separator mark a thousands group, kept as a whole number:
        // "1.234" becomes "1,234".
        if (Regex.IsMatch(value, @"^\d+[,.]\d{3}$", RegexOptions.CultureInvariant)) {
            return value.Replace(".", ",");
        }
        // Remaining commas become decimal points and the first number with an optional suffix is
        // kept: "12,5M" becomes "12.5 M"; text without digits gives "".
        value = value.Replace(',', '.');
        var match = AmountRegex().Match(value);
        if (!match.Success) return "";
        var amount = match.Groups[1].Value;
        var suffix = match.Groups[2].Value;
        return suffix.Length == 0 ? amount : $"{amount} {suffix}";
    }
    private static string NormalizeDuration(string raw) {
        var value = raw.ToLowerInvariant().Replace('o', '0');
        // Thousands separators before exactly three digits are removed: "1,234d 5h" becomes "1234d
        // 5h".
        value = Regex.Replace(value, @"(?<=\d)[,.](?=\d{3}(?:\D|$))", "", RegexOptions.CultureInvariant);
        // Each number followed by d, h or m forms one part with inner spaces removed, and other
        // text is ignored: "3 d 4h 20m" becomes "3d 4h 20m".
        var parts = DurationPartRegex().Matches(value)
            .Select(match => match.Groups[1].Value + match.Groups[2].Value)
            .ToList();
        return parts.Count == 0 ? "" : string.Join(' ', parts);
    }

    private static readonly string[] ResourceKeys = ["Food", "Wood", "Stone", "Gold", "Crystals"];
    private static readonly string[] SpeedupKeys = ["Building", "Research", "Training", "Healing", "Universal"];
    /// <summary>
    /// Vertical row positions as fractions of image height, index-aligned with both key arrays.
    /// </summary>
    private static readonly double[] RowCenters = [0.404, 0.474, 0.543, 0.612, 0.681];
    [GeneratedRegex(@"(\d+(?:\.\d+)?)([BKM]?)", RegexOptions.CultureInvariant)]
    private static partial Regex AmountRegex();
    [GeneratedRegex(@"(\d+)\s*([dhm])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DurationPartRegex();
}
