/*
 * Tests of the foundation the services rest on: how request failures are classified, the https
 * address checks, the install config with the user's overrides, the settings file with its corrupt
 * backup, and the repair of misread UTF-8 text.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Util;

namespace BraviVio.Core.Tests;

public class FoundationTests
{
    [Fact]
    public void ApiException_From_ClassifiesFailures()
    {
        // Local helper that classifies an exception under the fixed context "Wunschbox" and keeps
        // only the kind, so each assert below reads as one input and its expected kind.
        ApiErrorKind Kind(Exception ex) => ApiException.From(ex, "Wunschbox").Kind;

        // An ApiException passed in comes back as the very same instance, so a failure already
        // classified deeper down keeps its kind and message.
        var own = new ApiException(ApiErrorKind.Rejected, "abgelehnt");
        Assert.Same(own, ApiException.From(own, "Wunschbox"));
        // The HTTP status in the exception decides the kind: 404 maps to NotConnected, 500 to
        // Server.
        Assert.Equal(ApiErrorKind.NotConnected, Kind(new HttpRequestException("x", null, HttpStatusCode.NotFound)));
        Assert.Equal(ApiErrorKind.Server, Kind(new HttpRequestException("x", null, HttpStatusCode.InternalServerError)));
        // HttpClient reports its own timeout as a TaskCanceledException with an inner
        // TimeoutException; that shape maps to Timeout.
        Assert.Equal(ApiErrorKind.Timeout, Kind(new TaskCanceledException("x", new TimeoutException())));
        // A socket error wrapped in an HttpRequestException, here a refused connection, maps to
        // Offline.
        Assert.Equal(ApiErrorKind.Offline, Kind(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
        Assert.Equal(ApiErrorKind.InvalidData, Kind(new JsonException("x")));

        // The context string leads the message, followed by ": ".
        var msg = ApiException.From(new HttpRequestException("x", new SocketException()), "Wunschbox").Message;
        Assert.StartsWith("Wunschbox: ", msg);
        // SettingsViewModel passes no context and trims what leads the sentence.
        var bare = ApiException.From(new JsonException("x"), "").Message.TrimStart(':', ' ');
        // With an empty context the rest of the message still starts upper case once the leading
        // colon and space are stripped, so it can stand as a sentence.
        Assert.True(char.IsUpper(bare[0]), bare);
    }

    [Fact]
    public void RequireHttps_AcceptsOnlyAbsoluteHttps()
    {
        // A valid https address comes back as a Uri whose text equals the input.
        Assert.Equal("https://radio.example.org/a", Http.RequireHttps("https://radio.example.org/a", "die Wunschbox").ToString());
        // The empty string, a plain http address and text that is no URL all throw ApiException of
        // kind Configuration, and the caller's label appears in the message.
        foreach (var bad in new[] { "", "http://radio.example.org/a", "kein link" })
        {
            var ex = Assert.Throws<ApiException>(() => Http.RequireHttps(bad, "die Wunschbox"));
            Assert.Equal(ApiErrorKind.Configuration, ex.Kind);
            Assert.Contains("die Wunschbox", ex.Message);
        }
        // IsSecure is the non-throwing check: it is false for null, for relative paths and for
        // http.
        Assert.True(Http.IsSecure("https://radio.example.org/"));
        Assert.False(Http.IsSecure(null));
        Assert.False(Http.IsSecure("/bild.png"));
        Assert.False(Http.IsSecure("http://radio.example.org/"));
    }

    [Fact]
    public void AppConfig_Load_AppliesUserOverridesAndWarns()
    {
        // A folder with a random name keeps this install file apart from other runs and tests.
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.LocalData, "test-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "BraviVio.config.json"),
            """{ "stationName": "Testradio", "eventsApiUrl": "https://radio.example.org/events", "shoutcastStreamId": 2 }""");
        var user = Path.Combine(dir, "user.json");
        // The user file mixes key casing ("StreamUrl", "eventsApiUrl") and both keys are picked
        // up, so overrides are matched without regard to case.
        File.WriteAllText(user,
            """{ "StreamUrl": "https://radio.example.org/eigen", "eventsApiUrl": "http://radio.example.org/unsicher" }""");

        var warnings = new List<string>();
        // Load takes the install folder and the user file path, and reports problems through
        // warnings instead of throwing.
        var config = AppConfig.Load(dir, user, ref warnings);

        Assert.Equal("Testradio", config.StationName);
        Assert.Equal(2, config.ShoutcastStreamId);
        Assert.Equal("https://radio.example.org/eigen", config.StreamUrl);
        // The insecure override is refused and the install value stays.
        Assert.Equal("https://radio.example.org/events", config.EventsApiUrl);
        Assert.Contains(warnings, w => w.Contains("EventsApiUrl"));

        // Without the install file the defaults stay and the user is told.
        warnings.Clear();
        // A folder that does not exist means no install file; the warning names the missing file.
        AppConfig.Load(Path.Combine(dir, "fehlt"), user, ref warnings);
        Assert.Contains(warnings, w => w.Contains("BraviVio.config.json"));
    }

    [Fact]
    public void AppConfig_ShippedInstallFile_LoadsWithoutWarnings()
    {
        // Finds the real app project folder from this source file's compile-time path (up two
        // levels, then into BraviVio.App), so the shipped install file is the one tested; this
        // needs the source tree on disk.
        var appDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", "..", "BraviVio.App"));
        var warnings = new List<string>();
        var config = AppConfig.Load(appDir, Path.Combine(appDir, "keine-benutzerdatei.json"), ref warnings);
        Assert.Empty(warnings);
        Assert.True(Http.IsSecure(config.StreamUrl));
        // CoverLookupUrl is a format template whose {0} slot takes the search term.
        Assert.Contains("{0}", config.CoverLookupUrl);
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;

    [Fact]
    public void SettingsStore_RoundTripsAndBacksUpCorruptFile()
    {
        // Deletes the file at AppPaths.SettingsFile so the first store starts as a first run.
        File.Delete(AppPaths.SettingsFile);
        using (var first = new SettingsStore())
        {
            Assert.True(first.IsFirstRun);
            // The default buffer is 3 seconds.
            Assert.Equal(3, first.Current.Audio.BufferSeconds);
            first.Current.Audio.Volume = 42;
            first.Current.Design.Theme = ThemeKind.Halloween;
            first.Current.General.FirstRunCompleted = true;
            first.RequestSave();
        }   // Dispose writes the pending save.

        using (var second = new SettingsStore())
        {
            // Once the file has been written with FirstRunCompleted set, the next store reports
            // neither a first run nor corruption, and the changed values survive.
            Assert.False(second.IsFirstRun);
            Assert.False(second.WasCorrupt);
            Assert.Equal(42, second.Current.Audio.Volume);
            Assert.Equal(ThemeKind.Halloween, second.Current.Design.Theme);
        }

        // Writes a truncated JSON document.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"audio\": { \"volume\": ");
        using var broken = new SettingsStore();
        // A broken file yields defaults (volume 70), and its text is copied unchanged to a backup
        // whose path the store exposes.
        Assert.True(broken.WasCorrupt);
        Assert.Equal(70, broken.Current.Audio.Volume);
        Assert.NotNull(broken.CorruptBackupPath);
        Assert.Equal("{ \"audio\": { \"volume\": ", File.ReadAllText(broken.CorruptBackupPath!));
        File.Delete(AppPaths.SettingsFile);
    }

    [Fact]
    public void TextRepair_FixesMisreadUtf8AndKeepsCorrectText()
    {
        // Fix reverses UTF-8 text that was decoded as a single-byte code page and trims
        // surrounding spaces; text that is already right, with or without umlauts, stays as it is,
        // and null passes through.
        Assert.Equal("Müller", TextRepair.Fix("MÃ¼ller"));
        Assert.Equal("Beyoncé – Halo", TextRepair.Fix(" BeyoncÃ© â€“ Halo "));
        Assert.Equal("Ärger über Größe", TextRepair.Fix(" Ärger über Größe "));
        Assert.Equal("AC/DC", TextRepair.Fix("AC/DC"));
        Assert.Null(TextRepair.Fix(null));
    }
}
