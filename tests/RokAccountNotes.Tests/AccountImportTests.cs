/*
 * Checks three import helpers against small hand-built configurations: which local and cached
 * farms the reward import offers, how linked website accounts are sorted into accounts, local
 * farms and links, and which reward tasks count as protected. Each test builds its own
 * AppConfiguration, so no state is shared between tests.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Accounts and farms the imports work on: RewardImportAccounts, LinkedAccountImport, RewardTaskProtection.</summary>
public sealed class AccountImportTests
{
    [Fact]
    public void RewardImportOffersLocalAndLinkedFarmsOnlyWhileNoAccountHasTheirId()
    {
        var configuration = new AppConfiguration { Accounts = [AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000")] };
        configuration.Accounts[0].RokId = "42";
        // Ids are padded with spaces: " 5 " still yields the entry ("5", "Local"), "42 " matches
        // the account's id and is dropped, and the blank id is dropped.
        configuration.LocalFarms.AddRange([new() { RokId = " 5 ", Name = "Local" }, new() { RokId = "42 ", Name = "Main" }, new() { RokId = " ", Name = "Blank" }]);
        configuration.FarmCache.AddRange([
            new() { RokId = "5", Name = "Cached", IsLinked = true }, new() { RokId = "6", Name = "Linked", IsLinked = true },
            new() { RokId = "7", Name = "Unlinked" }]);

        // The cached "5" adds nothing because a local farm already has that id, and "7" is left
        // out because it is not linked.
        Assert.Equal([("5", "Local"), ("6", "Linked")], RewardImportAccounts.Farms(configuration));
    }

    [Fact]
    public void LinkedFillersBecomeFarmAccountsMainsNormalAndFarmsLocalFarms()
    {
        var configuration = AppConfiguration.CreateDefault();
        configuration.Accounts[0].Mode = AccountMode.Alt;
        // The fourth row repeats id 2 under "farms" after it was already seen under "fillers", and
        // the assertions expect it to stay a Farm-mode account rather than become a local farm.
        LinkedAccountImport.Apply(configuration, [
            new("c", "1", "3", "Farm", "farms"), new("c", "1", "2", "Filler", "fillers"),
            new("c", "1", "1", "Main", "main"), new("c", "1", "2", "Filler as farm", "farms")]);

        Assert.Equal([("1", AccountMode.Normal), ("2", AccountMode.Farm), ("", AccountMode.Normal)],
            configuration.Accounts.Select(a => (a.RokId, a.Mode)));
        var farm = Assert.Single(configuration.LocalFarms);
        Assert.Equal(("3", "Farm"), (farm.RokId, farm.Name));
        // Three links for four rows match the three distinct ids 1, 2 and 3.
        Assert.Equal(3, configuration.WebsiteAccountLinks.Count);
    }

    [Fact]
    public void VipAndDailyChestTasksAreProtectedByKeyOrText()
    {
        // Padded or mixed-case text still maps to a fixed key, and text with no known pattern
        // gives null.
        Assert.Equal("vip-shop-gray", RewardTaskProtection.KeyForText(" vip shop buyed "));
        Assert.Equal("daily-chest-20", RewardTaskProtection.KeyForText("Daily Chest 1 claimed (20 points)"));
        Assert.Null(RewardTaskProtection.KeyForText("Dispatch & Travel"));

        // A task is protected if either its key or its text is recognized: "renamed" is unknown
        // but the text matches, and "My own text" is unknown but the key is protected.
        Assert.True(RewardTaskProtection.IsProtected("renamed", " claim daily vip"));
        Assert.True(RewardTaskProtection.IsProtected("daily-chest-100", "My own text"));
        Assert.False(RewardTaskProtection.IsProtected("dispatch-travel", "Dispatch & Travel"));
    }
}
