/*
 * Tests of the schedule's fallback chain (API, homepage, cached copy, none) through a fake network,
 * and of the play history kept in its file under AppPaths.
 */
using System.Net;
using BraviVio.Core.Config;
using BraviVio.Core.Metadata;
using BraviVio.Core.Models;
using BraviVio.Core.Services;
using BraviVio.Core.Util;

namespace BraviVio.Core.Tests;

public class ScheduleHistoryTests
{
    /// <summary>
    /// The entries are listed out of time order; the first has a misread moderator name and an http
    /// moderator image, and the second has no moderator.
    /// </summary>
    private const string ScheduleJson = """
        { "entries": [
          { "title": "Abendshow", "moderator": "JÃ¼rgen", "start": "2030-05-01T20:00:00+02:00", "end": "2030-05-01T22:00:00+02:00",
            "moderatorImageUrl": "http://example.org/j.png", "showImageUrl": "https://example.org/s.png", "isAutoDj": false },
          { "title": "Nachtprogramm", "start": "2030-05-01T18:00:00+02:00", "end": "2030-05-01T20:00:00+02:00", "isAutoDj": true }
        ] }
        """;

    [Fact]
    public async Task Schedule_FallsBackFromApiToHomepageToCacheToNone()
    {
        // Removes the cache so the first load cannot be served from an earlier run.
        File.Delete(AppPaths.ScheduleCacheFile);
        var config = new AppConfig
        {
            ScheduleApiUrl = "https://api.example.org/schedule",
            ScheduleHtmlUrl = "https://www.example.org/schedule.json",
            ApiClientKey = "key-1",
        };
        // The handler's closure reads these variables on each request, so reassigning them later
        // changes what the next LoadAsync sees without a new service.
        HttpResponseMessage api = FakeHandler.Json(ScheduleJson), homepage = FakeHandler.Json("{}");
        // Routes by host: api.* gets the API response and every other host gets the homepage
        // response.
        var handler = new FakeHandler(r => r.RequestUri!.Host.StartsWith("api") ? api : homepage);
        var service = new ScheduleService(config, handler.Client());

        var fromApi = await service.LoadAsync();
        Assert.Equal(DataSourceKind.Api, fromApi.Source);
        // The client key travels in the X-RME-Client header.
        Assert.Equal("key-1", handler.Requests[0].Headers.GetValues("X-RME-Client").Single());
        // Entries come back sorted by start time.
        Assert.Equal(["Nachtprogramm", "Abendshow"], fromApi.Entries.Select(e => e.Title));
        var show = fromApi.Entries[1];
        // The moderator name is repaired, and the end time keeps its +02:00 offset.
        Assert.Equal(("Jürgen", new DateTimeOffset(2030, 5, 1, 22, 0, 0, TimeSpan.FromHours(2))), (show.Moderator, show.End));
        // The http image address is dropped to null while the https one is kept.
        Assert.Null(show.ModeratorImageUrl);
        Assert.Equal("https://example.org/s.png", show.ShowImageUrl);
        Assert.True(fromApi.Entries[0].IsAutoDj);

        // The API answers with something that is not the schedule, the homepage has it.
        api = FakeHandler.Json("<html>");
        homepage = FakeHandler.Json(ScheduleJson);
        var fromHomepage = await service.LoadAsync();
        Assert.Equal(DataSourceKind.Website, fromHomepage.Source);
        Assert.Equal(2, fromHomepage.Entries.Count);

        // Both sources fail by status, so the copy saved by the last good load is returned with
        // that load's FetchedAt, not the current time.
        api = FakeHandler.Json("{}", HttpStatusCode.NotFound);
        homepage = FakeHandler.Json("{}", HttpStatusCode.InternalServerError);
        var fromCache = await service.LoadAsync();
        Assert.Equal(DataSourceKind.Cache, fromCache.Source);
        Assert.Equal(fromHomepage.FetchedAt, fromCache.FetchedAt);
        Assert.Equal("Abendshow", fromCache.Entries[1].Title);

        File.Delete(AppPaths.ScheduleCacheFile);
        // With no cache and a network that throws, LoadAsync returns source None and no entries
        // instead of throwing.
        var none = await new ScheduleService(config, new FakeHandler(_ => throw new HttpRequestException("offline")).Client()).LoadAsync();
        Assert.Equal(DataSourceKind.None, none.Source);
        Assert.Empty(none.Entries);
    }

    /// <summary>
    /// Each call builds a new service that reads the history file again, which is how the tests
    /// prove what was stored.
    /// </summary>
    private static HistoryService NewHistory() => new(new AppConfig());

    [Fact]
    public void History_AddsSkipsRepeatsUpdatesDetailsAndReloads()
    {
        File.Delete(AppPaths.HistoryFile);
        var history = NewHistory();
        var changes = 0;
        history.Changed += (_, _) => changes++;

        // Five adds raise only two changes: the second track differs only in case and dash style
        // and counts as a repeat, and the time stamp and the empty title are skipped.
        history.Add(TrackTitleParser.Parse("Artist A - Song A"));
        history.Add(TrackTitleParser.Parse("ARTIST A – song a"));
        history.Add(TrackTitleParser.Parse("12:00"));
        history.Add(TrackTitleParser.Parse(""));
        history.Add(TrackTitleParser.Parse("Artist B - Song B"));
        Assert.Equal(2, changes);
        // Entries are newest first, and DisplayText joins artist and title with an en dash.
        Assert.Equal(["Artist B – Song B", "Artist A – Song A"], history.Entries.Select(e => e.DisplayText));

        // UpdateDetails finds the entry for the same track, fills Album and CoverPath and raises
        // Changed.
        history.UpdateDetails(TrackTitleParser.Parse("Artist A - Song A") with { Album = "Album A", CoverPath = "/covers/a.jpg" });
        Assert.Equal(3, changes);

        var entries = NewHistory().Entries;
        Assert.Equal(["Song B", "Song A"], entries.Select(e => e.Title));
        Assert.Equal(("Album A", "/covers/a.jpg"), (entries[1].Album, entries[1].CoverPath));
    }

    [Fact]
    public void History_MergesServerPlaysInTimeOrderAndClears()
    {
        File.Delete(AppPaths.HistoryFile);
        var history = NewHistory();
        var now = DateTimeOffset.Now;
        // The local play is stamped with the current time.
        history.Add(TrackTitleParser.Parse("Artist A - Song A") with { StartedAt = now });

        // The server play two minutes before the local one is taken as that same play and not
        // added again, while the play an hour earlier stays a separate entry; the result is
        // ordered newest first.
        history.MergeServerHistory(
        [
            (now.AddMinutes(-2), TrackTitleParser.Parse("Artist A - Song A")),   // the same play
            (now.AddMinutes(-6), TrackTitleParser.Parse("Artist C - Song C")),
            (now.AddMinutes(-60), TrackTitleParser.Parse("Artist A - Song A")),  // an earlier play
        ]);
        Assert.Equal(["Song A", "Song C", "Song A"], history.Entries.Select(e => e.Title));
        // A merged entry keeps the server's play time.
        Assert.Equal(now.AddMinutes(-60), history.Entries[2].PlayedAt);

        // Attached after the merge, so only Clear can set the flag.
        var changed = false;
        history.Changed += (_, _) => changed = true;
        history.Clear();
        Assert.True(changed);
        Assert.Empty(history.Entries);
        // Clear also empties the stored file, as a fresh service shows.
        Assert.Empty(NewHistory().Entries);
    }
}
