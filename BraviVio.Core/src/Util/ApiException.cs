/*
 * A service error with its kind and a German end-user sentence. From turns any exception of a
 * request into one: an HTTP 404 means the endpoint is not set up yet, a timeout, a missing
 * connection, another HTTP error and unreadable data each get their own kind and wording.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BraviVio.Core.Util;

public sealed class ApiException : Exception
{
    public ApiErrorKind Kind { get; }

    public ApiException(ApiErrorKind kind, string message, Exception? inner = null) : base(message, inner)
    {
        Kind = kind;
    }

    /// <summary>
    /// The message is led by the context, e.g. "Wunschbox: Der Server antwortet nicht …". The
    /// services call this only when their caller did not cancel, so a cancellation that arrives
    /// here is a timeout.
    /// </summary>
    public static ApiException From(Exception ex, string context)
    {
        if (ex is ApiException api) return api;
        var (kind, text) = ex switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
                (ApiErrorKind.NotConnected, "Die Schnittstelle ist auf dem Server noch nicht eingerichtet (noch nicht verbunden)."),
            HttpRequestException { StatusCode: { } status } =>
                (ApiErrorKind.Server, $"Der Server meldet einen Fehler ({(int)status})."),
            TimeoutException or OperationCanceledException =>
                (ApiErrorKind.Timeout, "Der Server antwortet nicht (Zeitüberschreitung)."),
            HttpRequestException or SocketException or IOException =>
                (ApiErrorKind.Offline, "Keine Verbindung zum Server. Bitte prüfe die Internetverbindung."),
            JsonException or FormatException or InvalidDataException =>
                (ApiErrorKind.InvalidData, "Die Antwort des Servers ist ungültig."),
            _ => (ApiErrorKind.Server, "Unerwarteter Fehler: " + ex.Message),
        };
        return new ApiException(kind, context + ": " + text, ex);
    }
}
