/*
 * Carries one equipment scan's results as a settable data object; strings start empty and lists
 * start as fresh empty instances, so reading them needs no null check unless a caller assigns
 * null.
 */
using System.Collections.Generic;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class EquipmentScanResult
{
    public string SlotKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string ImagePngBase64 { get; set; } = "";
    public List<EquipmentAttribute> Attributes { get; set; } = new();
    public List<EquipmentAttribute> IconicAttributes { get; set; } = new();
    public string EquipmentDescription { get; set; } = "";
    public string SpecialTalentType { get; set; } = "";
    public string SetName { get; set; } = "";
    public List<EquipmentSetBonus> SetBonuses { get; set; } = new();
    /// <summary>
    /// Defaults to zero when a caller never sets it.
    /// </summary>
    public double Confidence { get; set; }
    public bool RequiresContinuation { get; set; }
}
