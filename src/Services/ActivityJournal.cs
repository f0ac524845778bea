/*
 * Turns application settings and parsed game reports into ActivityObservation rows and passes them
 * to a GatheringStore through one chain of background tasks. Each append captures its inputs on
 * the caller's thread. It then replaces _pending with a Task.Run that first awaits the previous
 * task, so store writes run in call order and FlushAsync returns the tail of that chain. Estimate
 * writes are skipped when a JSON snapshot of the settings and the identities of the report lists
 * are unchanged, and a revision counter makes older queued estimate tasks do nothing once a newer
 * one is accepted. The static builders yield observations keyed by JSON fingerprints, so the same
 * fact gets the same key on every scan.
 */
using System.Globalization;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>
/// Writes observable report and estimate history outside the application
/// configuration file. Appends are persisted in the gathering store, one
/// write after the other.
/// </summary>
public sealed class ActivityJournal
{
    private readonly GatheringStore store;
    private readonly ILogService log;
    /// <summary>
    /// Tail of the write chain. Every append reads it as prior and replaces it with a task that
    /// awaits prior first; it starts completed so the first append runs without waiting.
    /// </summary>
    private Task _pending;

    public ActivityJournal(GatheringStore store, ILogService log)
    {
        this.store = store;
        this.log = log;
        _pending = Task.CompletedTask;
    }

    /// <summary>
    /// _pending is read once here, so awaiting the result waits for every append queued before this
    /// call but not for appends queued after it.
    /// </summary>
    public Task FlushAsync() => _pending;

    public void Append(IEnumerable<ActivityObservation> source)
    {
        // ToArray enumerates the source now, on the caller's thread. A lazy source such as the
        // Reports iterator is therefore fully built before any background work starts, and later
        // changes to the source are not seen.
        var rows = source.ToArray();
        // The timestamp is the time of the call, not the time the delayed write actually runs.
        var at = DateTimeOffset.UtcNow;
        var prior = _pending;
        // Awaiting prior keeps writes in call order. The catch logs and swallows the failure, so
        // this task completes normally and appends chained after it still run.
        _pending = Task.Run(async () => { await prior; try { store.RecordActivity(rows, at); } catch (Exception ex) { log.Error("Activity journal could not be saved; observations will be retried on the next refresh.", ex); } });
    }

    public void AppendReports(
        IReadOnlyList<GatheringEntry> gathering,
        IReadOnlyList<GatheringBonusEntry> bonuses,
        IReadOnlyList<BarbarianEntry> battles,
        IReadOnlyList<OtherRewardReport> other,
        IReadOnlyList<FortReport> forts,
        IReadOnlyList<TradeReport> trades)
    {
        // Report rows are queued first. The detection task below chains on the task that Append
        // just stored, so it is written after those rows.
        Append(Reports(gathering, bonuses, battles, other, forts, trades));
        var prior = _pending;
        var at = DateTimeOffset.UtcNow;
        _pending = Task.Run(async () =>
        {
            await prior;
            try
            {
                // Capture gets a fresh default AppConfiguration and true as its flag here, so the
                // detection record does not depend on the user's settings. The estimate path
                // passes the real snapshot and false instead.
                var detected = BookingJournal.Capture(new AppConfiguration(), gathering, bonuses, battles, other, forts, trades, at, true);
                store.RecordBookingDetection(detected.Sources, at);
            }
            catch (Exception ex) { log.Error("Report detection journal could not be saved.", ex); }
        });
    }

