/*
 * Tests of the services that rest on the foundation, each through its own code with a fake
 * HttpMessageHandler: events with their offline copy, the wish box with its flood guards, signed
 * updates with the download checks, the cover lookup with its disk cache, and the station server's
 * status and play list.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Models;
using BraviVio.Core.Services;
using BraviVio.Core.Util;

namespace BraviVio.Core.Tests;

public class ServiceTests
{
    /// <summary>
    /// Makes a new folder with a random name under AppPaths.LocalData, so each service's state or
    /// cache stays apart from other tests.
    /// </summary>
    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(AppPaths.LocalData, "test-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task EventService_SavesFreshListAndFallsBackToIt()
    {
        // Removes any earlier cache so the later fallback can only use the list saved by this
        // test.
        File.Delete(AppPaths.EventsCacheFile);
        var config = new AppConfig { EventsApiUrl = "https://radio.example.org/api/events" };
        var start = DateTimeOffset.Now.AddDays(2);
        // Three events: a future one with a misread title, an http banner and an https link, one
        // that already started two days ago, and one without a start; only the first is kept.
        var json = JsonSerializer.Serialize(new
        {
            events = new object[]
            {
                new { id = 7, title = "Sommerfest im BÃ¼rgerpark", start = start.ToString("O"), end = start.AddHours(3).ToString("O"),
                      banner = "http://radio.example.org/banner.png", link = "https://radio.example.org/events/7" },
                new { id = "vorbei", title = "Vorbei", start = DateTimeOffset.Now.AddDays(-2).ToString("O") },
                new { id = "ohne-start", title = "Ohne Start" },
            }
        });
        var fresh = await new EventService(config, new FakeHandler(_ => FakeHandler.Json(json)).Client()).LoadAsync();

        Assert.True(fresh.Connected);
        Assert.False(fresh.FromCache);
        var ev = Assert.Single(fresh.Events);
        // A numeric id in the JSON is read as the string "7".
        Assert.Equal("7", ev.Id);
        Assert.Equal("Sommerfest im Bürgerpark", ev.Title);
        // The http banner is dropped to null while the https link is kept.
        Assert.Null(ev.BannerUrl);
        Assert.Equal("https://radio.example.org/events/7", ev.Link);
        // A successful load writes the events cache.
        Assert.True(File.Exists(AppPaths.EventsCacheFile));

        // A 503 makes the service return the saved list, marked FromCache, with an error that
        // starts with its context label.
        var failed = await new EventService(config, new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)).Client()).LoadAsync();
        Assert.True(failed.FromCache);
        Assert.Equal("7", Assert.Single(failed.Events).Id);
        Assert.StartsWith("Veranstaltungs-API: ", failed.Error);
    }

    /// <summary>
    /// Shared config for the wish box tests, with https status and submit addresses and a client
    /// key.
    /// </summary>
    private static readonly AppConfig WishConfig = new()
    {
        WishboxStatusUrl = "https://radio.example.org/api/wishbox/status",
        WishboxSubmitUrl = "https://radio.example.org/api/wishbox/submit",
        ApiClientKey = "test-key",
    };

    [Fact]
    public async Task WishboxService_ReadsStatusAndReportsMissingEndpoint()
    {
        var body = """{ "open": true, "moderator": "Anna", "maxLength": 30 }""";
        var handler = new FakeHandler(_ => FakeHandler.Json(body));
        var status = await new WishboxService(WishConfig, handler.Client(), statePath: Path.Combine(NewFolder(), "state.json")).GetStatusAsync();
        Assert.True(status.Connected);
        Assert.True(status.Status!.IsOpen);
        Assert.Equal("Anna", status.Status.Moderator);
        // A limit below the floor is raised, so 30 becomes 50.
        Assert.Equal(50, status.Status.MaxLength);
        Assert.Equal("test-key", handler.Requests[0].Headers.GetValues("X-RME-Client").Single());

        body = """{ "open": true, "maxLength": null }""";
        var unset = await new WishboxService(WishConfig, handler.Client(), statePath: Path.Combine(NewFolder(), "state.json")).GetStatusAsync();
        Assert.True(unset.Connected);
        // A null limit becomes 500.
        Assert.Equal(500, unset.Status!.MaxLength);

        var missing = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        // A 404 reports "not connected" with a matching message rather than throwing.
        var none = await new WishboxService(WishConfig, missing.Client(), statePath: Path.Combine(NewFolder(), "state.json")).GetStatusAsync();
        Assert.False(none.Connected);
        Assert.Contains("noch nicht verbunden", none.Error);
    }

    [Fact]
    public async Task WishboxService_SendsWishesWithinTheFloodGuards()
    {
        // The clock is injected as () => now, so the test moves time by reassigning now.
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.FromHours(2));
        var statePath = Path.Combine(NewFolder(), "state.json");
        // The first reply is a refusal with status 500 and the server's own error text.
        var (reply, status) = ("""{ "ok": false, "error": "Die Box ist gerade voll." }""", HttpStatusCode.InternalServerError);
        var handler = new FakeHandler(_ => FakeHandler.Json(reply, status));
        var service = new WishboxService(WishConfig, handler.Client(), () => now, statePath);
        // The name carries padding spaces, and FillSeconds is the time taken to fill in the form;
        // 30 passes the checks.
        WishRequest Wish() => new() { Name = "  Anna ", Artist = "Queen", Title = "Bohemian Rhapsody", FillSeconds = 30 };

        // Refused locally, nothing is sent.
        Assert.NotNull(service.Validate(new WishRequest { Name = "Anna", Wish = "Queen", FillSeconds = 1 }));
        Assert.NotNull(service.Validate(new WishRequest { Name = "Anna", Greetings = "siehe www.example.org", FillSeconds = 30 }));
        Assert.NotNull(service.Validate(new WishRequest { Name = "Anna", Wish = "Queen", Website = "bot", FillSeconds = 30 }));

        // A refused send shows the server's text and does not count.
        var refused = await service.SubmitAsync(Wish());
        Assert.False(refused.Success);
        Assert.Equal("Die Box ist gerade voll.", refused.Message);

        (reply, status) = ("""{ "ok": true, "message": "Danke!" }""", HttpStatusCode.OK);
        var sent = await service.SubmitAsync(Wish());
        Assert.True(sent.Success);
        Assert.Equal("Danke!", sent.Message);
        // Bodies[1] is the accepted send: the name arrives trimmed, and the clientId is 32
        // characters long.
        using (var body = JsonDocument.Parse(handler.Bodies[1]!))
        {
            Assert.Equal("Anna", body.RootElement.GetProperty("name").GetString());
            Assert.Equal("Queen", body.RootElement.GetProperty("artist").GetString());
            Assert.Equal(32, body.RootElement.GetProperty("clientId").GetString()!.Length);
        }

        // Sixty seconds after an accepted send the next one is refused locally; the message names
        // the 60 seconds and the request count stays at 2.
        now = now.AddSeconds(60);
        var early = await service.SubmitAsync(Wish());
        Assert.Contains("60 Sekunden", early.Message);
        Assert.Equal(2, handler.Requests.Count);

        // Spaced three minutes apart, nine more sends succeed, ten accepted in all; the next one
        // that day is refused with a message pointing to tomorrow ("morgen").
        for (var i = 0; i < 9; i++)
        {
            now = now.AddMinutes(3);
            Assert.True((await service.SubmitAsync(Wish())).Success);
        }
        now = now.AddMinutes(3);
        Assert.Contains("morgen", (await service.SubmitAsync(Wish())).Message);

        // The record is kept between starts.
        var later = new WishboxService(WishConfig, handler.Client(), () => now, statePath);
        Assert.Equal("Anna", later.LastUsedName);
        Assert.NotNull(later.Validate(Wish()));
        Assert.Null(new WishboxService(WishConfig, handler.Client(), () => now.AddDays(1), statePath).Validate(Wish()));
    }

    /// <summary>
    /// Builds a manifest signed with the given RSA key: Sha256 is the hex hash of file, size may
    /// differ from the real length to test the size check, and the signature covers exactly the
    /// text of SignaturePayload, using SHA-256 with PKCS#1 v1.5 padding.
    /// </summary>
    private static UpdateInfo SignedManifest(RSA signer, string version, byte[] file, long size)
    {
        var info = new UpdateInfo
        {
            Version = version,
            DownloadUrl = $"https://radio.example.org/updates/setup-{version}.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(file)),
            Size = size,
            Changelog = { "Neu: Wunschbox" },
        };
        // The payload is computed before Signature is set.
        var payload = Encoding.UTF8.GetBytes(UpdateService.SignaturePayload(info));
        info.Signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return info;
    }

    [Fact]
    public async Task UpdateService_OffersOnlyCorrectlySignedNewerVersions()
    {
        // The publisher's public key is handed to the service as PEM; the stranger key signs the
        // forged manifest.
        using var publisher = RSA.Create(2048);
        using var stranger = RSA.Create(2048);
        var pem = publisher.ExportSubjectPublicKeyInfoPem();
        var config = new AppConfig { UpdateManifestUrl = "https://radio.example.org/updates/manifest.json" };
        var file = new byte[1000];
        string manifest = "";
        var handler = new FakeHandler(_ => FakeHandler.Json(manifest));
        // The running version is 1.2.0, and the handler reads manifest at request time.
        var service = new UpdateService(config, new Version(1, 2, 0), pem, handler.Client());

        manifest = JsonSerializer.Serialize(SignedManifest(publisher, "1.3.0", file, file.Length), JsonFile.Options);
        var offered = await service.CheckAsync();
        Assert.True(offered.Connected);
        Assert.Equal("1.3.0", offered.Available?.Version);
        Assert.Equal("Neu: Wunschbox", Assert.Single(offered.Available!.Changelog));

        // The shape is right but the key is wrong: the check still counts as connected, nothing is
        // offered, and the message mentions the signature.
        manifest = JsonSerializer.Serialize(SignedManifest(stranger, "1.3.0", file, file.Length), JsonFile.Options);
        var forged = await service.CheckAsync();
        Assert.True(forged.Connected);
        Assert.Null(forged.Available);
        Assert.Contains("Signatur", forged.Message);

        // A correctly signed manifest for 1.2 is not newer than the running 1.2.0, so nothing is
        // offered.
        manifest = JsonSerializer.Serialize(SignedManifest(publisher, "1.2", file, file.Length), JsonFile.Options);
        Assert.Null((await service.CheckAsync()).Available);

        // Without a key nothing is offered.
        manifest = JsonSerializer.Serialize(SignedManifest(publisher, "1.3.0", file, file.Length), JsonFile.Options);
        // With a null key even a valid manifest offers nothing.
        Assert.Null((await new UpdateService(config, new Version(1, 2, 0), null, handler.Client()).CheckAsync()).Available);
    }

    [Fact]
    public async Task UpdateService_DownloadKeepsOnlyAFileWithTheSignedHashAndSize()
    {
        using var publisher = RSA.Create(2048);
        // 200,000 bytes of a repeating 0 to 255 pattern.
        var file = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        var handler = new FakeHandler(_ => FakeHandler.Bytes(file));
        var service = new UpdateService(new AppConfig(), new Version(1, 0, 0), publisher.ExportSubjectPublicKeyInfoPem(), handler.Client());

        // Hash and size match, so the file is kept and its path returned.
        var path = await service.DownloadAsync(SignedManifest(publisher, "2.0.0", file, file.Length), null, CancellationToken.None);
        Assert.Equal(file, File.ReadAllBytes(path));

        // One manifest carries the hash of a different 10-byte array, the other a size one byte
        // too large; both are rejected after download.
        var wrongHash = SignedManifest(publisher, "2.0.1", new byte[10], file.Length);
        var wrongSize = SignedManifest(publisher, "2.0.2", file, file.Length + 1);
        foreach (var info in new[] { wrongHash, wrongSize })
        {
            var ex = await Assert.ThrowsAsync<ApiException>(() => service.DownloadAsync(info, null, CancellationToken.None));
            Assert.Equal(ApiErrorKind.Rejected, ex.Kind);
        }
        // Only the good download is left in UpdateDirectory, so rejected files are not kept.
        Assert.Equal(new[] { Path.GetFileName(path) }, Directory.GetFiles(AppPaths.UpdateDirectory).Select(Path.GetFileName));

        // A changed address breaks the signature, so nothing is fetched.
        var tampered = SignedManifest(publisher, "2.0.3", file, file.Length);
        // The address is changed after signing.
        tampered.DownloadUrl = "https://elsewhere.example.org/setup.exe";
        await Assert.ThrowsAsync<ApiException>(() => service.DownloadAsync(tampered, null, CancellationToken.None));
        // Three requests: the good download and the two rejected ones; the tampered manifest fails
        // before any fetch.
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task CoverService_PicksMatchAndFindsCachedPictureAgain()
    {
        // The service stores pictures in this folder, and a second service reuses it.
        var cache = NewFolder();
        var config = new AppConfig { CoverLookupUrl = "https://covers.example.org/search?term={0}" };
        // Two results by the same artist; only the second track name contains the wanted title,
        // with an added suffix.
        var search = """
            { "results": [
              { "artistName": "Queen", "trackName": "Another One Bites the Dust", "collectionName": "The Game",
                "artworkUrl100": "https://img.example.org/game/100x100bb.jpg" },
              { "artistName": "Queen", "trackName": "Bohemian Rhapsody (Remastered 2011)", "collectionName": "A Night at the Opera",
                "artworkUrl100": "https://img.example.org/opera/100x100bb.jpg" } ] }
            """;
        // The search host answers with JSON, and any other host answers with 2000 bytes standing
        // for the picture.
        var handler = new FakeHandler(r => r.RequestUri!.Host == "covers.example.org" ? FakeHandler.Json(search) : FakeHandler.Bytes(new byte[2000]));
        var track = new TrackInfo("Queen", "Bohemian Rhapsody", "Queen - Bohemian Rhapsody");

        var found = await new CoverService(config, handler.Client(), cache).EnrichAsync(track);
        Assert.Equal("A Night at the Opera", found.Album);
        // The search term is artist and title joined by a space, URL-escaped into the {0} slot.
        Assert.Contains("term=Queen%20Bohemian%20Rhapsody", handler.Requests[0].RequestUri!.AbsoluteUri);
        // The 100x100 artwork address is rewritten to 600x600 before it is fetched.
        Assert.Equal("https://img.example.org/opera/600x600bb.jpg", handler.Requests[1].RequestUri!.AbsoluteUri);
        Assert.True(File.Exists(found.CoverPath));

        var offline = new FakeHandler(_ => throw new HttpRequestException("offline"));
        // With the same cache folder and a network that throws, the picture and album are found
        // again without any request.
        var again = await new CoverService(config, offline.Client(), cache).EnrichAsync(track);
        Assert.Equal(found.CoverPath, again.CoverPath);
        Assert.Equal("A Night at the Opera", again.Album);
        Assert.Empty(offline.Requests);
    }

    [Fact]
    public async Task ShoutcastStatusClient_ReadsV1AndV2StatsAndPlayedList()
    {
        var config = new AppConfig { ShoutcastBaseUrl = "https://radio.example.org:8000/", ShoutcastStreamId = 1 };
        // The v1 shape is a flat object, with the bitrate given as a string.
        var stats = """{ "currentlisteners": 12, "bitrate": "128", "songtitle": "Queen - Bohemian Rhapsody", "streamstatus": 1 }""";
        // Entries without a playedat or with a null one are dropped from the played list.
        var played = """[ { "title": "Queen - Bohemian Rhapsody", "playedat": 1700000000 }, { "title": "ohne Zeit" }, { "title": "Abba - SOS", "playedat": null } ]""";
        // Routes by path: /stats gets the stats and every other path gets the played list.
        var handler = new FakeHandler(r => FakeHandler.Json(r.RequestUri!.AbsolutePath == "/stats" ? stats : played));
        var client = new ShoutcastStatusClient(config, handler.Client());

        var v1 = await client.GetStatusAsync();
        // Status is read from the base address plus stats?sid=<stream id>&json=1.
        Assert.Equal("https://radio.example.org:8000/stats?sid=1&json=1", handler.Requests[0].RequestUri!.AbsoluteUri);
        Assert.Equal(12, v1!.Listeners);
        Assert.Equal(128, v1.Bitrate);
        Assert.Equal("Queen - Bohemian Rhapsody", v1.SongTitle);
        Assert.True(v1.Online);

        // The v2 shape nests values under streams; listeners arrive as a string, an empty song
        // title becomes null, and streamstatus 0 means offline.
        stats = """{ "streams": [ { "currentlisteners": "7", "songtitle": "", "streamstatus": 0 } ] }""";
        var v2 = await client.GetStatusAsync();
        Assert.Equal(7, v2!.Listeners);
        Assert.Null(v2.SongTitle);
        Assert.False(v2.Online);

        var list = await client.GetPlayedAsync();
        var (at, track) = Assert.Single(list);
        // playedat is read as Unix seconds, and the title is parsed into artist and title.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), at);
        Assert.Equal("Queen", track.Artist);

        // A body that is no JSON makes GetStatusAsync return null rather than throw.
        stats = "kein json";
        Assert.Null(await client.GetStatusAsync());
    }
}
