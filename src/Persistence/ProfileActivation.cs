/*
 * Lets a later launch bring a running instance forward: the constructor creates a per-profile
 * named auto-reset event and a thread-pool wait that calls activate each time the event is set,
 * and Request, usually from another process, opens that event by name and sets it.
 */
using System.Threading;

namespace RokAccountNotes.Persistence
{
    public sealed class ProfileActivation : IDisposable
    {
        private readonly EventWaitHandle _signal;
        private readonly RegisteredWaitHandle _wait;
        private int _disposed;

        private static string Name(string profile) =>
            ProfileSession.Name(profile) + ".ShowWorkspace";
        public ProfileActivation(string profile, Action activate)
        {
            _signal = new(false, EventResetMode.AutoReset, Name(profile));
            _wait = ThreadPool.RegisterWaitForSingleObject(_signal, (_, _) =>
            {
                // A signal that lands while or after Dispose runs does not call activate; the
                // callback runs on a thread-pool thread.
                if (Volatile.Read(ref _disposed) == 0)
                    activate();
            }, null, Timeout.Infinite, false);
        }
        public static bool Request(string profile)
        {
            // False means no live instance holds this profile's event, or it cannot be opened.
            try
            {
                using var handle = EventWaitHandle.OpenExisting(Name(profile));
                return handle.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public void Dispose()
        {
            // Exchange makes disposal happen once, even if Dispose is called again or
            // concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _wait.Unregister(null);
            _signal.Dispose();
        }
    }
}
