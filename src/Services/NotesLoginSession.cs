/*
 * Shows learning issues only to one fixed RokId whose access flag is set.
 */
namespace RokAccountNotes.Services;

public static class NotesLoginSession
{
    public static bool CanSeeLearningIssues(WebsiteMember member) =>
        member.RokId == "10000001" && member.LearningIssuesAccess;
}
