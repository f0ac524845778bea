/*
 * Tests check the pieces the workspace joins: CompactTaskAccount.Read turning accounts and website
 * farms into one list whose completions are routed back through callbacks,
 * TaskImportService.CopyChoices building copy menu entries, and DashboardViewModelBuilder
 * assigning section indexes to focus and attention items. Account builds named accounts with
 * preset tasks, and the fixed Now feeds the dashboard build.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using RokAccountNotes.Views;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>What the workspace joins: CompactTaskAccount.Read, TaskImportService.CopyChoices and the dashboard's section numbers.</summary>
public sealed class WorkspaceTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);

    private static AccountSettings Account(int slot, string name, params NoteTask[] tasks)
    {
        var account = AccountSettings.Create(slot, RokInstanceType.Normal, null, "#FF000000");
        account.AccountName = name;
        account.Tasks.AddRange(tasks);
        return account;
    }

    [Fact]
    public void CompactReaderListsEachAccountsChecklistAndCompletesThroughItsAccount()
    {
        var gather = new NoteTask { Text = "Gather" };
        var main = Account(1, "Main", gather, new NoteTask { Text = "Shop", IsCompleted = true });
        var alt = Account(2, "Alt");
        // Each completion callback appends here, so the test can check which owner was called,
        // with which id and state, and in what order.
        var completed = new List<(string Account, string Task, bool Completed)>();

        var farm = new WebsiteFarm { RokId = "99", Name = "Farm", Checklist = [new WebsiteFarmChecklistItem { Id = "f1", Text = "Heal" }] };

        // Accounts come as pairs with their own callback, while all farms share one callback that
        // also receives the owning farm.
        var accounts = CompactTaskAccount.Read([(main, (task, done) => completed.Add(("Main", task, done))), (alt, (task, done) => completed.Add(("Alt", task, done)))],
            [farm], (owner, task, done) => completed.Add((owner.Name, task, done)));

        // Account ids are the slot number as text and farm ids are "farm:" plus RokId, with
        // accounts listed before farms.
        Assert.Equal([("1", "Main"), ("2", "Alt"), ("farm:99", "Farm")], accounts.Select(account => (account.Id, account.Name)));
        Assert.Equal([("Gather", false), ("Shop", true)], accounts[0].Tasks.Select(task => (task.Text, task.Completed)));
        Assert.Empty(accounts[1].Tasks);
        accounts[0].Tasks[0].Complete(true);
        accounts[2].Tasks[0].Complete(true);
        // An account task reports its Guid id as text, and a farm item reports its checklist Id
        // "f1".
        Assert.Equal([("Main", gather.Id.ToString(), true), ("Farm", "f1", true)], completed);
    }

    [Fact]
    public void CopyMenuOffersTheOtherAccountsAndAppliesTheChosenOnesTasks()
    {
        var source = Account(1, "Main", new NoteTask { Text = "Gather", IsCompleted = true });
        var target = Account(2, "Alt", new NoteTask { Text = "Old" });
        var other = Account(3, "Farm");

        // The target itself is left out; headers name the other accounts and then each website
        // farm.
        var choices = TaskImportService.CopyChoices(target, [source, target, other], [new WebsiteFarm { RokId = "99", Name = "Farm 99" }], new AppConfiguration()).ToList();
        Assert.Equal(["Copy tasks from Main", "Copy tasks from Farm", "Copy tasks from Farm 99"], choices.Select(choice => choice.Header));
        // Applying the first choice replaces the target's tasks with copies of Main's, so "Old" is
        // gone and the completed state carries over.
        choices[0].Apply();

        var copied = Assert.Single(target.Tasks, task => task.Text == "Gather");
        Assert.True(copied.IsCompleted);
        Assert.NotSame(source.Tasks[0], copied);
        Assert.DoesNotContain(target.Tasks, task => task.Text == "Old");
    }

    [Fact]
    public void DashboardItemsOpenTheSectionTheirTextNames()
    {
        // AccountNotesControl.SelectSection: 0 Buffs, 1 Troops, 2 Commanders, 3 Equipment, 4 Resources, 5 Checklist, 6 To-dos.
        var account = Account(1, "Main", new NoteTask { Text = "Gather" });
        account.FutureTasks.Add(new NoteTask { Text = "Plan" });
        account.Equipment.Sets.Add(new EquipmentSet { Key = "set1" });
        var configuration = new AppConfiguration { Accounts = [account] };
        // NotesDataSnapshot is built from this one account and an otherwise empty setup.
        var model = DashboardViewModelBuilder.Build(new NotesDataSnapshot(configuration, [account], [account], [], [], true, null, ""), Now);

        // Keys follow account:slot:area; sorting makes the check independent of item order, and a
        // missing SectionIndex would show as -1 and fail.
        Assert.Equal([("account:1:data", 4), ("account:1:equipment", 3), ("account:1:tasks", 5)],
            model.FocusItems.Select(item => (item.Key, item.SectionIndex ?? -1)).OrderBy(item => item.Key));
        // Here the order is asserted: the future task goes to To-dos (6), one open task gives "1
        // checklist items" (5), and a set with no slots gives 0/8 (3).
        Assert.Equal([("Plan", 6), ("1 checklist items are still open.", 5), ("Resource statistics have not been imported.", 4),
                ("Troop statistics have not been imported.", 1), ("Selected equipment set has 0/8 slots.", 3)],
            model.AttentionItems.Select(item => (item.Detail, item.SectionIndex ?? -1)));
    }
}
