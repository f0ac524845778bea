using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Tesseract;
using RokAccountNotes.Models;
using WfBrushes = System.Windows.Media.Brushes;
using WfColor = System.Windows.Media.Color;
using WfFonts = System.Windows.Media.Fonts;
using WfPoint = System.Windows.Point;

namespace RokAccountNotes.Services;

/// <summary>
/// RallyOnly roles apply only when the pairing is in the account's rally list.
/// </summary>
public sealed record CommanderRole(
    string Key,
    string ShortName,
    string Description,
    string[] Stats,
    bool RallyOnly = false);

public static class CommanderRoles
{
    /// <summary> Identity of one side of a commander pairing: the name is resolved to the
    /// game's commander catalog, falling back to the catalog link, and finally to the typed
    /// name itself. Empty when unset.</summary>
    public static string Identity(CommanderPairing pair, bool primary)
    {
        var name = primary ? pair.PrimaryCommander : pair.SecondaryCommander;
        if (string.IsNullOrWhiteSpace(name)) return "";
        var catalogId = primary ? pair.PrimaryCatalogId : pair.SecondaryCatalogId;
        var identity = CommanderIdentity.Resolve(name, catalogId, null);
        if (identity is not null)
            return $"game:{identity.Value}";
        // Name fallback is trimmed and upper-cased, so " ada " and "Ada" give the same "name:ADA"
        // identity.
        return string.IsNullOrWhiteSpace(catalogId) ? $"name:{name.Trim().ToUpperInvariant()}" : $"catalog:{catalogId}";
    }

    public static readonly CommanderRole[] All =
    [
        new("drillmaster", "ATK", "Drillmaster: Troop Attack +1%", ["Attack"]),
        new("iron-guard", "HP", "Iron Guard: Troop Health +1%", ["Health"]),
        new("constable", "DEF/HP", "Constable: Troop Defense +1%, Troop Health +1%", ["Defense", "Health"]),
        new("charge-captain", "Rally", "Charge Captain: Rallied Army Attack +1%, Rallied Army March Speed +1%", ["Attack", "March Speed"], true)
    ];

    public static CommanderRole? Get(CommanderSetup setup, string identity) =>
        identity.Length == 0 ? null : All.FirstOrDefault(role => setup.RoleAssignments.GetValueOrDefault(role.Key) == identity);

    /// <summary> Sets (or with null clears) a role's assignment. One commander holds one role:
    /// assigning clears any role it already holds.
    /// Returns false when the identity is empty, the role is unknown, or the role is already
    /// held by another commander.</summary>
    public static bool Assign(CommanderSetup setup, string identity, string? roleKey)
    {
        if (identity.Length == 0) return false;
        if (roleKey is not null)
        {
            if (!All.Any(role => role.Key == roleKey)) return false;
            // Reassigning a role to the commander that already holds it passes here and ends with
            // the same assignment.
            if (setup.RoleAssignments.TryGetValue(roleKey, out var current) && current != identity) return false;
        }
        // Collects the keys into an array before removing, since the dictionary cannot change
        // while it is being enumerated. This also keeps the one-role-per-commander rule when the
        // same role is reassigned.
        foreach (var key in setup.RoleAssignments.Where(entry => entry.Value == identity).Select(entry => entry.Key).ToArray())
            setup.RoleAssignments.Remove(key);
        if (roleKey is not null) setup.RoleAssignments[roleKey] = identity;
        return true;
    }

    public static IEnumerable<MarchBonus> Bonuses(AccountSettings account, CommanderPairing pair)
    {
        // Rally membership is checked on the pairing object as stored in the rally list, not by
        // comparing commander names.
        var rally = account.Commanders.Rally.Contains(pair);
        // Distinct keeps a commander paired with itself, or two sides resolving to one identity,
        // from granting its role twice; an empty identity never matches a role.
        foreach (var identity in new[] { Identity(pair, true), Identity(pair, false) }.Distinct())
        {
            var role = Get(account.Commanders, identity);
            // A rally-only role held outside a rally adds nothing, and its other stats are skipped
            // with it.
            if (role is null || (role.RallyOnly && !rally)) continue;
            foreach (var stat in role.Stats)
                yield return new MarchBonus($"Commander role · {role.ShortName}", stat, 1m, true, role.Description);
        }
    }
}

public sealed class CommanderSkillScanResult
{
    public CommanderSkill Skill { get; set; } = new();
    public bool RequiresContinuation { get; set; }
}
