/*
 * Maps a profile directory to a session-local kernel object name, fixed for the default protected
 * profile and hash-based for any other path; AcquireOffline takes that name as an exclusive mutex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RokAccountNotes.Persistence
{
    public static class ProfileSession
    {
        public static string Name(string profile)
        {
            var limited = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar);
            var production = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RokNotesProtected");
            return limited.Equals(production, StringComparison.OrdinalIgnoreCase)
                ? @"Local\RokAccountNotes.SingleInstance"
                : @"Local\RokAccountNotes.TestProfile." +
                  Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(limited.ToUpperInvariant())))[..16];
        }
        public static Mutex AcquireOffline(string profile)
        {
            var mutex = new Mutex(true, Name(profile), out bool owned);
            // owned is true only when this call created the mutex; the caller then owns it and
            // must dispose it.
            if (owned) return mutex;
            mutex.Dispose();
            throw new IOException("Close ROK Notes before creating a joint recovery set.");
        }
    }
}
