/*
 * Tries modify first; only if it fails, tries add and, if that succeeds, calls setVersion.
 */
namespace RokAccountNotes.Services;

public static class TrayRegistration
{
    public static bool Ensure(Func<bool> modify, Func<bool> add, Action setVersion)
    {
        if (modify()) return true;
        if (!add()) return false;
        setVersion();
        return true;
    }
}
