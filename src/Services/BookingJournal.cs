/*
 * Builds a booking snapshot from imported reports and configuration. For each account id it first
 * fills a per-id dictionary of current estimated balances: city and bag resources, speedup
 * minutes, unopened chests, tokens, gold heads and materials. It then turns every report, claim
 * and manual entry into a BookingSource listing the amounts credited to those balances after each
 * balance's baseline capture time. Capture is the entry point, and its local functions book,
 * bookClaim and cityAmounts share the totals dictionary and the sources list. A booking only
 * targets a balance name already present in totals, so the totals must be filled before any
 * booking runs.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class BookingJournal
{
    /// <summary>
    /// True only when Category is "Balance" and Kind is one of the two fixed labels; every other
    /// combination returns false.
    /// </summary>
    public static bool IsEstimateReconciliation(BookingRecord record) =>
        record.Source.Category == "Balance" &&
        record.Source.Kind is "Manual Adjustment" or "Inventory / starting balance change";

    /// <summary>
    /// Uses a fixed en-US culture, so output does not depend on the machine: 12345.5 gives
    /// "12,345.5", 1000 gives "1,000", and 0.126 rounds to "0.13".
    /// </summary>
    public static string Number(decimal n) =>
        n.ToString("#,0.##", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Groups rewards by (Type, SubType), describes each group by its first reward and sums its
    /// amounts. Resource and speedup groups print count × unit size, for example amounts 3 and 2
    /// with Units 10000 give "5 × 10k", or "5 × 60 min" for a 60-unit minutes speedup. Every other
    /// group prints count × Name, and groups are joined with " + ".
    /// </summary>
    private static string Packages(IEnumerable<BarbarianReward> rewards) =>
        string.Join(" + ", rewards.GroupBy(r => (r.Type, r.SubType)).Select(g =>
        {
            var definition = BarbarianRewardCatalog.Describe(g.First());
            var amount = g.Sum(x => (decimal)x.Amount);
            var basis = definition.Units;
            if (definition.Category is "Food" or "Wood" or "Stone" or "Gold" || definition.Category.StartsWith("Speedups – "))
            {
                var unit = (decimal)basis;
                // Only exact multiples of 1000 are shortened: 50000 gives "50k", while 1500 stays
                // "1,500".
                var unitLabel = unit >= 1000m && unit % 1000m == 0
                    ? Number(unit / 1000m) + "k"
                    : Number(unit);
                return Number(amount) + " × " + unitLabel + (definition.Unit == "minutes" ? " min" : "");
            }
            return Number(amount) + " × " + definition.Name;
        }));

    /// <summary>
    /// Serializing the parts as a JSON array keeps keys distinct even when a part contains a
    /// separator-like character, for example ["barb","id","r1"].
    /// </summary>
    private static string Key(params string[] parts) => JsonSerializer.Serialize(parts);

    /// <summary>
    /// Returns the source label and the display title of a mail report. Parsing JSON that is not
    /// valid leaves the subtitle empty and the mail treated as ordinary "Rewards".
    /// </summary>
    public static (string Source, string Title) MailName(OtherRewardReport r)
    {
        var body = "";
        var individualReward = false;
        try
        {
            using var mail = JsonDocument.Parse(r.RawMailJson);
            if (mail.RootElement.ValueKind == JsonValueKind.Object &&
                mail.RootElement.TryGetProperty("body", out var detailed) &&
                detailed.ValueKind == JsonValueKind.Object)
            {
                // Reads the subtitle and the numeric subType only from an object-valued "body"; a
                // missing or wrongly typed property leaves the defaults in place.
                if (detailed.TryGetProperty("subTitle", out var subtitle) &&
                    subtitle.ValueKind == JsonValueKind.String)
                    body = subtitle.GetString() ?? "";
                individualReward = detailed.TryGetProperty("subType", out var mailKind) &&
                    mailKind.ValueKind == JsonValueKind.Number &&
                    mailKind.TryGetInt32(out var value) && value == 26;
            }
        }
        catch (JsonException)
        {
        }
        // Blank parts are dropped and an identical title and subtitle appear once: "Event" with
        // "Event" gives "Event", while "Event" with "Prize" gives "Event · Prize".
        var text = string.Join(" · ", new[] { r.Title, body }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        // A subType of 26 yields ("Bundle", Purchase text); anything else yields ("Rewards", Clean
        // text).
        return (individualReward ? "Bundle" : "Rewards", individualReward ? JournalText.Purchase(text) : JournalText.Clean(text));
    }

    /// <summary>
    /// Returns all booking sources plus, per account id, the balance totals they are booked
    /// against. includeUnconfiguredReports also adds every non-empty receiver id found in the
    /// reports. Reports dated after now are never booked.
    /// </summary>
    public static BookingSnapshot Capture(
        AppConfiguration c, IReadOnlyList<GatheringEntry> gathering, IReadOnlyList<GatheringBonusEntry> bonuses,
        IReadOnlyList<BarbarianEntry> battles, IReadOnlyList<OtherRewardReport> other,
        IReadOnlyList<FortReport> forts, IReadOnlyList<TradeReport> trades,
        DateTimeOffset now, bool includeUnconfiguredReports = false)
    {
        var sources = new List<BookingSource>();
        var balances = new Dictionary<string, Dictionary<string, decimal>>();
        // Configured ids are trimmed and blanks dropped; receiver ids added from reports are only
        // filtered for emptiness.
        var ids = c.Accounts.Select(a => a.RokId.Trim()).Concat(c.LocalFarms.Select(a => a.RokId.Trim())).Where(id => id.Length > 0);
        if (includeUnconfiguredReports)
            ids = ids.Concat(gathering.Select(r => r.Receiver))
                .Concat(bonuses.Select(r => r.Receiver)).Concat(battles.Select(r => r.Receiver)).Concat(other.Select(r => r.Receiver))
                .Concat(forts.Select(r => r.Receiver)).Concat(trades.Select(r => r.Receiver)).Where(id => id.Length > 0);
        // Distinct makes an id that appears as both an account and a local farm get processed, and
        // get its balances dictionary built, only once.
        foreach (var id in ids.Distinct())
        {
            // Duplicate report ids keep the last occurrence, so a re-imported report replaces the
            // earlier copy instead of booking twice.
            var rewards = gathering.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(x => x.Last()).ToArray();
            var farmBonuses = bonuses.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(x => x.Last()).ToArray();
            // Battles are deduplicated per (ReportId, AttackId) because one report can hold
            // several attacks, which are later booked together as a chain.
            var producedBattles = battles.Where(r => r.Receiver == id).GroupBy(r => (r.ReportId, r.AttackId)).Select(x => x.Last()).ToArray();
            var mail = other.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(x => x.Last()).ToArray();
            var producedForts = forts.Where(r => r.Receiver == id).GroupBy(r => (r.ReportId, r.Kind)).Select(x => x.Last()).ToArray();
            var producedTrades = trades.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(x => x.Last()).ToArray();
            // Each baseline is null when not configured for this id. That skips the matching
            // totals, and later bookings for those balances fail their "since" check.
            var village = VillageResourceEstimate.Baseline(c, id);
            var items = ItemResourceBalance.Baseline(c, id);
            var speed = SpeedupBalanceEstimate.Baseline(c, id);
            var account = c.Accounts.FirstOrDefault(a => a.RokId.Trim() == id);
            var goldStock = account?.Commanders ?? c.FarmGoldHeads.GetValueOrDefault(id);
            // totals is the same dictionary instance stored in balances, so every write below
            // lands in the returned snapshot.
            var totals = balances[id] = new();
            var wallet = c.GemWallets.GetValueOrDefault(id);
            // Wallet credits are computed once per id and later filtered per report inside book to
            // credit "Available gems".
            var walletCredits = wallet == null ? [] : GemWalletBalance.Credits(id, wallet, now, rewards, mail, producedBattles, producedForts, farmBonuses).ToArray();
            var floor = GemWalletBalance.Current(c, id, now, rewards, mail, producedBattles, producedForts, farmBonuses);
            if (floor is { } floorTotal) totals["Available gems"] = floorTotal;
            // Writes the four resource totals under a prefix, for example "City / Food" or "Bag /
            // Food".
            void add(string prefix, FarmResourceSnapshot v)
            {
                totals[prefix + "Food"] = v.Food;
                totals[prefix + "Wood"] = v.Wood;
                totals[prefix + "Stone"] = v.Stone;
                totals[prefix + "Gold"] = v.Gold;
            }
            if (village != null)
                add("City / ", VillageResourceEstimate.Calculate(id, village, rewards, now, DailyChestRewards.Claims(c, id), producedTrades, c).Current);
            if (items != null) add("Bag / ", ItemResourceBalance.Calculate(id, items, mail, producedBattles, now, c, farmBonuses, producedForts));
            if (speed != null)
            {
                var estimate = SpeedupBalanceEstimate.Calculate(id, speed, producedBattles, DailyChestRewards.Claims(c, id), now, mail, WeeklyVipShopRewards.Claims(c, id), producedForts, c);
                totals["Building (min)"] = estimate.Building;
                totals["Research (min)"] = estimate.Research;
                totals["Training (min)"] = estimate.Training;
                totals["Healing (min)"] = estimate.Healing;
                totals["Universal (min)"] = estimate.Universal;
            }
            // Chest baselines whose key is not in the catalog are skipped and get no total.
            foreach (var (key, baseline) in c.ResourceChestBaselines.GetValueOrDefault(id) ?? [])
            {
                var chest = ResourceChestCatalog.All.FirstOrDefault(d => d.Key == key);
                if (chest == null) continue;
                totals[chest.Name + " (unopened)"] = ResourceChestBalance.Calculate(id, key, baseline, producedBattles, farmBonuses, now, mail, producedForts).Current;
            }
            var tokens = BagTokenBalance.Current(c, id, now, mail, producedBattles, producedForts, farmBonuses);
            if (tokens != null)
            {
                totals["Gems"] = tokens.GemsTotal;
                totals["VIP points"] = tokens.VipTotal;
                totals["Bottled AP"] = tokens.ApTotal;
            }
            // An account's own gold heads take precedence; the farm gold-head entry is used only
            // when the account has none.
            if (account?.Commanders.GoldHeads is { } heads)
                totals["Gold heads"] = heads;
            else if (c.FarmGoldHeads.GetValueOrDefault(id)?.GoldHeads is { } farmHeads)
                totals["Gold heads"] = farmHeads;
            var material = account?.Materials.Calculator;
            if (material != null)
            {
                // Index m follows the rows of Owned. Each gray total sums five qualities converted
                // by GrayFactor, so Leather (gray) = Owned[0][0]·GrayFactor(0) + … +
                // Owned[0][4]·GrayFactor(4).
                var names = new[] { "Leather", "Iron Ore", "Ebony", "Animal Bone" };
                for (var m = 0; m < 4; m++)
                    totals[names[m] + " (gray)"] = Enumerable.Range(0, 5).Sum(q => (decimal)material.Owned[m][q] * MaterialUnits.GrayFactor(q));
                for (var q = 0; q < 5; q++)
                {
                    totals[$"Random material chests ({(MaterialQuality)q})"] = material.RandomChests[q];
                    totals[$"Choice material chests ({(MaterialQuality)q})"] = material.ChoiceChests[q];
                }
            }
            // Books one report or entry. The direct dictionary is used as the starting values, and
            // loot-derived amounts are added to that same dictionary. Every amount needs the event
            // time to be after the balance's baseline and the balance name to already exist in
            // totals.
            void book(string family, string report, DateTimeOffset at, string category, string kind,
                IEnumerable<BarbarianReward> loot,
                Dictionary<string, BookingAmount>? direct = null,
                bool manual = false,
                string recognized = "",
                string raw = "",
                IEnumerable<BarbarianReward>? shownLoot = null)
            {
                // Future-dated entries are dropped entirely, with no source row.
                if (at > now) return;
                var lootRows = loot.ToArray();
                var values = direct ?? new();
                foreach (var group in lootRows.GroupBy(r => BarbarianRewardCatalog.Describe(r).Category))
                {
                    var row = group.Key;
                    string? name = null;
                    DateTimeOffset? since = null;
                    // Raw resources go to the bag totals. Speedups from bonus reports are not
                    // mapped to minute totals. Materials are mapped only for barb, fort and mail
                    // families.
                    if (row is "Food" or "Wood" or "Stone" or "Gold") { name = "Bag / " + row; since = items?.CapturedAtUtc; }
                    else if (row.StartsWith("Speedups – ") && family != "bonus")
                    {
                        // Strips the 11-character "Speedups – " prefix, so "Speedups – Building"
                        // becomes "Building (min)".
                        name = row[11..] + " (min)";
                        since = speed?.CapturedAtUtc;
                    }
                    else if (row is "Leather" or "Iron Ore" or "Ebony" or "Animal Bone" &&
                        family is "barb" or "fort" or "mail")
                    {
                        name = row + " (gray)";
                        since = account?.Materials.Calculator.RewardBaselineUtc;
                    }
                    if (name != null && since is { } s && at > s && totals.ContainsKey(name))
                    {
                        // A chain is dated by its latest battle, so its rewards are re-selected
                        // per battle. With battles at 10:00 and 10:20 and a baseline at 10:10,
                        // only the 10:20 battle's rewards count.
                        var selected = family == "barb"
                            ? producedBattles.Where(r => r.ReportId == report && r.BattleAtUtc > s && r.BattleAtUtc <= now)
                                .SelectMany(r => r.Rewards).Where(r => BarbarianRewardCatalog.Describe(r).Category == row).ToArray()
                            : group.ToArray();
                        // Amounts are multiplied by the catalog unit size, so 3 rewards of a
                        // 10000-unit pack book 30000.
                        var value = selected.Sum(r => (decimal)r.Amount * BarbarianRewardCatalog.Describe(r).Units);
                        // Zero totals are not written, so a category that adds nothing leaves no
                        // entry that could clear the status.
                        if (value != 0) values[name] = new(value, s.ToString("O"), Packages(selected));
                    }
                }
                foreach (var (key, baseline) in c.ResourceChestBaselines.GetValueOrDefault(id) ?? [])
                {
                    var chest = ResourceChestCatalog.All.FirstOrDefault(d => d.Key == key);
                    // Each chest uses its own baseline time, and events at or before it are
                    // skipped.
                    if (chest == null || at <= baseline.CapturedAtUtc) continue;
                    var selected = family == "barb"
                        ? producedBattles.Where(r => r.ReportId == report && r.BattleAtUtc > baseline.CapturedAtUtc && r.BattleAtUtc <= now)
                            .SelectMany(r => r.Rewards)
                        : lootRows;
                    // Counts only rewards with Type 2 whose SubType equals the chest's report item
                    // id.
                    var value = selected.Where(r => r.Type == 2 && r.SubType == chest.ReportItemId).Sum(r => (decimal)r.Amount);
                    // For that one chest in barb reports, each qualifying battle adds 15 more: two
                    // such battles plus one rewarded item give 1 + 30 = 31.
                    if (chest.ReportItemId == 7005 && family == "barb")
                        value += 15m * producedBattles.Count(r => r.ReportId == report && r.BattleAtUtc > baseline.CapturedAtUtc &&
                            r.BattleAtUtc <= now && RewardDashboardSummary.HasDefeatReward(r) &&
                            CommanderIdentity.IsPeacekeeping(r.PrimaryCommanderId));
                    if (value != 0) values[chest.Name + " (unopened)"] = new(value, baseline.CapturedAtUtc.ToString("O"), Number(value) + " items");
                }
                if (c.BagTokens.TryGetValue(id, out var bag))
                {
                    // Only the matching family's filter passes rows for this report; the other
                    // three sequences are empty, so credits come from this report alone.
                    var credits = BagTokenBalance.Credits(id, bag, now,
                        mail.Where(x => family == "mail" && x.ReportId == report),
                        producedBattles.Where(x => family == "barb" && x.ReportId == report),
                        producedForts.Where(x => family == "fort" && x.ReportId == report),
                        farmBonuses.Where(x => family == "bonus" && x.ReportId == report));
                    var grouped = credits.SelectMany(x => x.Stacks).ToArray().GroupBy(x => x.Kind);
                    foreach (var group in grouped)
                    {
                        // Stacks are summed as Value × Count per kind: 3×100 and 1×500 give 800,
                        // with the summary "3 × 100 + 1 × 500".
                        var total = group.Sum(x => (decimal)x.Value * x.Count);
                        if (total == 0) continue;
                        // Kind "Gems" maps to "Gems", "AP" maps to "Bottled AP", and any other
                        // kind maps to "VIP points".
                        values[group.Key == "Gems" ? "Gems" : group.Key == "AP" ? "Bottled AP" : "VIP points"] =
                            new(total, bag.ScannedAt(group.Key).ToString("O"), string.Join(" + ", group.Select(x => $"{x.Count} × {x.Value}")));
                    }
                }
                if (family == "mail" && goldStock?.GoldHeadReportsSinceUtc is { } head)
                {
                    // Attachments are deduplicated by Id, and each one's stored gold-head credit
                    // is looked up under the key (id, report, attachment id); missing keys count
                    // as zero.
                    var existingRewardCount = mail.Where(x => x.ReportId == report)
                        .SelectMany(x => x.Attachments)
                        .DistinctBy(x => x.Id)
                        .Sum(x => goldStock.GoldHeadReportCredits.GetValueOrDefault(Key(id, report, x.Id)));
                    if (existingRewardCount > 0)
                        values["Gold heads"] = new(
                            existingRewardCount,
                            head.ToString("O"),
                            existingRewardCount.ToString() + " items");
                }
                // When no text was supplied, it is built as "Category: packages" joined by "; ",
                // for example "Food: 2 × 10k; Wood: 1 × 50k".
                recognized = recognized.Length == 0
                    ? string.Join("; ", lootRows.GroupBy(r => BarbarianRewardCatalog.Describe(r).Category).Select(g => g.Key + ": " + Packages(g)))
                    : recognized;
                recognized = recognized.Length == 0 ? "No items detected" : recognized;
                // Status is empty when any nonzero amount was booked. Otherwise, if the entry
                // carried amounts or bookable kinds of loot, it was skipped because of baselines
                // or a missing balance. Entries with no loot and no direct dictionary get the "No
                // bookable items" text. cityAmounts always passes a dictionary, so a gathering
                // report from before the city baseline gets the "Not booked" text.
                var status = values.Values.Any(x => x.Value != 0)
                    ? ""
                    : (lootRows.Length > 0 || direct != null) && (lootRows.Length == 0 || lootRows.Any(r =>
                        {
                            var rewardCategory = BarbarianRewardCatalog.Describe(r).Category;
                            return rewardCategory is "Food" or "Wood" or "Gold" or "Stone" or "Ebony" or "Gold heads" or "Leather" or "Iron Ore" or "Animal Bone" ||
                                r.Type == 2 && rewardCategory is "Gems" or "VIP points" or "Action point recovery" ||
                                rewardCategory.StartsWith("Speedups – ") || ResourceChestCatalog.All.Any(d => d.ReportItemId == r.SubType && r.Type == 2);
                        }))
                        ? "Not booked: no applicable balance or already covered by its starting balance"
                        : "No bookable items contained";
                // A wallet credit for this exact family and report books "Available gems" and
                // clears any status set above.
                if (wallet != null)
                {
                    var floorAdded = walletCredits
                        .Where(x => x.Family == family && x.ReportId == report)
                        .Sum(x => x.Amount);
                    if (floorAdded > 0)
                    {
                        values["Available gems"] = new(
                            floorAdded, wallet.CapturedAtUtc.ToString("O"), "");
                        status = "";
                    }
                }
                // With nothing booked but gems present in the shown or actual loot, the status
                // explains the gem case instead.
                if (values.Count == 0 && GemWalletBalance.Direct(shownLoot ?? lootRows) > 0)
                    status = wallet == null
                        ? "Not booked: set an available gem balance first"
                        : "Not booked: already covered by the available gem starting balance or not yet claimed";
                // Source ids combine family, account and report. Manual entries show no report id,
                // and the shown rewards prefer shownLoot over the loot used for booking.
                sources.Add(new BookingSource(Key(family, id, report), id, at, category, kind, manual ? "" : report, recognized, values, status, manual)
                    { Rewards = [.. shownLoot ?? lootRows] });
            }
            // Returns an empty dictionary when there is no city baseline or the event is not after
            // it. Only nonzero Food, Wood, Stone and Gold survive, so a "Gems" gathering never
            // reaches the city totals.
            Dictionary<string, BookingAmount> cityAmounts(DateTimeOffset at, params (string Name, decimal Value)[] amounts)
            {
                if (village == null || at <= village.CapturedAtUtc) return new();
                return amounts.Where(x => x.Value != 0 && x.Name is "Food" or "Wood" or "Stone" or "Gold")
                    .ToDictionary(x => "City / " + x.Name, x => new BookingAmount(x.Value, village.CapturedAtUtc.ToString("O"), ""));
            }
            // Books a checklist or VIP claim. An inactive, reversed claim keeps the same balance
            // keys but with value 0, so it stays visible without changing totals.
            void bookClaim(string key, DateTimeOffset at, string title,
                FarmResourceSnapshot resource, SpeedupBalance speeds,
                bool active, string bucket = "City", int stage = 0,
                WeeklyVipShopRewards.Reward? weekly = null, VipDailyClaim? vip = null)
            {
                var values = new Dictionary<string, BookingAmount>();
                // The "City" bucket uses the city baseline; any other bucket, here "Bag", uses the
                // bag baseline.
                var resourceSince = bucket == "City" ? village?.CapturedAtUtc : items?.CapturedAtUtc;
                void v(string name, decimal value, DateTimeOffset? since)
                {
                    if (value != 0 && since is { } s && at > s && totals.ContainsKey(name))
                        values[name] = new(active ? value : 0, s.ToString("O"), "");
                }
                v(bucket + " / Food", resource.Food, resourceSince);
                v(bucket + " / Wood", resource.Wood, resourceSince);
                v(bucket + " / Stone", resource.Stone, resourceSince);
                v(bucket + " / Gold", resource.Gold, resourceSince);
                v("Building (min)", speeds.Building, speed?.CapturedAtUtc);
                v("Research (min)", speeds.Research, speed?.CapturedAtUtc);
                v("Training (min)", speeds.Training, speed?.CapturedAtUtc);
                v("Healing (min)", speeds.Healing, speed?.CapturedAtUtc);
                v("Universal (min)", speeds.Universal, speed?.CapturedAtUtc);
                // The AP bottles for the stage are summed as Value × Count and gated by the bag
                // token AP scan time.
                v("Bottled AP", DailyChestRewards.ApBottles(stage)
                    .Sum(s => (decimal)s.Value * s.Count), c.BagTokens.GetValueOrDefault(id)?.ScannedAt("AP"));
                v("Available gems", DailyChestRewards.Gems(stage), wallet?.CapturedAtUtc);
                // Stage 2 adds 4 random material chests of the configured quality, and stage 4
                // adds 5 Green ones.
                if (stage == 2 && c.DailyChestTwoMaterialQuality is { } quality)
                    v($"Random material chests ({(MaterialQuality)quality})", 4,
                        account?.Materials.Calculator.RewardBaselineUtc);
                if (stage == 4)
                    v("Random material chests (Green)", 5,
                        account?.Materials.Calculator.RewardBaselineUtc);
                if (weekly != null)
                    v($"Choice material chests ({(MaterialQuality)weekly.Quality})", weekly.Count,
                        account?.Materials.Calculator.RewardBaselineUtc);
                if (vip != null)
                {
                    // The VIP level yields a (quality, count) pair of choice chests. The
                    // since-time falls back to the last scan, then to MinValue, so with neither
                    // set only the totals-key check remains.
                    var materials = VipDailyRewards.Materials(vip.Level);
                    if (vip.MaterialApplied)
                        v($"Choice material chests ({(MaterialQuality)materials.Item1})",
                            materials.Item2,
                            account?.Materials.Calculator.RewardBaselineUtc
                                ?? account?.Materials.Calculator.LastScanUtc ?? DateTimeOffset.MinValue);
                    // Gold heads bypass the time check and carry the literal "daily-vip" in place
                    // of a baseline timestamp.
                    if (vip.GoldHeadsApplied && totals.ContainsKey("Gold heads")
                        && VipDailyRewards.GoldHeads(vip.Level) > 0)
                        values["Gold heads"] = new(VipDailyRewards.GoldHeads(vip.Level),
                            "daily-vip", "");
                }
                // Values are computed before the date check, but future claims produce no source.
                if (at <= now)
                    sources.Add(new(Key("claim", id, key), id, at, "Rewards", title, "", title,
                        values, values.Count == 0 ? "No applicable balance" : "", true));
            }
            foreach (var r in rewards)
            {
                // A gem gathering is shown as a reward with type 1 and subtype 25 for the given
                // amount, so the gem status check at the end of book can see it even though
                // cityAmounts ignores gems.
                book("gather", r.ReportId, r.ReportAtUtc, "Farm", "Gathering", [], cityAmounts(r.ReportAtUtc, (r.Resource, (decimal)r.GatheredAmount)),
                    false, r.Resource + ": " + BarbarianRewardCatalog.Quantity(r.GatheredAmount), shownLoot: r.Resource == "Gems"
                        ? new[] { new BarbarianReward(1, 25, r.GatheredAmount) }
                        : null);
            }
            foreach (var r in farmBonuses)
                book("bonus", r.ReportId, r.ReportAtUtc, "Farm", r.Source, r.StockRewardsSince(DateTimeOffset.MinValue, now));
            // Battles sharing a report id become one chain booking, dated at their latest battle
            // and titled with the defeat count when there is more than one.
            foreach (var g in producedBattles.GroupBy(r => r.ReportId))
                book("barb", g.Key, g.Max(r => r.BattleAtUtc), "Barbs", g.Count() > 1 ? $"Chain · {g.Count()} defeats" : "Barbarian defeat", g.SelectMany(r => r.Rewards));
            // Forts book their stocked rewards as of now, but show and describe every reward of
            // the report.
            foreach (var r in producedForts)
                book("fort", r.ReportId, r.ReportAtUtc, "Fort", $"{r.Kind} · level {r.FortLevel}",
                    r.StockRewards(now: now), null, false, string.Join("; ", r.Rewards.Select(BarbarianRewardCatalog.Detail)), "", r.Rewards);
            foreach (var r in mail)
            {
                var (source, title) = MailName(r);
                // Attachments repeated by Id keep the last copy before their rewards are
                // flattened.
                book("mail", r.ReportId, r.ReportAtUtc, source, title, r.Attachments.GroupBy(x => x.Id).Select(x => x.Last()).SelectMany(x => x.Rewards));
            }
            foreach (var r in producedTrades)
            {
                // Outgoing trades are negated, so sending 500 Food books -500 to "City / Food".
                var s = r.Outgoing ? -1m : 1m;
                book("trade", r.ReportId, r.ReportAtUtc, "Transfer", r.Outgoing ? "Resources sent" : "Resources received",
                    [],
                    cityAmounts(r.ReportAtUtc, ("Food", s * r.Food), ("Wood", s * r.Wood), ("Stone", s * r.Stone), ("Gold", s * r.Gold)),
                    false,
                    $"{r.CounterpartyName}: Food {r.Food}; Wood {r.Wood}; Stone {r.Stone}; Gold {r.Gold}");
            }
            // An account's checklist is used first; a farm checklist applies only when no account
            // matches.
            var checklist = account?.RecurringChecklist ?? c.FarmRecurringChecklists.GetValueOrDefault(id);
            if (checklist != null)
            {
                foreach (var (key, claim) in checklist.DailyChestClaims)
                    bookClaim(
                        "daily:" + key, claim.ClaimedAtUtc, $"{(claim.Active ? "Daily Chest" : "Reversed daily Chest")} {claim.Stage}",
                        DailyChestRewards.Resources(claim.Stage),
                        DailyChestRewards.Speedups(claim.Stage), claim.Active,
                        stage: claim.Stage);
                // Weekly offers missing from the catalog are skipped. The rest book no resources
                // and only the offer's universal minutes plus its choice chests.
                foreach (var (key, claim) in checklist.WeeklyVipShopClaims)
                {
                    var offer = WeeklyVipShopRewards.All.FirstOrDefault(x => x.Key == claim.Key);
                    if (offer != null)
                        bookClaim("weekly:" + key, claim.ClaimedAtUtc,
                            $"{(claim.Active ? "Weekly VIP shop" : "Reversed weekly VIP shop")} · {(MaterialQuality)offer.Quality}",
                            new(),
                            new() { Universal = offer.UniversalMinutes },
                            claim.Active, weekly: offer);
                }
            }
            // Gem additions are deduplicated by Id, keeping the last, and are included from the
            // wallet capture time itself up to now. They are added directly rather than through
            // book.
            if (wallet != null)
                foreach (var old in wallet.Additions.GroupBy(x => x.Id).Select(g => g.Last())
                    .Where(x => x.AtUtc >= wallet.CapturedAtUtc && x.AtUtc <= now))
                    sources.Add(new(Key("gem-addition", id, old.Id), id, old.AtUtc, "Manual", "Available gems added",
                        "", "", new() { ["Available gems"] = new(old.Amount, wallet.CapturedAtUtc.ToString("O"), "") }, "", true));
            // VIP daily claims credit their resources to the bag bucket with no speedups, and are
            // dated by when they were credited.
            foreach (var claim in c.VipDailyJournals.GetValueOrDefault(id)?.Claims
                ?? new List<VipDailyClaim>())
                bookClaim("vip:" + claim.DayUtc, claim.CreditedAtUtc,
                    $"Daily VIP {claim.Level}",
                    VipDailyRewards.Resources(claim.Level), new SpeedupBalance(),
                    true, bucket: "Bag", vip: claim);
            // account is non-null inside this loop because the sequence comes from the account. A
            // credit dated at or before the baseline books nothing and falls to the "Not booked"
            // status.
            foreach (var old in account?.Materials.StockCredits ?? new List<MaterialStockCredit>())
            {
                var values = new Dictionary<string, BookingAmount>();
                var since = account!.Materials.Calculator.RewardBaselineUtc
                    ?? account.Materials.Calculator.LastScanUtc ?? DateTimeOffset.MinValue;
                if (old.AtUtc > since && totals.ContainsKey(old.Balance))
                    values[old.Balance] = new(old.Amount, since.ToString("O"), "");
                book("material-credit", old.Id, old.AtUtc, "Rewards", old.Title,
                    [], values, true, old.Title);
            }
            foreach (var old in c.StockBookings.Where(x => x.AccountId == id))
            {
                // City and Bag categories use their own baselines; every other category uses the
                // speedup baseline.
                var since = old.Category == "City" ? village?.CapturedAtUtc
                    : old.Category == "Bag" ? items?.CapturedAtUtc
                    : speed?.CapturedAtUtc;
                // "Speedups" maps Kind to a minutes total, for example Kind "Building" gives
                // "Building (min)"; other categories give names such as "Bag / Wood".
                var balance = old.Category == "Speedups" ? old.Kind + " (min)" : old.Category + " / " + old.Kind;
                var values = new Dictionary<string, BookingAmount>();
                if (since is { } s && old.AtUtc > s && totals.ContainsKey(balance))
                    values[balance] = new(old.Reversed ? 0 : old.Amount, s.ToString("O"),
                        Number(old.Count) + " × " + Number(old.UnitValue));
                book("manual", old.Id, old.AtUtc, "Manual", old.Reversed ? "Booking reversed" : "Stock change",
                    [], values, true, $"{old.Kind}: {Number(old.Count)} × {Number(old.UnitValue)} · {old.Reason}");
            }
        }
        // Starts from the configured farm screen-read times. Each account then overrides its
        // trimmed id with the latest of its three import and scan times.
        var farmScans = new Dictionary<string, DateTimeOffset>(c.FarmResourceScreenReadUtc);
        foreach (var account in c.Accounts)
        {
            // Max over nullable values ignores nulls and returns null when all three are null, in
            // which case no entry is written.
            var last = new DateTimeOffset?[] {
                account.Resources.LastResourceImportUtc,
                account.Resources.LastSpeedupImportUtc,
                account.Materials.Calculator.LastScanUtc }.Max();
            if (last is { } at) farmScans[account.RokId.Trim()] = at;
        }
        return new(sources, balances) { ScanTimes = farmScans };
    }
}
