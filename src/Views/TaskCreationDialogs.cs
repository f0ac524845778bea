/*
 * Records that carry the user's choices for a new daily task (target accounts, kind, schedule,
 * alarm) or a future task.
 */
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Models;
namespace RokAccountNotes.Views;
public sealed record DailyTaskCreationRequest(string Text,bool ThisAccount,bool MainAndLinkedAccounts,bool FarmAccounts,bool ThisFarm,bool FarmsInKingdom,DailyTaskKind Kind,bool KeepCompletedVisible,bool AddAlarm,TaskSchedule Schedule);
public sealed record FutureTaskCreationRequest(string Text,bool AllAccounts);
