/*
 * Holds the fixed, ordered list of first-run setup steps shown to the user. Each step pairs a
 * heading, a label saying where to find it, instructional text and the key of the settings section
 * it belongs to. The list is built once in a static initializer and exposed read-only, and nothing
 * here changes it at run time.
 */
namespace RokAccountNotes.Services;

/// <summary>
/// Location is display text only, while SettingsSection is the key that selects a settings section.
/// The two need not match; the connection step's section key is Websites.
/// </summary>
public sealed record SetupGuideStep(string Title, string Location, string Text, string SettingsSection);

public static class SetupGuide
{
    /// <summary>
    /// Steps appear in the order written, and several share the General section. The limits quoted
    /// in the text, such as 1–8 accounts and VIP levels 0–20, are only described here and are not
    /// enforced.
    /// </summary>
    public static IReadOnlyList<SetupGuideStep> Steps { get; } =
    [
        new("Welcome to ROK Notes", "Settings → General",
            "Notes starts without a Notes account or password. Choose how many local accounts to display (1–8). Reducing the number hides account tabs and retains their data. Save each settings tab after editing.", "General"),
        new("KvK stage", "Settings → General",
            "QUANETIA is assigned automatically. Choose the current KvK stage in General when needed. There is no Kingdom setup step.", "General"),
        new("Optional QUANETIA connection", "Settings → QUANETIA connection",
            "Connect your QUANETIA website account to import its identity and valid linked accounts and farms. Refresh accounts and farms repeats the import. Existing local notes, resources and checklists are retained. Website notifications also use this connection. An R4/R5 username connects administrative tools; a player login imports that player's linked accounts. Disconnect Notes leaves Report Manager's connection unchanged.", "Websites"),
        new("Configure your accounts", "Settings → each account tab",
            "Enter the correct numeric RoK ID and name. Set VIP level (0–20), civilization, special unit and account type. These settings control local calculations. Website imports do not replace existing local account documents.", "Account"),
        new("Configure report collection", "Settings → General → Open Report Manager…",
            "Select your game mailcache folders in Report Manager. It collects reports into the shared local archive. Notes reads this archive for rewards, balances and battle observations. No mailcache folders are configured in Notes. Existing Notes source paths are handed over once. A website connection is optional for local collection.", "General"),
        new("Configure farms", "Settings → Farms",
            "Set the farm's RoK ID and VIP level. QUANETIA-linked farms can be imported through QUANETIA connection; you can also add farms manually. An account with its own account tab should not be added again as a farm. Configure all report folders in Report Manager.", "Farms"),
        new("Startup, alarms and backups", "Settings → General",
            "Choose Windows startup, tray startup with Windows, notification monitor, popup position and sounds. Backups contain local data and settings; website credentials are stored separately in Windows Credential Manager. Learning Issues is visible only while the Big LanmeVio website player account is authenticated. Finish guide saves only your guide preference.", "General")
    ];
}
