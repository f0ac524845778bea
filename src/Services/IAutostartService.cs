/*
 * Contract with a single operation that turns autostart on or off.
 */
namespace RokAccountNotes.Services;

public interface IAutostartService
{
    void SetEnabled(bool enabled);
}
