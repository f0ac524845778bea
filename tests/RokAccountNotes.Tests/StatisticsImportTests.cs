/*
 * Feeds OCR text to the RokStatisticsImport parsers and checks the values read. It also checks the
 * InvalidOperationException each parser throws when its labels carry no value.
 * SpeedupHistory.TryAdd and NoteViewModel.SetLastImported are then run on in-memory data. The
 * inputs vary on purpose, with commas, dots, spaces and colons as separators, lines split across
 * texts, and units in either case.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Statistics screens read from OCR text: RokStatisticsImport, SpeedupHistory, NoteViewModel.SetLastImported.</summary>
public sealed class StatisticsImportTests
{
    [Fact]
    public void EqualSeriouslyInjuredReadingsAreOneHospitalGroup()
    {
        // Two equal readings of 1,200 in one text count once; adding 800 from the second text
        // gives 2000 in two groups.
        var injured = RokStatisticsImport.ParseSeriouslyInjured(["Seriously Injured 1,200\nSeriously Injured 1,200", "Seriously Injured: 800"]);
        Assert.Equal(new SeriouslyInjuredImport(1200, 800, 2000, 2), injured);
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseSeriouslyInjured(["Hospital"]));
    }

    [Fact]
    public void TrapReadsItsValueAndThrowsWithoutOne()
    {
        // A dot between digit groups is read as a thousands separator: "12.345" gives 12345.
        Assert.Equal(12345, RokStatisticsImport.ParseTrap(["Walls\nTrap 12.345"]));
        // A value on the next line belongs to another label, so "Trap" has none.
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseTrap(["Trap\nWalls 5"]));
    }

    [Fact]
    public void ChestsReadEachCountAndThrowWhenAllAreZero()
    {
        // "1 000" reads as 1000; Silver and Gold are absent and stay 0.
        var chests = RokStatisticsImport.ParseChests(["Bronze 3\nRed Elite 1 000", "Purple 2"]);
        Assert.Equal((3L, 0L, 0L, 1000L, 2L), (chests.Bronze, chests.Silver, chests.Gold, chests.RedElite, chests.Purple));
        // A zero count and a missing one leave every chest at 0, which throws.
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseChests(["Bronze 0\nSilver"]));
    }

    [Fact]
    public void GoalsLeaveMissingValuesEmpty()
    {
        // The second value stays null because no line supplies it; the digit in "3 upgrades to go"
        // is read as 3.
        Assert.Equal(new GoalsImport(12, null, 1234567, 3),
            RokStatisticsImport.ParseGoals(["Science Level 12\nContribution 1,234,567", "City Center: 3 upgrades to go"]));
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseGoals(["Goals"]));
    }

    [Fact]
    public void ResourcesReadFromItemsFirstAndTotalLast()
    {
        // With two values, the first is from items and the second the total, and "5.6 m" becomes
        // "5.6M". A single value goes to Total.
        var resources = RokStatisticsImport.ParseResources(["Food 1.2M 5.6 m\nWood 300K"]);
        Assert.Equal(("1.2M", "5.6M"), (resources.Food.FromItems, resources.Food.Total));
        Assert.Equal(("", "300K"), (resources.Wood.FromItems, resources.Wood.Total));
        Assert.Equal("", resources.Stone.Total);
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseResources(["Food\nWood"]));
    }

    [Fact]
    public void SpeedupsReadDurationsPerKind()
    {
        // Units are lower-cased and spaces before them removed: "3H" becomes "3h" and "5 m"
        // becomes "5m".
        var speedups = RokStatisticsImport.ParseSpeedups(["Building 12d 3H 4m\nHealing 5 m"]);
        Assert.Equal(("12d 3h 4m", "5m", ""), (speedups.Building, speedups.Healing, speedups.Research));
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseSpeedups(["Building\nUniversal"]));
    }

    [Fact]
    public void GeneralInfoTakesTheLongestLabelAndTheFirstValue()
    {
        // "Highest Power" is not read as "Power"; the first Power value is kept and "Power 1"
        // ignored.
        var info = RokStatisticsImport.ParseGeneralInfo(["Highest Power 5,000,000\nPower 4 000 000\nKill Points 1.234.567\nPower 1"]);
        Assert.Equal(3, info.Count);
        // The lookup with "power" succeeds, so the keys are compared without case.
        Assert.Equal((5000000L, 4000000L, 1234567L), (info["Highest Power"], info["power"], info["Kill Points"]));
        Assert.Throws<InvalidOperationException>(() => RokStatisticsImport.ParseGeneralInfo(["Power"]));
    }

    [Fact]
    public void SpeedupHistoryNeedsAllFiveDurationsAndAddsOnlyChanges()
    {
        var configuration = new AppConfiguration();
        var parsed = new SpeedupBreakdown { Building = "1d", Research = "2h", Training = "3m", Healing = "0", Universal = "4d 1h" };
        // A first reading is added, and an identical one is refused.
        Assert.True(SpeedupHistory.TryAdd(configuration, parsed, "42"));
        Assert.False(SpeedupHistory.TryAdd(configuration, parsed, "42"));
        parsed.Training = "4m";
        // A changed Training value adds a second point.
        Assert.True(SpeedupHistory.TryAdd(configuration, parsed, "42"));
        parsed.Healing = "";
        // An empty Healing duration means not all five are present, so nothing is added.
        Assert.False(SpeedupHistory.TryAdd(configuration, parsed, "42"));
        Assert.Equal([3m, 4m], configuration.SpeedupHistory["42"].Select(point => point.Training));
        // "4d 1h" is stored in minutes: 4 × 1440 + 60 = 5820.
        Assert.Equal(24 * 60m * 4 + 60, configuration.SpeedupHistory["42"][0].Universal);
    }

    [Fact]
    public void LastImportTimeGoesToTheScreensOwnField()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000");
        var saves = 0;
        // The callback counts the saves that SetLastImported triggers.
        var note = new NoteViewModel(account, [], () => saves++);
        // A +02:00 offset shows the stored value is converted.
        var at = new DateTimeOffset(2026, 12, 11, 12, 0, 0, TimeSpan.FromHours(2));
        note.SetLastImported("Resources", at);
        note.SetLastImported("Speedups", at.AddHours(1));
        note.SetLastImported("Trap", at.AddHours(2));

        // The stored time has offset zero, so it is held in UTC.
        Assert.Equal(TimeSpan.Zero, account.Resources.LastResourceImportUtc!.Value.Offset);
        Assert.Equal((at, at.AddHours(1)), (account.Resources.LastResourceImportUtc!.Value, account.Resources.LastSpeedupImportUtc!.Value));
        // A screen without its own field, here Trap, lands in Statistics.LastImportedUtc.
        Assert.Equal(at.AddHours(2), Assert.Single(account.Statistics.LastImportedUtc).Value);
        // Each SetLastImported call saved once.
        Assert.Equal(3, saves);
    }
}
