/*
 * Reads inventory screenshots with Tesseract OCR and fills a MaterialScreenshotScanResult with
 * chest counts and owned material counts per quality. Scan reads text from two regions of each
 * image and checks tile artwork to classify the image. It then sends the image to a material-page
 * or equipment-page scanner. Each scanner finds gold-bordered tiles, identifies them through
 * MaterialChestRecognition, reads a quantity from the lower part of the tile and keeps the largest
 * value seen for each slot. ScanIsolatedAsync runs each image in a child copy of the same
 * executable started with "--material-scan-worker". That child writes a JSON MaterialScanWorkerDto
 * through RunWorkerAsync, and the parent merges the results slot by slot.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static class MaterialScreenshotScanner
{
    /// <summary>
    /// Classification order matters: an image with "COMBINATION" in its text or a recognized
    /// material tile is scanned as materials, even if equipment headings also appear. Images under
    /// 1200x650 get a warning and are skipped. A classified page that yields no tiles throws from
    /// its page scanner, and that exception ends the whole Scan call.
    /// </summary>
    public static MaterialScreenshotScanResult Scan(IEnumerable<string> paths)
    {
        var result = new MaterialScreenshotScanResult();
        var runtime = RokStatisticsScreenshotService.EnsureOcrRuntime();
        // Points the native Tesseract loader at the runtime folder from EnsureOcrRuntime, so it
        // has to run before the first engine is constructed.
        TesseractEnviornment.CustomSearchPath = runtime;
        var recognized = 0;

        foreach (var path in paths)
        {
            using var numericEngine = new TesseractEngine(Path.Combine(runtime, "tessdata"), "eng",
                EngineMode.LstmOnly);
            // The numeric engine only accepts digits and separators, so a quantity such as "1,250"
            // is not read as letters; the text engine stays unrestricted for headings.
            numericEngine.SetVariable("tessedit_char_whitelist", "0123456789,.");
            numericEngine.SetVariable("classify_bln_numeric_mode", "1");
            using var textEngine = new TesseractEngine(Path.Combine(runtime, "tessdata"), "eng",
                EngineMode.LstmOnly);
            using var image = new Bitmap(path);
            if (image.Width < 1200 || image.Height < 650)
            {
                result.Warnings.Add(Path.GetFileName(path) + " is too small for reliable recognition.");
                continue;
            }

            // Reads two fractional regions: a large central area spanning x 0.12 to 0.90 and y
            // 0.08 to 0.76, and a right panel spanning x 0.68 to 0.88 and y 0.38 to 0.62.
            var pageText = ReadText(textEngine, image, .12, .08, .78, .68) + " " +
                           ReadText(textEngine, image, .68, .38, .20, .24);
            // When the variable is exactly "1", the combined OCR text is printed on one line with
            // its whitespace collapsed.
            if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
                Console.Error.WriteLine("Material page OCR: " + Regex.Replace(pageText, @"\s+", " ").Trim());
            var chestTiles = MaterialTiles(image);
            if (Contains(pageText, "COMBINATION") || chestTiles.Any(tile => MaterialChestRecognition.Material(image, tile) is not null))
            {
                ScanMaterialPage(numericEngine, textEngine, image, result.Values);
                result.RecognizedPages.Add("Materials: " + Path.GetFileName(path));
                recognized++;
            }
            else if (Contains(pageText, "EQUIPMENT", "RESOURCES", "SPEEDUPS", "ARMAMENTS",
                         "MATERIAL CHOICE CHEST") ||
                     EquipmentTiles(image).Any(tile => MaterialChestRecognition.IsRandom(image, tile) is not null))
            {
                ScanEquipmentPage(numericEngine, image, result.Values);
                result.RecognizedPages.Add("Equipment chests: " + Path.GetFileName(path));
                recognized++;
            }
            else if (Contains(pageText, "Leather", "Iron Ore", "Animal Bone", "Ebony"))
            {
                ScanMaterialPage(numericEngine, textEngine, image, result.Values);
                result.RecognizedPages.Add("Materials: " + Path.GetFileName(path));
                recognized++;
            }
            else
            {
                result.Warnings.Add("Could not identify " + Path.GetFileName(path) +
                                    " as an Equipment or Material Combination screenshot.");
            }
        }

        // A run where every image was too small or unidentified throws instead of returning an
        // empty result that only holds warnings.
        if (recognized == 0)
            throw new InvalidOperationException(
                "ROK Notes could not recognize any selected material-calculator screenshot.");
        return result;
    }

    /// <summary>
    /// Falls back to an in-process Scan when the process path is empty or does not end in ".exe".
    /// Images are processed one after another, each in its own worker. Because a worker scans a
    /// single image, a small or unidentified image makes that worker's Scan throw. The message
    /// comes back as dto.Error and is rethrown here, which ends the remaining paths.
    /// </summary>
    public static async Task<MaterialScreenshotScanResult> ScanIsolatedAsync(IEnumerable<string> paths)
    {
        var result = new MaterialScreenshotScanResult();
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable) ||
            !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return Scan(paths);
        foreach (var path in paths)
        {
            // A GUID in "N" format gives each worker a distinct output file in the temp folder.
            var output = Path.Combine(Path.GetTempPath(), "rok-notes-material-scan-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                // Arguments are the flag, the image path and the output path, in that order;
                // ArgumentList quotes paths that contain spaces.
                startInfo.ArgumentList.Add("--material-scan-worker");
                startInfo.ArgumentList.Add(path);
                startInfo.ArgumentList.Add(output);
                using var process = System.Diagnostics.Process.Start(startInfo) ??
                                    throw new InvalidOperationException("The material OCR worker could not be started.");
                // Waits without a time limit and does not check the exit code; a worker that died
                // is detected only by its missing output file.
                await process.WaitForExitAsync();
                if (!File.Exists(output))
                    throw new InvalidOperationException("The OCR worker stopped while reading " + Path.GetFileName(path) + ".");
                var dto = JsonSerializer.Deserialize<MaterialScanWorkerDto>(await File.ReadAllTextAsync(output)) ??
                          throw new InvalidOperationException("The OCR worker returned no data.");
                if (!string.IsNullOrWhiteSpace(dto.Error)) throw new InvalidOperationException(dto.Error);
                Merge(result, dto);
            }
            finally
            {
                // Cleanup errors are swallowed so a failed delete cannot replace the exception
                // thrown in the try block.
                try { if (File.Exists(output)) File.Delete(output); } catch { }
            }
        }
        return result;
    }

    /// <summary>
    /// Always writes the output file, even when scanning fails, so the parent can tell a reported
    /// error from a crashed worker. GetBaseException reports the innermost exception's message.
    /// Owned is flattened into one array per material, in Enum.GetValues order.
    /// </summary>
    public static async Task RunWorkerAsync(string path, string output)
    {
        var dto = new MaterialScanWorkerDto();
        try
        {
            var scan = Scan([path]);
            dto.RecognizedPages = scan.RecognizedPages;
            dto.Warnings = scan.Warnings;
            dto.RandomChests = scan.Values.RandomChests;
            dto.ChoiceChests = scan.Values.ChoiceChests;
            dto.Owned = Enum.GetValues<MaterialKind>().Select(material => scan.Values.Owned[material]).ToArray();
        }
        catch (Exception error) { dto.Error = error.GetBaseException().Message; }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(dto));
    }

    /// <summary>
    /// Combines results by taking the maximum per slot, not the sum, so the same chest seen in two
    /// screenshots is not counted twice. For example, an existing Blue random count of 3 and a
    /// worker count of 5 give 5. ElementAtOrDefault supplies 0 for short or missing arrays. Owned
    /// is indexed by (int)material, which matches the GetValues order used in RunWorkerAsync when
    /// the enum values run 0, 1, 2 and so on.
    /// </summary>
    private static void Merge(MaterialScreenshotScanResult result, MaterialScanWorkerDto dto)
    {
        result.RecognizedPages.AddRange(dto.RecognizedPages);
        result.Warnings.AddRange(dto.Warnings);
        for (var quality = 0; quality < 5; quality++)
        {
            result.Values.RandomChests[quality] = Math.Max(result.Values.RandomChests[quality], dto.RandomChests.ElementAtOrDefault(quality));
            result.Values.ChoiceChests[quality] = Math.Max(result.Values.ChoiceChests[quality], dto.ChoiceChests.ElementAtOrDefault(quality));
        }
        foreach (var material in Enum.GetValues<MaterialKind>())
            for (var quality = 0; quality < 5; quality++)
                result.Values.Owned[material][quality] = Math.Max(result.Values.Owned[material][quality], dto.Owned.ElementAtOrDefault((int)material)?.ElementAtOrDefault(quality) ?? 0);
    }

    /// <summary>
    /// The JSON contract between the parent and the worker; the defaults leave fields that are
    /// absent from the JSON empty rather than null.
    /// </summary>
    public sealed class MaterialScanWorkerDto
    {
        public string Error { get; set; } = "";
        public List<string> RecognizedPages { get; set; } = [];
        public List<string> Warnings { get; set; } = [];
        public int[] RandomChests { get; set; } = new int[5];
        public int[] ChoiceChests { get; set; } = new int[5];
        public int[][] Owned { get; set; } = [];
    }

    /// <summary>
    /// Keeps gold tiles of at least 60 px in the left two-thirds, between 17% and 86% of the
    /// height. Sorts them into rows by rounding Top over bands of 3.5% of the height, then by Left.
    /// For example, on a 1080 px image the band is 37.8 px, so tops of 300 and 310 both round to
    /// row 8.
    /// </summary>
    private static Rectangle[] EquipmentTiles(Bitmap image)
    {
        return ResourceChestScreenshotScanner.FindTiles(image, gold: true, minimumSize: 60,
                closeGaps: false)
            .Where(r => r.Left < image.Width * .66 && r.Top > image.Height * .17 &&
                        r.Bottom < image.Height * .86)
            .OrderBy(r => Math.Round(r.Top / (image.Height * .035)))
            .ThenBy(r => r.Left).ToArray();
    }

    /// <summary>
    /// IsRandom returning null skips the tile, true routes it to RandomChests and false routes it
    /// to ChoiceChests. Quality comes from one pixel 18% into the tile from its top-left corner.
    /// The quantity box covers 10% to 94% of the width and 65% to 94% of the height. Throws
    /// InvalidDataException when no chest is recognized.
    /// </summary>
    private static void ScanEquipmentPage(TesseractEngine engine, Bitmap image, MaterialCalculatorInput target)
    {
        var recognized = 0;
        var tiles = EquipmentTiles(image);
        foreach (var tile in tiles)
        {
            var random = MaterialChestRecognition.IsRandom(image, tile);
            if (random is null) continue;
            // Passes fractions of the image, which ClassifyQuality multiplies back to pixels. For
            // example, a tile at Left 400 and Width 100 in a 1600 px image gives (400 + 18) / 1600
            // = 0.26125, which is pixel 418.
            var quality = ClassifyQuality(image, (tile.Left + tile.Width * .18) / image.Width,
                (tile.Top + tile.Height * .18) / image.Height);
            var numberBox = new Rectangle(tile.Left + tile.Width / 10, tile.Top + (int)(tile.Height * .65),
                (int)(tile.Width * .84), (int)(tile.Height * .29));
            var quantity = (int)ResourceChestScreenshotScanner.ReadQuantity(image, engine, numberBox);
            var values = random.Value ? target.RandomChests : target.ChoiceChests;
            values[(int)quality] = Math.Max(values[(int)quality], quantity);
            recognized++;
        }
        if (recognized == 0)
            throw new InvalidDataException(
                "No material chests recognized. Show the material chest artwork and quantities clearly in the Equipment inventory; missing qualities are allowed.");
    }

    /// <summary>
    /// Uses a smaller 40 px minimum with gap closing, and keeps tiles inside x 0.53 to 0.75 and y
    /// 0.32 to 0.75.
    /// </summary>
    private static Rectangle[] MaterialTiles(Bitmap image) =>
        ResourceChestScreenshotScanner.FindTiles(image, gold: true, minimumSize: 40,
                closeGaps: true)
            .Where(tile => tile.Left > image.Width * .53 && tile.Right < image.Width * .75 &&
                           tile.Top > image.Height * .32 && tile.Bottom < image.Height * .75)
            .ToArray();

    /// <summary>
    /// A tile whose artwork is not recognized borrows the material of its row. This needs at least
    /// two recognized tiles whose tops are within 20% of this tile's height, all of the same
    /// material; the quality is still read from the tile itself. For example, Leather Gray and
    /// Leather Green beside an unknown tile make it Leather. Neighbors come from the recognition
    /// done up front, so a borrowed value never feeds another tile.
    /// </summary>
    private static void ScanMaterialPage(TesseractEngine numericEngine, TesseractEngine textEngine, Bitmap image,
        MaterialCalculatorInput target)
    {
        var materialRecognized = 0;
        var tiles = MaterialTiles(image).Select(tile =>
            (tile, recognized: MaterialChestRecognition.Material(image, tile))).ToArray();
        foreach (var (tile, recognizedValue) in tiles)
        {
            (MaterialKind material, MaterialQuality quality)? recognized = recognizedValue;
            if (!recognized.HasValue)
            {
                var neighbors = tiles.Where(other => Math.Abs(other.tile.Top - tile.Top) < tile.Height * .2 &&
                                                    other.recognized.HasValue)
                    .Select(other => other.recognized!.Value.Material).ToArray();
                if (neighbors.Length >= 2 && neighbors.Distinct().Count() == 1)
                    recognized = (neighbors[0], MaterialChestRecognition.Quality(image, tile));
            }

            if (recognized is null) continue;
            // The quantity box sits in the lower right of the tile: 35% to 95% of the width and
            // 60% to 94% of the height.
            var numberBox = new Rectangle(tile.Left + (int)(tile.Width * .35), tile.Top + (int)(tile.Height * .60),
                (int)(tile.Width * .6), (int)(tile.Height * .34));
            var quantity = (int)ResourceChestScreenshotScanner.ReadQuantity(image, numericEngine, numberBox);
            var (material, quality) = recognized.Value;
            target.Owned[material][(int)quality] = Math.Max(target.Owned[material][(int)quality], quantity);
            materialRecognized++;
        }
        if (materialRecognized == 0)
            throw new InvalidOperationException(
                "No complete material tiles recognized. Show the material icons and quantities clearly.");
    }

    /// <summary>
    /// Automatic page segmentation lets the engine handle headings that span several lines or
    /// blocks.
    /// </summary>
    private static string ReadText(TesseractEngine engine, Bitmap image, double x, double y, double width, double height)
    {
        using var crop = Crop(image, x, y, width, height);
        using var pix = ToPix(crop);
        using var page = engine.Process(pix, PageSegMode.Auto);
        return page.GetText();
    }

    /// <summary>
    /// OCRs the same crop at five binarization thresholds and lets SelectBestNumber vote on the
    /// readings.
    /// </summary>
    private static int ReadNumber(TesseractEngine engine, Bitmap image, double centerX, double centerY, double width,
        double height)
    {
        using var crop = CropCentered(image, centerX, centerY, width, height);
        var readings = new List<(string Text, float Confidence)>();
        foreach (var threshold in new[] { 80, 110, 140, 170, 200 })
        {
            using var prepared = PrepareNumber(crop, threshold);
            using var pix = ToPix(prepared);
            using var page = engine.Process(pix, PageSegMode.SingleWord);
            readings.Add((page.GetText().Trim(), page.GetMeanConfidence()));
        }

        return SelectBestNumber(readings);
    }

    /// <summary>
    /// Strips each reading to its digits and drops any that fail to parse, such as empty text or
    /// values above int.MaxValue. Values are ranked by how often they appear, then the highest
    /// single confidence, then whether any reading showed thousands grouping, then digit count. For
    /// example, "1,250"/0.8, "1250"/0.7 and "125"/0.9 give 1250, because it appears twice. Returns
    /// 0 when no reading parses.
    /// </summary>
    internal static int SelectBestNumber(IEnumerable<(string Text, float Confidence)> readings)
    {
        var candidates = new List<(int Value, int Digits, float Confidence, bool Grouped)>();
        foreach (var (text, confidence) in readings)
        {
            var digits = new string(text.Where(char.IsDigit).ToArray());
            // Matches 1 to 3 digits, then a comma or period, then exactly three digits, with no
            // digit on either side: "12,500" matches and "1,2500" does not.
            var grouped = Regex.IsMatch(text, @"(?<!\d)\d{1,3}[,.]\d{3}(?!\d)",
                RegexOptions.CultureInvariant);
            if (int.TryParse(digits, out var value))
                candidates.Add((value, digits.Length, confidence, grouped));
        }
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Number candidates: " + string.Join(", ",
                candidates.Select(candidate => $"{candidate.Value}/{candidate.Confidence:F2}")));
        var best = candidates.GroupBy(c => c.Value)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Max(candidate => candidate.Confidence))
            .ThenByDescending(group => group.Any(candidate => candidate.Grouped))
            .ThenByDescending(group => group.Key.ToString(CultureInfo.InvariantCulture).Length)
            .ToList();
        return best.Count == 0 ? 0 : best[0].Key;
    }

    /// <summary>
    /// Scales the image up four times with bicubic interpolation, then computes luminance with
    /// 299/587/114 weights in thousandths. Pixels at or above the threshold become black, so light
    /// digits on a dark background turn into dark-on-light. For example, white (255) is black at
    /// every threshold. The caller owns and disposes the returned bitmap.
    /// </summary>
    private static Bitmap PrepareNumber(Bitmap source, int threshold)
    {
        var scaled = new Bitmap(source.Width * 4, source.Height * 4, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
        }
        for (var y = 0; y < scaled.Height; y++)
            for (var x = 0; x < scaled.Width; x++)
            {
                var pixel = scaled.GetPixel(x, y);
                var luminance = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                scaled.SetPixel(x, y, luminance >= threshold ? Color.Black : Color.White);
            }
        return scaled;
    }

    /// <summary>
    /// Tests run in the order gold, purple, blue, green, with gray as the fallback, so a color that
    /// passes several tests takes the first one. For example, (220,140,60) is Gold: 220 &gt; 180,
    /// 220 &gt; 140 × 1.45 = 203, and 140 &gt; 60 × 1.5 = 90.
    /// </summary>
    private static MaterialQuality ClassifyQuality(Bitmap image, double x, double y)
    {
        var color = image.GetPixel(
            Math.Clamp((int)(image.Width * x), 0, image.Width - 1),
            Math.Clamp((int)(image.Height * y), 0, image.Height - 1));
        if (color.R > 180 && color.R > color.G * 1.45 && color.G > color.B * 1.5) return MaterialQuality.Gold;
        if (color.B > color.G * 1.45 && color.R > color.G * 1.45) return MaterialQuality.Purple;
        if (color.B > color.R * 1.35 && color.B > color.G * 1.08) return MaterialQuality.Blue;
        if (color.G > color.R * 1.4 && color.G > color.B * 1.08) return MaterialQuality.Green;
        return MaterialQuality.Gray;
    }

    /// <summary>
    /// Lists the qualities from lowest to highest.
    /// </summary>
    private static readonly MaterialQuality[] QualityOrder =
    [
        MaterialQuality.Gray, MaterialQuality.Green, MaterialQuality.Blue,
        MaterialQuality.Purple, MaterialQuality.Gold
    ];

    /// <summary>
    /// Scans a 73 px column around centerX from 30% to 76% of the height and marks rows with at
    /// least 48 orange-red pixels. Runs of marked rows are averaged into border positions. Two
    /// borders 48 to 72 px apart bound one tile; for example, 400 and 460 give a center of 430 /
    /// height. The extra i++ keeps a bottom border from being used as the next tile's top.
    /// </summary>
    private static List<double> FindTileCenters(Bitmap image, double centerX)
    {
        var x = (int)(image.Width * centerX);
        var redRows = new List<int>();
        for (var y = (int)(image.Height * .30); y < (int)(image.Height * .76); y++)
        {
            var count = 0;
            for (var xx = x - 36; xx <= x + 36; xx++)
            {
                var color = image.GetPixel(Math.Clamp(xx, 0, image.Width - 1), y);
                if (color.R > 160 && color.G > 80 && color.B < 90) count++;
            }
            if (count >= 48) redRows.Add(y);
        }
        var borders = new List<double>();
        foreach (var group in GroupConsecutive(redRows)) borders.Add(group.Average());
        var centers = new List<double>();
        for (var i = 0; i + 1 < borders.Count; i++)
        {
            var gap = borders[i + 1] - borders[i];
            if (gap is >= 48 and <= 72)
            {
                centers.Add((borders[i] + borders[i + 1]) / 2 / image.Height);
                i++;
            }
        }
        return centers;
    }

    /// <summary>
    /// Splits ascending values into runs where each step is at most 2; for example, 10, 11, 13, 20
    /// gives [10, 11, 13] and [20].
    /// </summary>
    private static IEnumerable<List<int>> GroupConsecutive(List<int> values)
    {
        var current = new List<int>();
        foreach (var value in values)
        {
            if (current.Count > 0 && value - current[^1] > 2)
            {
                yield return current;
                current = [];
            }
            current.Add(value);
        }
        if (current.Count > 0) yield return current;
    }

    /// <summary>
    /// Converts fractions to pixels, clamps the origin inside the image and limits the size to at
    /// least 1 px and to the right and bottom edges; the clone is always 24bpp RGB.
    /// </summary>
    private static Bitmap Crop(Bitmap image, double x, double y, double width, double height)
    {
        var rectangle = new Rectangle(
            Math.Clamp((int)(image.Width * x), 0, image.Width - 1),
            Math.Clamp((int)(image.Height * y), 0, image.Height - 1),
            Math.Max(1, Math.Min((int)(image.Width * width), image.Width - (int)(image.Width * x))),
            Math.Max(1, Math.Min((int)(image.Height * height), image.Height - (int)(image.Height * y))));
        return image.Clone(rectangle, PixelFormat.Format24bppRgb);
    }

    /// <summary>
    /// Turns a center and size, both fractions of the image, into the top-left corner that Crop
    /// expects.
    /// </summary>
    private static Bitmap CropCentered(Bitmap image, double centerX, double centerY, double width, double height) =>
        Crop(image, centerX - width / 2, centerY - height / 2, width, height);

    /// <summary>
    /// Passes the bitmap to Leptonica through an in-memory PNG; the caller disposes the returned
    /// Pix.
    /// </summary>
    private static Pix ToPix(Bitmap image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return Pix.LoadFromMemory(stream.ToArray());
    }

    /// <summary>
    /// Case-insensitive; true when any one of the terms appears.
    /// </summary>
    private static bool Contains(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uppercases the value and drops everything outside A-Z, so "Iron Ore" becomes "IRONORE".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.ToUpperInvariant(), "[^A-Z]", "");

    /// <summary>
    /// Adds spaces for the multi-word kinds; any other value falls back to its enum name.
    /// </summary>
    public static string Display(MaterialKind material) => material switch
    {
        MaterialKind.Leather => "Leather",
        MaterialKind.IronOre => "Iron Ore",
        MaterialKind.AnimalBone => "Animal Bone",
        MaterialKind.Ebony => "Ebony",
        _ => material.ToString()
    };
    public static string Display(MaterialQuality quality) => quality.ToString();
}
