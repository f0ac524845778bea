using System.Net;

namespace RokAccountNotes.Services;

/// <summary>
/// A request to the website that failed with a known HTTP status.
/// </summary>
public sealed class ScannerRequestException : InvalidOperationException
{
    /// <summary>
    /// The status is kept so that callers, and the 401 retry, can act on it without parsing the
    /// message.
    /// </summary>
    public ScannerRequestException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
