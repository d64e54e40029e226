/*
 * The shared HTTP set-up: the program's user agent, one shared client with a timeout, a factory
 * for clients with their own timeout, and the checks that only absolute https addresses are used.
 */
namespace BraviVio.Core.Util;

public static class Http
{
    public static string UserAgent { get; } =
        "BraviVio/" + (typeof(Http).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>Shared by all services that are given no client of their own.</summary>
    public static HttpClient Client { get; } = Create(TimeSpan.FromSeconds(20));

    public static HttpClient Create(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// <summary>
    /// The address as a Uri, or an ApiException of kind Configuration naming <paramref name="what"/>
    /// (e.g. "die Wunschbox") when it is missing, malformed or not https.
    /// </summary>
    public static Uri RequireHttps(string url, string what)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ApiException(ApiErrorKind.Configuration, $"Für {what} ist keine Adresse eingerichtet.");
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            throw new ApiException(ApiErrorKind.Configuration, $"Die Adresse für {what} ist ungültig.");
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new ApiException(ApiErrorKind.Configuration, $"Die Adresse für {what} muss mit https:// beginnen.");
        return uri;
    }

    public static bool IsSecure(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
