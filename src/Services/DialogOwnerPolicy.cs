namespace RokAccountNotes.Services;

/// <summary>Thin WPF owner preflight for the account-controlled dialogs.</summary>
public static class DialogOwnerPolicy
{
    /// <summary>Whether a dialog may be given <see cref="System.Windows.Window.Owner"/>.</summary>
    public static bool CanOwn(bool isLoaded, bool isVisible)
        => isLoaded && isVisible;
}