    public void AppendEstimates(
        AppConfiguration configuration,
        IReadOnlyList<GatheringEntry> gathering,
        IReadOnlyList<GatheringBonusEntry> bonuses,
        IReadOnlyList<BarbarianEntry> battles,
        IReadOnlyList<OtherRewardReport> other,
        IReadOnlyList<FortReport> forts,
        IReadOnlyList<TradeReport> trades)
    {
        // Reward credits depend on application settings (item factors,
        // speedup baselines, VIP journals) and on the parsed reports. Copy the
        // settings and recompute only when they or the already parsed report
        // snapshots actually change.
        var snapshot = new AppConfiguration
        {
            Accounts = configuration.Accounts.Select(a => new AccountSettings
            {
                RokId = a.RokId,
                Resources = a.Resources,
                RecurringChecklist = a.RecurringChecklist,
                Commanders = a.Commanders,
                Materials = a.Materials
            }).ToList(),
            LocalFarms = configuration.LocalFarms.Select(f => new LocalFarmSettings { RokId = f.RokId }).ToList(),
            FarmRecurringChecklists = configuration.FarmRecurringChecklists,
            VillageResourceBaselines = configuration.VillageResourceBaselines,
            SpeedupBaselines = configuration.SpeedupBaselines,
            ItemResourceBaselines = configuration.ItemResourceBaselines,
            ResourceChestBaselines = configuration.ResourceChestBaselines,
            VipDailyJournals = configuration.VipDailyJournals,
            FarmGoldHeads = configuration.FarmGoldHeads,
            GemWallets = configuration.GemWallets,
            FarmResourceScreenReadUtc = configuration.FarmResourceScreenReadUtc,
            CombatHistory = configuration.CombatHistory,
            ActionPoints = configuration.ActionPoints,
            StockBookings = configuration.StockBookings,
            BagTokens = configuration.BagTokens,
            DailyChestTwoMaterialQuality = configuration.DailyChestTwoMaterialQuality,
            General = new GeneralSettings { FortActionPointCost = configuration.General.FortActionPointCost }
        };
        // The snapshot still shares objects such as Resources, Commanders and the baseline
        // dictionaries with the live configuration. This JSON text is therefore both the change
        // key and the only frozen copy of those values, which is deserialized later.
        var key = JsonSerializer.Serialize(snapshot);
        // Skips only when the settings JSON is identical and each report list is the same instance
        // as on the last accepted call. A new list with equal contents counts as a change, while a
        // list mutated in place and passed again does not.
        if (key == _lastEstimateConfiguration
            && ReferenceEquals(_lastReports.Gathering, gathering)
            && ReferenceEquals(_lastReports.Bonuses, bonuses)
            && ReferenceEquals(_lastReports.Battles, battles)
            && ReferenceEquals(_lastReports.Other, other)
            && ReferenceEquals(_lastReports.Forts, forts)
            && ReferenceEquals(_lastReports.Trades, trades))
            return;
        // Stored before the task runs, so an identical call made while this one is still queued is
        // skipped.
        _lastEstimateConfiguration = key;
        _lastReports = (gathering, bonuses, battles, other, forts, trades);
        // Each accepted call gets a new revision. The queued task compares it with the current
        // value when it finally runs.
        var revision = Interlocked.Increment(ref _estimateRevision);

        var prior = _pending;
        var at = DateTimeOffset.UtcNow;
        _pending = Task.Run(async () =>
        {
            await prior;
            // If a later call was accepted in the meantime, this task does nothing. When several
            // calls queue behind a slow write, only the newest one computes and stores estimates.
            if (revision != Volatile.Read(ref _estimateRevision))
                return;
            try
            {
                // Serialize the exact snapshot considered above: the task may
                // wait behind earlier writes, and live account state must not
                // drift while computing these estimates.
                var detached = JsonSerializer.Deserialize<AppConfiguration>(key)!;
                // Estimates and the booking journal are written by two separate store calls with
                // the same timestamp. If the second call throws, the first has already been
                // stored.
                store.RecordActivity(Estimates(detached, gathering, bonuses, battles, other, forts, trades, at), at);
                store.RecordBookingJournal(BookingJournal.Capture(
                    detached, gathering, bonuses, battles, other, forts, trades, at, false), at);
            }
            catch (Exception ex)
            {
                // A failed write must be retried on a later refresh even if
                // the inputs never change again.
                if (revision == Volatile.Read(ref _estimateRevision))
                    _lastEstimateConfiguration = null;
                log.Error("Activity estimates could not be saved.", ex);
            }
        });
    }

    /// <summary>
    /// Incremented with Interlocked by each accepted AppendEstimates call and read with
    /// Volatile.Read by the queued tasks.
    /// </summary>
    private long _estimateRevision;
    /// <summary>
    /// JSON of the last accepted settings snapshot. It is null before the first call and after the
    /// newest revision fails to write, so the next call always recomputes.
    /// </summary>
    private string? _lastEstimateConfiguration;
    /// <summary>
    /// Report lists of the last accepted call, compared only by reference and never by content.
    /// </summary>
    private (IReadOnlyList<GatheringEntry> Gathering, IReadOnlyList<GatheringBonusEntry> Bonuses, IReadOnlyList<BarbarianEntry> Battles, IReadOnlyList<OtherRewardReport> Other, IReadOnlyList<FortReport> Forts, IReadOnlyList<TradeReport> Trades) _lastReports;

    /// <summary>
    /// Stable fingerprints let repeated scans update unchanged facts without
    /// creating a new timeline entry. A changed snapshot is a new observation;
    /// earlier facts remain untouched.
    /// </summary>
    private static string Key(params string[] parts) => JsonSerializer.Serialize(parts);

