/*
 * Appends timestamped lines to a daily log file under the user's application data folder,
 * serialized by a lock per instance. The file name and timestamps use local time, and any
 * exception text follows the message on its own lines. Failures to create the folder or write are
 * swallowed.
 */
using System.IO;
namespace RokAccountNotes.Services;
public sealed class LogService : ILogService
{
    readonly object _sync = new();
    readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RokAccountNotes", "logs");
    public void Info(string message) => Write("INFO", message, null);
    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);
    void Write(string level, string message, Exception? exception)
    {
        try
        {
            lock (_sync)
            {
                Directory.CreateDirectory(_folder);
                // The name carries the local date, so writes after midnight go to a new file.
                var file = Path.Combine(_folder, $"rok-account-notes-{DateTime.Now:yyyy-MM-dd}.log");
                var suffix = exception == null ? "" : $"{Environment.NewLine}{exception}";
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{suffix}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
