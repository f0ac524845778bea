/*
 * Moves account data in both directions: FromAccount fills a document from an account, and ApplyTo
 * writes a document back onto an account. Nullable fields overwrite the account only when set,
 * while strings and nested setups always overwrite. Buffs get special handling so that a document
 * without buff lists does not wipe an account's buffs.
 */
namespace RokAccountNotes.Models;

/// <summary>
/// The editable account document that can be copied from one account and applied to another.
/// </summary>
public sealed class NotesAccountDocument
{
    public string AccountName { get; set; } = "Account";
    public int? VipLevel { get; set; }
    public int? CivilizationId { get; set; }
    public int? CivilizationBuffId { get; set; }
    public bool? UseSpecialUnit { get; set; }
    public string Kingdom { get; set; } = "";
    public string RokId { get; set; } = "";
    public string HeaderColor { get; set; } = "#FF8064A2";
    public AccountMode Mode { get; set; }
    public string Note1 { get; set; } = "";
    public string Note2 { get; set; } = "";
    public CommanderSetup Commanders { get; set; } = CommanderSetup.CreateDefault();
    public EquipmentSetup Equipment { get; set; } = EquipmentSetup.CreateDefault();
    public MaterialChecks Materials { get; set; } = new();
    public BuffSetup Buffs { get; set; } = new();
    public TroopRoster Troops { get; set; } = new();
    public ResourceValues Resources { get; set; } = new();
    public List<NoteTask> Tasks { get; set; } = new();
    public List<NoteTask> FutureTasks { get; set; } = new();
    public RecurringChecklistState RecurringChecklist { get; set; } = new();

    /// <summary>
    /// When the account has no CivilizationBuffId, the document takes CivilizationId in its place.
    /// </summary>
    public static NotesAccountDocument FromAccount(AccountSettings account) => new()
    {
        AccountName = account.AccountName,
        VipLevel = account.VipLevel,
        CivilizationId = account.CivilizationId,
        CivilizationBuffId = account.CivilizationBuffId ?? account.CivilizationId,
        UseSpecialUnit = account.UseSpecialUnit,
        Kingdom = account.Kingdom,
        RokId = account.RokId,
        HeaderColor = account.HeaderColor,
        Mode = account.Mode,
        Note1 = account.Note1,
        Note2 = account.Note2,
        Commanders = account.Commanders,
        Equipment = account.Equipment,
        Materials = account.Materials,
        Buffs = account.Buffs,
        Troops = account.Troops,
        Resources = account.Resources,
        Tasks = account.Tasks,
        FutureTasks = account.FutureTasks,
        RecurringChecklist = account.RecurringChecklist
    };

    /// <summary>
    /// Returns whether the account's existing buffs were kept because the
    /// document has no buff lists.
    /// </summary>
    public bool ApplyTo(AccountSettings account)
    {
        // Captured before any assignment, so the account's original buffs can still be restored
        // below; a null Buffs counts as an empty setup.
        var existingBuffs = account.Buffs ?? new BuffSetup();
        // True only when the account has at least one buff and the document has none; for example,
        // an account with two military buffs and a document with empty lists keeps those two and
        // ApplyTo returns true. If both sides are empty, the document's buffs are applied.
        var skippedMissingBuffs = HasBuffData(existingBuffs) && !HasBuffData(Buffs);

        account.AccountName = AccountName;
        // A document without a VIP level or civilization values leaves the account's values as
        // they are, whereas Kingdom, RokId and the notes are always overwritten, even with empty
        // strings.
        if (VipLevel.HasValue) account.VipLevel = VipLevel;
        if (CivilizationId.HasValue) account.CivilizationId = CivilizationId.Value;
        if (CivilizationBuffId.HasValue) account.CivilizationBuffId = CivilizationBuffId.Value;
        if (UseSpecialUnit.HasValue) account.UseSpecialUnit = UseSpecialUnit.Value;
        account.Kingdom = Kingdom;
        account.RokId = RokId;
        account.HeaderColor = HeaderColor;
        account.Mode = Mode;
        account.Note1 = Note1;
        account.Note2 = Note2;
        account.Commanders = Commanders;
        account.Equipment = Equipment;
        account.Materials = Materials;
        account.Buffs = skippedMissingBuffs ? existingBuffs : Buffs ?? new BuffSetup();
        // This runs after the account's civilization fields were updated from the document, so the
        // account fallback only matters when the document leaves them null. Kept existing buffs
        // are not touched.
        if (!skippedMissingBuffs)
        {
            // Buffs without an included civilization take it from the document
            // or, failing that, from the account.
            foreach (var module in (account.Buffs.Military ?? []).Concat(account.Buffs.Economic ?? []))
                module.IncludedCivilizationBuffId ??= CivilizationBuffId ?? CivilizationId ?? account.CivilizationBuffId ?? account.CivilizationId;
        }
        account.Troops = Troops;
        account.Resources = Resources;
        account.Tasks = Tasks;
        account.FutureTasks = FutureTasks;
        account.RecurringChecklist = RecurringChecklist;
        return skippedMissingBuffs;
    }

    /// <summary>
    /// Null lists count as empty, so true needs at least one economic or military entry.
    /// </summary>
    private static bool HasBuffData(BuffSetup? buffs)
        => buffs != null && ((buffs.Economic?.Count ?? 0) > 0 || (buffs.Military?.Count ?? 0) > 0);
}
