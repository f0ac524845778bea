/*
 * Runs farm-page logic without its window. TaskCreation.AddDaily is run with each of the three
 * target flags in turn. NotesDataStore.RemoveFarmAsync is run on a profile whose folder is
 * assigned to ROK_NOTES_CONFIG_DIR. The theory checks which farms get the checklist item; the fact
 * checks that a local farm's removal also drops its recurring checklist and is saved, while a
 * website farm is refused without sign-in.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using RokAccountNotes.Views;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The farm page's jobs without its window: its task requests and its farm removal.</summary>
[Collection("Profile")]
public sealed class FarmPageTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public FarmPageTests() => Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", _folder.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROK_NOTES_CONFIG_DIR", null);
        _folder.Dispose();
    }

    /// <summary>
    /// Each row sets one flag: this farm gives farm 1, the kingdom gives farms 1 and 2 of kingdom
    /// 12, and all gives every farm.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, "1")]
    [InlineData(false, true, false, "1 2")]
    [InlineData(false, false, true, "1 2 3")]
    public void FarmRequestReachesThisFarmItsKingdomOrAllFarms(bool thisFarm, bool kingdom, bool all, string expected)
    {
        var configuration = AppConfiguration.CreateDefault();
        // Farm 3 is in kingdom 13, so only the all flag reaches it.
        WebsiteFarm[] farms = [new() { RokId = "1", Kingdom = "12" }, new() { RokId = "2", Kingdom = "12" }, new() { RokId = "3", Kingdom = "13" }];
        // The flags are passed in the order all, this farm, kingdom.
        var request = new DailyTaskCreationRequest("Gather", false, false, all, thisFarm, kingdom, DailyTaskKind.Daily, false, false, new TaskSchedule());

        // farms[0] is the farm the page shows, so it is the one that this farm and its kingdom
        // refer to.
        var changed = TaskCreation.AddDaily(configuration, farms, null, request, DateTimeOffset.UtcNow, farms[0]);

        Assert.Equal(expected, string.Join(" ", changed.Select(farm => farm.RokId)));
        // A farm holds the "Gather" item exactly when it is in the returned list.
        Assert.All(farms, farm => Assert.Equal(changed.Contains(farm), farm.Checklist.Any(item => item.Text == "Gather")));
    }

    [Fact]
    public async Task RemovingALocalFarmSavesItsRemoval()
    {
        var settings = new JsonSettingsService(new NullLog());
        await settings.LoadAsync();
        settings.Current.LocalFarms = [new() { RokId = "777", Name = "Gone" }, new() { RokId = "778", Name = "Kept" }];
        // The recurring checklist for 777 must go with the farm.
        settings.Current.FarmRecurringChecklists["777"] = new();
        // Disposed at the end of the test through using.
        using var authentication = new WebsiteAuthenticationService(settings);
        var store = new NotesDataStore(settings, authentication);

        Assert.True((await store.RemoveFarmAsync(store.Farms.Single(farm => farm.RokId == "777"))).Success);
        // A website farm is removed on its website (not signed in here), never from the local list.
        Assert.False((await store.RemoveFarmAsync(new WebsiteFarm { RokId = "778", Origin = FarmOrigin.Website })).Success);

        Assert.Equal("778", Assert.Single(store.Farms).RokId);
        // Removing the farm also removed its recurring checklist entry.
        Assert.False(settings.Current.FarmRecurringChecklists.ContainsKey("777"));
        // A fresh service reloads from disk, which proves the removal was saved.
        var saved = new JsonSettingsService(new NullLog());
        await saved.LoadAsync();
        Assert.Equal("778", Assert.Single(saved.Current.LocalFarms).RokId);
    }
}
