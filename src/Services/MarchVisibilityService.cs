/*
 * Flattens an account's rally, garrison and openfield commander pairings, in that order, into
 * labelled march entries with set keys, and decides whether a set key is visible.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class MarchVisibilityService
{
    public static IEnumerable<MarchEntry> Entries(AccountSettings account)
    {
        for (int i = 0; i < account.Commanders.Rally.Count; i++)
            yield return new(i == 0 ? "Rally Structure" : "Rally City", i == 0 ? "rally" : "rally-city", account.Commanders.Rally[i]);
        for (int i = 0; i < account.Commanders.Garrison.Count; i++)
            yield return new(i == 0 ? "Garrison Structure" : "Garrison City", i == 0 ? "garrison" : "garrison-city", account.Commanders.Garrison[i]);
        foreach (var (pairing, i) in account.Commanders.Openfield.Select((p, i) => (p, i)))
            yield return new($"March {i + 1}", $"set{i + 1}", pairing);
    }

    /// <summary>
    /// Only an explicit false hides a set; an unknown key gives null and counts as visible. Every
    /// rally or garrison pairing after the first shares one key, so only the first of them decides.
    /// </summary>
    public static bool IsSetVisible(AccountSettings account, string key) => Entries(account).FirstOrDefault(entry => entry.SetKey == key)?.Pairing.IsVisible != false;
}
