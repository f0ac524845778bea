/*
 * Puts a notification-area icon with a context menu on screen and turns menu clicks and the icon's
 * own callback into the ShowWorkspace, HideWorkspace, OpenSettings and Exit events. Registration
 * is tried once in the constructor and then every five seconds by a dispatcher timer for the
 * object's whole lifetime. EnsureVisible writes a log line only when the registration result
 * changes. SetAccounts rewrites the account submenu and SetNextAlarm rewrites the tooltip. Dispose
 * stops the timer before releasing the icon, menu and image, and later calls to EnsureVisible, the
 * timer handler and ShowMessage return early.
 */
namespace RokAccountNotes.Services;

public interface ITrayIconService : IDisposable
{
    event Action ShowWorkspace;
    event Action HideWorkspace;
    event Action OpenSettings;
    event Action Exit;
    void SetAccounts(IEnumerable<Models.AccountSettings> accounts);
    void SetNextAlarm(string accountName, string reason, DateTimeOffset? dueAtUtc);
    void ShowMessage(string title, string text,
        System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info);
    /// <summary>
    /// The default body does nothing, so implementers without a registration step need not provide
    /// one.
    /// </summary>
    void EnsureVisible() { }
}

public sealed partial class TrayIconService : ITrayIconService
{
    private readonly NativeTrayIcon _icon;
    private readonly System.Windows.Threading.DispatcherTimer _startupRegistration;
    private readonly System.Drawing.Icon _trayImage;
    private bool _disposed;
    private readonly ILogService? _log;
    /// <summary>
    /// Null means no result has been recorded yet, so the first EnsureVisible call logs either
    /// outcome.
    /// </summary>
    private bool? _registered;

    public event Action? ShowWorkspace;
    public event Action? HideWorkspace;
    public event Action? OpenSettings;
    public event Action? Exit;

    private readonly System.Windows.Forms.ContextMenuStrip _menu;
    private readonly System.Windows.Forms.ToolStripMenuItem _accountsMenu;

    public TrayIconService(ILogService? log = null)
    {
        _log = log;
        _menu = new System.Windows.Forms.ContextMenuStrip();
        _menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("ROK Notes") { Enabled = false });
        _menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _menu.Items.Add("Open workspace", null, (_, _) => ShowWorkspace?.Invoke());
        _menu.Items.Add("Hide workspace", null, (_, _) => HideWorkspace?.Invoke());
        _accountsMenu = new System.Windows.Forms.ToolStripMenuItem("Accounts");
        _menu.Items.Add(_accountsMenu);
        _menu.Items.Add("Settings", null, (_, _) => OpenSettings?.Invoke());
        _menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => Exit?.Invoke());
        // Use the application's icon.
        _trayImage = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "")
            ?? (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
        // The callback passed here raises ShowWorkspace, the same event as the "Open workspace"
        // menu item.
        _icon = new NativeTrayIcon(_trayImage, _menu, () => ShowWorkspace?.Invoke());
        EnsureVisible();
        // The timer is not stopped after a successful registration; it keeps calling EnsureVisible
        // every five seconds until Dispose.
        _startupRegistration = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _startupRegistration.Tick += RetryStartupRegistration;
        _startupRegistration.Start();
    }

    public void EnsureVisible()
    {
        if (_disposed) return;
        var registered = _icon.EnsureRegistered();
        // Logging happens only on a change, so repeated failures every five seconds produce a
        // single log line until the outcome flips.
        if (_registered != registered)
        {
            _registered = registered;
            _log?.Info(registered
                ? "Tray icon registration confirmed (icon ID 1)."
                : "Tray icon registration unavailable; retrying without deleting an existing icon.");
        }
    }

    private void RetryStartupRegistration(object? sender, EventArgs e)
    {
        if (_disposed) return;
        EnsureVisible();
    }

    public void SetAccounts(IEnumerable<Models.AccountSettings> accounts)
    {
        // The submenu is cleared and then rebuilt, so it always mirrors the latest list; the items
        // are disabled and only display names.
        _accountsMenu.DropDownItems.Clear();
        foreach (var account in accounts)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(account.AccountName) { Enabled = false };
            _accountsMenu.DropDownItems.Add(item);
        }
    }

    public void SetNextAlarm(string accountName, string reason, DateTimeOffset? dueAtUtc)
    {
        var value = dueAtUtc is null
            ? "ROK Notes\nNo alarm scheduled"
            : $"ROK Notes\nNext: {dueAtUtc.Value.ToLocalTime():dd.MM. HH:mm} – {accountName} – {reason}";
        // Text over 63 characters is cut to 60 plus an ellipsis, so an 80-character alarm line
        // becomes 61 characters.
        _icon.Text = value.Length <= 63 ? value : value[..60] + "…";
    }

    public void ShowMessage(string title, string text,
        System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info)
    {
        if (!_disposed) _icon.ShowMessage(title, text, icon);
    }

    public void Dispose()
    {
        // Dispose can be called again without effect.
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped and unhooked before the icon is disposed, so no tick runs against a
        // released icon.
        _startupRegistration.Stop();
        _startupRegistration.Tick -= RetryStartupRegistration;
        _icon.Dispose();
        _menu.Dispose();
        _trayImage.Dispose();
    }

}
