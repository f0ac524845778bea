using RokAccountNotes.Models;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

/// <summary>One account or farm of the quick checklist, with the tasks it shows.</summary>
public sealed record CompactTaskAccount(string Id, string Name, string Detail, IReadOnlyList<CompactTask> Tasks)
{
    /// <summary>
    /// One entry per account, keyed by its slot, with its checklist; a task is completed through
    /// the account's complete callback with the task id.
    /// </summary>
    public static IReadOnlyList<CompactTaskAccount> Read(IEnumerable<(AccountSettings Account, Action<string, bool> Complete)> accounts) =>
        accounts.Select(item => new CompactTaskAccount(item.Account.Slot.ToString(), item.Account.AccountName,
            DashboardViewModelBuilder.AccountIdentity(item.Account),
            item.Account.Tasks.Select(task => new CompactTask(task.Id.ToString(), task.Text, task.IsCompleted,
                completed => item.Complete(task.Id.ToString(), completed))).ToList())).ToList();
}

/// <summary>One task row of the quick checklist; Complete writes the new state back to its owner.</summary>
public sealed record CompactTask(string Id, string Text, bool Completed, Action<bool> Complete);