    /// <summary>
    /// Formats summarized rewards as "Name: Total" pairs joined with semicolons. When the summary
    /// holds no rewards, the result is an empty string.
    /// </summary>
    private static string Rewards(IEnumerable<BarbarianReward> rewards) =>
        string.Join("; ", BarbarianRewardCatalog.Summarize(rewards).Select(r => r.Name + ": " + r.Total));

    /// <summary>
    /// Zero entries are dropped, and numbers use en-US grouping with at most two decimals, so
    /// 1234.567 becomes "1,234.57" and 1500 becomes "1,500". If every value is zero, the result is
    /// empty.
    /// </summary>
    private static string Values(Dictionary<string, decimal> values) =>
        string.Join("; ", values.Where(p => p.Value != 0).Select(p => p.Key + ": " + p.Value.ToString("#,0.##", CultureInfo.GetCultureInfo("en-US"))));

    private static Dictionary<string, decimal> Resources(FarmResourceSnapshot r) => new()
    {
        ["Food"] = r.Food,
        ["Wood"] = r.Wood,
        ["Stone"] = r.Stone,
        ["Gold"] = r.Gold
    };

    private static Dictionary<string, decimal> Speedups(SpeedupBalance s) => new()
    {
        ["Building (min)"] = s.Building,
        ["Research (min)"] = s.Research,
        ["Training (min)"] = s.Training,
        ["Healing (min)"] = s.Healing,
        ["Universal (min)"] = s.Universal
    };

