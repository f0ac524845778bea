/*
 * Reads troop counts from a game screenshot. The steps are: find the dialog as the largest blue
 * region, OCR the two banner numbers, OCR a grid of unit counts, and classify each count's icon
 * against four embedded images. Tiers come from searching multipliers whose weighted sum comes
 * closest to the troop power, and types are then assigned within each tier. Scan does this
 * in-process. ScanIsolatedAsync runs the current executable as a child and reads back a JSON
 * envelope through a temp file; RunWorkerAsync writes that envelope.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RokAccountNotes.Services;

public static class TroopScreenshotScanner
{
    /// <summary>
    /// The length of this array sets the size of every per-type score array, and those arrays are
    /// indexed by (int)TroopType, so every type in TemplateData must cast to an index below four.
    /// </summary>
    private static readonly string[] TypeNames = ["Infantry", "Cavalry", "Archer", "Siege"];

    /// <summary>
    /// Base64-encoded icon images, one per type. TemplateCollection decodes them into new bitmaps
    /// each time ReadCandidates runs.
    /// </summary>
    private static readonly (TroopType Type, string Data)[] TemplateData =
    [
        (TroopType.Infantry, "iVBORw0KGgoAAAANSUhEUgAAABgAAAAbCAYAAABm409WAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAJHSURBVEhL1dTfT1JhGAdwLzgsi6ittbVuWxf9BV7YjVvroot0biK/kovCTNNaViPlcBAqgtVqgj8SLQam+AMq8UIJ1AYKzFxa9vd823kPEbznHIw6F3nx3c7G9nze53nelzrG6IBkTJx8zE6ZDP3ONT4u1IkKHwqAFK8CqP8KoE+vOKBUB6KiSncgKix3+gOAo2YO5/pekJzt8ioL8IWuDI0jlC5gPvcd0xs7sI4sCL+JCssBriqAgcXFfi/Glj8jsvEF0eweicUfhdrIyhenAHVHFaDhjgfBlSzJQn4fi/l9zGZ30TnxgRpVWXEKOH3TJwOYOGjb+jG5kiV5m8yXgJnMV1wfmZPsQkUBjc4peYAx2HH8ajeeziTwKraKUEpAFgs/yF5uBflOhJ1oLG5JoIENVgGKOdHSA8/sMkaX1vAmmSPF+ZBOxuNosgfwOlWAxjhYBggLPtXplQDoe68fhKa5mwDDsSTC69uki1+Z2/qG6OYefPG0CJBeMg3wMTqgbenBs+K4ppJbJYC/AM/jKRzTPYTK5KwAhGtqYA8GCMLijP4+BiaiCHxMk1Pzo+KRVtcYtQOh+BGLuwagmEsPfBh+/wnTmR2S+Zyw+MueEOrNXAVw8oanNkDbwSGwtIbRxDpexpJ48i5RGlc4s43zXe5/GBEf/QCa7j5Grz+C+ubbJH3+CCZXN2H1h8HobBXFawf4B6WzQdV6r/TALlgdaOx1g2mzFV8yDZQX/xOAjt4Opv2R8E2NRwFA6n9IUYBCDiHwH4zoJ340G0hWvmztAAAAAElFTkSuQmCC"),
        (TroopType.Cavalry, "iVBORw0KGgoAAAANSUhEUgAAABUAAAAcCAYAAACOGPReAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAJLSURBVEhL7dTda1JhHAfwXXiCsIsu8i7WRUQX3UXsImI3QRcRUZvo1JEXg15cJM5RK1+OWUH2OvFoW23LtnO24xTSmc6YeubU6RjqnP4/3/BRrNTlGSso6OLLuTofvuf3e57TQ2lo7JVDaiuoblFZ2tJDDdvasD+KtgGdsm9UDPxXoUe1Npy686wdPAgqu2HBx3ge502e+ou/A9U6PoAVCmDTBUx+2cDZsdcHQNVWXDQz+JTYwlKqBD5XxmK6RHKJftcF7QSrrTg39gbexBZB+cwO/LkKeXIbRSxlSxh8xbaBv0SVjlkwIQEz0QzYVAFcIzXYt7mL8WkebKoIqeK+OPSIxgzn5zg84SQ8UQGeaBJ2Loi5tRyWcxUE8lU88cXIGPonnOJQSjGBvlErdM45yB8zUNrduDBqw2KiRJrWUOvCCkEdwXWRaAOmBoygBsfRqzWBixebKJ8tQ+/mMPU1D2ckA0r+QCTayMlbT+FaETC/tg0+vYNArkpQ7fNpMKubpK1s+JF49MQIDVcwAW88T85p7bNrqaFymwsvQym88MdwTGEUh0o1ZnjCAqYi682tk3nmqvBly6C5CGQKA6RXdaCUIpueuUmT7bvDSbDJAuaFbdJ4eaOCQLoKPrWL4yO2OtRyCTqjaiv67tqb6Ewsg/eraTChBO699eK6aRKnNcb6Ijtc186ohsbhAQP0zALMs3706yzoHTJAcvk2JFd05ERQiod7/li+o62wygLJNT2BSKMh889Ia0ShjTFQqi7YvtEf8W75j/576Dd5+r0BGOkC/gAAAABJRU5ErkJggg=="),
        (TroopType.Archer, "iVBORw0KGgoAAAANSUhEUgAAABYAAAAXCAYAAAAP6L+eAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAK9SURBVEhLtdX9SxNxHAdwf9l3tcycBNGjP0hRFAT9Ev3eD9FPUYRChDrdw52aIWllT7r2YDvvNre5NB9W6BJ8gLRtCTm3Q13zYaWQBvnHvONum+7hO11QP7w5OO5e97nPffhcEWFcoMcNwhaYhvT0yinKBf8jrGScuTfvlSw0L0xYKRQgJy6QBin/DE5eI6MpeBelwO4Cept6cDqcidLhHCg72eg+cOqDqfQC+sQ4uNkYHk9EcPnJ2x30ZOsArph8qHjmBWGd1BbkhUkdB6t/EUPhNfi+beJiM4fjTQ5YgssYW/6Fj7Et+bw5EMOZlkS1Jc19Gei5lyMUmHXjTtcw3IEFjK/+Bj+/hrH4Fibi25iMb2NYXAc3I+L5+Bz6Iiu4LoxjILKeuJ8GkzS4nLVBffsB2MFpGU3BTV4/VJVtUFQbUaIxoWM6jAuNFpTeawcxOOityBgxnYAyA4eewCKGpIpjW3DOxaGqfg1isKOYdcDqj6Jcbwaps4EYenL6TYcZJ/hAFIOhVfiiP9E+4sdodBO3HBMoZXj0huI4rTflVJkBK2U0c6QOa21wTotypVU2LxR323DjhQte8Qf6w99xVGvZE80LqzWmHfiIxiy/6qH6LvR8ieL9wgY6psKwBpehbtj9YOk50OhJtiILLq0xwhNcAheMgdRzKGEEmD8tokLXiZZ3k3J7pPTPb+BsW+aoSbnp/kyHlToe3TMiXk2JUBt4vPEv4US9EQqNBbX2UXxY2IDn6wrOsxYo7ndmwR5UDsyiiL5wXFBVPYVlMoSOqQhO6Uwgeh6EcaC4ulOGLz3sBtF2J67PgpVyK/LARMvj6iMB11qFBJDaCzo7ymqNOCiNHqW/EiwlP8w4USn4cMwgzak0AWkLR29PLiI6ugcszbILihqrXPl+K/Lv4CQuHyn/NHoKhVMpCM2E/wCrrUTcejFetgAAAABJRU5ErkJggg=="),
        (TroopType.Siege, "iVBORw0KGgoAAAANSUhEUgAAABQAAAAXCAYAAAALHW+jAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAMJSURBVEhLndLfS1NhHMdxbzybSlIYhXXRnRGUBEJ00U2E0U2QQqjT8PfctFygyDKbLX9NnW7nbJqbIumaOtRcuVCny1xNjz8msUwj/5hPPM92jjvHTPHizcbO2et8n+c8CYzWBknV9mMi99jA1JDssfrEEg6Bx6IxkKInBoXkmHxKATxATwnGwXTpAn4UqOX+C2a8GMRDbgY3m4eh1Fol+3kEKEwaBZKf9kMR+363fQRD3zYxFd6nNU4HwdRw4qTHgqk1HNp8a8i3T4OpskBlHUNuxyDuNdmRZx7Fs9E5pOvYk4HKyh6YF1bxfHgGnXMbuF7Pod0bhHN5W5zQs/EbGbpe+vC0OocM1LDINLxDjs2L+2YPHrNjGOF/wM3vYILfo7nXftEm1vdoA4EwkspNFLzTNSkFU8tN6J8LYZzfxQOjk2IkAk3x+2gZ86PE6oZ+dBZDgU3aueJmMOrohLkDn2UTVpiRpTPhdgMLRyBMsWJ2FFWsG0P+LWgdXihL25FY3IqkwldgStrBqC3iy3syvHB4Dy9ouqB3+TC+sQuLPwSlqgnJhQaU2j108rrpFaRV9+JsNYGkRyvnrS8O1LDQuOYxFNykGCm9zAiF2kJLKnqN0t4RjId3o/G70I0vQxmH3urwHIDXarvhWOThXtuhN5McX7bhDEYwsBKBzb8Jm39dBCfD+7SsJqcIpjzrJyBHwYLe93D415BtHMRVdSsFhaNB3qYrFMHExh7FbtSakFnbSa/p3It0dQIaA1lkG/pg8wVhmV9Hi3cFrtUIrLNBdH9cQeeHJXTNLKHbG4CLj8Dw6TusS9uY3PqDbKMTTJVVDnJIKXkDzhekx4bso/PrOs7n1yMxr1FM+UiHvgWeHheyAlfoJ1LL2iQvJoHRRCdkKs1IztfjoqoBV4r1SFE1Rp8cn9qCM/kvcbmgAZeK9EguMkimk4KkKgs9i0xFT/RG2ZGikd8rzFCQ++L2TgqSCwIae0knSUE+jwRFNLqn8j//KwLKUSlI0VOAcWgMjEtcOukwclTCpH8BJIIRTbFLaN4AAAAASUVORK5CYII=")
    ];

    /// <summary>
    /// With wholeImage, the whole screenshot is read as the Troop Details window instead of
    /// searching for the window.
    /// </summary>
    public static TroopScanResult Scan(string path, bool wholeImage = false)
    {
        using var source = new Bitmap(path);
        // HasDialog uses the same 900x500 minimum, so both entry points reject the same small
        // images.
        if (source.Width < 900 || source.Height < 500)
            throw new InvalidOperationException("The screenshot is too small. Please use the complete Troop Details screenshot.");

        // FindDialog returns Rectangle.Empty when no blue region qualifies, and that empty
        // rectangle then fails the size check below.
        var dialog = wholeImage ? new Rectangle(0, 0, source.Width, source.Height) : FindDialog(source);
        // Debug output is written only when the variable equals exactly "1".
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine($"Troop dialog: {dialog}");
        // The dialog must span at least 35% of each dimension; a 1920x1080 screenshot needs a
        // dialog of at least 672x378.
        if (dialog.Width < source.Width * 0.35 || dialog.Height < source.Height * 0.35)
            throw new InvalidOperationException("ROK Notes could not find the Troop Details window.");

        var ocrPath = RokStatisticsScreenshotService.EnsureOcrRuntime();
        // The search path is set before the engine is constructed so Tesseract loads its native
        // files from the runtime folder; the English data is read from its tessdata subfolder.
        TesseractEnviornment.CustomSearchPath = ocrPath;
        using var engine = new TesseractEngine(Path.Combine(ocrPath, "tessdata"), "eng", EngineMode.LstmOnly);
        // Limits recognition to digits and separators; ParseNumber later drops the separators.
        engine.SetVariable("tessedit_char_whitelist", "0123456789,.");
        engine.SetVariable("classify_bln_numeric_mode", "1");

        // Banner boxes are fractions of the dialog. For a 1200x800 dialog at (100,50), the total
        // box is (532,162) sized 168x48, and the power box starts at x=868 and is 216 wide.
        var total = ReadNumber(engine, source, Relative(dialog, 0.36, 0.140, 0.14, 0.060));
        var power = ReadNumber(engine, source, Relative(dialog, 0.64, 0.140, 0.18, 0.060));
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine($"Troop banner: total={total}, power={power}");
        // ReadNumber returns 0 when no pass parsed a positive value, so zero here means the read
        // failed.
        if (total <= 0 || power <= 0)
            throw new InvalidOperationException("ROK Notes could not read Total Number of Units and Troop Power.");

        // Candidates come back row by row, left to right, and InferTiers depends on that order.
        var candidates = ReadCandidates(engine, source, dialog, total);
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Troop candidates: " + string.Join(" | ", candidates.Select(item => $"{item.Value}@{item.Box}={item.Type}/{item.TypeScore:F2}[{string.Join(',', item.TypeScores.Select(score => score.ToString("F2")))}]")));
        if (candidates.Count < 1)
            throw new InvalidOperationException("ROK Notes could not read troop quantities from this screenshot.");
        // Tiers are parallel to candidates by index and range from 1 to 5.
        var tiers = InferTiers(candidates.Select(item => item.Value).ToArray(), power, out var exactMatch);
        var result = new TroopScanResult { TotalUnits = total, TroopPower = power };
        // Holds the highest tier seen for each type index. Because of the strict comparison below,
        // the first cell of that tier supplies the portrait.
        var highest = new int[4];

        // Zip pairs each candidate with its tier. GroupBy keeps the order in which groups first
        // appear and the order of items within each group, so cells stay left to right.
        foreach (var group in candidates.Zip(tiers).GroupBy(item => item.Second))
        {
            var tierCandidates = group.Select(item => item.First).ToList();
            // Returns one distinct type per candidate and throws when a tier has more than four
            // cells.
            var types = AssignTypes(tierCandidates);
            for (var index = 0; index < tierCandidates.Count; index++)
            {
                // Units is indexed as [tier - 1][type index]. Types are distinct within a group,
                // so no cell in a tier overwrites another.
                result.Units[group.Key - 1][(int)types[index]] = tierCandidates[index].Value;
                var typeIndex = (int)types[index];
                if (group.Key > highest[typeIndex])
                {
                    highest[typeIndex] = group.Key;
                    result.HighestTierImages[typeIndex] = CropTroopPortrait(source, dialog, tierCandidates[index].Box);
                }
            }
        }

        if (!result.UnitsMatch)
            result.Warnings.Add($"Recognized units differ by {result.RecognizedUnits - result.TotalUnits:N0}.");
        if (!result.PowerMatches)
            result.Warnings.Add($"Calculated troop power differs by {result.CalculatedPower - result.TroopPower:N0}.");
        // Adds a note when the search found no zero-difference assignment but the result still
        // reports a power match.
        if (!exactMatch && result.PowerMatches)
            result.Warnings.Add("Tier assignment required a best-fit recovery.");
        // When both checks pass, the mean icon score is mapped into 0.45 to 1. A mean of 0.8 gives
        // 0.8 * 0.55 + 0.45 = 0.89. Otherwise confidence is fixed at 0.35.
        result.Confidence = result.UnitsMatch && result.PowerMatches
            ? Math.Clamp(candidates.Average(item => item.TypeScore) * 0.55 + 0.45, 0, 1)
            : 0.35;
        return result;
    }

    public static async Task<TroopScanResult> ScanIsolatedAsync(string path)
    {
        // A fresh GUID folder per call keeps concurrent scans from sharing a result file.
        var root = Path.Combine(Path.GetTempPath(), "rok-notes-troop-ocr", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var output = Path.Combine(root, "result.json");
        try
        {
            // The child is the same executable, started with "--troop-scan-worker" followed by the
            // input and output paths, in the order RunWorkerAsync takes them.
            var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("The OCR worker executable could not be located.");
            var startInfo = new ProcessStartInfo(processPath) { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add("--troop-scan-worker");
            startInfo.ArgumentList.Add(path);
            startInfo.ArgumentList.Add(output);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The troop OCR worker could not be started.");
            await process.WaitForExitAsync();
            // The exit code is not read. Success depends only on whether the child wrote the
            // output file.
            if (!File.Exists(output)) throw new InvalidOperationException("The troop OCR worker stopped unexpectedly.");
            var envelope = JsonSerializer.Deserialize<TroopWorkerEnvelope>(await File.ReadAllTextAsync(output)) ?? throw new InvalidOperationException("The troop OCR worker returned no result.");
            // An error reported by the child is rethrown here with the child's message.
            if (!string.IsNullOrWhiteSpace(envelope.Error)) throw new InvalidOperationException(envelope.Error);
            return envelope.Result ?? throw new InvalidOperationException("The troop OCR worker returned no scan data.");
        }
        finally
        {
            // Deletion failures are swallowed so they cannot replace the returned result or an
            // exception already in flight.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// Catches every exception from Scan and stores only the innermost message. It writes the file
    /// in both cases, so a missing file means the child ended before this line.
    /// </summary>
    public static async Task RunWorkerAsync(string input, string output)
    {
        var envelope = new TroopWorkerEnvelope();
        try { envelope.Result = Scan(input); }
        catch (Exception exception) { envelope.Error = exception.GetBaseException().Message; }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(envelope));
    }

    /// <summary>
    /// The index must be 0 to 3, in the order of TypeNames.
    /// </summary>
    public static string TypeName(int index) => TypeNames[index];

    /// <summary>
    /// The portrait sits left of the number box. For a 1200x800 dialog it starts 115 px left of the
    /// box, is 73 px wide, and runs 85 px tall from 40 px above the box's vertical center. The
    /// rectangle is clipped to the image, and an empty string is returned when nothing is left.
    /// </summary>
    private static string CropTroopPortrait(Bitmap source, Rectangle dialog, Rectangle numberBox)
    {
        var crop = Rectangle.Intersect(
            new Rectangle(0, 0, source.Width, source.Height),
            new Rectangle(
                numberBox.Left - (int)Math.Round(dialog.Width * 0.096),
                numberBox.Top + numberBox.Height / 2 - (int)Math.Round(dialog.Height * 0.050),
                (int)Math.Round(dialog.Width * 0.061),
                (int)Math.Round(dialog.Height * 0.106)));
        if (crop.Width <= 0 || crop.Height <= 0) return "";

        // The 24-bit copy is encoded as PNG and returned as Base64 text.
        using var portrait = source.Clone(crop, PixelFormat.Format24bppRgb);
        using var stream = new MemoryStream();
        portrait.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>True when the screenshot is large enough and holds a window of the size that Scan accepts.</summary>
    internal static bool HasDialog(string path)
    {
        using var source = new Bitmap(path);
        if (source.Width < 900 || source.Height < 500) return false;
        var dialog = FindDialog(source);
        return dialog.Width >= source.Width * 0.35 && dialog.Height >= source.Height * 0.35;
    }

    /// <summary>
    /// Samples every fourth pixel and marks it as blue when hue is 185 to 215, saturation is at
    /// least 0.35 and brightness is at least 0.22. It then flood-fills 4-connected groups of marked
    /// cells and keeps the qualifying group's bounding box.
    /// </summary>
    private static Rectangle FindDialog(Bitmap source)
    {
        const int step = 4;
        // Rounds up, so a 1918-px-wide image gives 480 sample columns.
        var width = (source.Width + step - 1) / step;
        var height = (source.Height + step - 1) / step;
        var blue = new bool[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var color = source.GetPixel(Math.Min(source.Width - 1, x * step), Math.Min(source.Height - 1, y * step));
                var hue = color.GetHue();
                blue[y * width + x] = hue is >= 185 and <= 215 && color.GetSaturation() >= 0.35 && color.GetBrightness() >= 0.22;
            }

        var visited = new bool[blue.Length];
        var best = Rectangle.Empty;
        // A single queue is reused across components; each breadth-first fill empties it before
        // the next start cell.
        var queue = new Queue<int>();
        for (var start = 0; start < blue.Length; start++)
        {
            if (!blue[start] || visited[start]) continue;
            visited[start] = true;
            queue.Enqueue(start);
            var minX = width; var minY = height; var maxX = 0; var maxY = 0; var count = 0;
            while (queue.Count > 0)
            {
                var index = queue.Dequeue();
                var x = index % width;
                var y = index / width;
                minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                count++;
                foreach (var next in new[] { index - 1, index + 1, index - width, index + width })
                {
                    if (next < 0 || next >= blue.Length || visited[next] || !blue[next]) continue;
                    var nx = next % width; var ny = next / width;
                    // Rejects neighbours that wrap across a row edge. With width 480, index 480
                    // (x=0, y=1) minus one is 479 (x=479, y=0), which is at distance 480, not 1.
                    if (Math.Abs(nx - x) + Math.Abs(ny - y) != 1) continue;
                    visited[next] = true;
                    queue.Enqueue(next);
                }
            }

            var candidate = new Rectangle(minX * step, minY * step, (maxX - minX + 1) * step, (maxY - minY + 1) * step);
            // A component replaces the current best only if its blue-cell count exceeds the best's
            // bounding-box area in cells (a 100x80 px best is 25*20 = 500 cells), and its box is
            // over 25% of the image width and 20% of its height. While best is empty the area is
            // 0, so any component passing the size limits wins.
            if (count > (best.Width * best.Height) / (step * step) && candidate.Width > source.Width * 0.25 && candidate.Height > source.Height * 0.20)
                best = candidate;
        }

        if (best == Rectangle.Empty) return best;
        // Widens the box by 8.5% on each side and extends it upward by 37% of its height while
        // keeping the bottom edge. A 1000x400 region at (200,300) becomes (115,152) sized
        // 1170x548, then is clipped to the image.
        var marginX = (int)(best.Width * 0.085);
        var marginY = (int)(best.Height * 0.370);
        return Rectangle.Intersect(new Rectangle(0, 0, source.Width, source.Height), new Rectangle(best.X - marginX, best.Y - marginY, best.Width + marginX * 2, best.Height + marginY));
    }

    /// <summary>
    /// Fractions are truncated to whole pixels, and width and height are at least 1.
    /// </summary>
    private static Rectangle Relative(Rectangle rect, double x, double y, double width, double height)
        => new(rect.X + (int)(rect.Width * x), rect.Y + (int)(rect.Height * y), Math.Max(1, (int)(rect.Width * width)), Math.Max(1, (int)(rect.Height * height)));

    /// <summary>
    /// OCRs the area twice, after binarizing at thresholds 125 and 165. It returns the positive
    /// reading with the higher mean confidence, or 0 when neither pass parsed a positive number.
    /// </summary>
    private static long ReadNumber(TesseractEngine engine, Bitmap source, Rectangle area)
    {
        using var crop = source.Clone(area, PixelFormat.Format24bppRgb);
        var readings = new List<(long Value, float Confidence)>();
        foreach (var threshold in new[] { 125, 165 })
        {
            using var prepared = Prepare(crop, threshold);
            using var pix = ToPix(prepared);
            using var page = engine.Process(pix, PageSegMode.SingleLine);
            var value = ParseNumber(page.GetText());
            if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
                Console.Error.WriteLine($"Troop number OCR {area} threshold={threshold}: '{page.GetText().Trim()}' confidence={page.GetMeanConfidence():P0}");
            if (value > 0) readings.Add((value, page.GetMeanConfidence()));
        }
        return readings.OrderByDescending(item => item.Confidence).Select(item => item.Value).FirstOrDefault();
    }

    /// <summary>
    /// Row centers are 0.490, 0.643, 0.796 and 0.949 of the dialog height; the fifth, 1.102, breaks
    /// the loop. That leaves at most 16 cells, in four columns starting at 0.202, 0.414, 0.626 and
    /// 0.838 of the width.
    /// </summary>
    private static List<NumericCandidate> ReadCandidates(TesseractEngine engine, Bitmap source, Rectangle dialog, long total)
    {
        // The template bitmaps are decoded once per call and disposed when it returns.
        using var templates = new TemplateCollection();
        var result = new List<NumericCandidate>();
        for (var row = 0; row < 5; row++)
        {
            var centerY = 0.490 + row * 0.153;
            if (centerY > 0.980) break;
            for (var column = 0; column < 4; column++)
            {
                var numberBox = Relative(dialog, 0.202 + column * 0.212, centerY - 0.034, 0.108, 0.068);
                var value = ReadNumber(engine, source, numberBox);
                // Empty cells read as 0 and are skipped, as are readings above the banner total.
                if (value <= 0 || value > total) continue;
                var sample = ClassifyType(source, numberBox, templates.Items);
                result.Add(new NumericCandidate(value, numberBox, sample.Type, sample.Score, sample.Scores));
            }
        }
        return result;
    }

    private static (TroopType Type, double Score, double[] Scores) ClassifyType(Bitmap source, Rectangle numberBox, IReadOnlyList<IconTemplate> templates)
    {
        // The icon area is a square of side 2*size ending at the number box's left edge and
        // centered on its middle. A 50-px-high box gives size 25 and a 50x50 area.
        var size = Math.Max(16, numberBox.Height / 2);
        var iconArea = Rectangle.Intersect(
            new Rectangle(0, 0, source.Width, source.Height),
            new Rectangle(numberBox.Left - size * 2, numberBox.Top + numberBox.Height / 2 - size, size * 2, size * 2));
        using var icon = source.Clone(iconArea, PixelFormat.Format24bppRgb);

        var result = TroopType.Infantry;
        var score = double.MinValue;
        var scores = new double[TypeNames.Length];
        // Each type's score is the best match among its templates. The overall winner needs a
        // strictly higher score, so on ties the earlier template wins, and with no templates the
        // result is Infantry with score 0.
        foreach (var template in templates)
        {
            var value = MatchWhiteShape(icon, template.Image);
            scores[(int)template.Type] = Math.Max(scores[(int)template.Type], value);
            if (value <= score) continue;
            score = value;
            result = template.Type;
        }
        return (result, Math.Max(0, score), scores);
    }

    /// <summary>
    /// Slides the template over the target in 2-px steps at scales from 0.65 in steps of 0.15 up to
    /// 1.40, sampling every second pixel. A pixel is marked when brightness exceeds 0.55. The score
    /// is matched marks over marks in either image: 30 shared marks and 10 one-sided give 0.75.
    /// </summary>
    private static double MatchWhiteShape(Bitmap target, Bitmap template)
    {
        var best = 0d;
        for (double scale = 0.65; scale <= 1.40; scale += 0.15)
        {
            var width = Math.Max(4, (int)(template.Width * scale));
            var height = Math.Max(4, (int)(template.Height * scale));
            // A scale whose template would not fit the target is skipped, so if no scale fits the
            // result is 0.
            if (width > target.Width || height > target.Height) continue;
            for (var top = 0; top <= target.Height - height; top += 2)
                for (var left = 0; left <= target.Width - width; left += 2)
                {
                    var matches = 0;
                    var present = 0;
                    for (var y = 0; y < height; y += 2)
                        for (var x = 0; x < width; x += 2)
                        {
                            var tp = target.GetPixel(left + x, top + y);
                            var tt = template.GetPixel(Math.Min(template.Width - 1, x * template.Width / width), Math.Min(template.Height - 1, y * template.Height / height));
                            var targetMark = tp.GetBrightness() > 0.55;
                            var templateMark = tt.GetBrightness() > 0.55;
                            if (targetMark && templateMark) matches++;
                            if (targetMark || templateMark) present++;
                        }
                    if (present > 0) best = Math.Max(best, matches / (double)present);
                }
        }
        return best;
    }

    /// <summary>
    /// Gives each value a multiplier from {10, 4, 3, 2, 1} so that the multipliers never increase
    /// along the screenshot order. It keeps the assignment with the smallest |weighted sum -
    /// troopPower|, and the first one found wins ties. Multiplier 10 is reported as tier 5; the
    /// others are reported as their own value. For values [100, 200] and power 1400, 10/10, 10/4
    /// and 10/3 miss, then 10/2 hits exactly, giving [5, 2].
    /// </summary>
    private static int[] InferTiers(long[] values, long troopPower, out bool exact)
    {
        // Search factor combinations with at most four rows per factor while
        // respecting the order of numbers in the screenshot.
        var factors = new[] { 10, 4, 3, 2, 1 };
        var current = new int[values.Length];
        var tierCounts = new int[factors.Length];
        int[]? solution = null;
        var bestDifference = long.MaxValue;

        void Search(int index, int maxFactorIndex, long sum)
        {
            if (index == values.Length)
            {
                var difference = Math.Abs(sum - troopPower);
                if (difference >= bestDifference) return;
                bestDifference = difference;
                solution = current.ToArray();
                return;
            }
            for (var factorIndex = maxFactorIndex; factorIndex < factors.Length; factorIndex++)
            {
                // Caps each multiplier at four values, which limits an assignment to 20 values.
                if (tierCounts[factorIndex] >= 4) continue;
                var nextSum = sum + values[index] * factors[factorIndex];
                current[index] = factorIndex == 0 ? 5 : factors[factorIndex];
                tierCounts[factorIndex]++;
                // Passing factorIndex as the new minimum lets later values reuse the same
                // multiplier or a smaller one, never a larger one.
                Search(index + 1, factorIndex, nextSum);
                tierCounts[factorIndex]--;
            }
        }

        Search(0, 0, 0);
        exact = bestDifference == 0;
        // The fallback of all tier 1 applies only when no complete assignment exists, which
        // requires more than 20 values.
        return solution ?? Enumerable.Repeat(1, values.Length).ToArray();
    }

    /// <summary>
    /// Tries every ascending set of distinct type indexes. The i-th candidate, in left-to-right
    /// order, gets the i-th index of the set, and the set with the highest total score is chosen.
    /// </summary>
    private static TroopType[] AssignTypes(IReadOnlyList<NumericCandidate> group)
    {
        if (group.Count > 4) throw new InvalidOperationException("More than four troop types were detected for one tier.");
        TroopType[]? best = null;
        var bestScore = double.MinValue;
        var bestOmissionPreference = -1;
        foreach (var permutation in Combinations(4, group.Count))
        {
            var score = 0d;
            for (var index = 0; index < group.Count; index++)
                score += group[index].TypeScores[permutation[index]];
            var omissionPreference = permutation.Sum();
            // A score within 0.01 of the best replaces it only when its index sum is larger. For
            // three equal cells, [1,2,3] (sum 6) beats [0,1,2] (sum 3), leaving index 0 unused.
            if (score < bestScore - 0.01) continue;
            if (Math.Abs(score - bestScore) <= 0.01 && omissionPreference <= bestOmissionPreference) continue;
            bestScore = score;
            bestOmissionPreference = omissionPreference;
            best = permutation.Select(value => (TroopType)value).ToArray();
        }
        return best ?? throw new InvalidOperationException("Troop types could not be assigned.");
    }

    /// <summary>
    /// Yields ascending subsets of count indexes from 0 to size-1 in lexicographic order. For size
    /// 4 and count 2 these are [0,1], [0,2], [0,3], [1,2], [1,3], [2,3]. A count of 0 yields one
    /// empty array.
    /// </summary>
    private static IEnumerable<int[]> Combinations(int size, int count)
    {
        var values = new int[count];
        IEnumerable<int[]> Next(int index, int next)
        {
            if (index == count)
            {
                // The shared buffer is copied so that earlier yielded arrays are not changed by
                // later steps.
                yield return values.ToArray();
                yield break;
            }
            // The upper bound leaves enough larger values for the remaining positions.
            for (var value = next; value <= size - (count - index); value++)
            {
                values[index] = value;
                foreach (var result in Next(index + 1, value + 1)) yield return result;
            }
        }
        return Next(0, 0);
    }

    /// <summary>
    /// Scales the crop up threefold with bicubic filtering, then turns pixels whose smallest
    /// channel reaches the threshold black and all others white, giving dark digits on white. At
    /// threshold 125, (200,180,130) becomes black and (250,250,90) becomes white. The caller
    /// disposes the returned bitmap.
    /// </summary>
    private static Bitmap Prepare(Bitmap crop, int threshold)
    {
        var scaled = new Bitmap(crop.Width * 3, crop.Height * 3, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(crop, 0, 0, scaled.Width, scaled.Height);
        }
        for (var y = 0; y < scaled.Height; y++)
            for (var x = 0; x < scaled.Width; x++)
            {
                var color = scaled.GetPixel(x, y);
                scaled.SetPixel(x, y, Math.Min(color.R, Math.Min(color.G, color.B)) >= threshold ? Color.Black : Color.White);
            }
        return scaled;
    }

    /// <summary>
    /// Passes the bitmap to Tesseract by encoding it as PNG in memory.
    /// </summary>
    private static Pix ToPix(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return Pix.LoadFromMemory(stream.ToArray());
    }

    /// <summary>
    /// Keeps only digit characters, so "1,234,567" gives 1234567. Null, text with no digits, or a
    /// value beyond long's range gives 0.
    /// </summary>
    private static long ParseNumber(string? value)
        => long.TryParse(new string((value ?? "").Where(char.IsDigit).ToArray()), out var parsed) ? parsed : 0;

    /// <summary>
    /// TypeScores is indexed by (int)TroopType, and TypeScore is the highest of those values,
    /// floored at 0.
    /// </summary>
    private sealed record NumericCandidate(long Value, Rectangle Box, TroopType Type, double TypeScore, double[] TypeScores);
    private sealed record IconTemplate(TroopType Type, Bitmap Image);

    /// <summary>
    /// Serialized through its public properties. RunWorkerAsync sets either Result or Error.
    /// </summary>
    private sealed class TroopWorkerEnvelope
    {
        public TroopScanResult? Result { get; set; }
        public string? Error { get; set; }
    }

    private sealed class TemplateCollection : IDisposable
    {
        /// <summary>
        /// Decodes fresh bitmaps when the collection is created; Dispose releases them, so the
        /// items must not be used afterwards.
        /// </summary>
        public List<IconTemplate> Items { get; } = TemplateData.Select(item =>
        {
            using var stream = new MemoryStream(Convert.FromBase64String(item.Data));
            return new IconTemplate(item.Type, new Bitmap(stream));
        }).ToList();

        public void Dispose()
        {
            foreach (var item in Items) item.Image.Dispose();
        }
    }
}
