/*
 * Wraps the system SQLite library through P/Invoke. A Connection either owns a handle it opened or
 * borrows the import transaction's handle, and it may hold a per-file lock for its whole lifetime.
 * Execute runs SQL text and passes the first column of each result row to a callback as a string.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace RokAccountNotes.Persistence;

public sealed partial class GatheringStore
{
    private sealed class Connection : IDisposable
    {
        /// <summary>
        /// Holds one lock object per full path, compared case-insensitively. Monitor is reentrant,
        /// so the thread holding a gate can open the same file again, while other threads wait
        /// until Dispose.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Gates =
            new(StringComparer.OrdinalIgnoreCase);
        public nint Handle;
        private readonly bool borrowed;
        private object? gate;
        public Connection(nint handle)
        {
            Handle = handle;
            borrowed = true;
        }

        /// <summary>
        /// The gate is entered before opening and released in Dispose, so Dispose must run on the
        /// same thread.
        /// </summary>
        public Connection(string filename, bool readOnly = false, bool coordinate = false)
        {
            if (coordinate)
            {
                gate = Gates.GetOrAdd(Path.GetFullPath(filename),
                    _ => new object());
                Monitor.Enter(gate);
            }
            try
            {
                int flags = readOnly ? 0x1 : 0x2 | 0x4;
                if (Native.sqlite3_open_v2(filename, out Handle, flags, 0) != 0)
                    throw new IOException(Error());
                // Waits up to 5000 ms on a locked database before a statement fails.
                Native.sqlite3_busy_timeout(Handle, 5000);
            }
            catch { Dispose(); throw; }
        }

        private string Error() => Marshal.PtrToStringUTF8(
            Native.sqlite3_errmsg(Handle)) ?? "SQLite error";
        public void Execute(string sql, Action<string>? read = null)
        {
            // A borrowed connection skips BEGIN IMMEDIATE and COMMIT, so callers join the import's
            // open transaction and the owning connection commits.
            if (borrowed &&
                sql is "BEGIN IMMEDIATE" or "COMMIT")
                return;
            Exception? failure = null;
            // Only the first column of each row is read. An exception from read is stored, and
            // returning 1 aborts sqlite3_exec.
            Native.Callback? callback = read is null ? null : (_, _, values, _) =>
            {
                try
                {
                    read(Marshal.PtrToStringUTF8(
                        Marshal.ReadIntPtr(values))!);
                    return 0;
                }
                catch (Exception ex) { failure = ex; return 1; }
            };
            int status = Native.sqlite3_exec(
                Handle, sql, callback, 0, out nint error);
            if (error != 0)
                Native.sqlite3_free(error);
            // A callback failure is reported before the status, which is non-zero after an abort.
            // It arrives as InvalidDataException with the original exception as its inner
            // exception.
            if (failure is not null) throw new InvalidDataException(
                "Cannot read gathering database.", failure);
            if (status != 0) throw new IOException(Error());
        }

        /// <summary>
        /// Borrowed handles are not closed, and the gate is released even if closing throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Handle != 0)
                {
                    if (!borrowed) Native.sqlite3_close(Handle);
                    Handle = 0;
                }
            }
            finally
            {
                if (gate is not null)
                {
                    var held = gate;
                    gate = null;
                    Monitor.Exit(held);
                }
            }
        }
    }

    private static class Native
    {
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint db, int flags, nint vfs);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(
            nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
            Callback? callback, nint context, out nint error);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close(nint db);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_changes(nint db);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_busy_timeout(nint db, int milliseconds);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_errmsg(nint db);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern void sqlite3_free(nint pointer);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Callback(nint context, int count, nint values, nint names);
    }
}
