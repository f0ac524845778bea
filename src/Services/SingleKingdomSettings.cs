/*
 * Forces the configuration into a single kingdom. It finds a kingdom numbered "x88" (any case) or
 * "88", or else creates one whose KvkStage is copied from the first kingdom or falls back to 4. It
 * then clears that kingdom's sound overrides, turns off kingdom filtering, and points every
 * account and local farm at it.
 */
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class SingleKingdomSettings
{
    public static KingdomProfile Ensure(AppConfiguration configuration)
    {
        var kingdom = configuration.Kingdoms.FirstOrDefault(k => k.Number.Equals("x88", StringComparison.OrdinalIgnoreCase) || k.Number == "88");
        if (kingdom == null)
        {
            kingdom = new() { Number = "x88", Name = "X88", KvkStage = configuration.Kingdoms.FirstOrDefault()?.KvkStage ?? 4 };
            configuration.Kingdoms.Add(kingdom);
        }
        kingdom.NotificationSoundOverride = null;
        kingdom.AlarmSoundOverride = null;
        configuration.General.EnableKingdomFilter = false;
        foreach (var account in configuration.Accounts) { account.Kingdom = kingdom.Number; account.KingdomId = kingdom.Id; }
        foreach (var farm in configuration.LocalFarms) { farm.Kingdom = kingdom.Number; farm.KingdomId = kingdom.Id; }
        return kingdom;
    }
}
