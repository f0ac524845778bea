/*
 * Holds an optional start and end date and a FollowToday flag.
 */
namespace RokAccountNotes.Models;

public sealed class DashboardDateRange
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool FollowToday { get; set; }
}
