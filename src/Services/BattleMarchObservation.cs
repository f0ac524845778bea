/*
 * Positional records describing an observed march: its commanders, equipment pieces, buffs, and
 * armament slots with inscriptions and buffs.
 */
namespace RokAccountNotes.Services;

public sealed record ObservationCommander(int id, int level, string skills, bool expertise);
public sealed record ObservationEquipment(int slot, int id, int iconic, int talent);
public sealed record ObservationBuff(int id, string value);
public sealed record ObservationArmament(int slot, int id, int[] inscriptions, ObservationBuff[] buffs);
