/*
 * Runs three windowless command-line modes by repeating the calls each mode makes, against a
 * profile folder that the constructor assigns to ROK_NOTES_CONFIG_DIR and Dispose clears and
 * deletes. The buff test goes through ApplyBuffFile. That helper loads settings, backs them up
 * into recovery, applies a scanned buff file and saves. The march-report test serializes an
 * account, reads it back and totals one march. The smoke test loads and saves an older-schema
 * profile. The Profile collection keeps these tests from running in parallel with the other
 * classes that set the same process-wide variable.
 */
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>
/// The command-line modes of App.OnStartup that need no window, each through the calls the mode
/// makes, in a temporary ROK_NOTES_CONFIG_DIR.
/// </summary>
[Collection("Profile")]
public sealed class CommandLineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts in its own empty folder.
    /// </summary>
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Collects only error messages, so a test could check whether a load logged a failure.
    /// </summary>
    private readonly NullLog _log = new();

    /// <summary>
    /// This must run before any JsonSettingsService is created so that config.json, recovery and
    /// migration-backups land in the temporary folder.
    /// </summary>
    public CommandLineTests() => Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", _folder.Path);

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so no later test resolves a path
        // into a folder that no longer exists.
        Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", null);
        _folder.Dispose();
    }

    [Fact]
    public async Task BuffApplyFileBacksUpFirstAndRefusesMalformedFiles()
    {
        var settings = new JsonSettingsService(_log);
        await settings.LoadAsync();
        // Saving here creates config.json with a named first account for ApplyBuffFile to look up.
        settings.Current.Accounts[0].AccountName = "Castle";
        await settings.SaveAsync();
        // The import file as "--buff-scan-worker" writes it.
        ScannedBuffModule[] scanned = [new(BuffCategory.Economic, "healing-speed", "Healing Speed", "+90%", 90, [new ScannedBuffSource("VIP", "+90%", 90)], true)];
        // Serialized with default property names; ApplyBuffFile reads it back case-insensitively.
        File.WriteAllText(_folder["buffs.json"], JsonSerializer.Serialize(scanned, new JsonSerializerOptions { WriteIndented = true }));

        // Lower-case "castle" still finds "Castle" because the helper compares names with
        // OrdinalIgnoreCase.
        var (summary, backupPath) = await ApplyBuffFile("castle", _folder["buffs.json"]);
        // The backup is written before BuffImportService.Apply runs, so it cannot contain the
        // imported "Healing Speed".
        Assert.Equal(new BuffImportSummary(1, 0, 0), summary);
        Assert.DoesNotContain("Healing Speed", File.ReadAllText(backupPath));
        var saved = new JsonSettingsService(_log);
        await saved.LoadAsync();
        // A second service reloads from disk, which proves SaveAsync wrote the imported total.
        Assert.Equal("+90%", Assert.Single(saved.Current.Accounts[0].Buffs.Economic).Total);

        File.WriteAllText(_folder["broken.json"], "[{ broken");
        var before = File.ReadAllText(_folder["config.json"]);
        // The helper deserializes the import file before it creates the backup or saves, so the
        // JsonException stops it first.
        await Assert.ThrowsAnyAsync<JsonException>(() => ApplyBuffFile("Castle", _folder["broken.json"]));
        Assert.Equal(before, File.ReadAllText(_folder["config.json"]));
        // The single file in recovery is the backup from the first, successful call; the failed
        // call added none.
        Assert.Single(Directory.GetFiles(_folder["recovery"]));
    }

    [Fact]
    public async Task MarchReportTotalsMarchOneOfAnAccountFile()
    {
        // The new account has an Openfield march list and an equipment set keyed "set1", which the
        // next lines fill in.
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var march = account.Commanders.Openfield[0];
        march.PrimaryCommander = "Boudica";
        march.SecondaryCommander = "Sun Tzu";
        march.BaseStats.TroopType = "Archer";
        march.PrimaryTalentOverview.Lines.Add("Archer Defense +10%");
        account.Equipment.Sets.Single(set => set.Key == "set1").Entries[0].Attributes.Add(new() { Label = "Archer Defense", Value = 50m });
        // Written and read back as JSON the way the mode takes its account file, so the
        // calculation runs on a deserialized copy.
        File.WriteAllText(_folder["account.json"], JsonSerializer.Serialize(account));

        // "--march-report <account file> <report file>"
        var read = JsonSerializer.Deserialize<AccountSettings>(await File.ReadAllTextAsync(_folder["account.json"]))!;
        // Choices labels each option; the first one starting with "March 1:" is the march
        // configured above.
        var choice = MarchStatsCalculator.Choices(read).First(c => c.Label.StartsWith("March 1:"));
        await File.WriteAllTextAsync(_folder["report.json"], JsonSerializer.Serialize(MarchStatsCalculator.Calculate(read, choice, false, true), new JsonSerializerOptions { WriteIndented = true }));

        var report = JsonSerializer.Deserialize<MarchStatsResult>(File.ReadAllText(_folder["report.json"]))!;
        Assert.Equal("March 1: Boudica / Sun Tzu", choice.Label);
        // The expected 60 equals the talent line's 10 plus the set1 attribute's 50.
        Assert.Equal(60m, report.Bonuses.Where(bonus => bonus.Stat == "Defense" && bonus.Percent).Sum(bonus => bonus.Value));
    }

    [Fact]
    public async Task SettingsSmokeTestMigratesAnOlderProfile()
    {
        // A fresh and a current profile are the paths of SettingsTests; an older one is migrated.
        var older = AppConfiguration.CreateDefault();
        // One below SupportedSchema makes LoadAsync take the migration path.
        older.SchemaVersion = JsonSettingsService.SupportedSchema - 1;
        older.Accounts[0].AccountName = "Castle";
        File.WriteAllText(_folder["config.json"], JsonSerializer.Serialize(older));

        // "--settings-smoke-test": exit code 0 when the load reports no error.
        var settings = new JsonSettingsService(_log);
        var load = await settings.LoadAsync();
        // The save writes the migrated profile at the current schema.
        await settings.SaveAsync(CancellationToken.None);

        Assert.Null(load.ErrorMessage);
        // The migration leaves exactly one backup of the older file.
        Assert.Single(Directory.GetFiles(_folder["migration-backups"]));
        var saved = JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(_folder["config.json"]))!;
        // The account name survives the migration and the schema number is raised.
        Assert.Equal((JsonSettingsService.SupportedSchema, "Castle"), (saved.SchemaVersion, saved.Accounts[0].AccountName));
    }

    /// <summary>
    /// "--buff-apply-file <account> <import file> <result file>" up to its result: the account has
    /// no SyncId, so no sync draft is written.
    /// </summary>
    private async Task<(BuffImportSummary Summary, string BackupPath)> ApplyBuffFile(string accountName, string importPath)
    {
        var settings = new JsonSettingsService(_log);
        await settings.LoadAsync();
        // First throws when no account name matches, ending the mode before anything is written.
        var account = settings.Current.Accounts.First(item => string.Equals(item.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
        // Deserializing first means a malformed file fails before the recovery folder, the backup
        // or the save are touched.
        var modules = JsonSerializer.Deserialize<List<ScannedBuffModule>>(await File.ReadAllTextAsync(importPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // The recovery folder may not exist yet in a new profile.
        Directory.CreateDirectory(Path.Combine(settings.ConfigurationDirectory, "recovery"));
        // The name is stamped with local time to the second.
        var backupPath = Path.Combine(settings.ConfigurationDirectory, "recovery", $"config.before-buff-import-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        // The backup comes before Apply and SaveAsync, so it holds the configuration as it was
        // before the import.
        await settings.BackupAsync(backupPath, CancellationToken.None);
        // Apply changes the account inside settings.Current, so the save on the next line persists
        // it.
        var summary = BuffImportService.Apply(account, modules, DateTimeOffset.UtcNow);
        await settings.SaveAsync(CancellationToken.None);
        return (summary, backupPath);
    }
}
