/*
 * Option sets for instance kinds, notification sounds, popup placement, account modes, checklist
 * recurrence, and task interval units and schedule kinds.
 */
namespace RokAccountNotes.Models;

public enum RokInstanceType { Normal, Sandboxie }

public enum NotificationSound { Aurora, DeepPulse, Crystal, Radar, DigitalAlert }

public enum NotificationPopupPosition { TopLeft, TopRight, BottomLeft, BottomRight, Center }

public enum AccountMode { Normal, Alt, Farm, Filler }

public enum ChecklistRecurrence { Daily, Weekly, Individual }

public enum TaskIntervalUnit { Hours, Days, Weeks }

public enum TaskScheduleKind { None, DailyAtTime, WeeklyAtTime, Interval, Indefinite }
