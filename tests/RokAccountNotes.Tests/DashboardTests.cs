/*
 * Builds dashboard figures from hand-made accounts and reports at a fixed instant. Two tests wrap
 * a configuration in a NotesDataSnapshot and pass it with Now to DashboardViewModelBuilder.Build,
 * then check the focus items and the kingdom resource totals. The third test pairs fort, camp and
 * mail reports through RewardDashboardSummary.FortEncounters and totals the pairs with Forts.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Dashboard figures: DashboardViewModelBuilder focus items and kingdom totals, RewardDashboardSummary fort counts.</summary>
public sealed class DashboardTests
{
    /// <summary>
    /// A fixed instant keeps the import times, today's tasks and report ages independent of the
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void AccountWithoutDataNeedsDataFirstAndOpenTasksAreForToday()
    {
        var documented = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000");
        // Import times for resources and troops, plus a troop count, give this account enough data
        // that no "data" item is raised for it.
        documented.Resources.LastResourceImportUtc = Now;
        documented.Troops.TotalUnits = 100;
        documented.Troops.LastImportUtc = Now;
        documented.Tasks.Add(new NoteTask { Text = "Gather" });
        // Slot 2 has no imports, so it is the account expected to need data.
        var empty = AccountSettings.Create(2, RokInstanceType.Normal, null, "#FF000000");
        empty.Tasks.Add(new NoteTask { Text = "Gather" });
        empty.Tasks.Add(new NoteTask { Text = "Done", IsCompleted = true });
        var configuration = new AppConfiguration { Accounts = [documented, empty] };
        var snapshot = new NotesDataSnapshot(configuration, configuration.Accounts, configuration.Accounts, [], [], true, null, "");

        var items = DashboardViewModelBuilder.Build(snapshot, Now).FocusItems;
        // The data item for slot 2 comes first, ahead of the task items.
        Assert.Equal(("account:2:data", "Needs data"), (items[0].Key, items[0].Priority));
        Assert.DoesNotContain(items, item => item.Key == "account:1:data");
        // Both accounts have an open task, so there is one task item each, in slot order, at the
        // end of the list.
        Assert.Equal(["account:1:tasks", "account:2:tasks"], items.TakeLast(2).Select(item => item.Key));
        Assert.All(items.TakeLast(2), item => Assert.Equal("Today", item.Priority));
        // Slot 2 has one open and one completed task; only the open one is counted, giving 1.
        Assert.Equal("1 checklist items are still open.", items[^1].Summary);
    }

    [Fact]
    public void BattlesFittingARewardCountWithItAndUnrewardedBattlesAwaitTheirReward()
    {
        var at = Now.AddHours(-1);
        // The reward sits at 10,10; the battle one second later at 10.01,10 is close enough in
        // time and place to pair with it.
        var fortReward = new FortReport("42", "fr", "reward", at, 1, 10, 10, 3, null, [new(2, 124, 1)], "{}");
        var fortBattle = new FortReport("42", "fb", "battle", at.AddSeconds(1), 1, 10.01, 10, null, 5000, [], "{}");
        // Two hours earlier and at 50,50, this battle has no reward to fit and stays awaiting one.
        var lonelyBattle = new FortReport("42", "fb2", "battle", at.AddHours(-2), 1, 50, 50, null, 800, [], "{}");
        const string camp = """{"serverId":1,"body":{"subType":11,"subParam":3,"targetName":"Level5","position":{"X":20,"Y":20},"content":"You dealt 12.5%"}}""";
        var campReward = new OtherRewardReport("42", "cr", at, "System", "Camp", [new("a", true, at, [new(2, 182, 2)])], camp);
        // A mail with subType 5 rather than 11 is not treated as a camp reward.
        var otherMail = new OtherRewardReport("42", "o", at, "System", "Gift", [new("a", true, at, [new(2, 182, 9)])], """{"body":{"subType":5}}""");
        var campBattle = new FortReport("42", "cb", "battle", at, 1, 20, 20, null, 100, [], "{}") { IsEncampment = true };
        // A second encampment battle 0.02 away, copied with a new ReportId.
        var secondCampBattle = campBattle with { ReportId = "cb2", X = 20.02 };

        var encounters = RewardDashboardSummary.FortEncounters([fortReward, fortBattle, lonelyBattle], [campReward, otherMail], [campBattle, secondCampBattle]);
        // Three encounters result from the five reports and two camp battles.
        Assert.Equal(3, encounters.Count);
        Assert.Same(fortBattle, encounters.Single(e => e.Source == fortReward).Battle);
        // The encampment encounter carries no Battle.
        Assert.Null(encounters.Single(e => e.Source.IsEncampment).Battle);

        var total = RewardDashboardSummary.Forts(encounters);
        // Expected: one fort, one camp, one battle awaiting its reward, and 200 awarded.
        Assert.Equal((1, 1, 1, 200d), (total.Forts, total.Camps, total.AwaitingReward, total.AwardedAp));
    }

    [Fact]
    public void KingdomTotalsCountEveryAccountWithoutAnId()
    {
        var configuration = new AppConfiguration();
        foreach (var slot in new[] { 1, 2 })
        {
            var account = AccountSettings.Create(slot, RokInstanceType.Normal, null, "#FF000000");
            // Both accounts share kingdom 12 and leave RokId unset.
            account.Kingdom = "12";
            account.Resources.Breakdown.Food.Total = "3M";
            configuration.Accounts.Add(account);
        }
        var snapshot = new NotesDataSnapshot(configuration, configuration.Accounts, configuration.Accounts, [], [], true, null, "");

        // Two food totals of "3M" add up to "6 M" in one row labelled "Kd 12".
        Assert.Equal(new DashboardKingdomResource("Kd 12", "6 M"), Assert.Single(DashboardViewModelBuilder.Build(snapshot, Now).KingdomResources));
    }
}
