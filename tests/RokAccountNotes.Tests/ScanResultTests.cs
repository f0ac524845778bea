/*
 * Checks what screenshot scans leave behind, one small object per test. A selection's Dispose
 * removes its clipboard folder but not the chosen files. Tier image lookups fall back to an empty
 * string. An inventory drops items by RokId. An inscription's no-bonus flag changes only under set
 * rules.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.Views;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>What screenshot scans leave behind: ScreenshotSelection, TroopScanResult, EquipmentInventory, ArmamentInscriptionValidator.</summary>
public sealed class ScanResultTests
{
    [Fact]
    public void DisposingASelectionDeletesItsTemporaryFolderOnly()
    {
        using var folder = new TempFolder();
        var clipboard = Directory.CreateDirectory(folder["clipboard"]).FullName;
        File.WriteAllText(Path.Combine(clipboard, "1.png"), "");
        var chosen = folder["chosen.png"];
        File.WriteAllText(chosen, "");
        // The chosen file lies outside the clipboard folder, so Dispose must spare it.
        new ScreenshotSelection([chosen], clipboard, false).Dispose();
        Assert.False(Directory.Exists(clipboard));
        Assert.True(File.Exists(chosen));
    }

    [Fact]
    public void HighestTierImageIsEmptyWhereTheScanHasNone()
    {
        var scan = new TroopScanResult { HighestTierImages = ["t5", null!] };
        // Index 1 holds null and index 4 is out of range; both give "".
        Assert.Equal(["t5", "", ""], new[] { 0, 1, 4 }.Select(scan.HighestTierImage));
    }

    [Fact]
    public void ClearingAnAccountKeepsOtherAccountsItems()
    {
        var inventory = new EquipmentInventory { new() { RokId = "42", Name = "Helm" }, new() { RokId = "7", Name = "Helm" }, new() { RokId = "42", Name = "Boots" } };
        // Only the two items with RokId 42 go; the other "Helm" stays.
        inventory.ClearRokId("42");
        Assert.Equal("7", Assert.Single(inventory).RokId);
    }

    [Fact]
    public void NoBonusIsSetOnlyWhileTheInscriptionHasNoBonuses()
    {
        var inscription = new ArmamentInscription { Bonuses = [new() { Value = 3 }] };
        // While bonuses exist, asking to set the flag returns false and leaves it unset.
        Assert.False(ArmamentInscriptionValidator.ApplyNoBonus(inscription, true));
        Assert.False(inscription.NoBonus);
        inscription.Bonuses.Clear();
        // With no bonuses, true is returned when the flag changes.
        Assert.True(ArmamentInscriptionValidator.ApplyNoBonus(inscription, true));
        // Already set, so nothing changes and false is returned.
        Assert.False(ArmamentInscriptionValidator.ApplyNoBonus(inscription, true));
        // Clearing the flag is a change, so true is returned.
        Assert.True(ArmamentInscriptionValidator.ApplyNoBonus(inscription, false));
        Assert.False(inscription.NoBonus);
    }
}
