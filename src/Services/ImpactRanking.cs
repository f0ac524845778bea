/*
 * Holds one ranked commander pairing with its scores and counts, plus a snapshot wrapping the rows
 * with generation time and unrated count.
 */
namespace RokAccountNotes.Services
{
    public sealed record ImpactRanking(
        int Primary,
        int Secondary,
        double Overall,
        double Dps,
        long Observations,
        long Reports,
        long Governors,
        double I,
        double M,
        double P,
        double A,
        double C,
        double T
    )
    {
        public string PrimaryName =>
            CommanderCatalog.ById(Primary.ToString())?.Name
            ?? $"Commander {Primary}";

        /// <summary>
        /// A Secondary of 0 means no secondary commander and shows a dash; unknown ids fall back to
        /// "Commander N".
        /// </summary>
        public string SecondaryName =>
            Secondary is 0
                ? "—"
                : CommanderCatalog.ById(Secondary.ToString())?.Name
                    ?? $"Commander {Secondary}";

        public string Troop =>
            ImpactRankings.Troop(Primary);
    }

    public sealed record ImpactRankingSnapshot(
        DateTimeOffset GeneratedAt,
        int Unrated,
        IReadOnlyList<ImpactRanking> Rows
    );
}
