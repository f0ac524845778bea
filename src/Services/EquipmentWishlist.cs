/*
 * Turns a catalog equipment item into a wishlist task, storing its crafting cost as
 * gray-equivalent totals per material type. It then sums the costs of all open wishlist tasks into
 * the material calculator. The calculator result and the forecast are recomputed only when that
 * sum changes.
 */
using System;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Tracks craftable equipment items as wishlist tasks.</summary>
public static class EquipmentWishlist
{
	public static NoteTask Add(AccountSettings account, JsonElement equipment, string slot)
	{
		var selected = CatalogSelection.Equipment(equipment, slot, 0, "None", 0);
		var materials = new int[4];
		foreach (var material in equipment.GetProperty("Materials").EnumerateArray())
		{
			var name = CatalogSelection.Text(material, "Name");
			// Slot order is fixed: 0 Leather, 1 Iron, 2 Ebony, 3 Bone, matched by substring; an
			// unknown material throws before the task is added to the account.
			var index = name.Contains("Leather") ? 0 : name.Contains("Iron") ? 1 : name.Contains("Ebony") ? 2 : name.Contains("Bone") ? 3 : -1;
			if (index < 0) throw new InvalidOperationException($"Unknown crafting material: {name}");
			// An unprefixed name is rank 0. For example, "Epic Iron" with Count 2 adds 2 ×
			// GrayFactor(3) to slot 1, and checked raises OverflowException instead of wrapping.
			var rank = name.StartsWith("Legendary") ? 4 : name.StartsWith("Epic") ? 3 : name.StartsWith("Elite") ? 2 : name.StartsWith("Advanced") ? 1 : 0;
			materials[index] = checked(materials[index] + material.GetProperty("Count").GetInt32() * MaterialUnits.GrayFactor(rank));
		}
		var task = new NoteTask { Text = $"Craft {selected.Name}", EquipmentWishlistId = CatalogSelection.Text(equipment, "Id"), EquipmentImagePngBase64 = selected.ImagePngBase64, EquipmentMaterialsGray = materials };
		account.FutureTasks.Add(task);
		Refresh(account);
		return task;
	}

	public static void Refresh(AccountSettings account)
	{
		// Only incomplete tasks with a wishlist id count; ElementAtOrDefault treats a short or
		// empty material array as zeros.
		var aggregated = Enumerable.Range(0, 4).Select(i => account.FutureTasks.Where(t => !t.IsCompleted && t.EquipmentWishlistId.Length > 0).Sum(t => t.EquipmentMaterialsGray.ElementAtOrDefault(i))).ToArray();
		// Unchanged totals skip the calculator and forecast recomputation entirely.
		if (account.Materials.Calculator.WishlistGray.SequenceEqual(aggregated)) return;
		account.Materials.Calculator.WishlistGray = aggregated;
		MaterialCalculatorService.ApplyToChecklist(account.Materials, MaterialCalculatorService.Calculate(account.Materials.Calculator), account.Materials.Calculator.PacketDurationSeconds, DateTimeOffset.UtcNow);
		MaterialForecast.Refresh(account, DateTimeOffset.UtcNow);
	}
}
