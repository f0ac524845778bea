using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>
/// VIP daily reward catalog plus durable once-per-day crediting. Credits are
/// journaled by UTC date.
/// </summary>
public static class VipDailyRewards
{
    public const string TaskKey = "claim-daily-vip";
    /// <summary>
    /// The catalog loads once, when the type is first used. A missing or malformed resource fails
    /// type initialization, so every member of this class fails from then on.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, VipRewardLevel> Catalog = LoadCatalog();

    private static IReadOnlyDictionary<int, VipRewardLevel> LoadCatalog()
    {
        using var stream = typeof(VipDailyRewards).Assembly.GetManifestResourceStream(
            "RokAccountNotes.VipDailyRewards")!;
        return JsonSerializer.Deserialize<VipRewardLevel[]>(stream)!
            .ToDictionary(r => r.Level);
    }

    public static bool IsValidLevel(int level) => Catalog.ContainsKey(level);

    /// <summary>The base item rewards for a VIP level. Throws for unknown levels.</summary>
    public static IReadOnlyList<VipRewardItem> Items(int level) =>
        Catalog.TryGetValue(level, out var r)
            ? r.Rewards
            : throw new ArgumentOutOfRangeException(nameof(level));

    /// <summary>Gold Heads (item 10005) in a level's reward.</summary>
    public static int GoldHeads(int level) => Items(level)
        .Where(r => r.ItemId == 10005)
        .Sum(r => r.Count);

    /// <summary>Resource rewards for one daily claim, in resource units.</summary>
    public static FarmResourceSnapshot Resources(int level)
    {
        var items = Items(level);
        decimal Amount(int id) =>
            items.Where(r => r.ItemId == id).Sum(r => r.Count * (decimal)r.UnitValue);
        return new FarmResourceSnapshot
        {
            Food = Amount(1),
            Wood = Amount(7),
            Stone = Amount(13),
            Gold = Amount(19)
        };
    }

    /// <summary>Choice-chest index and amount in a level's reward, for the material checklist.</summary>
    public static (int ChestIndex, int Amount) Materials(int level)
    {
        var row = Items(level).FirstOrDefault(r => r.ItemId is 8013 or 8014);
        // With no choice-chest row the result is (0, 0). Tick then adds zero to chest index 0,
        // which leaves it unchanged.
        return row is null ? (0, 0) : (row.ItemId == 8013 ? 2 : 3, row.Count);
    }

    /// <summary>Durable journal key: the account's ROK ID, or its local slot when none is set.</summary>
    public static string Receiver(AccountSettings account) =>
        string.IsNullOrWhiteSpace(account.RokId) ? $"local-account:{account.Slot}" : account.RokId.Trim();

    /// <summary>Claims credited in (since, now], one per UTC day.</summary>
    public static IEnumerable<VipDailyClaim> Since(
        AppConfiguration? configuration, string receiver, DateTimeOffset since, DateTimeOffset now)
    {
        var claims = configuration?.VipDailyJournals.GetValueOrDefault(receiver)?.Claims
            ?? new List<VipDailyClaim>();
        // Duplicate entries for the same UTC day count once, keeping the first entry in journal
        // order.
        return claims.GroupBy(c => c.DayUtc).Select(g => g.First())
            .Where(c => c.CreditedAtUtc > since && c.CreditedAtUtc <= now);
    }

    // -- Grant -------------------------------------------------------------

    /// <summary>
    /// Credits the account once for the current UTC day.
    /// Returns true when the day was newly credited.
    /// </summary>
    public static bool Claim(AppConfiguration configuration, AccountSettings account, DateTimeOffset now)
    {
        if (account.VipLevel is not int level || !IsValidLevel(level))
            throw new InvalidOperationException(
                "Set this account's VIP level (0–20) in Settings before claiming Daily VIP.");
        return Claim(configuration, Receiver(account), level, now, account);
    }

    /// <summary>
    /// Credits a seen farm's Gold Heads once per UTC day. The farm's own account is
    /// used when it is configured; otherwise the farm's own recorded VIP level does.
    /// </summary>
    public static bool ClaimFarm(AppConfiguration configuration, string receiver, DateTimeOffset now)
    {
        // Receiver trims the ROK ID, so configured IDs are trimmed here too before they are
        // compared.
        var own = configuration.Accounts.FirstOrDefault(a => a.RokId.Trim() == receiver);
        if (own is not null)
            return Claim(configuration, own, now);
        if (!configuration.FarmVipLevels.TryGetValue(receiver, out var level) || !IsValidLevel(level))
            throw new InvalidOperationException(
                "Set this farm's VIP level (0–20) in Settings before claiming Daily VIP.");
        return Claim(configuration, receiver, level, now, null);
    }

