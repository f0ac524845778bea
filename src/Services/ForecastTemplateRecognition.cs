/*
 * Identifies material chest tiles in a screenshot by comparing a colour signature of each tile
 * with signatures built from reference images embedded in the assembly. Material first picks the
 * tile's quality from a single pixel. It then ranks the reference artwork of that quality by dot
 * product. IsRandom scores the tile against six chest crops cut from one help image. Both
 * reference sets load lazily on first use and are then shared. Both methods return null when the
 * best match is weak or barely ahead of the next.
 */
using System.IO;
using RokAccountNotes.Models;
using System.Drawing;
using System.Reflection;
using System.Resources;

namespace RokAccountNotes.Services;
public enum MaterialKind { Leather, IronOre, Ebony, AnimalBone }
static class MaterialChestRecognition
{
    sealed record MaterialTemplate(MaterialKind Material, MaterialQuality Quality, double[] Signature);
    /// <summary>
    /// Lazy runs each loader at most once; with the default thread-safe mode, an exception thrown
    /// by the loader is cached and rethrown on every later access.
    /// </summary>
    static readonly Lazy<double[][]> Templates = new(LoadTemplates);
    static readonly Lazy<MaterialTemplate[]> Materials = new(LoadMaterials);
    internal static (MaterialKind Material, MaterialQuality Quality)? Material(Bitmap image, Rectangle tile)
    {
        // The signature and the templates are unit-length, mean-centred vectors, so each dot
        // product is a cosine similarity between -1 and 1.
        var sample = Signature(image, tile); var quality = Quality(image, tile);
        // Only templates of the detected quality compete, so a wrong quality guess cannot be
        // corrected by a better artwork match at another tier.
        var ranked = Materials.Value.Where(template => template.Quality == quality)
            .Select(template => (template, score: sample.Zip(template.Signature, (a, b) => a * b).Sum()))
            .OrderByDescending(item => item.score).ToArray();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine($"Material artwork {tile}: {ranked[0].template.Material}/{ranked[0].template.Quality} {ranked[0].score:F2}, next {ranked[1].template.Material}/{ranked[1].template.Quality} {ranked[1].score:F2}");
        // A match is accepted only if it scores at least 0.35 and leads the runner-up by at least
        // 0.08; for example, scores of 0.50 and 0.45 give a lead of 0.05, which returns null.
        return ranked[0].score < 0.35 || ranked[0].score - ranked[1].score < 0.08
            ? null : (ranked[0].template.Material, ranked[0].template.Quality);
    }
    internal static MaterialQuality Quality(Bitmap image, Rectangle tile)
    {
        // Probe the internal top band. It avoids the white count and the
        // artwork frame mountings while remaining valid for all units.
        var p = image.GetPixel(tile.Left + (int)(tile.Width * 0.18),
            tile.Top + (int)(tile.Height * 0.18));
        // The tests run in order and the first hit wins; for example, pixel (200,120,60) passes
        // the gold test, since 200 > 180, 200 > 174 and 120 > 90.
        if (p.R > 180 && p.R > p.G * 1.45 && p.G > p.B * 1.5) return MaterialQuality.Gold;
        if (p.B > p.G * 1.45 && p.R > p.G * 1.45) return MaterialQuality.Purple;
        if (p.B > p.R * 1.35 && p.B > p.G * 1.08) return MaterialQuality.Blue;
        if (p.G > p.R * 1.4 && p.G > p.B * 1.08) return MaterialQuality.Green;
        return MaterialQuality.Gray;
    }
    static MaterialTemplate[] LoadMaterials()
    {
        var assembly = typeof(MaterialQuality).Assembly;
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")
            ?? throw new InvalidDataException("Material reference resources are missing.");
        using var reader = new ResourceReader(stream);
        var templates = new List<MaterialTemplate>();
        foreach (System.Collections.DictionaryEntry entry in reader)
        {
            if (entry.Key as string is not { } key) continue;
            // Each resource key is compared against every slug and tier 0 to 4, which are the only
            // names accepted.
            foreach (var (slug, kind) in new[]{ ("leather",MaterialKind.Leather),("iron-ore",MaterialKind.IronOre),("ebony",MaterialKind.Ebony),("animal-bone",MaterialKind.AnimalBone) })
                for (var tier = 0; tier < 5; tier++)
                    if (key == $"resources/materialstock/{slug}-{tier}.png")
                    {
                        using var source = (Stream)entry.Value;
                        using var artwork = new Bitmap(source);
                        using var backed = new Bitmap(artwork.Width, artwork.Height);
                        using (var graphics = Graphics.FromImage(backed))
                        {
                            // Transparent areas of the PNG are filled with flat gray before
                            // sampling, so they add no colour variation to the signature.
                            graphics.Clear(Color.Gray);
                            graphics.DrawImageUnscaled(artwork, 0, 0);
                        }
                        templates.Add(new((MaterialKind)kind, (MaterialQuality)tier,
                            Signature(backed, new Rectangle(0, 0, artwork.Width, artwork.Height))));
                    }
        }
        // Resource keys are unique, so exactly 20 matches means each of the four kinds is present
        // at all five tiers.
        if (templates.Count != 20) throw new InvalidDataException("Material reference images are incomplete.");
        return [.. templates];
    }
    internal static bool? IsRandom(Bitmap image, Rectangle tile)
    {
        var sample = Signature(image, tile);
        var scores = Templates.Value.Select(template => sample.Zip(template, (a, b) => a * b).Sum()).ToArray();
        if (Environment.GetEnvironmentVariable("ROK_NOTES_OCR_DEBUG") == "1")
            Console.Error.WriteLine("Chest scores: " + string.Join(",", scores.Select(score => score.ToString("F2"))));
        // The first three reference crops are treated as random chests and the last three as
        // choice chests.
        var bestRandom = scores.Take(3).Max();
        var bestChoice = scores.Skip(3).Max();
        // Template recognition is allowed to influence notification arithmetic,
        // so enforce a substantial confidence margin. A weak frame-highlight
        // overlap is not enough evidence to demote a choice chest to random.
        return Math.Max(bestChoice, bestRandom) < 0.64 || Math.Abs(bestChoice - bestRandom) < 0.12
            ? null : bestRandom > bestChoice;
    }
    static double[][] LoadTemplates()
    {
        var assembly = typeof(MaterialQuality).Assembly;
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")
            ?? throw new InvalidDataException("Material chest reference resources are missing.");
        using var reader = new ResourceReader(stream);
        foreach (System.Collections.DictionaryEntry entry in reader)
            if (string.Equals(entry.Key as string, "resources/help/equipment-chests-example.png", StringComparison.OrdinalIgnoreCase))
            {
                using var source = (Stream)entry.Value;
                using var reference = new Bitmap(source);
                // Each crop is 110 by 108 pixels with its top edge at y 208, taken at these six
                // left edges.
                return new[] { 238, 384, 531, 676, 822, 967 }
                    .Select(x => Signature(reference, new Rectangle(x, 208, 110, 108))).ToArray();
            }
        throw new InvalidDataException("Material chest reference image is missing.");
    }
    static double[] Signature(Bitmap image, Rectangle tile)
    {
        var vector = new double[28 * 20 * 3];
        var mean = new double[3];
        for (var row = 0; row < 20; row++)
            for (var column = 0; column < 28; column++)
            {
                // The inner card is mostly art, with the border as background.
                var x = (int)(tile.Left + tile.Width * (.22 + (column + .5) / 28 * .58));
                var y = (int)(tile.Top + tile.Height * (.25 + (row + .5) / 20 * .43));
                // Clamping keeps tiles that reach past the image edge readable by repeating the
                // border pixels.
                var p = image.GetPixel(Math.Clamp(x, 0, image.Width - 1), Math.Clamp(y, 0, image.Height - 1));
                var offset = (row * 28 + column) * 3;
                vector[offset] = p.R; vector[offset + 1] = p.G; vector[offset + 2] = p.B;
                // Dividing by 560, the number of cells, gives the per-channel mean in a single
                // pass.
                for (var channel = 0; channel < 3; channel++) mean[channel] += vector[offset + channel] / 560;
            }
        for (var i = 0; i < vector.Length; i++) vector[i] -= mean[i % 3];
        var length = Math.Sqrt(vector.Sum(value => value * value));
        // A tile of one uniform colour gives a zero vector, which scores 0 against every template.
        if (length > 0) for (var i = 0; i < vector.Length; i++) vector[i] /= length;
        return vector;
    }
}
