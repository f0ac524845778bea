/*
 * Checks JsonSettingsService against config.json in a temporary folder that ROK_NOTES_CONFIG_DIR
 * points to. The cases are a save and reload from a new installation, a broken file, a
 * newer-schema file and a refused restore. A load that throws leaves the service refusing to save,
 * so the file on disk stays as it was; a refused restore does not block saving.
 */
using System.Text.Json;
using RokAccountNotes.Persistence;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The settings job: JsonSettingsService in a temporary ROK_NOTES_CONFIG_DIR.</summary>
[Collection("Profile")]
public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly NullLog _log = new();

    public SettingsTests() => Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", _folder.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", null);
        _folder.Dispose();
    }

    [Fact]
    public async Task SavedAccountsLoadAgain()
    {
        var first = new JsonSettingsService(_log);
        await first.LoadAsync();
        // An empty folder loads as a new installation with one default account ready to edit.
        Assert.True(first.IsNewInstallation);
        first.Current.Accounts[0].AccountName = "Castle";
        first.Current.Accounts[0].RokId = "123456";
        await first.SaveAsync();

        var second = new JsonSettingsService(_log);
        await second.LoadAsync();
        // The file now exists, so the second load is not a new installation.
        Assert.False(second.IsNewInstallation);
        Assert.Equal("Castle", second.Current.Accounts[0].AccountName);
        Assert.Equal("123456", second.Current.Accounts[0].RokId);
        Assert.Equal(JsonSettingsService.SupportedSchema, second.Current.SchemaVersion);
    }

    [Fact]
    public async Task BrokenFileIsKeptAndSavingIsBlocked()
    {
        File.WriteAllText(_folder["config.json"], "{ broken");
        var service = new JsonSettingsService(_log);
        // ThrowsAnyAsync also accepts types derived from JsonException.
        await Assert.ThrowsAnyAsync<JsonException>(service.LoadAsync);
        // Saving after a failed load throws instead of overwriting the broken file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync());
        Assert.Equal("{ broken", File.ReadAllText(_folder["config.json"]));
        // The failed load was logged through Error.
        Assert.NotEmpty(_log.Errors);
    }

    [Fact]
    public async Task NewerSchemaIsRefusedUntouched()
    {
        // One schema version past what the service supports.
        var newer = $"{{\"SchemaVersion\": {JsonSettingsService.SupportedSchema + 1}}}";
        File.WriteAllText(_folder["config.json"], newer);
        var service = new JsonSettingsService(_log);
        await Assert.ThrowsAsync<InvalidOperationException>(service.LoadAsync);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync());
        // The newer file remains untouched on disk.
        Assert.Equal(newer, File.ReadAllText(_folder["config.json"]));
    }

    [Fact]
    public async Task RefusedNewerBackupLeavesSavingAllowed()
    {
        var service = new JsonSettingsService(_log);
        await service.LoadAsync();
        File.WriteAllText(_folder["newer.json"], $"{{\"SchemaVersion\": {JsonSettingsService.SupportedSchema + 1}}}");
        // Only the restore is refused; the loaded configuration stays usable.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestoreAsync(_folder["newer.json"]));

        service.Current.Accounts[0].AccountName = "Castle";
        await service.SaveAsync();
        // Saving still writes config.json after the refused restore.
        Assert.Contains("Castle", File.ReadAllText(_folder["config.json"]));
    }
}
