using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Keeps the No Bonus mark of an inscription consistent with its bonuses.</summary>
public static class ArmamentInscriptionValidator
{
    /// <summary>
    /// No Bonus can only be set while the inscription has no bonuses. Returns true when the mark
    /// changed.
    /// </summary>
    public static bool ApplyNoBonus(ArmamentInscription inscription, bool noBonus)
    {
        if (inscription.NoBonus == noBonus || noBonus && inscription.Bonuses.Count > 0) return false;
        inscription.NoBonus = noBonus;
        return true;
    }
}