    /// <summary>
    /// Core crediting for one receiver and VIP level.
    /// </summary>
    private static bool Claim(AppConfiguration configuration, string receiver, int level,
        DateTimeOffset now, AccountSettings? account)
    {
        // The day is the UTC date of now, not the local date. For example, 23:30 at UTC-5 is
        // credited to the next UTC day.
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        configuration.VipDailyJournals.TryGetValue(receiver, out var journal);
        // An entry can exist for today without being confirmed. It is reused here rather than
        // added again, so a day never gets two entries from this method.
        var existing = journal?.Claims.FirstOrDefault(c => c.DayUtc == today);
        if (existing?.Confirmed == true)
            return false;

        // A day already credited keeps its applied level, so a VIP change in
        // between cannot apply the new level twice.
        var gold = GoldHeads(existing?.Level ?? level);

        // A seen farm might have no configured account: still apply its derived
        // Gold Heads to whatever Commander settings it has persisted.
        if (account is null &&
            configuration.FarmGoldHeads.TryGetValue(receiver, out var commanders))
            account = new AccountSettings { RokId = receiver, Commanders = commanders };

        // This runs the overflow check before anything is written. An overflowing total throws
        // here, while the journal is still unchanged.
        if (account is not null && existing?.GoldHeadsApplied != true)
            _ = checked((account.Commanders.GoldHeads ?? 0) + gold);

        // A new journal is stored under the receiver before the claim is added, so Tick and later
        // claims find it.
        journal ??= configuration.VipDailyJournals[receiver] = new VipDailyJournal
        {
            LastLevel = level
        };
        if (existing is null)
        {
            existing = new VipDailyClaim { DayUtc = today, Level = level, CreditedAtUtc = now };
            journal.Claims.Add(existing);
        }
        if (account is not null && !existing.GoldHeadsApplied)
        {
            account.Commanders.GoldHeads = checked(
                (account.Commanders.GoldHeads ?? 0) + gold);
            existing.GoldHeadsApplied = true;
        }

        // The day is confirmed only after the Gold Heads step, so a later call for the same day
        // returns false.
        existing.Confirmed = true;
        journal.LastLevel = level;
        // Materials are applied straight away for claims that are already due, instead of waiting
        // for the next tick.
        Tick(configuration, now);
        return true;
    }

    /// <summary>
    /// Applies any due material rewards to ChoiceChests.
    /// A claim is only processed once the clock has reached its credit time.
    /// Returns true if any claim was processed.
    /// </summary>
    public static bool Tick(AppConfiguration configuration, DateTimeOffset now)
    {
        var changed = false;
        foreach (var account in configuration.Accounts)
        {
            if (!configuration.VipDailyJournals.TryGetValue(Receiver(account), out var journal))
                continue;
            var calculator = account.Materials.Calculator;
            // A claim credited later than now waits for a later tick.
            var due = journal.Claims.Where(c => !c.MaterialApplied && c.CreditedAtUtc <= now).ToArray();
            if (due.Length == 0)
                continue;

            var chests = calculator.ChoiceChests.ToArray();
            var baseline = calculator.RewardBaselineUtc ?? calculator.LastScanUtc;
            // Claims at or before the baseline add nothing here. They are still marked applied
            // below, so they are never looked at again.
            foreach (var claim in due.Where(c => baseline is null || c.CreditedAtUtc > baseline))
            {
                var (index, amount) = Materials(claim.Level);
                chests[index] = checked(chests[index] + amount);
            }
            // The comparison is made before ChoiceChests is replaced. The checklist is only
            // rebuilt when an amount actually changed.
            var materialsChanged = !chests.SequenceEqual(calculator.ChoiceChests);
            calculator.ChoiceChests = chests;
            foreach (var claim in due)
                claim.MaterialApplied = true;
            changed = true;
            if (materialsChanged)
            {
                MaterialCalculatorService.ApplyToChecklist(account.Materials,
                    MaterialCalculatorService.Calculate(calculator), calculator.PacketDurationSeconds, now);
                MaterialRewardBalance.NotifyChanged(account);
            }
        }
        return changed;
    }
}
