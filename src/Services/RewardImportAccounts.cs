using RokAccountNotes.Models;
using System.Linq;
namespace RokAccountNotes.Services;

/// <summary>
/// Reward import accounts span configured Rise of Kingdoms accounts and local or linked cached farms.
/// Farm IDs are not learned from reports; they must be assigned locally.
/// </summary>
public static class RewardImportAccounts
{
    /// <summary>
    /// Local and linked cached farms are offered only while their ROK ID is not used by a configured account.
    /// </summary>
    public static IEnumerable<(string Account, string Farm)> Farms(AppConfiguration configuration) =>
        configuration.LocalFarms.Select(f => (Account: f.RokId.Trim(), Farm: f.Name))
            .Concat(configuration.FarmCache.Where(f => f.IsLinked).Select(f => (Account: f.RokId.Trim(), Farm: f.Name)))
            .Where(f => f.Account.Length > 0 && !configuration.Accounts.Any(a => a.RokId.Trim() == f.Account))
            .DistinctBy(f => f.Account);

    /// <summary>
    /// Always returns an empty list, whatever accounts or cached farms are configured.
    /// </summary>
    public static List<GatheringSource> Sources(AppConfiguration configuration) =>
        // No source identity is added per configured or cached account.
        [];

    /// <summary>
    /// Runtime import identities: enabled configured accounts plus unconfigured farm IDs, numeric IDs only.
    /// </summary>
    public static List<GatheringSource> Accounts(AppConfiguration configuration) =>
        configuration.Accounts.Where(a => a.Enabled).Select(a => a.RokId.Trim())
        .Concat(Farms(configuration).Select(f => f.Account))
            .Where(id => id.Length > 0 && id.All(char.IsAsciiDigit))
            .Distinct(StringComparer.Ordinal)
            .Select(id => new GatheringSource(id, "", configuration.ReportManagerImport.ReportsSinceUtc))
            .ToList();

    /// <summary>
    /// Configured accounts come first, enabled or not; farm rows follow as new settings holding
    /// only the ROK ID and the farm name as account name.
    /// </summary>
    public static List<AccountSettings> DisplayAccounts(AppConfiguration configuration) =>
        [.. configuration.Accounts,
         .. from farm in Farms(configuration)
            select new AccountSettings { RokId = farm.Account, AccountName = farm.Farm }];
}
