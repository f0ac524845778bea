/*
 * Checks balances estimated from game reports. These are resource chest counts built from a
 * baseline plus rewards found in barbarian, gathering-bonus, other-reward and fort reports, action
 * point spending per barbarian report and per dispatch day, material crafting rows, and reward
 * mail names. Reports are built with small helpers, and several are passed twice to show that each
 * report counts once.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Balances estimated from reports: ResourceChestBalance, ActionPointLedger, DispatchActionPoints, MaterialCalculatorService, BookingJournal mail names.</summary>
public sealed class BalanceTests
{
    /// <summary>
    /// Fixed baseline time; Now is two days later and bounds which rewards count.
    /// </summary>
    private static readonly DateTimeOffset Baseline = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset Now = Baseline.AddDays(2);
    private const int Boudica = 17, SunTzu = 3; // Boudica's talent trees include Peacekeeping, Sun Tzu's do not.

    /// <summary>
    /// Builds a barbarian entry from the given receiver, report id, time, primary commander and
    /// experience, with all other fields fixed.
    /// </summary>
    private static BarbarianEntry Barb(string receiver, string report, DateTimeOffset at, double commander, double experience, params BarbarianReward[] rewards) =>
        new(receiver, report, "1", at, at, 1, 10, experience, false, [.. rewards], "{}") { PrimaryCommanderId = commander };

    private static BarbarianReward Item(int subType, double amount, int type = 2) => new(type, subType, amount);

    /// <summary>
    /// Raw report JSON holding one loot attachment of Type 2 with the given SubType and Value, used
    /// for the bonus and fort reports.
    /// </summary>
    private static string Attachments(int subType, double value) =>
        "{\"attachments\":{\"a\":{\"loot\":{\"1\":{\"Type\":2,\"SubType\":" + subType + ",\"Value\":" + value + "}}}}}";

    [Fact]
    public void ChestCountAddsItemRewardsOfEverySourceOnceAfterTheBaseline()
    {
        var baseline = new ResourceChestBaseline { CapturedAtUtc = Baseline, Count = 10 };
        var at = Baseline.AddHours(1);
        var battle = Barb("42", "b1", at, SunTzu, 0, Item(7006, 3), Item(7006, 50, 1), Item(7005, 100));
        BarbarianEntry[] battles = [battle, battle, Barb("42", "b0", Baseline, SunTzu, 0, Item(7006, 7)), Barb("7", "b2", at, SunTzu, 0, Item(7006, 7))];
        var bonus = new GatheringBonusEntry("42", "g1", at, "Gifts of the Nile", [], Attachments(7006, 1));
        var report = new OtherRewardReport("42", "o1", at, "System", "Reward", [new("a", true, at, [new(2, 7006, 2)])], "{}");
        var fort = new FortReport("42", "f1", "reward", at, 1, 1, 1, 3, null, [], Attachments(7006, 4));
        var late = new OtherRewardReport("42", "o2", Now.AddMinutes(1), "System", "Reward", [new("a", true, null, [new(2, 7006, 9)])], "{}");

        // The expected 20 is 10 baseline + 3 from b1 (once, although listed twice, with the Type 1
        // item and the 7005 item ignored) + 1 bonus + 2 other report + 4 fort. b0 at the baseline
        // instant, b2 for another receiver and the report after Now add nothing.
        Assert.Equal(20, ResourceChestBalance.Calculate("42", 7006, baseline, battles, [bonus, bonus], Now, [report, report, late], [fort, fort]).Current);
        // An item key that no reward carries leaves the baseline count of 10.
        Assert.Equal(10, ResourceChestBalance.Calculate("42", -1, baseline, battles, [bonus], Now, [report], [fort]).Current);
    }

    [Fact]
    public void PackCAddsFifteenPerBarbarianDefeatedWithAPeacekeepingPrimary()
    {
        var baseline = new ResourceChestBaseline { CapturedAtUtc = Baseline, Count = 5 };
        var at = Baseline.AddHours(1);
        BarbarianEntry[] battles =
        [
            Barb("42", "b1", at, Boudica, 100, Item(7005, 2)),
            Barb("42", "b2", at, SunTzu, 100),
            Barb("42", "b3", at, Boudica, 0)
        ];
        // 5 baseline + 2 item from b1 + 15 for b1, which has experience and a Peacekeeping
        // primary, = 22. b2 has a primary without Peacekeeping and b3 has no experience.
        Assert.Equal(22, ResourceChestBalance.Calculate("42", 7005, baseline, battles, [], Now).Current);
    }

    [Fact]
    public void BarbarianReportCostsTheBarbarianApLessTenWithAPeacekeepingPrimary()
    {
        var configuration = new AppConfiguration { Accounts = [] };
        configuration.ActionPoints["42"] = new ActionPointSettings { BarbarianCost = 40 };
        configuration.General.FortActionPointCost = 140;
        var at = Baseline.AddHours(1);
        BarbarianEntry[] barbs =
        [
            Barb("42", "r1", at, Boudica, 100),
            Barb("42", "r2", at, SunTzu, 100),
            Barb("42", "r2", at.AddMinutes(1), SunTzu, 100) with { AttackId = "2" }
        ];
        var spending = ActionPointLedger.Calculate(configuration, barbs, [], Now).Spending;
        Assert.Equal(2, spending.Count);
        // A Peacekeeping primary lowers the configured 40 AP to 30, while r2 keeps the full 40.
        Assert.Equal(30, spending.Single(s => s.Key == "barb:r1").Used);
        Assert.Equal(40, spending.Single(s => s.Key == "barb:r2").Used);
    }

    [Fact]
    public void DispatchSpendingReadsTheAccountStateOverAFarmStateOnTheSameId()
    {
        var configuration = new AppConfiguration { Accounts = [AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000")] };
        // The id is padded with spaces, yet the expected owner is "42", so the farm state stored
        // under "42" is shadowed by the account.
        configuration.Accounts[0].RokId = " 42 ";
        configuration.Accounts[0].RecurringChecklist.DispatchActionPointSpending["2026-12-01"] = new() { AtUtc = Baseline, Amount = 800 };
        configuration.Accounts[0].RecurringChecklist.DispatchActionPointSpending["2026-12-02"] = new() { AtUtc = Baseline.AddDays(1), Active = false };
        var shadowed = new RecurringChecklistState();
        shadowed.DispatchActionPointSpending["2026-12-03"] = new() { AtUtc = Baseline.AddDays(2), Amount = 500 };
        var farm = new RecurringChecklistState();
        farm.DispatchActionPointSpending["2026-12-01"] = new() { AtUtc = Baseline, Amount = 600 };
        farm.DispatchActionPointSpending["2026-12-02"] = new() { AtUtc = Baseline.AddDays(1), Amount = double.NaN };
        configuration.FarmRecurringChecklists["42"] = shadowed;
        configuration.FarmRecurringChecklists["77"] = farm;

        var rows = DispatchActionPoints.Spending(configuration).Select(r => (r.Owner, r.Id, r.Spend.Amount)).ToList();
        // Only active, finite amounts remain: the account's 800 and farm 77's 600. The inactive
        // day, the NaN amount and the shadowed farm's 500 are all dropped.
        Assert.Equal([("42", "dispatch:2026-12-01", 800d), ("77", "dispatch:2026-12-01", 600d)], rows);
    }

    [Fact]
    public void MaterialCalculationReadsEachKindsOwnRow()
    {
        var state = new MaterialCalculatorState { TargetQuality = 4, Required = [2, 2, 5, 4] };
        // Owned counts at target quality 4 are 1 to 4 in material order, so each kind's row has to
        // read its own index.
        for (var material = 0; material < 4; material++) state.Owned[material][4] = material + 1;

        var result = MaterialCalculatorService.Calculate(state);
        Assert.Equal([1, 2, 3, 4], Enum.GetValues<MaterialKind>().Select(kind => result.Rows.Single(r => r.Material == kind).AvailableAtTarget));

        var checks = new MaterialChecks();
        MaterialCalculatorService.ApplyToChecklist(checks, result, 60, Now);
        // With 60 passed in, the expected craftings per material are 18, 0, 35 and 0, and the
        // flags below are set only for the materials with a nonzero count.
        Assert.Equal([18L, 0, 35, 0], checks.CraftingsByMaterial);
        Assert.Equal((true, false, true, false), (checks.Leather, checks.Iron, checks.Ebony, checks.AnimalBone));
    }

    [Fact]
    public void RewardMailOfAnotherShapeIsNamedByItsTitle()
    {
        // Mail bodies that are an array, an empty body array, or a body object with a subType
        // string all give the name "Rewards" with the title "Gift".
        foreach (var mail in new[] { "[]", "{\"body\":[]}", "{\"body\":{\"subType\":\"26\"}}" })
            Assert.Equal(("Rewards", "Gift"), BookingJournal.MailName(new OtherRewardReport("42", "o1", Now, "System", "Gift", [], mail)));
    }
}
