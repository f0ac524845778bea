/*
 * Credits scanned material rewards and daily chest claims into an account's material calculator.
 * Reconcile gathers battle, fort and other reward reports plus active chest claims that fall after
 * the calculator's baseline time. It adds to the owned counts only the difference from the totals
 * it applied last time. Those applied totals are stored in the calculator state, so a repeat call
 * with the same reports changes nothing and returns false. On any change it recalculates, pushes
 * the result to the checklist and raises Changed so the host can save.
 */
using RokAccountNotes.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RokAccountNotes.Services;

/// <summary>
/// Keeps calculator balances aligned with scanner-confirmed quantity changes without resetting
/// imported hot-house material counts. Spending is deliberately ignored; manual panel edits need
/// no synchronization because the persisted calculator state is already their source of truth.
/// </summary>
public static class MaterialRewardBalance
{
    /// <summary>
    /// Fires with the account whose calculator state changed, so the host can persist it.
    /// </summary>
    public static event Action<AccountSettings>? Changed;

    /// <summary>
    /// Lets code outside Reconcile raise the same save signal after editing calculator state.
    /// </summary>
    public static void NotifyChanged(AccountSettings account) => Changed?.Invoke(account);

    /// <summary>
    /// Starts a new window at the given time: zeroed applied totals mean the next Reconcile adds
    /// every later reward in full.
    /// </summary>
    public static void ResetBaseline(MaterialCalculatorState state, DateTimeOffset at)
    {
        state.RewardBaselineUtc = at;
        state.AppliedRewardMaterials = Enumerable.Range(0, 4).Select(_ => new int[5]).ToArray();
        state.AppliedRewardChests = new int[5];
        state.AppliedWeeklyChoiceChests = new int[5];
    }

    public static bool Reconcile(AccountSettings account,
        IEnumerable<BarbarianEntry> battles,
        DateTimeOffset now,
        int? chestTwoQuality,
        IEnumerable<FortReport>? forts = null,
        IEnumerable<OtherRewardReport>? otherRewards = null)
    {
        MaterialCalculatorState? state = account.Materials.Calculator;
        if (state is null)
            return false;

        bool changed = false;
        if (state.RewardBaselineUtc is null)
        {
            // A baseline is also the post-spend state: a calculator with nothing owned, nothing
            // random, no accepted chest claim, and no packet duration has no reward history.
            bool hasCarriedState = state.LastScanUtc is not null
                || state.HasSavedDuration
                || state.Owned.Any(a => a.Any(n => n > 0))
                || state.RandomChests.Any(n => n > 0)
                || state.ChoiceChests.Any(n => n > 0);
            // A calculator that holds nothing gets no baseline, so no rewards are credited into
            // it.
            if (!hasCarriedState)
                return false;

            // Anchoring at the last scan counts rewards received since that scan; without a scan
            // the window starts now.
            ResetBaseline(state, state.LastScanUtc ?? now);
            changed = true;
        }

        DateTimeOffset since = state.RewardBaselineUtc!.Value;
        int[][] materials = Enumerable.Range(0, 4).Select(_ => new int[5]).ToArray();
        int[] randomChestTotals = new int[5];
        // Grouping by report identity and keeping the last copy counts a report listed twice only
        // once. Receivers must equal the trimmed account id exactly.
        foreach (var reward in battles
                     .GroupBy(b => (b.Receiver, b.ReportId, b.AttackId))
                     .Select(g => g.Last())
                     .Where(b => b.Receiver == account.RokId.Trim()
                         && b.BattleAtUtc > since && b.BattleAtUtc <= now)
                     .SelectMany(b => (IEnumerable<BarbarianReward>)b.Rewards)
                .Concat((forts ?? Array.Empty<FortReport>())
                    .GroupBy(f => (f.Receiver, f.ReportId))
                    .Select(g => g.Last())
                    .Where(f => f.Receiver == account.RokId.Trim())
                    .SelectMany(f => f.StockRewards(since, now)))
                .Concat(OtherRewardReport.RewardsSince(
                    otherRewards ?? Array.Empty<OtherRewardReport>(),
                    account.RokId.Trim(),
                    since,
                    now)))
        {
            // Only type 2 rewards count, and each listed subtype maps to a family row and a
            // quality column 0 to 2. For example, 420 goes to family 1, column 1. Columns 3 and 4
            // never receive rewards here.
            if (reward.Type != 2)
                continue;
            (int family, int col) = reward.SubType switch
            {
                412 => (0, 0), 413 => (1, 0), 417 => (2, 0), 414 => (3, 0),
                419 => (0, 1), 420 => (1, 1), 424 => (2, 1), 421 => (3, 1),
                426 => (0, 2), 427 => (1, 2), 431 => (2, 2), 428 => (3, 2),
                _ => (-1, -1),
            };
            if (family >= 0)
                materials[family][col] = checked(materials[family][col] + (int)reward.Amount);
        }

        foreach (DailyChestClaim claim in account.RecurringChecklist.DailyChestClaims.Values
            .Where(c => c.Active && c.ClaimedAtUtc > since && c.ClaimedAtUtc <= now))
        {
            // A stage 4 claim adds 5 chests at quality 1. A stage 2 claim adds 4 at
            // chestTwoQuality, and is skipped when that value is null or outside 0 to 4.
            if (claim.Stage == 4)
                randomChestTotals[1] = checked(randomChestTotals[1] + 5);
            if (claim.Stage == 2 && chestTwoQuality is int q && q >= 0 && q <= 4)
                randomChestTotals[q] = checked(randomChestTotals[q] + 4);
        }

        // A newly created baseline forces a save even when every delta is zero.
        bool resetBaseline = changed;
        // Working on copies leaves the state untouched when nothing changes.
        int[][] owned = state.Owned.Select(a => a.ToArray()).ToArray();
        int[] random = state.RandomChests.ToArray();
        for (int f = 0; f < 4; f++)
        {
            for (int q = 0; q < 5; q++)
            {
                // Only the change since the last applied total is added. If owned is 10, applied
                // is 6 and the new total is 9, owned becomes 13. A total that shrinks subtracts,
                // clamped at 0.
                int delta = materials[f][q] - state.AppliedRewardMaterials[f][q];
                owned[f][q] = Math.Max(0, checked(owned[f][q] + delta));
                resetBaseline |= delta != 0;
            }
        }
        for (int q = 0; q < 5; q++)
        {
            int delta = randomChestTotals[q] - state.AppliedRewardChests[q];
            random[q] = Math.Max(0, checked(random[q] + delta));
            resetBaseline |= delta != 0;
        }
        if (!resetBaseline)
            return false;

        state.Owned = owned;
        state.RandomChests = random;
        // Storing these totals as applied makes the next call with the same reports yield zero
        // deltas.
        state.AppliedRewardMaterials = materials;
        state.AppliedRewardChests = randomChestTotals;
        MaterialCalculatorService.ApplyToChecklist(account.Materials,
            MaterialCalculatorService.Calculate(state), state.PacketDurationSeconds, now);
        Changed?.Invoke(account);
        return true;
    }
}
