namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
}
