/*
 * Exercises WebsiteAuthenticationService and UpdateService without the network. An in-memory
 * ISettingsService hands over the configuration, and each sign-in case shown ends in a failure or
 * an empty result. The tests cover a farm owner's fallback, saved logins that fail for good, calls
 * made while no member is signed in, and which versions UpdateService.Offer offers.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The start's website sign-in and update check, without the network.</summary>
public sealed class SignInAndUpdateTests
{
    [Fact]
    public void FarmWithoutOwnerBelongsToTheRequestOwner()
    {
        // An empty owner falls back to the requesting account's id; a given owner is kept.
        Assert.Equal("1001", WebsiteAuthenticationService.ResolveFarmOwner("", "1001"));
        Assert.Equal("2002", WebsiteAuthenticationService.ResolveFarmOwner("2002", "1001"));
    }

    [Fact]
    public async Task SavedLoginsThatCannotSignInAreNotRetried()
    {
        var configuration = AppConfiguration.CreateDefault();
        // One connection is disabled and one uses plain http; the third reference names an id that
        // no connection has.
        configuration.WebsiteConnections =
        [
            new() { Id = "off", Name = "Off", BaseUrl = "https://off.example", Enabled = false },
            new() { Id = "plain", Name = "Plain", BaseUrl = "http://plain.example" }
        ];
        using var authentication = new WebsiteAuthenticationService(new MemorySettings(configuration));
        var results = await authentication.TrySavedLoginsAsync(
        [
            new WebsiteLoginReference { WebsiteConnectionId = "gone", RokId = "1001" },
            new WebsiteLoginReference { WebsiteConnectionId = "off", RokId = "1002" },
            new WebsiteLoginReference { WebsiteConnectionId = "plain", RokId = "1003" }
        ]);
        // One result comes back for each saved login reference.
        Assert.Equal(3, results.Count);
        // Not transient, so the controller's retry loop stops.
        Assert.All(results, result => Assert.False(result.Success || result.Transient));
        // A direct login to a missing connection fails the same way.
        Assert.False((await authentication.LoginAsync("gone", "1001", "secret")).Success);
        Assert.Empty(authentication.AuthenticatedMembers);
        // No failed attempt leaves a member signed in.
        Assert.Null(authentication.CurrentMember);
    }

    [Fact]
    public async Task WithoutLoginTheWebsiteGivesNothing()
    {
        using var authentication = new WebsiteAuthenticationService(new MemorySettings(AppConfiguration.CreateDefault()));
        // Without a signed-in member each read returns an empty list.
        Assert.Empty(await authentication.GetNotificationsAsync());
        Assert.Empty(await authentication.GetCalendarEventsAsync());
        // An empty calendar here does not mark the calendar as unavailable.
        Assert.False(authentication.CalendarUnavailable);
        Assert.Empty(await authentication.GetLinkedAccountsAsync());
        var notification = new WebsiteNotification(1, "1001", "Main", "alarm", "Ready", "", "", "alarm");
        // The delete and save calls fail rather than throw.
        Assert.False((await authentication.DeleteNotificationAsync(notification)).Success);
        Assert.False((await authentication.SaveFarmAsync(new WebsiteFarm { RokId = "2001" })).Success);
    }

    /// <summary>
    /// Only the first two rows are offered. Pre-releases on either side, an equal or older version,
    /// a "latest" tag, and 2.1.0 over a current 1.0.0 are not.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", "2.0.3", true)]
    [InlineData("v2.0.10", "2.0.9", true)]
    [InlineData("2.0.3", "2.0.3", false)]
    [InlineData("2.0.2", "2.0.3", false)]
    [InlineData("2.1.0-test.1", "2.0.3", false)]
    [InlineData("2.1.0", "2.1.0-test.2", false)]
    [InlineData("2.1.0", "1.0.0", false)]
    [InlineData("latest", "2.0.3", false)]
    public void UpdateIsOfferedOnlyForANewerPublicRelease(string available, string current, bool offered)
    {
        // Offer takes the release JSON, with version and url, plus the current version, and
        // returns null when there is no offer.
        var offer = UpdateService.Offer($$"""{"version": "{{available}}", "url": "https://updates.example/ROK Notes.exe"}""", current);
        Assert.Equal(offered, offer is not null);
        // The offered Version keeps the text as given, including a leading "v".
        if (offer is { } update)
            Assert.Equal(available, update.Version);
    }

    /// <summary>
    /// Current hands back the configuration passed in; load, save, backup and restore do nothing,
    /// and NotifyChanged raises Changed.
    /// </summary>
    private sealed class MemorySettings(AppConfiguration configuration) : ISettingsService
    {
        public AppConfiguration Current => configuration;
        public string ConfigurationDirectory => Path.GetTempPath();
        public event EventHandler? Changed;
        public Task<LoadResult> LoadAsync() => Task.FromResult(new LoadResult(false, null));
        public Task SaveAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string> SaveRecoverySnapshotAsync(string reason, CancellationToken cancellationToken = default) => Task.FromResult("");
        public Task<string> BackupAsync(string destination, CancellationToken cancellationToken = default) => Task.FromResult(destination);
        public Task RestoreAsync(string source, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
}
