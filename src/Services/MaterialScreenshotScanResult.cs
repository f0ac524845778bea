/*
 * Holds calculator values read from screenshots, the labels of recognized pages and warnings; the
 * two flags test those labels by an ordinal prefix.
 */
using RokAccountNotes.Models;
using Tesseract;

namespace RokAccountNotes.Services;

public sealed class MaterialScreenshotScanResult
{
    public MaterialCalculatorInput Values { get; } = new();
    public List<string> RecognizedPages { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool HasMaterials => RecognizedPages.Any(page => page.StartsWith("Materials:", StringComparison.Ordinal));
    public bool HasEquipmentChests => RecognizedPages.Any(page => page.StartsWith("Equipment chests:", StringComparison.Ordinal));
}
