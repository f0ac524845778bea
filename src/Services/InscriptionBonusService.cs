/*
 * Rebuilds an armament slot's inscription list from a scan, keeping the bonus details already
 * entered when the slot name is unchanged.
 */
namespace RokAccountNotes.Services;

public static class InscriptionBonusService
{
    public static IReadOnlyList<string> Stats { get; } =
    [
        "Attack", "Defense", "Health", "March Speed", "All Damage", "Normal Damage", "Skill Damage",
        "Combo Attack Damage", "Damage Taken", "Skill Damage Reduction"
    ];

    public static List<Models.ArmamentInscription> Reimport(
        Models.ArmamentSlot previous, string name, IEnumerable<Models.ArmamentInscription> scanned)
    {
        // Names are compared after trimming and ignoring case; a different slot name discards all
        // earlier inscription details.
        var same = string.Equals(previous.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase);
        var remaining = previous.Inscriptions.ToList();
        return scanned.Select(item =>
        {
            // Each earlier inscription matches at most once because it is removed, so two scanned
            // inscriptions with the same name take two earlier entries in order; an unmatched one
            // gets NoBonus false and no bonuses.
            var match = same ? remaining.FirstOrDefault(i => string.Equals(
                i.Name.Trim(), item.Name.Trim(), StringComparison.OrdinalIgnoreCase)) : null;
            if (match is not null) remaining.Remove(match);
            // Bonuses are copied into new objects, so the result shares no bonus instances with
            // the previous slot.
            return new Models.ArmamentInscription
            {
                Name = item.Name, ImagePngBase64 = item.ImagePngBase64, NoBonus = match?.NoBonus ?? false,
                Bonuses = (match?.Bonuses ?? []).Select(b => new Models.InscriptionBonus
                { Stat = b.Stat, Value = b.Value, IsUnconditional = b.IsUnconditional }).ToList()
            };
        }).ToList();
    }
}
