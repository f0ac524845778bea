/*
 * Plain settings holders with defaults: a barbarian cost of 50, two notification flags, and
 * baselines that each record a time, current and maximum value, seconds per point and a
 * daily-grant flag.
 */
namespace RokAccountNotes.Models
{
    public sealed class ActionPointSettings
    {
        public int BarbarianCost { get; set; } = 50;
        public bool NotifyWhenFull { get; set; }
        public bool FullNotificationSent { get; set; }
        public List<ActionPointBaseline> Baselines { get; set; } = [];
    }
    public sealed class ActionPointBaseline
    {
        public DateTimeOffset AtUtc { get; set; }
        public double Current { get; set; }
        public double Maximum { get; set; } = 1500;
        public double SecondsPerPoint { get; set; } = 30;
        public bool DailyGrantAlreadyUsed { get; set; }
    }
}
