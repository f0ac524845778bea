/*
 * Declares the operations a settings window can request from its host: previewing and resetting
 * notes by slot, signing in or linking accounts (optionally for one website connection), removing
 * linked logins and converting website farms to local ones.
 */
using RokAccountNotes.Services;
using System.Windows;

namespace RokAccountNotes.Views;

public interface ISettingsActions
{
    void PreviewNote(int slot);

    void ResetNotePosition(int slot);

    Task ConfigurationAppliedAsync();

    WebsiteMember? AuthenticatedMember { get; }

    IReadOnlyList<WebsiteMember> AuthenticatedMembers { get; }

    Task<bool> SignInAsync(Window owner);

    Task<bool> SignInAsync(Window owner, string websiteConnectionId);

    Task<bool> LinkAccountAsync(Window owner);

    Task<bool> LinkAccountAsync(Window owner, string websiteConnectionId);

    Task RemoveLinkedLoginAsync(string rokId);

    Task RemoveLinkedLoginAsync(string websiteConnectionId, string rokId);

    Task<(bool Confirmed, string ErrorMessage)> ConvertWebsiteFarmsToLocalAsync(IReadOnlyList<RokAccountNotes.Models.FarmCacheEntry> farms);

    /// <summary>
    /// Default body does nothing, so implementers may omit it.
    /// </summary>
    void OpenReportManagerImport() { }

    /// <summary>
    /// Default returns an already completed task without doing any work.
    /// </summary>
    Task UseWithoutWebsiteAsync() => Task.CompletedTask;

    /// <summary>
    /// Default returns an empty string and refreshes nothing.
    /// </summary>
    Task<string> RefreshLinkedAccountsAsync() => Task.FromResult("");
}
