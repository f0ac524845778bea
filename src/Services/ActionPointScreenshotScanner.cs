/*
 * Reads action point values from a game screenshot using Tesseract OCR. Scan sets up the OCR
 * runtime, doubles the image, runs sparse-text recognition and passes the text to Parse. Parse can
 * also be called directly and throws InvalidDataException when values are missing or out of range.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static class ActionPointScreenshotScanner
{
    public static Reading Scan(string path)
    {
        var searchPath = RokStatisticsScreenshotService.EnsureOcrRuntime(); TesseractEnviornment.CustomSearchPath = searchPath;
        using var engine = new TesseractEngine(Path.Combine(searchPath, "tessdata"), "eng", EngineMode.LstmOnly);
        using var source = new Bitmap(path);
        // The enlarged bitmap is re-encoded as PNG in memory so Pix can load it without a
        // temporary file.
        using var resized = new Bitmap(source, source.Width*2, source.Height*2); using var memory = new MemoryStream(); resized.Save(memory, ImageFormat.Png);
        using var image = Pix.LoadFromMemory(memory.ToArray()); using var page = engine.Process(image, PageSegMode.SparseText);
        return Parse(page.GetText());
    }

    public static Reading Parse(string text)
    {
        // Strips every non-digit so separators vanish, e.g. "1,234" and "1 234" both parse as
        // 1234.
        static double Count(string value) => double.Parse(Regex.Replace(value, @"[^\d]", ""), CultureInfo.InvariantCulture);
        // Takes the first "current / max" pair, e.g. "850 / 1,000" gives 850 and 1000.
        var fraction = Regex.Match(text, @"(?<current>\d[\d,. ]*)\s*/\s*(?<max>\d[\d,. ]*)");
        var recovery = Regex.Match(text, @"1\s*Point\s*/\s*(?<seconds>\d+(?:[.,]\d+)?)\s*Seconds", RegexOptions.IgnoreCase);
        if (!fraction.Success || !recovery.Success) throw new InvalidDataException("AP balance or recovery time not recognized. Use the Action Points popup showing both values, or enter them manually.");
        // Recovery seconds keep their fraction: a comma becomes a dot, so "8,5" parses as 8.5.
        var r = new Reading(Count(fraction.Groups["current"].Value), Count(fraction.Groups["max"].Value), double.Parse(recovery.Groups["seconds"].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
        if (r.Maximum is < 1 or > 100000 || r.Current > 1_000_000 || r.SecondsPerPoint is < 1 or > 3600) throw new InvalidDataException("Recognized AP values are outside the supported range. Please check the screenshot.");
        return r;
    }

    public sealed record Reading(double Current, double Maximum, double SecondsPerPoint);
}
