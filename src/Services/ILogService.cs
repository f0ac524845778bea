/*
 * Logging contract for informational messages and for errors that may carry an exception.
 */
namespace RokAccountNotes.Services;

public interface ILogService
{
    void Info(string message);
    void Error(string message, Exception? exception = null);
}
