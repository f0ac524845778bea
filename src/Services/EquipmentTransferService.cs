/*
 * Moves or copies one part of an equipment set to another set: the whole equipment list with its
 * filters, the armament formation, one equipment piece or one armament slot, picked by the
 * transfer kind and, for single items, a key. IsOccupied tells whether that part holds any data.
 * Transfer snapshots the target and then copies source onto target. When moving, it copies the
 * snapshot back onto the source, so the two sets swap that part. Every copy goes through a JSON
 * round trip, so the two sets never share nested objects.
 */
using System;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class EquipmentTransferService
{
	/// <summary>
	/// Deep copy through System.Text.Json; only members that serializer writes and reads survive
	/// the copy.
	/// </summary>
	private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

	/// <summary>
	/// Equipment counts as occupied if any piece is occupied; Formation if the formation name is
	/// non-blank or any slot is occupied. The default arm handles Armament and any other kind
	/// value, and the key matters only for single-piece and single-slot checks.
	/// </summary>
	public static bool IsOccupied(EquipmentSet set, EquipmentTransferKind kind, string? key = null) => kind switch
	{
		EquipmentTransferKind.Equipment => set.Entries.Any(e => IsOccupied(set, EquipmentTransferKind.EquipmentPiece, e.Key)),
		EquipmentTransferKind.Formation => !string.IsNullOrWhiteSpace(set.Armaments.Formation) || set.Armaments.Slots.Any(e => IsOccupied(set, EquipmentTransferKind.Armament, e.Key)),
		EquipmentTransferKind.EquipmentPiece => set.Entries.Any(e => e.Key == key && (e.LastImportUtc.HasValue || e.Name.Length > 0 || e.ImagePngBase64.Length > 0 || e.Attributes.Count > 0 || e.IconicAttributes.Count > 0 || e.Code.Length > 0 || e.Details.Length > 0)),
		_ => set.Armaments.Slots.Any(e => e.Key == key && (e.LastImportUtc.HasValue || e.Name.Length > 0 || e.Inscriptions.Count > 0 || e.Attributes.Any(a => !string.IsNullOrWhiteSpace(a)))),
	};

	public static void Transfer(EquipmentSet source, EquipmentSet target, EquipmentTransferKind kind, bool move, string? key = null)
	{
		if (ReferenceEquals(source, target)) return;
		// The snapshot must be taken before the first copy: without it, a move would copy the
		// already overwritten target back and both sets would end up with the source's data.
		var oldTarget = Clone(target);
		Copy(source, target, kind, key);
		if (move) Copy(oldTarget, source, kind, key);
	}

	private static void Copy(EquipmentSet source, EquipmentSet target, EquipmentTransferKind kind, string? key)
	{
		switch (kind)
		{
			case EquipmentTransferKind.Equipment:
				target.Entries = Clone(source.Entries);
				target.FilterArcher = source.FilterArcher;
				target.FilterCavalry = source.FilterCavalry;
				target.FilterInfantry = source.FilterInfantry;
				target.FilterSiege = source.FilterSiege;
				target.LastEquipmentImportUtc = source.LastEquipmentImportUtc;
				break;
			case EquipmentTransferKind.Formation:
				target.Armaments = Clone(source.Armaments);
				break;
			case EquipmentTransferKind.EquipmentPiece:
				var targetIndex = target.Entries.FindIndex(e => e.Key == key);
				// Single throws when the source has no entry with this key or has more than one,
				// and it runs before the target check, so a missing source entry fails first.
				var replacement = source.Entries.Single(e => e.Key == key);
				if (targetIndex < 0) throw new InvalidOperationException("Target equipment slot was not found.");
				target.Entries[targetIndex] = Clone(replacement);
				// The set-level import time becomes the latest among all entries; if none has a
				// value, LINQ's nullable Max yields null.
				target.LastEquipmentImportUtc = target.Entries.Select(e => e.LastImportUtc).Max();
				break;
			case EquipmentTransferKind.Armament:
				var targetSlotIndex = target.Armaments.Slots.FindIndex(e => e.Key == key);
				var replacementSlot = source.Armaments.Slots.Single(e => e.Key == key);
				if (targetSlotIndex < 0) throw new InvalidOperationException("Target armament slot was not found.");
				target.Armaments.Slots[targetSlotIndex] = Clone(replacementSlot);
				target.Armaments.LastImportUtc = target.Armaments.Slots.Select(e => e.LastImportUtc).Max();
				break;
		}
	}
}
