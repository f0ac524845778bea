/*
 * Builds display rows for equipment and armament slots. Small records carry preformatted text.
 * EquipmentSlotRow wraps an EquipmentEntry and derives canvas position, catalog rarity styling,
 * badges and tooltip rows. ArmamentSlotRow wraps an ArmamentSlot and derives ring placement,
 * colours, inscription text and comparison rows. Apart from the coordinates fixed in the
 * constructor, each property is recomputed from the wrapped model on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed record TroopTierRow(string Tier, string Infantry, string Cavalry, string Archer, string Siege);

public sealed record ArmamentBonusRow(string Text);

public sealed record EquipmentBonusRow(string Label, string Text, string DetailPrefix, string TalentValue, string DetailSuffix);

public sealed record EquipmentTooltipRow(string Text, string TalentValue = "");

public sealed class EquipmentSlotRow
{
    /// <summary>
    /// Fixed canvas coordinates per slot key, matched ignoring case. For example, weapon and gloves
    /// share Y 128 and sit at X 4 and 92, either side of the helmet, chest, legs and shoes column
    /// at X 48.
    /// </summary>
    private static readonly Dictionary<string, (double X, double Y)> Positions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["helmet"] = (48, 0),
        ["chest"] = (48, 80),
        ["weapon"] = (4, 128),
        ["gloves"] = (92, 128),
        ["legs"] = (48, 176),
        ["accessory1"] = (4, 224),
        ["accessory2"] = (92, 224),
        ["shoes"] = (48, 272)
    };

    public EquipmentSlotRow(EquipmentEntry entry)
    {
        Entry = entry;
        // The indexer throws KeyNotFoundException for any key outside these eight, so a row can be
        // built only for a listed slot.
        var position = Positions[entry.Key];
        X = position.X;
        Y = position.Y;
    }

    public EquipmentEntry Entry { get; }
    /// <summary>
    /// Scans the catalog on every read for the first entry whose Name text, as
    /// CatalogSelection.Text reads it, matches this item ignoring case, and returns its Quality. No
    /// match yields 0, which gives the dim gray colour and the coloured frame.
    /// </summary>
    public int Rarity => EquipmentGameCatalog.Entries.Where(e => CatalogSelection.Text(e, "Name").Equals(Entry.Name, StringComparison.OrdinalIgnoreCase)).Select(e => e.GetProperty("Quality").GetInt32()).FirstOrDefault();
    public Brush RarityBackground => new RadialGradientBrush(RarityColor, Color.FromRgb(25, 29, 34));
    /// <summary>
    /// Quality 5 shows the gold frame, and ColoredFrameVisibility is exactly its opposite, so one
    /// frame is always shown.
    /// </summary>
    public Visibility GoldFrameVisibility => Rarity == 5 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ColoredFrameVisibility => Rarity == 5 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Qualities 2 to 5 map to green, blue, purple and dark gold. Quality 0, 1 and any other value
    /// stay dim gray.
    /// </summary>
    private System.Windows.Media.Color RarityColor => Rarity switch { 2 => System.Windows.Media.Colors.ForestGreen, 3 => System.Windows.Media.Colors.RoyalBlue, 4 => System.Windows.Media.Colors.MediumPurple, 5 => System.Windows.Media.Colors.DarkGoldenrod, _ => System.Windows.Media.Colors.DimGray };
    public Brush RarityBorder => new LinearGradientBrush(System.Windows.Media.Colors.WhiteSmoke, RarityColor, 70);
    /// <summary>
    /// Glows only for quality 5 items whose IconicLevel parses as a positive integer, such as "2".
    /// </summary>
    public Effect? IconicGlow => Rarity == 5 && int.TryParse(Entry.IconicLevel, out var level) && level > 0 ? new DropShadowEffect { Color = System.Windows.Media.Colors.Gold, BlurRadius = 17, ShadowDepth = 0, Opacity = .85 } : null;
    public double X { get; }
    public double Y { get; }
    public bool HasImportedEquipment => !string.IsNullOrWhiteSpace(Entry.Name);
    public string ImportToolTipText => $"Click or right-click for {Entry.Label} actions: catalog, screenshot import and transfers.";
    public IEnumerable<EquipmentTooltipRow> EquipmentAttributeRows => Entry.Attributes.Select(FormatAttribute);
    /// <summary>
    /// Labels naming exclusive equipment or Season of Conquest are dropped here and in
    /// HasIconicAttributes, so the list and its flag always agree.
    /// </summary>
    public IEnumerable<EquipmentTooltipRow> IconicAttributeRows => Entry.IconicAttributes.Where(value => !IsIgnoredText(value.Label)).Select(FormatAttribute);
    public bool HasIconicAttributes => Entry.IconicAttributes.Any(value => !IsIgnoredText(value.Label));
    public string EquipmentDescriptionText => Entry.Details?.Trim() ?? "";

    public string SpecialTalentText => Entry.HasSpecialTalent ? "Special Talent" : "";

    /// <summary>
    /// Trims and upper-cases the level, then accepts either digit or Roman forms 1 to 5 and always
    /// returns the Roman numeral. Null or any other text gives an empty badge.
    /// </summary>
    public string IconicBadge => Entry.IconicLevel?.Trim().ToUpperInvariant() switch { "1" or "I" => "I", "2" or "II" => "II", "3" or "III" => "III", "4" or "IV" => "IV", "5" or "V" => "V", _ => "" };
    /// <summary>
    /// A path is built only when the item has a special talent and a recognised troop kind;
    /// otherwise the result is null.
    /// </summary>
    public string? TalentBadgeImage => Entry.HasSpecialTalent ? TalentBadgeKind(Entry) is { Length: > 0 } kind ? $"pack://application:,,,/ROK Notes;component/Resources/EquipmentUi/{kind}.png" : null : null;
    public string SetText => string.IsNullOrWhiteSpace(Entry.SetName) ? "" : $"Set: {Entry.SetName}";

    private static bool IsIgnoredText(string value) => value.Contains("Equipment exclusive to", StringComparison.OrdinalIgnoreCase) || value.Contains("Season of Conquest", StringComparison.OrdinalIgnoreCase);

    private static EquipmentTooltipRow FormatAttribute(EquipmentAttribute value)
    {
        // With neither a value nor a talent value, the row is just the label, still prefixed with
        // its iconic level when that is positive.
        if (value.Value == 0 && value.SpecialTalentValue == 0)
        return new EquipmentTooltipRow(value.IconicLevel > 0 ? $"Iconic {value.IconicLevel}: {value.Label}" : value.Label);
        var prefix = value.IconicLevel > 0 ? $"Iconic {value.IconicLevel}: " : "";
        // The format keeps an explicit sign and at most two decimals in invariant culture. For
        // example, value 3.456 with unit "%" and iconic level 2 gives "Iconic 2: Attack +3.46%".
        var main = $"{prefix}{value.Label} {value.Value.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture)}{value.Unit}";
        // The talent amount goes into the row's second field with a leading space, so it can be
        // shown apart from the main text.
        var talent = value.SpecialTalentValue == 0 ? "" : " " + value.SpecialTalentValue.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture) + value.Unit;
        return new EquipmentTooltipRow(main, talent);
    }

    private static string TalentBadgeKind(EquipmentEntry entry)
    {
        var kind = entry.SpecialTalentType?.Trim().ToLowerInvariant();
        // With no talent type set, the last colon-separated part of Code is parsed. Any integer
        // from 20 to 29 divides by 10 to 2 and selects archer.
        if (String.IsNullOrEmpty(kind) && int.TryParse(entry.Code?.Split(':').LastOrDefault(), out var codeType) && codeType/10 == 2) kind = "archer";
        // Anything other than the four troop names returns empty, which makes TalentBadgeImage
        // null.
        return kind is "infantry" or "cavalry" or "archer" or "siege" ? kind : "";
    }
}

public sealed class ArmamentSlotRow
{
    private readonly ArmamentSlot _slot;
    private readonly string _troop;
    private readonly List<BattleArmament>? _reference;
    public ArmamentSlotRow(ArmamentSlot slot, string? troop = null, List<BattleArmament>? reference = null)
    {
        _slot = slot;
        Slot = slot;
        _troop = troop ?? "";
        _reference = reference;
    }

    /// <summary>
    /// Yields one comparison per non-blank attribute, passing the troop (empty when none was
    /// given), the optional reference list and the slot key.
    /// </summary>
    public IEnumerable<ArmamentComparisonRow> ComparisonRows =>
        _slot.Attributes.Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => ArmamentComparison.Compare(a, _troop, _reference, _slot.Key, true));

    public bool HasComparisonRows =>
        _slot.Attributes.Any(a => !string.IsNullOrWhiteSpace(a));
    public ArmamentSlot Slot { get; }
    /// <summary>
    /// Scroll sits at (8, 8), instrument at (190, 8), flag at (8, 228) and any other key at (190,
    /// 228). DetailColumn and DetailRow mirror this as a 2×2 grid.
    /// </summary>
    public double RingX => _slot.Key is "scroll" or "flag" ? 8 : 190;
    public double RingY => _slot.Key is "scroll" or "instrument" ? 8 : 228;
    public int DetailColumn => _slot.Key is "scroll" or "flag" ? 0 : 1;
    public int DetailRow => _slot.Key is "scroll" or "instrument" ? 0 : 1;
    public string RingImage => ArmamentArtwork.Slot(_slot.Key, _slot.Name);
    public string RingColor => !HasImportedArmament ? "#369ABD" : "#D7B957";
    public string RingName => !HasImportedArmament ? "Empty slot" : _slot.Name;
    public string InscriptionDescriptions => string.Join(Environment.NewLine, _slot.Inscriptions.Select(i => i.Description).Where(s => !string.IsNullOrWhiteSpace(s)));
    public bool HasInscriptionBonuses => _slot.Inscriptions.Any(inscription => inscription.Bonuses.Count > 0);
    /// <summary>
    /// Zero formats as "+0" here, for example "Attack +0%" or "Health +1.5% (conditional)".
    /// </summary>
    public string InscriptionBonusesText => string.Join("; ",
        _slot.Inscriptions.SelectMany(inscription => inscription.Bonuses)
            .Select(bonus => $"{bonus.Stat} {bonus.Value.ToString("+0.##;-0.##;+0", System.Globalization.CultureInfo.InvariantCulture)}%{(bonus.IsUnconditional ? "" : " (conditional)")}"));
    /// <summary>
    /// Any one of a name, an inscription, a non-blank attribute or an import time counts as
    /// imported, which switches the ring colour and name.
    /// </summary>
    public bool HasImportedArmament =>
        !string.IsNullOrWhiteSpace(_slot.Name) ||
        _slot.Inscriptions.Count > 0 ||
        _slot.Attributes.Any(value => !string.IsNullOrWhiteSpace(value)) ||
        _slot.LastImportUtc.HasValue;
    /// <summary>
    /// Uses the first two inscriptions' PNG data; a missing inscription gives an empty string.
    /// </summary>
    public string Inscription1Image => _slot.Inscriptions.ElementAtOrDefault(0)?.ImagePngBase64 ?? "";
    public string Inscription2Image => _slot.Inscriptions.ElementAtOrDefault(1)?.ImagePngBase64 ?? "";
    public string ToolTipText => string.Join(Environment.NewLine, _slot.Attributes.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Attribute lines are appended after a blank line only when at least one exists.
    /// </summary>
    public string ImportToolTipText =>
        $"Click or right-click for {_slot.DisplayLabel} actions: catalog, screenshot import and transfers." +
        (!string.IsNullOrWhiteSpace(ToolTipText) ? Environment.NewLine + Environment.NewLine + ToolTipText : "");
}
