/*
 * Registers one notification-area icon against a hidden window it creates, and turns the shell's
 * callback messages into the open action or the context menu. Every request goes through Notify,
 * which rebuilds the whole structure from the current handle, icon and tip, so a tooltip or
 * balloon update also resends those. Dispose removes the icon before destroying the window.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RokAccountNotes.Services;

/// <summary>
/// The shell notification icon (icon ID 1), kept through Shell_NotifyIcon on a hidden message
/// window. A click opens the workspace and a right click shows the menu.
/// </summary>
internal sealed class NativeTrayIcon : NativeWindow, IDisposable
{
    /// <summary>
    /// WM_USER + 1; the shell posts the icon's mouse events to this window under this id.
    /// </summary>
    private const int CallbackMessage = 0x0401;
    private const uint Add = 0, Modify = 1, Delete = 2, SetVersion = 4;
    private const uint MessageFlag = 0x1, IconFlag = 0x2, TipFlag = 0x4, InfoFlag = 0x10;
    private readonly Icon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly Action _open;
    private string _text = "ROK Notes";
    /// <summary>
    /// Until registration succeeds, setting Text only stores the tip for the next request.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Field order and buffer sizes must match the shell's NOTIFYICONDATAW, whose version the shell
    /// infers from Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size; public IntPtr Window; public uint Id; public uint Flags; public uint CallbackMessage; public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State; public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags; public Guid Item; public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    public NativeTrayIcon(Icon icon, ContextMenuStrip menu, Action open)
    {
        _icon = icon; _menu = menu; _open = open;
        // The hidden window must exist first, because every Notify call passes its Handle.
        CreateHandle(new CreateParams());
    }

    public string Text
    {
        get => _text;
        set { _text = value; if (_registered) Notify(Modify, TipFlag); }
    }

    /// <summary>Modifies the registration, or adds it and sets the version; false while the shell refuses.</summary>
    public bool EnsureRegistered() => _registered = TrayRegistration.Ensure(
        () => Notify(Modify, MessageFlag | IconFlag | TipFlag),
        () => Notify(Add, MessageFlag | IconFlag | TipFlag),
        () => Notify(SetVersion, 0, data => data with { Version = 4 }));

    /// <summary>ToolTipIcon's values are the shell's balloon icon flags.</summary>
    public void ShowMessage(string title, string text, ToolTipIcon icon) =>
        Notify(Modify, InfoFlag, data => data with { InfoTitle = title, Info = text, InfoFlags = (uint)icon });

    private bool Notify(uint message, uint flags, Func<NotifyIconData, NotifyIconData>? fill = null)
    {
        var data = new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = Handle, Id = 1, Flags = flags,
            CallbackMessage = CallbackMessage, Icon = _icon.Handle, Tip = _text, Info = "", InfoTitle = ""
        };
        // fill returns a modified copy that replaces data, since a with expression builds a new
        // struct.
        if (fill is not null) data = fill(data);
        return Shell_NotifyIcon(message, ref data);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == CallbackMessage)
        {
            // With version 4 the mouse message is the low word of lParam.
            switch ((int)m.LParam & 0xFFFF)
            {
                // Left-button up or double click opens the workspace.
                case 0x0202: case 0x0203: _open(); return;
                // WM_CONTEXTMENU; the window is brought to the foreground first so the menu closes
                // when the user clicks elsewhere.
                case 0x007B: SetForegroundWindow(Handle); _menu.Show(Cursor.Position); return;
            }
        }
        // Unhandled messages get default processing.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Delete must precede DestroyHandle, since the shell finds the icon by this window's
        // handle and id 1.
        Notify(Delete, 0);
        DestroyHandle();
    }
}
