/*
 * Keeps an account's or farm's recurring checklist in step with a shared RecurringChecklistState
 * that holds built-in daily tasks, weekly VIP shop rewards, custom and global definitions, and a
 * golden chest that comes back after a timer. The public Ensure methods first write each ticked
 * item into the state's completion lists. The private generic EnsureTasks then clears those lists
 * on a new UTC day or Monday-based week, adds missing items, and syncs each item's tick from the
 * state. It finishes by sorting the list by TaskOrderKeys. Completion, deletion and ordering
 * methods change the same state, and the next Ensure pass reads it. ExportFarmState flattens the
 * state into a farm's string resources.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class RecurringChecklistService
{
    /// <summary>
    /// KeyForText maps this text back to GoldenChestKey case-insensitively, so items saved without
    /// a recurrence key are recognised as the chest only while their text still matches.
    /// </summary>
    public const string GoldenChestKey = "golden-equipment-chest";
    public const string GoldenChestText = "Get the Golden and Equipment Chest";

    /// <summary>
    /// Built-in daily definitions, considered in this order by EnsureTasks and searched by
    /// KeyForText (by text) and DefinitionForKey (by key); when two texts match, the first entry
    /// wins.
    /// </summary>
    public static readonly (string Key, string Text)[] DailyTasks =
    {
        ("claim-daily-vip", "Claim Daily VIP"),
        ("daily-chest-20", "Daily Chest 1 claimed (20 points)"),
        ("daily-chest-40", "Daily Chest 2 claimed (40 points)"),
        ("daily-chest-60", "Daily Chest 3 claimed (60 points)"),
        ("daily-chest-80", "Daily Chest 4 claimed (80 points)"),
        ("daily-chest-100", "Daily Chest 5 claimed (100 points)"),
        ("dispatch-travel", "Dispatch & Travel"),
        ("canyon-attacks", "Canyon Attacks"),
        ("expedition", "Expedition")
    };

    /// <summary>
    /// Tags account tasks whose text RewardTaskProtection recognises, records ticked recurring
    /// tasks into the state, then regenerates the list; returns true when either step changed
    /// something.
    /// </summary>
    public static bool EnsureTasks(
        AccountSettings account,
        DateTimeOffset nowUtc,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks = null)
    {
        // Creates the state and the task list when absent, so an account with neither can still be
        // processed.
        account.RecurringChecklist ??= new RecurringChecklistState();
        account.Tasks ??= [];
        foreach (var task in account.Tasks)
        {
            var key = RewardTaskProtection.KeyForText(task.Text);
            if (key is null)
                continue;
            task.RecurrenceKey = key;
            task.OrderKey = key;
            // Only "claim-daily-vip" and keys with a positive DailyChestRewards stage become
            // daily; every other recognised reward key is treated as weekly.
            task.Recurrence = key == "claim-daily-vip" || DailyChestRewards.Stage(key) > 0
                ? ChecklistRecurrence.Daily
                : ChecklistRecurrence.Weekly;
        }
        // The single | evaluates both sides, so generation always runs after the ticks are
        // recorded. Order matters because generation makes the state decide each tick, and it
        // would otherwise undo a fresh tick. Account tasks are keyed by TaskOrderKey and always
        // report keep-completed-visible.
        return RemoveCompleted(account.Tasks, account.RecurringChecklist, nowUtc) |
            EnsureTasks(account.Tasks, account.RecurringChecklist, nowUtc, globalDailyTasks, TaskOrderKey,
                task => task.IsCompleted, (task, completed) => task.IsCompleted = completed, _ => true,
                (task, definition) =>
                {
                    task.RecurrenceKey = definition.Key;
                    task.OrderKey = definition.Key;
                    task.Recurrence = definition.Recurrence;
                    // Account tasks keep completed items visible whatever the definition says; the
                    // farm variant copies the definition's value instead.
                    task.KeepCompletedVisible = true;
                },
                definition => new NoteTask
                {
                    Text = definition.Text,
                    RecurrenceKey = definition.Key,
                    OrderKey = definition.Key,
                    Recurrence = definition.Recurrence,
                    KeepCompletedVisible = true
                });
    }

    /// <summary>
    /// Generic variant for item types other than NoteTask, reached through selectors. It drops
    /// weekly VIP shop items and records ticked recurring items into the state. It then generates
    /// without VIP shop definitions so the dropped items are not added back.
    /// </summary>
    public static bool EnsureExternalTasks<T>(
        List<T> tasks,
        RecurringChecklistState state,
        DateTimeOffset nowUtc,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks,
        Func<T, string> textSelector,
        Func<T, string> keySelector,
        Func<T, bool> completedSelector,
        Action<T, bool> completedSetter,
        Func<T, bool> keepCompletedSelector,
        Action<T, DailyTaskDefinition> applyDefinition,
        Func<DailyTaskDefinition, T> create)
    {
        // Removes any item whose key equals a VIP shop reward key (ignoring case) or whose text
        // WeeklyVipShopRewards.ForText recognises.
        var changed = tasks.RemoveAll(task =>
            WeeklyVipShopRewards.All.Any(reward => string.Equals(reward.Key, keySelector(task), StringComparison.OrdinalIgnoreCase)) ||
            WeeklyVipShopRewards.ForText(textSelector(task)) is not null) > 0;
        // The filter goes by text, so an item whose text does not resolve to a key is skipped even
        // when it carries a stored key; the snapshot is taken before the state is changed.
        foreach (var task in tasks.Where(task => completedSelector(task) && IsRecurringText(textSelector(task), state, globalDailyTasks)).ToList())
        {
            // A blank stored key falls back to the key looked up from the item's text.
            var key = string.IsNullOrWhiteSpace(keySelector(task)) ? KeyForText(textSelector(task), state, globalDailyTasks) : keySelector(task);
            var definition = DefinitionForKey(key, state, globalDailyTasks);
            // With no definition found the key is treated as daily; keys already recorded for
            // their recurrence are skipped and do not count as a change.
            if (IsMarkedComplete(state, key, definition?.Recurrence ?? ChecklistRecurrence.Daily))
                continue;
            // The chest is matched by text here. A ticked chest only starts the timer when none is
            // running, so re-ticking does not push the due time back.
            if (string.Equals(textSelector(task), GoldenChestText, StringComparison.OrdinalIgnoreCase))
            {
                if (state.GoldenChestTimerStarted)
                    continue;
                StartGoldenChestTimer(state, nowUtc);
            }
            else
            {
                MarkComplete(state, key, nowUtc, globalDailyTasks);
            }
            changed = true;
        }
        // This key selector also falls back to a text lookup for blank keys, so items from older
        // lists still match their definitions.
        changed |= EnsureTasks(
            tasks,
            state,
            nowUtc,
            globalDailyTasks,
            task => string.IsNullOrWhiteSpace(keySelector(task)) ? KeyForText(textSelector(task), state, globalDailyTasks) : keySelector(task),
            completedSelector,
            completedSetter,
            keepCompletedSelector,
            applyDefinition,
            create,
            includeVipShop: false);
        return changed;
    }

    /// <summary>
    /// Farm items prefer the reward key RewardTaskProtection finds for their text over the stored
    /// RecurrenceKey. Unlike account tasks, they take KeepCompletedVisible from the definition.
    /// </summary>
    public static bool EnsureFarmTasks(WebsiteFarm farm, RecurringChecklistState state, DateTimeOffset nowUtc, IEnumerable<DailyTaskDefinition>? globalDailyTasks = null)
    {
        return EnsureExternalTasks(
            farm.Checklist,
            state,
            nowUtc,
            globalDailyTasks,
            task => task.Text,
            task => RewardTaskProtection.KeyForText(task.Text) ?? task.RecurrenceKey,
            task => task.IsCompleted,
            (task, completed) => task.IsCompleted = completed,
            task => task.KeepCompletedVisible,
            (task, definition) =>
            {
                task.RecurrenceKey = definition.Key;
                task.Recurrence = definition.Recurrence;
                task.KeepCompletedVisible = definition.KeepCompletedVisible;
            },
            definition => new WebsiteFarmChecklistItem
            {
                Text = definition.Text,
                RecurrenceKey = definition.Key,
                Recurrence = definition.Recurrence,
                KeepCompletedVisible = definition.KeepCompletedVisible
            });
    }

    /// <summary>
    /// Writes the state into the farm's resource dictionary under underscore-prefixed entries,
    /// overwriting earlier values. Numbers and dates use the invariant culture so the text does not
    /// depend on locale. Lists are JSON, and a missing date becomes an empty string.
    /// </summary>
    public static void ExportFarmState(Dictionary<string, string> resources, RecurringChecklistState state)
    {
        resources["_chest_interval_hours"] = state.GoldenChestIntervalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        resources["_chest_interval_seconds"] = state.GoldenChestIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        resources["_chest_timer_started"] = state.GoldenChestTimerStarted.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The due time is converted to UTC and written in the round-trip "O" format so it can be
        // parsed back without loss.
        resources["_chest_next_due_utc"] = state.GoldenChestNextDueUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        resources["_daily_generation_utc"] = state.LastDailyGenerationUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        resources["_custom_daily_tasks"] = System.Text.Json.JsonSerializer.Serialize(state.CustomDailyTasks);
        resources["_daily_completion_date_utc"] = state.DailyCompletionDateUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        resources["_completed_daily_keys"] = System.Text.Json.JsonSerializer.Serialize(state.CompletedDailyKeys);
        resources["_weekly_completion_week_utc"] = state.WeeklyCompletionWeekUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        resources["_completed_weekly_keys"] = System.Text.Json.JsonSerializer.Serialize(state.CompletedWeeklyKeys);
        resources["_completed_custom_keys"] = System.Text.Json.JsonSerializer.Serialize(state.CompletedCustomKeys);
        resources["_checklist_order_keys"] = System.Text.Json.JsonSerializer.Serialize(state.TaskOrderKeys);
        resources["_hidden_recurring_task_keys"] = System.Text.Json.JsonSerializer.Serialize(state.HiddenRecurringTaskKeys);
    }

    /// <summary>
    /// Ticks an account task in the state. Tasks without a recurrence key return false and change
    /// nothing. The dispatch and VIP shop helpers are called for every keyed task before the chest
    /// or daily handling.
    /// </summary>
    public static bool Complete(AccountSettings account, NoteTask task, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(task.RecurrenceKey)) return false;
        DispatchActionPoints.SetCompletion(account.RecurringChecklist, task.RecurrenceKey, true, nowUtc);
        WeeklyVipShopRewards.SetClaim(account.RecurringChecklist, task.RecurrenceKey, true, nowUtc);
        if (task.RecurrenceKey == GoldenChestKey)
        {
            // The chest gets a timer instead of a daily mark, so it returns before the day
            // rollover below.
            StartGoldenChestTimer(account.RecurringChecklist, nowUtc);
            return true;
        }
        // On a new UTC day, ticks recorded for the previous day are cleared from the list before
        // the daily completion list is reset, so a later sync does not count them for today.
        if (account.RecurringChecklist.DailyCompletionDateUtc != DateOnly.FromDateTime(nowUtc.UtcDateTime))
        {
            // The task being completed is excluded, and only daily tasks whose key is still in the
            // old day's list are unticked; this must happen before MarkComplete, which clears that
            // list on the date change.
            foreach (var item in (account.Tasks ?? []).Where(item => !ReferenceEquals(item, task) && item.IsCompleted &&
                item.Recurrence == ChecklistRecurrence.Daily &&
                account.RecurringChecklist.CompletedDailyKeys.Contains(item.RecurrenceKey, StringComparer.OrdinalIgnoreCase)))
                item.IsCompleted = false;
        }
        // The task's own recurrence is passed, so no definition lookup or global list is needed.
        MarkComplete(account.RecurringChecklist, task.RecurrenceKey, nowUtc, null, task.Recurrence);
        return true;
    }

    /// <summary>
    /// Ticks or unticks by key alone, without touching any task list. Ticking matches Complete
    /// minus the day-rollover cleanup. Unticking clears the key from all three completion lists
    /// whatever its recurrence, and for the chest also stops the timer.
    /// </summary>
    public static void SetCompletion(
        RecurringChecklistState state,
        string key,
        ChecklistRecurrence recurrence,
        bool completed,
        DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        DispatchActionPoints.SetCompletion(state, key, completed, nowUtc);
        WeeklyVipShopRewards.SetClaim(state, key, completed, nowUtc);
        if (completed)
        {
            if (string.Equals(key, GoldenChestKey, StringComparison.OrdinalIgnoreCase))
                StartGoldenChestTimer(state, nowUtc);
            else
                MarkComplete(state, key, nowUtc, null, recurrence);
            return;
        }
        // The claim is cleared only on untick; on tick MarkComplete sets it.
        DailyChestRewards.SetClaim(state, key, false, nowUtc);
        state.CompletedDailyKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        state.CompletedWeeklyKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        state.CompletedCustomKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(key, GoldenChestKey, StringComparison.OrdinalIgnoreCase))
        {
            state.GoldenChestTimerStarted = false;
            state.GoldenChestNextDueUtc = null;
        }
    }

    /// <summary>
    /// Resolves a blank key from the item's text and stores it on the item so later calls use it
    /// directly. The item's tick is set before the state is updated. When the text resolves to
    /// nothing, the key is "" and SetCompletion returns at once, leaving only the item's own tick
    /// changed.
    /// </summary>
    public static void SetFarmCompletion(
        RecurringChecklistState state,
        WebsiteFarmChecklistItem task,
        bool completed,
        DateTimeOffset nowUtc,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks = null)
    {
        var key = string.IsNullOrWhiteSpace(task.RecurrenceKey) ? KeyForTaskText(task.Text, state, globalDailyTasks) : task.RecurrenceKey;
        task.RecurrenceKey = key;
        task.IsCompleted = completed;
        SetCompletion(state, key, task.Recurrence, completed, nowUtc);
    }

    /// <summary>
    /// Reward tasks are refused with false. Otherwise it removes the task by Id plus every task
    /// that resolves to the same key, directly or through its text. With a key it returns true even
    /// when no task matched, because the key is still hidden in the state.
    /// </summary>
    public static bool DeletePermanently(
        AccountSettings account,
        NoteTask task,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks = null)
    {
        if (task.IsRewardTask) return false;
        var key = task.RecurrenceKey;
        if (string.IsNullOrWhiteSpace(key))
            key = KeyForTaskText(task.Text, account.RecurringChecklist, globalDailyTasks);
        var removed = account.Tasks.RemoveAll(item =>
            item.Id == task.Id ||
            (!string.IsNullOrWhiteSpace(key) && string.Equals(
                string.IsNullOrWhiteSpace(item.RecurrenceKey)
                    ? KeyForTaskText(item.Text, account.RecurringChecklist, globalDailyTasks)
                    : item.RecurrenceKey, key, StringComparison.OrdinalIgnoreCase))) > 0;
        // A task with no resolvable key is a one-off, so only the removal result is reported.
        if (string.IsNullOrWhiteSpace(key)) return removed;
        DeleteRecurringKey(account.RecurringChecklist, key);
        return true;
    }

    /// <summary>
    /// Farm counterpart. It returns the resolved key, or "" for reward tasks and unrecognised text,
    /// and re-exports the state so the farm's resources reflect the deletion.
    /// </summary>
    public static string DeletePermanently(
        WebsiteFarm farm,
        RecurringChecklistState state,
        WebsiteFarmChecklistItem task,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks = null)
    {
        if (task.IsRewardTask) return "";
        var key = string.IsNullOrWhiteSpace(task.RecurrenceKey)
            ? KeyForTaskText(task.Text, state, globalDailyTasks)
            : task.RecurrenceKey;
        // Ids are compared as strings ignoring case, unlike the account variant's equality test.
        farm.Checklist.RemoveAll(item =>
            string.Equals(item.Id, task.Id, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(key) && string.Equals(
                string.IsNullOrWhiteSpace(item.RecurrenceKey)
                    ? KeyForTaskText(item.Text, state, globalDailyTasks)
                    : item.RecurrenceKey, key, StringComparison.OrdinalIgnoreCase)));
        if (!string.IsNullOrWhiteSpace(key)) DeleteRecurringKey(state, key);
        ExportFarmState(farm.Resources, state);
        return key;
    }

    /// <summary>
    /// Drops the key from custom definitions, completion lists and ordering, then hides it.
    /// EnsureTasks skips hidden definitions unless RewardTaskProtection gives them a title, and a
    /// hidden chest is never re-added.
    /// </summary>
    private static void DeleteRecurringKey(RecurringChecklistState state, string key)
    {
        state.CustomDailyTasks.RemoveAll(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        state.CompletedDailyKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        state.CompletedWeeklyKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        state.CompletedCustomKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        state.TaskOrderKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        if (!state.HiddenRecurringTaskKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            state.HiddenRecurringTaskKeys.Add(key);
    }

    /// <summary>
    /// Seconds are clamped to 60 through 30 days, and hours are rounded up with a minimum of 1. For
    /// example, 5400 s gives 1.5 hours, stored as 2, and 60 s gives 1 hour.
    /// </summary>
    public static void SetGoldenChestInterval(RecurringChecklistState state, int totalSeconds)
    {
        state.GoldenChestIntervalSeconds = ClampSeconds(totalSeconds);
        state.GoldenChestIntervalHours = Math.Max(1, (int)Math.Ceiling(state.GoldenChestIntervalSeconds / 3600d));
    }

    /// <summary>
    /// 720 hours equals the 30-day ceiling used for seconds.
    /// </summary>
    public static int ClampHours(int hours) => Math.Clamp(hours, 1, 720);

    /// <summary>
    /// Upper bound is 2,592,000 seconds, the same limit TryParseGoldenChestDuration enforces.
    /// </summary>
    public static int ClampSeconds(int seconds) => Math.Clamp(seconds, 60, 30 * 24 * 60 * 60);

    /// <summary>
    /// A null due time makes the lifted comparison false, so a started flag without a due time
    /// counts as inactive.
    /// </summary>
    public static bool IsGoldenChestTimerActive(RecurringChecklistState state, DateTimeOffset nowUtc) =>
        state.GoldenChestTimerStarted && state.GoldenChestNextDueUtc > nowUtc;

    /// <summary>
    /// A timer whose due time has passed already counts as ready, before EnsureTasks clears the
    /// started flag.
    /// </summary>
    public static bool IsGoldenChestReady(RecurringChecklistState state, DateTimeOffset nowUtc) =>
        !state.HiddenRecurringTaskKeys.Contains(GoldenChestKey, StringComparer.OrdinalIgnoreCase) && !IsGoldenChestTimerActive(state, nowUtc);

    /// <summary>
    /// Shows the remaining time when a timer runs, rounded up to whole seconds, otherwise the full
    /// interval. Hours do not wrap at 24: 90061 seconds formats as 25:01:01.
    /// </summary>
    public static string FormatGoldenChestTimer(RecurringChecklistState state, DateTimeOffset nowUtc)
    {
        var remaining = IsGoldenChestTimerActive(state, nowUtc)
            ? Math.Max(0, (long)Math.Ceiling((state.GoldenChestNextDueUtc!.Value - nowUtc).TotalSeconds))
            : ClampSeconds(state.GoldenChestIntervalSeconds);
        return $"{remaining / 3600:00}:{remaining % 3600 / 60:00}:{remaining % 60:00}";
    }

    /// <summary>
    /// Accepts exactly three colon-separated integers with minutes and seconds from 0 to 59 and any
    /// non-negative hours. The total is computed as a long so large hours cannot overflow before
    /// the range check. For example, "01:30:00" gives 5400, while "00:00:30" is rejected as under
    /// 60 seconds.
    /// </summary>
    public static bool TryParseGoldenChestDuration(string? text, out int seconds)
    {
        // The out value is 0 on every failed parse.
        seconds = 0;
        var parts = (text ?? "").Trim().Split(':');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var hours) || !int.TryParse(parts[1], out var minutes) || !int.TryParse(parts[2], out var remainingSeconds) || hours < 0 || minutes is < 0 or > 59 || remainingSeconds is < 0 or > 59) return false;
        var total = (long)hours * 3600 + minutes * 60L + remainingSeconds;
        if (total is < 60 or > 30L * 24 * 60 * 60) return false;
        seconds = (int)total;
        return true;
    }

    /// <summary>
    /// Leaves the list unchanged; it records each ticked, keyed task into the state and reports
    /// whether any record was new. The chest key is compared ordinally here.
    /// </summary>
    private static bool RemoveCompleted(
        List<NoteTask> tasks,
        RecurringChecklistState state,
        DateTimeOffset nowUtc)
    {
        var changed = false;
        // Snapshot of ticked tasks with a recurrence key; one-off tasks have none and are ignored.
        foreach (var task in tasks.Where(task => task.IsCompleted && !string.IsNullOrWhiteSpace(task.RecurrenceKey)).ToList())
        {
            // Already recorded for its recurrence, so nothing changes for this task.
            if (IsMarkedComplete(state, task.RecurrenceKey, task.Recurrence))
                continue;
            if (task.RecurrenceKey == GoldenChestKey)
            {
                if (state.GoldenChestTimerStarted)
                    continue;
                StartGoldenChestTimer(state, nowUtc);
            }
            else
            {
                MarkComplete(state, task.RecurrenceKey, nowUtc, null, task.Recurrence);
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Core generation pass shared by account and farm lists. The state is authoritative: items are
    /// added, ticked or unticked to match it, then reordered. Every state change sets the returned
    /// flag except LastDailyGenerationUtc.
    /// </summary>
    private static bool EnsureTasks<T>(
        List<T> tasks,
        RecurringChecklistState state,
        DateTimeOffset nowUtc,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks,
        Func<T, string> keySelector,
        Func<T, bool> completedSelector,
        Action<T, bool> completedSetter,
        Func<T, bool> keepCompletedSelector,
        Action<T, DailyTaskDefinition> applyDefinition,
        Func<DailyTaskDefinition, T> create,
        bool includeVipShop = true)
    {
        var changed = false;
        // Normalising first guarantees non-null, deduplicated, capped lists for the lookups below.
        NormalizeState(state);
        // Drops the item KeyForText assigns to the "Dailys finished" text; the key comparison is
        // ordinal.
        changed |= tasks.RemoveAll(task => keySelector(task) == "daily-finished") > 0;

        // Captured once, so a hidden chest is neither re-added below nor affected by later list
        // changes.
        var hidden = state.HiddenRecurringTaskKeys.Contains(GoldenChestKey, StringComparer.OrdinalIgnoreCase);
        var chestGuide = tasks.FirstOrDefault(task => string.Equals(keySelector(task), GoldenChestKey, StringComparison.OrdinalIgnoreCase));
        // Re-applies the chest definition so the first chest item keeps the chest key and text.
        if (chestGuide is not null)
            applyDefinition(chestGuide, new DailyTaskDefinition { Key = GoldenChestKey, Text = GoldenChestText });
        // An expired timer is stopped and the chest item unticked. For example, started at 10:00
        // with a 3600-second interval, it is due at 11:00, and a pass at 11:05 clears it.
        if (state.GoldenChestTimerStarted && state.GoldenChestNextDueUtc is { } chestDue && chestDue <= nowUtc)
        {
            state.GoldenChestTimerStarted = false;
            state.GoldenChestNextDueUtc = null;
            if (chestGuide is not null && completedSelector(chestGuide))
                completedSetter(chestGuide, false);
            changed = true;
        }
        // The RemoveAll only runs when no timer is running, so a leftover chest mark from a
        // stopped timer is dropped and the item unticked.
        if (!state.GoldenChestTimerStarted &&
            state.CompletedCustomKeys.RemoveAll(key => string.Equals(key, GoldenChestKey, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            if (chestGuide is not null) completedSetter(chestGuide, false);
            changed = true;
        }

        // With no timer and the chest not hidden, any stale due time is cleared and a chest item
        // is added if missing.
        if (!state.GoldenChestTimerStarted && !hidden)
        {
            if (state.GoldenChestNextDueUtc is not null)
            {
                state.GoldenChestNextDueUtc = null;
                changed = true;
            }
            if (tasks.All(task => keySelector(task) != GoldenChestKey))
            {
                tasks.Add(create(new DailyTaskDefinition { Key = GoldenChestKey, Text = GoldenChestText }));
                changed = true;
            }
        }
        else if (!hidden &&
            (state.GoldenChestNextDueUtc is null || state.GoldenChestNextDueUtc <= nowUtc) &&
            tasks.All(task => keySelector(task) != GoldenChestKey))
        {
            state.CompletedCustomKeys.RemoveAll(key => string.Equals(key, GoldenChestKey, StringComparison.OrdinalIgnoreCase));
            tasks.Add(create(new DailyTaskDefinition { Key = GoldenChestKey, Text = GoldenChestText }));
            changed = true;
        }

        // Dates use the UTC calendar day, so a new day clears the daily marks and the pass reports
        // a change.
        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        if (state.DailyCompletionDateUtc != today)
        {
            state.DailyCompletionDateUtc = today;
            state.CompletedDailyKeys.Clear();
            changed = true;
        }
        // Weekly marks roll over on the Monday that StartOfWeek returns.
        var currentWeek = StartOfWeek(today);
        if (state.WeeklyCompletionWeekUtc != currentWeek)
        {
            state.WeeklyCompletionWeekUtc = currentWeek;
            state.CompletedWeeklyKeys.Clear();
            changed = true;
        }

        // Built-in daily definitions come first, then VIP shop ones when allowed, then custom,
        // then global definitions. Custom and global entries whose text is a VIP shop reward are
        // dropped, and so are blank and hidden entries unless RewardTaskProtection titles them.
        // Grouping by key keeps the first entry, so built-ins win over custom and custom over
        // global. Custom and global entries are the stored objects, so the schedule changes below
        // persist in them.
        var definitions = DailyTasks.Select(item => new DailyTaskDefinition
            {
                Key = item.Key,
                Text = item.Text,
                KeepCompletedVisible = item.Key == "claim-daily-vip" || DailyChestRewards.Stage(item.Key) > 0
            })
            .Concat((includeVipShop ? WeeklyVipShopRewards.Definitions : Array.Empty<DailyTaskDefinition>()))
            .Concat((state.CustomDailyTasks ?? []).Where(d => WeeklyVipShopRewards.ForText(d.Text) is null))
            .Concat((globalDailyTasks ?? []).Where(d => WeeklyVipShopRewards.ForText(d.Text) is null))
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Text))
            .Where(item => RewardTaskProtection.Title(item.Key) is not null ||
                !state.HiddenRecurringTaskKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
        foreach (var definition in definitions)
        {
            definition.Schedule ??= new TaskSchedule();
            TaskScheduleService.Normalize(definition.Schedule);
            var key = definition.Key;
            // Any recurrence other than Weekly or Individual is checked against the daily list.
            var completedKeys = definition.Recurrence switch
            {
                ChecklistRecurrence.Weekly => state.CompletedWeeklyKeys,
                ChecklistRecurrence.Individual => state.CompletedCustomKeys,
                _ => state.CompletedDailyKeys
            };
            var existing = tasks.FirstOrDefault(task => string.Equals(keySelector(task), key, StringComparison.OrdinalIgnoreCase));
            var restoredIndividual = false;
            var show = true;
            // Individual tasks with an indefinite schedule are never created, only kept when an
            // item exists. Scheduled ones reappear once due: with NextDueUtc at 08:00 and a pass
            // at 09:00, the mark is cleared, the schedule is advanced and the task is shown. An
            // item that does not exist and was not just restored stays hidden.
            if (definition.Recurrence == ChecklistRecurrence.Individual)
            {
                if (definition.Schedule.Kind == TaskScheduleKind.Indefinite)
                {
                    show = existing is not null;
                }
                else
                {
                    definition.Schedule.NextDueUtc ??= TaskScheduleService.NextDue(definition.Schedule, nowUtc);
                    if (definition.Schedule.NextDueUtc <= nowUtc)
                    {
                        completedKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
                        TaskScheduleService.Advance(definition.Schedule, nowUtc);
                        restoredIndividual = true;
                        changed = true;
                    }
                    if (existing is null && !restoredIndividual) show = false;
                }
            }
            // A key with no completion mark gets a new item or has its existing item unticked.
            if (show && !completedKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                if (existing is null)
                {
                    existing = create(definition);
                    tasks.Add(existing);
                    changed = true;
                }
                else if (completedSelector(existing))
                {
                    completedSetter(existing, false);
                    changed = true;
                }
            }
            // After the definition is applied, a key marked complete forces the item ticked, so
            // item and state agree in both directions.
            if (show && existing is not null)
            {
                applyDefinition(existing, definition);
                if (completedKeys.Contains(key, StringComparer.OrdinalIgnoreCase) && !completedSelector(existing))
                {
                    completedSetter(existing, true);
                    changed = true;
                }
            }
            // New keys are appended, so they sort after every existing entry.
            if (!state.TaskOrderKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                state.TaskOrderKeys.Add(key);
                changed = true;
            }
        }
        // Keys of tasks outside the definitions, such as one-off "task-" keys, are also appended
        // so they keep a position.
        foreach (var task in tasks)
        {
            var key = keySelector(task);
            if (!string.IsNullOrWhiteSpace(key) && !state.TaskOrderKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                state.TaskOrderKeys.Add(key);
                changed = true;
            }
        }
        // The chest is placed first the first time its key is missing from the order.
        if (!state.TaskOrderKeys.Contains(GoldenChestKey, StringComparer.OrdinalIgnoreCase))
        {
            state.TaskOrderKeys.Insert(0, GoldenChestKey);
            changed = true;
        }
        // Sorting comes last so newly added items are placed as well.
        changed |= ApplyOrder(tasks, state, keySelector);
        state.LastDailyGenerationUtc = today;
        return changed;
    }

    /// <summary>
    /// Keeps state lists usable and bounded. Blanks and case-insensitive duplicates are removed,
    /// then the lists are cut: custom definitions to 28, completion lists to 32, and order and
    /// hidden keys to 64, each keeping the first entries. A non-positive seconds interval is
    /// derived from hours, so 0 seconds with 6 hours becomes 21600.
    /// </summary>
    public static void NormalizeState(RecurringChecklistState state)
    {
        state.WeeklyVipShopClaims ??= new(StringComparer.Ordinal);
        state.GoldenChestIntervalHours = ClampHours(state.GoldenChestIntervalHours);
        state.GoldenChestIntervalSeconds = state.GoldenChestIntervalSeconds <= 0 ? state.GoldenChestIntervalHours * 3600 : ClampSeconds(state.GoldenChestIntervalSeconds);
        // When keys repeat, the last definition wins, but groups keep the order of each key's
        // first appearance before the cut to 28.
        state.CustomDailyTasks = (state.CustomDailyTasks ?? [])
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Text))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last()).Take(28).ToList();
        foreach (var item in state.CustomDailyTasks) { item.Schedule ??= new TaskSchedule(); TaskScheduleService.Normalize(item.Schedule); }
        state.CompletedDailyKeys = (state.CompletedDailyKeys ?? []).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToList();
        state.CompletedWeeklyKeys = (state.CompletedWeeklyKeys ?? []).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToList();
        state.CompletedCustomKeys = (state.CompletedCustomKeys ?? []).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToList();
        state.TaskOrderKeys = (state.TaskOrderKeys ?? []).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(64).ToList();
        state.HiddenRecurringTaskKeys = (state.HiddenRecurringTaskKeys ?? []).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(64).ToList();
    }

    /// <summary>
    /// Normalises first so the interval is valid, then sets the due time: an interval of 14400
    /// seconds started at 12:00 is due at 16:00. The chest's completion mark always goes into the
    /// custom list, which is where IsMarkedComplete looks.
    /// </summary>
    private static void StartGoldenChestTimer(RecurringChecklistState state, DateTimeOffset nowUtc)
    {
        NormalizeState(state);
        state.GoldenChestTimerStarted = true;
        state.GoldenChestNextDueUtc = nowUtc.AddSeconds(state.GoldenChestIntervalSeconds);
        if (!state.CompletedCustomKeys.Contains(GoldenChestKey, StringComparer.OrdinalIgnoreCase))
            state.CompletedCustomKeys.Add(GoldenChestKey);
    }

    /// <summary>
    /// Sets the DailyChestRewards claim for every key, then files the key by recurrence. The
    /// recurrence comes from the argument, else from the definition, else Daily. Weekly and daily
    /// lists are cleared first when the stored week or date is stale, and blank keys are never
    /// added.
    /// </summary>
    private static void MarkComplete(
        RecurringChecklistState state,
        string key,
        DateTimeOffset nowUtc,
        IEnumerable<DailyTaskDefinition>? globalDailyTasks,
        ChecklistRecurrence? knownRecurrence = null)
    {
        DailyChestRewards.SetClaim(state, key, true, nowUtc);
        var recurrence = knownRecurrence ?? DefinitionForKey(key, state, globalDailyTasks)?.Recurrence ?? ChecklistRecurrence.Daily;
        if (recurrence == ChecklistRecurrence.Individual)
        {
            if (!string.IsNullOrWhiteSpace(key) && !state.CompletedCustomKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                state.CompletedCustomKeys.Add(key);
            return;
        }
        if (recurrence == ChecklistRecurrence.Weekly)
        {
            var week = StartOfWeek(DateOnly.FromDateTime(nowUtc.UtcDateTime));
            if (state.WeeklyCompletionWeekUtc != week)
            {
                state.WeeklyCompletionWeekUtc = week;
                state.CompletedWeeklyKeys.Clear();
            }
            if (!string.IsNullOrWhiteSpace(key) && !state.CompletedWeeklyKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                state.CompletedWeeklyKeys.Add(key);
            return;
        }
        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        if (state.DailyCompletionDateUtc != today)
        {
            state.DailyCompletionDateUtc = today;
            state.CompletedDailyKeys.Clear();
        }
        if (!string.IsNullOrWhiteSpace(key) && !state.CompletedDailyKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            state.CompletedDailyKeys.Add(key);
    }

    /// <summary>
    /// The chest is always checked in the custom list, whatever recurrence the caller passes.
    /// </summary>
    private static bool IsMarkedComplete(RecurringChecklistState state, string key, ChecklistRecurrence recurrence)
    {
        if (string.Equals(key, GoldenChestKey, StringComparison.OrdinalIgnoreCase))
            return state.CompletedCustomKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
        return recurrence switch
        {
            ChecklistRecurrence.Weekly => state.CompletedWeeklyKeys.Contains(key, StringComparer.OrdinalIgnoreCase),
            ChecklistRecurrence.Individual => state.CompletedCustomKeys.Contains(key, StringComparer.OrdinalIgnoreCase),
            _ => state.CompletedDailyKeys.Contains(key, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Text counts as recurring whenever it resolves to a non-empty key.
    /// </summary>
    private static bool IsRecurringText(string text, RecurringChecklistState state, IEnumerable<DailyTaskDefinition>? globalDailyTasks) =>
        KeyForText(text, state, globalDailyTasks).Length > 0;

    /// <summary>
    /// Lookup order by text, ignoring case: VIP shop reward, "Dailys finished", chest, built-in
    /// daily, then custom and then global definitions. It returns "" when nothing matches.
    /// </summary>
    private static string KeyForText(string text, RecurringChecklistState state, IEnumerable<DailyTaskDefinition>? globalDailyTasks)
    {
        if (WeeklyVipShopRewards.ForText(text) is { } weeklyReward) return weeklyReward.Key;
        if (string.Equals(text, "Dailys finished", StringComparison.OrdinalIgnoreCase)) return "daily-finished";
        if (string.Equals(text, GoldenChestText, StringComparison.OrdinalIgnoreCase)) return GoldenChestKey;
        // With no match, FirstOrDefault yields the default tuple whose Key is null, which the
        // check below catches.
        var builtInKey = DailyTasks.FirstOrDefault(item => string.Equals(item.Text, text, StringComparison.OrdinalIgnoreCase)).Key;
        if (!string.IsNullOrWhiteSpace(builtInKey)) return builtInKey;
        return (state.CustomDailyTasks ?? []).Concat(globalDailyTasks ?? [])
            .FirstOrDefault(item => string.Equals(item.Text, text, StringComparison.OrdinalIgnoreCase))?.Key ?? "";
    }

    /// <summary>
    /// Unknown text, or a key with no definition, falls back to Daily.
    /// </summary>
    public static ChecklistRecurrence RecurrenceForText(string text, RecurringChecklistState state, IEnumerable<DailyTaskDefinition> globalDailyTasks) =>
        DefinitionForKey(KeyForText(text, state, globalDailyTasks), state, globalDailyTasks)?.Recurrence ?? ChecklistRecurrence.Daily;

    public static string KeyForTaskText(string text, RecurringChecklistState state, IEnumerable<DailyTaskDefinition>? globalDailyTasks) =>
        KeyForText(text, state, globalDailyTasks);

    /// <summary>
    /// Places movingKey immediately before targetKey. For example, [a,b,c,d] with d moved before b
    /// gives [a,d,b,c]. A moving key that was not in the list is simply inserted. Blank or equal
    /// keys, or a target not in the order, return false without change.
    /// </summary>
    public static bool MoveTask(RecurringChecklistState state, string movingKey, string targetKey)
    {
        if (string.IsNullOrWhiteSpace(movingKey) || string.IsNullOrWhiteSpace(targetKey) ||
            string.Equals(movingKey, targetKey, StringComparison.OrdinalIgnoreCase)) return false;
        NormalizeState(state);
        if (!state.TaskOrderKeys.Contains(targetKey, StringComparer.OrdinalIgnoreCase)) return false;
        state.TaskOrderKeys.RemoveAll(key => string.Equals(key, movingKey, StringComparison.OrdinalIgnoreCase));
        var insertIndex = state.TaskOrderKeys.FindIndex(key => string.Equals(key, targetKey, StringComparison.OrdinalIgnoreCase));
        if (insertIndex < 0) return false;
        state.TaskOrderKeys.Insert(insertIndex, movingKey);
        return true;
    }

    /// <summary>
    /// Keyed tasks sort by their recurrence key. Others get "task-" plus their Id in "N" format,
    /// stored on the task so the same key is returned on later calls.
    /// </summary>
    public static string TaskOrderKey(NoteTask task)
    {
        if (!string.IsNullOrWhiteSpace(task.RecurrenceKey)) return task.RecurrenceKey;
        if (string.IsNullOrWhiteSpace(task.OrderKey)) task.OrderKey = $"task-{task.Id:N}";
        return task.OrderKey;
    }

    /// <summary>
    /// Searches VIP shop definitions by exact ordinal key, then built-in daily entries (returned as
    /// new definition objects), then custom and global definitions ignoring case. It returns null
    /// when none match.
    /// </summary>
    private static DailyTaskDefinition? DefinitionForKey(string key, RecurringChecklistState state, IEnumerable<DailyTaskDefinition>? globalDailyTasks)
    {
        var builtIn = WeeklyVipShopRewards.Definitions.FirstOrDefault(d => d.Key == key);
        if (builtIn is not null) return builtIn;
        var daily = DailyTasks.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(daily.Key)) return new DailyTaskDefinition { Key = daily.Key, Text = daily.Text };
        return (state.CustomDailyTasks ?? []).Concat(globalDailyTasks ?? [])
            .FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// OrderBy is stable, so tasks whose key is not in TaskOrderKeys go last in their current
    /// order. ToDictionary needs the keys free of case-insensitive duplicates, which the Contains
    /// checks before each Add preserve. The result compares old and new sequences element by
    /// element.
    /// </summary>
    private static bool ApplyOrder<T>(List<T> tasks, RecurringChecklistState state, Func<T, string> keySelector)
    {
        var before = tasks.ToList();
        var order = state.TaskOrderKeys.Select((key, index) => new { key, index })
            .ToDictionary(item => item.key, item => item.index, StringComparer.OrdinalIgnoreCase);
        var ordered = tasks.OrderBy(task => order.TryGetValue(keySelector(task), out var index) ? index : int.MaxValue).ToList();
        tasks.Clear();
        tasks.AddRange(ordered);
        return !before.SequenceEqual(tasks);
    }

    /// <summary>
    /// Returns the Monday of the date's week: Sunday (0) goes back (0+6)%7 = 6 days, Wednesday (3)
    /// goes back 2, Monday stays.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly date)
    {
        var daysSinceMonday = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-daysSinceMonday);
    }

}
