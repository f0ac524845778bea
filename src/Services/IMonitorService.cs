/*
 * Contract to list monitors and resolve a stored monitor identity to one monitor.
 */
using RokAccountNotes.Interop;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public interface IMonitorService
{
    IReadOnlyList<MonitorInfo> Enumerate();
    MonitorInfo Resolve(MonitorIdentity identity);
}
