using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

/// <summary>One account or farm of the quick checklist, with the tasks it shows.</summary>
public sealed record CompactTaskAccount(string Id, string Name, string Detail, IReadOnlyList<CompactTask> Tasks)
{
    /// <summary>
    /// One entry per account, keyed by its slot, then one per farm, keyed "farm:" and its RokId,
    /// each with its checklist; a task is completed through its owner's complete callback with the
    /// task id.
    /// </summary>
    public static IReadOnlyList<CompactTaskAccount> Read(IEnumerable<(AccountSettings Account, Action<string, bool> Complete)> accounts,
        IEnumerable<WebsiteFarm> farms, Action<WebsiteFarm, string, bool> completeFarm) =>
        accounts.Select(item => new CompactTaskAccount(item.Account.Slot.ToString(), item.Account.AccountName,
            DashboardViewModelBuilder.AccountIdentity(item.Account),
            item.Account.Tasks.Select(task => new CompactTask(task.Id.ToString(), task.Text, task.IsCompleted,
                completed => item.Complete(task.Id.ToString(), completed))).ToList()))
        .Concat(farms.Select(farm => new CompactTaskAccount("farm:" + farm.RokId, farm.DisplayLabel, $"Kd {farm.Kingdom} · {farm.RokId} · Farm",
            farm.Checklist.Select(task => new CompactTask(task.Id, task.Text, task.IsCompleted,
                completed => completeFarm(farm, task.Id, completed))).ToList()))).ToList();
}

/// <summary>One task row of the quick checklist; Complete writes the new state back to its owner.</summary>
public sealed record CompactTask(string Id, string Text, bool Completed, Action<bool> Complete);
