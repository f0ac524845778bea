/*
 * Immutable record holding a dashboard navigation target; record equality compares all six values.
 */
namespace RokAccountNotes.ViewModels;

public sealed record DashboardNavigationTarget(
    int? Slot,
    bool OpensFarms,
    bool OpensAlarms,
    int? SectionIndex,
    string? EquipmentSetKey = null,
    string? FarmRokId = null);