    /// <summary>
    /// Yields one observation per setting fact. Live settings use now as their time and a key
    /// without a time part, so a rescan reproduces the same key. Dated records such as resets,
    /// bookings, bag snapshots and baselines use their own stored time, and history lists also add
    /// that time to the key.
    /// </summary>
    public static IEnumerable<ActivityObservation> Configuration(AppConfiguration c, DateTimeOffset now)
    {
        // Stock and preferences. These use deterministic fingerprints so only a
        // real value change creates a new observation.
        foreach (var account in c.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.RokId)))
            yield return new ActivityObservation(Key("gold-head-stock", account.RokId), account.RokId, now, "Gold heads inventory", "Current stock including manual entries, Daily VIP and tracked reward mail.",
                new() { ["Gold heads"] = account.Commanders.GoldHeads.Value });

        // KvK stage 4 is shown as "SoC" and any other value as "KvK n". Kingdom facts belong to no
        // account, so the account field is empty.
        foreach (var kingdom in c.Kingdoms)
            yield return new ActivityObservation(Key("kingdom-stage", kingdom.Id), "", now, "Kingdom KvK stage", "Kingdom " + kingdom.Number + ": " + (kingdom.KvkStage == 4 ? "SoC" : "KvK " + kingdom.KvkStage), null);

        // Unlike the gold-head loop, this loop also includes accounts with a blank id. Only tasks
        // with a non-empty EquipmentWishlistId are serialized, together with the gray wishlist, so
        // any change in that JSON changes the description under the same key.
        foreach (var account in c.Accounts)
            yield return new ActivityObservation(Key("equipment-wishlist", account.RokId), account.RokId, now, "Equipment wishlist / material targets",
                JsonSerializer.Serialize(new
                {
                    Items = account.FutureTasks.Where(t => t.EquipmentWishlistId.Length > 0)
                        .Select(t => new { t.Id, t.Text, t.IsCompleted, t.EquipmentWishlistId, t.EquipmentMaterialsGray }),
                    account.Materials.Calculator.WishlistGray
                }), null);

        // A single global entry that shows the tile order joined with arrows.
        yield return new ActivityObservation(Key("dashboard-order"), "", now, "Dashboard tile order", string.Join(" → ", c.DashboardTileOrder), null);
        // The dictionary key of each hidden-tile entry becomes the observation's account id.
        foreach (var hidden in c.DashboardHiddenTiles)
            yield return new ActivityObservation(Key("dashboard-hidden", hidden.Key), hidden.Key, now, "Dashboard hidden tiles", string.Join(", ", hidden.Value), null);

        // The reset time itself is the observation time, so the event sorts where the reset
        // happened rather than at the scan.
        if (c.DeliveriesResetUtc is { } since)
            yield return new(Key("deliveries-reset"), "", since, "Deliveries counters reset", $"Count reports after {since:O}. Archive retained.", null);
        if (c.IncomingDeliveriesResetUtc is { } incomingSince)
            yield return new(Key("incoming-deliveries-reset"), "", incomingSince, "Incoming deliveries counters reset", $"Count incoming reports after {incomingSince:O}. Archive retained.", null);

        // Keyed by booking id only, so reversing a booking keeps the same key and changes only the
        // title.
        foreach (var backup in c.StockBookings)
            yield return new ActivityObservation(Key("stock-booking", backup.Id), backup.AccountId, backup.AtUtc,
                backup.Reversed ? "Manual booking reversed" : "Manual stock booking",
                $"{backup.Category} / {backup.Kind}: {backup.Count} × {backup.UnitValue} = {backup.Amount}. {backup.Reason}", null);

        // The manual screen read is recorded as an immutable, visible event in
        // the activity record instead of a silent overwrite.
        foreach (var (id, baseline) in c.BagTokens)
            yield return new ActivityObservation(Key("bag-token-snapshot", id), id, baseline.ScannedUtc,
                "Points / Gems / AP snapshot",
                JsonSerializer.Serialize(baseline.Stacks),
                new() { ["VIP Points"] = baseline.VipTotal, ["Bag Gems"] = baseline.GemsTotal, ["Bottled AP"] = baseline.ApTotal });

        // The same ActionPoints dictionary is read again near the end of this method for its dated
        // baselines.
        foreach (var (id, settings) in c.ActionPoints)
            yield return new ActivityObservation(Key("ap-notification-setting", id), id, now, "AP notification setting", $"Notify when full: {settings.NotifyWhenFull}", null);

        // Each speedup snapshot taken at the UTC reset is its own dated event.
        foreach (var (id, history) in c.SpeedupHistory)
            foreach (var item in history)
                yield return new ActivityObservation(Key("speedup-midnight", id, item.CapturedAtUtc.ToString("O")), id, item.CapturedAtUtc,
                    "Speedups at UTC reset", "Daily stock estimate", Speedups(item));

        foreach (var account in c.Accounts)
        {
            // One entry per equipment set per account, keyed by the set key. Only the listed
            // fields of entries, the formation and slot inscriptions are serialized, so changes to
            // other fields leave the description unchanged.
            foreach (var bag in account.Equipment.Sets)
                yield return new ActivityObservation(Key("equipment-state", account.RokId, bag.Key), account.RokId, now,
                    "Equipment / armaments changed · " + bag.Label,
                    JsonSerializer.Serialize(new
                    {
                        Entries = bag.Entries.Select(e => new { e.Key, e.Name, e.IconicLevel, e.HasSpecialTalent, e.SpecialTalentType, e.Attributes, e.IconicAttributes, e.SetBonuses }),
                        Armaments = new
                        {
                            bag.Armaments.Formation,
                            Slots = bag.Armaments.Slots.Select(s => new
                            {
                                s.Key, s.Name, s.Attributes,
                                Inscriptions = s.Inscriptions.Select(i => new { i.Name, i.Description, i.NoBonus, i.Bonuses })
                            })
                        }
                    }), null);
        }

        // Farm checklists are copied first, and account checklists then overwrite them under the
        // trimmed RokId. For an id present in both, the account's checklist wins, and the
        // configuration's own dictionary is not modified.
        var checklists = c.FarmRecurringChecklists.ToDictionary(p => p.Key, p => p.Value);
        foreach (var account in c.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.RokId)))
            checklists[account.RokId.Trim()] = account.RecurringChecklist;
        foreach (var (id, state) in checklists)
        {
            foreach (var (due, end) in state.DailyChestClaims)
            {
                // Resource and speedup rewards depend only on the claimed stage. Values drops zero
                // amounts, so a stage without speedups yields an empty text.
                var hex = Values(Resources(DailyChestRewards.Resources(end.Stage)));
                var ids = Values(Speedups(DailyChestRewards.Speedups(end.Stage)));
                // Stage 4 always gets the fixed green chest text. Stage 2 gets chests only when a
                // quality is configured, cast to MaterialQuality, and every other stage gets an
                // empty text.
                var materials = end.Stage == 4 ? "5 green random material Chests"
                    : end.Stage == 2 && c.DailyChestTwoMaterialQuality is { } q
                        ? $"4 {(MaterialQuality)q} random material Chests" : "";
                // Keyed by checklist id and due key, so reversing a claim keeps the same key.
                // Points are the stage times 20; for example, stage 3 gives 60.
                yield return new ActivityObservation(Key("daily", id, due), id, end.ClaimedAtUtc,
                    $"{(end.Active ? "Claimed" : "Reversed")} daily Chest {end.Stage} ({end.Stage * 20} points)",
                    $"{(end.Active ? "Included" : "Removed")} in reward calculation. " +
                    $"Village resources: {hex.DefaultIfEmptyText()}; speedups: {ids.DefaultIfEmptyText()}; " +
                    $"material calculator: {materials.DefaultIfEmptyText()}. " +
                    "Only rewards after the respective baseline affect its balance.", null);
            }
            foreach (var (due, claim) in state.WeeklyVipShopClaims)
            {
                // A claim whose key matches no known weekly reward is skipped and yields no
                // observation.
                var reward = WeeklyVipShopRewards.All.FirstOrDefault(r => r.Key == claim.Key);
                if (reward != null)
                    yield return new ActivityObservation(Key("weekly", id, due), id, claim.ClaimedAtUtc,
                        (claim.Active ? "Claimed" : "Reversed") + " weekly VIP shop",
                        $"{reward.Count} {(MaterialQuality)reward.Quality} choice material Chests → material calculator; " +
                        $"{reward.UniversalMinutes} universal speedup minutes → speedup estimate (after baseline).", null);
            }
        }

        foreach (var (id, journal) in c.VipDailyJournals)
        {
            foreach (var claim in journal.Claims)
            {
                // The tuple holds the quality in Item1 and the count in Item2, as the text below
                // uses them.
                var chest = VipDailyRewards.Materials(claim.Level);
                // Keyed by the day's default ToString form. Gold heads show as 0 unless the claim
                // records them as applied.
                yield return new ActivityObservation(Key("vip", id, claim.DayUtc.ToString()), id, claim.CreditedAtUtc,
                    $"Daily VIP {claim.Level} reward",
                    $"Resource items: {Values(Resources(VipDailyRewards.Resources(claim.Level)))}; " +
                    $"{chest.Item2} {(MaterialQuality)chest.Item1} choice material Chests; " +
                    $"gold heads credited: {(claim.GoldHeadsApplied ? VipDailyRewards.GoldHeads(claim.Level) : 0)}; " +
                    $"claimed manually: {claim.Confirmed}; material processing completed: {claim.MaterialApplied}.", null);
            }
        }

        foreach (var account in c.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.RokId)))
        {
            var id = account.RokId.Trim();
            var calculator = account.Materials.Calculator;
            var balance = new Dictionary<string, decimal>();
            // The row index of Owned picks the material name, so Owned can have at most these four
            // rows, in this order. The column index is the quality, cast to MaterialQuality.
            string[] names = ["Leather", "Iron Ore", "Ebony", "Animal Bone"];
            for (var type = 0; type < calculator.Owned.Length; type++)
                for (var quality = 0; quality < calculator.Owned[type].Length; quality++)
                    balance[$"{names[type]} ({(MaterialQuality)quality})"] = calculator.Owned[type][quality];
            // Chest counts get their own labels, so a material and a chest of the same quality
            // never share a dictionary key.
            for (var quality = 0; quality < calculator.RandomChests.Length; quality++)
                balance[$"Random chest ({(MaterialQuality)quality})"] = calculator.RandomChests[quality];
            for (var quality = 0; quality < calculator.ChoiceChests.Length; quality++)
                balance[$"Choice chest ({(MaterialQuality)quality})"] = calculator.ChoiceChests[quality];
            yield return new ActivityObservation(Key("material-balance", id), id, now, "Material inventory",
                "Recorded calculator stock; includes production, support, rewards and manual changes.", balance);
        }

        // Each combat change is a dated history entry. The AP figures shown are the KvK pair when
        // that change had KvK on, and the regular pair otherwise.
        foreach (var (id, history) in c.CombatHistory)
            foreach (var change in history)
                yield return new ActivityObservation(Key("combat", id, change.AtUtc.ToString("O")), id, change.AtUtc, "Combat settings changed",
                    $"KvK: {change.Kvk}; resources per healed unit: {change.ResourcesPerUnit}; AP per barbarian: {(change.Kvk ? change.KvkBarbAp : change.BarbAp)}; AP per fort: {(change.Kvk ? change.KvkFortAp : change.FortAp)}. A KvK toggle resets the estimated potion stock.", null);

        // Each baseline is keyed by its own time, so a new baseline adds an entry instead of
        // sharing a key with older ones.
        foreach (var (id, settings) in c.ActionPoints)
            foreach (var baseline in settings.Baselines)
                yield return new ActivityObservation(Key("ap-baseline", id, baseline.AtUtc.ToString("O")), id, baseline.AtUtc,
                    "AP starting balance recorded", $"{baseline.Current}/{baseline.Maximum} AP; recovery: 1 AP/{baseline.SecondsPerPoint} seconds; daily grant already used: {baseline.DailyGrantAlreadyUsed}.", null);
    }

    /// <summary>
    /// Journals gold heads credited from tracked mail rewards. These are not
    /// configuration events, so they must be emitted as report/derived facts.
    /// Credits are keyed by account id, report id and reward attachment id.
    /// </summary>
    public static IEnumerable<ActivityObservation> GoldHeadRewards(AppConfiguration c, IEnumerable<OtherRewardReport> reports)
    {
        // Repeated parses of one report for the same receiver collapse to the last occurrence.
        foreach (var report in reports.GroupBy(r => (r.Receiver, r.ReportId)).Select(g => g.Last()))
        {
            // Account commanders are matched on the trimmed RokId, and receivers without an
            // account fall back to their FarmGoldHeads entry. If neither exists, the credit below
            // reads as 0 and nothing is yielded.
            var commanders = c.Accounts.FirstOrDefault(a => a.RokId.Trim() == report.Receiver)?.Commanders
                ?? c.FarmGoldHeads.GetValueOrDefault(report.Receiver);
            // Attachments are deduplicated by id, keeping the last one.
            foreach (var attachment in report.Attachments.GroupBy(a => a.Id).Select(g => g.Last()))
            {
                // An attachment qualifies only if its matching reward amounts sum above zero.
                // Non-finite and non-positive amounts are left out before summing.
                if (attachment.Rewards.Where(r => r.Type == 2 && r.SubType == 10005 && double.IsFinite(r.Amount) && r.Amount > 0).Sum(r => r.Amount) <= 0)
                    continue;
                // The credit lookup uses the same Key format without a prefix: the JSON array of
                // receiver, report id and attachment id. A missing entry reads as 0 and is
                // skipped.
                var credited = commanders?.GoldHeadReportCredits.GetValueOrDefault(Key(report.Receiver, report.ReportId, attachment.Id)) ?? 0;
                if (credited <= 0)
                    continue;
                yield return new ActivityObservation(Key("mail-gold-head-credit", report.Receiver, report.ReportId, attachment.Id),
                    report.Receiver, report.ReportAtUtc, "Gold heads reward credit",
                    $"Report: {report.ReportId} / {attachment.Id}. Gold heads credited: {credited}. Included in Gold heads inventory.", null);
            }
        }
    }

    /// <summary>
    /// Parsed mail, Barbarians, Forts and trades with their observed report
    /// times.
    /// </summary>
    public static IEnumerable<ActivityObservation> Reports(
        IEnumerable<GatheringEntry> gathering,
        IEnumerable<GatheringBonusEntry> bonuses,
        IEnumerable<BarbarianEntry> battles,
        IEnumerable<OtherRewardReport> other,
        IEnumerable<FortReport> forts,
        IEnumerable<TradeReport> trades)
    {
        // Gathering and bonus entries map one to one to observations keyed by receiver and report
        // id.
        foreach (var item in gathering)
            yield return new ActivityObservation(Key("gather", item.Receiver, item.ReportId), item.Receiver, item.ReportAtUtc, "Gathering report", $"Added {BarbarianRewardCatalog.Quantity(item.GatheredAmount)} {item.Resource} to Gathering tracker. Village estimate uses resource reports after its baseline. Report: {item.ReportId}.", null);
        foreach (var item in bonuses)
            yield return new ActivityObservation(Key("bonus", item.Receiver, item.ReportId), item.Receiver, item.ReportAtUtc, "Gathering bonus: " + item.Source, $"Recorded reward items: {Rewards(item.Rewards)}. Report: {item.ReportId}.", null);

        // Battles that share a receiver and report id form one chain, so a report with several
        // kills gives a single observation.
        foreach (var group in battles.GroupBy(b => (b.Receiver, b.ReportId)))
        {
            // Duplicate attacks keep their last parse. Ids are sorted ordinally, so "10" sorts
            // before "9".
            var chain = group.GroupBy(b => b.AttackId).Select(g => g.Last()).OrderBy(b => b.AttackId, StringComparer.Ordinal).ToArray();
            // The chain's latest battle time becomes the observation time. Each group has at least
            // one element, so Max always has a value.
            yield return new ActivityObservation(Key("barb", group.Key.Receiver, group.Key.ReportId), group.Key.Receiver, chain.Max(b => b.BattleAtUtc), chain.Length > 1 ? $"Barb chain · {chain.Length} defeats" : "Barbarian defeat", $"Added to Barbs tracker: {Rewards(chain.SelectMany(b => b.Rewards))}. Levels: {string.Join(", ", chain.Select(b => b.Level))}. Report: {group.Key.ReportId}. Item rewards affect applicable estimates only after their baseline.", null);
        }
        // Kind is part of the key, so two fort reports with the same id but different kinds stay
        // separate entries.
        foreach (var item in forts)
            yield return new ActivityObservation(Key("fort", item.Receiver, item.ReportId, item.Kind), item.Receiver, item.ReportAtUtc, $"Fort {item.Kind} · level {item.FortLevel}", $"Recorded in Forts tracker: {Rewards(item.Rewards).DefaultIfEmptyText()}. Report: {item.ReportId}. Battle and reward mail are matched for cost estimates.", null);
        foreach (var item in other)
            yield return new ActivityObservation(Key("mail", item.Receiver, item.ReportId), item.Receiver, item.ReportAtUtc, "Reward mail: " + item.Title, $"Recorded items for reward estimates: {Rewards(item.Attachments.SelectMany(a => a.Rewards))}. Report: {item.ReportId}.", null);
        // Outgoing trades are described as subtracted and incoming ones as added, and the amounts
        // are printed as stored.
        foreach (var item in trades)
            yield return new ActivityObservation(Key("trade", item.Receiver, item.ReportId), item.Receiver, item.ReportAtUtc, item.Outgoing ? "Resources sent" : "Resources received",
                $"{(item.Outgoing ? "Subtract from" : "Add to")} village estimate after baseline: Food {item.Food}, Wood {item.Wood}, Stone {item.Stone}, Gold {item.Gold}. Counterparty: {item.CounterpartyName} ({item.CounterpartyId}). Report: {item.ReportId}.", null);
    }

    /// <summary>
    /// Current estimates recorded at each refresh. They are derived but still
    /// explicit observations for every account, tile, item and resource.
    /// </summary>
    public static IEnumerable<ActivityObservation> Estimates(AppConfiguration c, IReadOnlyList<GatheringEntry> gathering, IReadOnlyList<GatheringBonusEntry> bonuses, IReadOnlyList<BarbarianEntry> battles, IReadOnlyList<OtherRewardReport> other, IReadOnlyList<FortReport> forts, IReadOnlyList<TradeReport> trades, DateTimeOffset now)
    {
        // Bag payouts change the numeric balance, so the activity log contains
        // the same fingerprinted credits.
        foreach (var (id, baseline) in c.BagTokens)
            foreach (var credit in BagTokenBalance.Credits(id, baseline, now, other, battles, forts, bonuses).Where(r => r.Stacks.Count > 0))
                yield return new ActivityObservation(Key("bag-token-credit", id, baseline.ScannedUtc.ToString("O"), credit.Source), id, credit.AtUtc,
                    "Points / Gems / AP reward credit",
                    "Report: " + credit.Source + ". " + string.Join("; ",
                        credit.Stacks.Select(s => $"{s.Kind}: {s.Count} × {s.Value}")), null);
        // Every account, local farm and baseline id is estimated once.
        var ids = c.Accounts.Select(a => a.RokId.Trim()).Concat(c.LocalFarms.Select(f => f.RokId.Trim())).Concat(c.VillageResourceBaselines.Keys).Concat(c.SpeedupBaselines.Keys)
            .Distinct().Where(id => id.Length > 0);
        // Mail rewards after the speedup baseline are credited to the speedup
        // estimate; resource chests are credited as unopened chests.
        foreach (var id in ids)
        {
            // The speedup baseline decides which mail counts toward speedups. Without one, speedup
            // credits are skipped, but the chest credits below are still checked.
            var speedBaseline = SpeedupBalanceEstimate.Baseline(c, id);
            // Only reports for this exact id up to now are used, and repeated parses of a report
            // id keep the last one.
            foreach (var report in other.Where(r => r.Receiver == id && r.ReportAtUtc <= now)
                .GroupBy(r => r.ReportId).Select(g => g.Last()))
            {
                // Loot comes from deduplicated attachments, so a re-parsed attachment is not
                // counted twice.
                var loot = report.Attachments.GroupBy(a => a.Id).Select(g => g.Last()).SelectMany(a => a.Rewards).ToArray();
                // Only reports strictly after the baseline capture time are credited. A report at
                // the same instant is not credited.
                if (speedBaseline is not null && report.ReportAtUtc > speedBaseline.CapturedAtUtc)
                {
                    // Summarized rewards are filtered by the name prefix, so the credit lists only
                    // speedup categories.
                    var speed = BarbarianRewardCatalog.Summarize(loot).Where(r => r.Name.StartsWith("Speedups – ", StringComparison.Ordinal)).ToArray();
                    if (speed.Length > 0)
                        yield return new ActivityObservation(Key("mail-speedup-credit", id, report.ReportId), id,
                            report.ReportAtUtc, "Speedup reward credit",
                            "Report: " + report.ReportId + ". " + string.Join("; ", speed.Select(r => r.Name + ": " + r.Total)), null);
                }
                // Each chest baseline of the id is checked against the same report. Ids without
                // chest baselines iterate an empty collection.
                foreach (var (chestKey, baseline) in c.ResourceChestBaselines.GetValueOrDefault(id, []))
                {
                    var definition = ResourceChestCatalog.All.FirstOrDefault(d => d.Key == chestKey);
                    // Chest kinds missing from the catalog or lacking a report item id are
                    // skipped, and so are reports at or before that chest's baseline.
                    if (definition?.ReportItemId is not int itemId || report.ReportAtUtc <= baseline.CapturedAtUtc)
                        continue;
                    // Sums rewards of type 2 whose subtype equals the chest's report item id.
                    var amount = loot.Where(r => r.Type == 2 && r.SubType == itemId).Sum(r => r.Amount);
                    if (amount > 0)
                        yield return new ActivityObservation(Key("mail-chest-credit", id, report.ReportId, chestKey.ToString()), id,
                            report.ReportAtUtc, "Resource chest reward credit",
                            $"Report: {report.ReportId}. {definition.Name}: {BarbarianRewardCatalog.Quantity(amount)} items (unopened).", null);
                }
            }

            // Each estimate is emitted only when its baseline exists. It uses now as its time and
            // a key without a time part, so it keeps the same key on every refresh.
            var v = VillageResourceEstimate.Baseline(c, id);
            if (v is not null)
                yield return new ActivityObservation(Key("village", id), id, now, "Village resource estimate", $"Baseline: {v.CapturedAtUtc:O}. Gathering + daily Chests + transfers.", Resources(VillageResourceEstimate.Calculate(id, v, gathering, now, DailyChestRewards.Claims(c, id), trades, c).Current));
            var s = SpeedupBalanceEstimate.Baseline(c, id);
            if (s is not null)
                yield return new ActivityObservation(Key("speedups", id), id, now, "Speedup estimate", $"Baseline: {s.CapturedAtUtc:O}. Reports + daily Chests + weekly VIP shop.", Speedups(SpeedupBalanceEstimate.Calculate(id, s, battles, DailyChestRewards.Claims(c, id), now, other, WeeklyVipShopRewards.Claims(c, id), forts, c)));
            var item = ItemResourceBalance.Baseline(c, id);
            if (item is not null)
                yield return new ActivityObservation(Key("items", id), id, now, "Resource item estimate", $"Baseline: {item.CapturedAtUtc:O}. Report items + daily VIP rewards.", Resources(ItemResourceBalance.Calculate(id, item, other, battles, now, c, bonuses, forts)));
            // Chest estimates are emitted only for keys still present in the catalog. The count is
            // converted to decimal for the value dictionary.
            foreach (var (key, baseline) in c.ResourceChestBaselines.GetValueOrDefault(id, []))
                if (ResourceChestCatalog.All.Any(d => d.Key == key))
                    yield return new ActivityObservation(Key("resource-chest", id, key.ToString()), id, now, "Resource chest estimate", $"Item {key}; baseline {baseline.CapturedAtUtc:O}. Includes configured Trophy Hunter estimate.", new() { ["Chests"] = (decimal)ResourceChestBalance.Calculate(id, key, baseline, battles, bonuses, now, other, forts).Current });
        }

        // The AP and healing ledgers are computed once for all accounts, after the per-id loop.
        var ap = ActionPointLedger.Calculate(c, battles, forts, now, false);
        foreach (var spend in ap.Spending)
            yield return new ActivityObservation(Key("ap-cost", spend.Receiver, spend.Key), spend.Receiver, spend.AtUtc, "Estimated AP cost", $"{spend.Key}: {spend.Used} AP used; {spend.Free} free; {spend.Bottles} from bottles; fallback: {spend.Fallback}. Estimate, not reported game AP consumption.", null);

        var healing = HealingPotionLedger.Calculate(c, battles, forts, now);
        // A missing wounded count is shown as unknown, and the resource cost is then also shown as
        // unknown instead of the stored number.
        foreach (var e in healing.Entries.Values)
            yield return new ActivityObservation(Key("healing", e.Receiver, e.Key), e.Receiver, e.AtUtc, "Estimated healing cost", $"{e.Key}: severely wounded {e.Wounded?.ToString() ?? "unknown"}; potions credited {e.Received}, used {e.Used}; resource cost {(e.Wounded is null ? "unknown" : e.Resources.ToString())}. Estimate only; does not deduct village resources.", null);
        // Potion stock is keyed by its name-and-kind label, which also fills the account field.
        foreach (var (nameAndKind, value) in healing.Stock)
            yield return new ActivityObservation(Key("potions", nameAndKind), nameAndKind, now, "KvK potion estimate", "Shared estimated stock for Barbs and Forts.", new() { ["Healing potions"] = value });
    }
}
