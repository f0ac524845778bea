using System.IO;
using Tesseract;

namespace RokAccountNotes.Services;

/// <summary>Reads the whole text of screenshots with the bundled OCR runtime.</summary>
public static class Ocr
{
    /// <summary>One text per path, in the order of the paths.</summary>
    public static string[] GetText(IReadOnlyList<string> paths)
    {
        string runtime = RokStatisticsScreenshotService.EnsureOcrRuntime();
        // The search path must be set before the engine is created so the native libraries load
        // from the runtime folder.
        TesseractEnviornment.CustomSearchPath = runtime;
        using TesseractEngine engine = new(Path.Combine(runtime, "tessdata"), "eng", EngineMode.LstmOnly);
        return paths.Select(path =>
        {
            using Pix image = Pix.LoadFromFile(path);
            using Page page = engine.Process(image);
            return page.GetText();
        }).ToArray();
    }
}
