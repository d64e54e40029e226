/*
 * Tests of the audio pipeline: RadioEngine built as AppHost builds it, but with the stand-in sound
 * device and AAC codec and an HttpMessageHandler that serves the stream (a short MP3 tone with ICY
 * metadata, or ADTS frames); then the rules of the MP3 decoder, PlaybackProvider, PcmRingBuffer
 * and Equalizer that playback rests on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using BraviVio.Core.Audio;
using BraviVio.Stubs;

namespace BraviVio.Core.Tests;

public class AudioTests
{
    private static readonly byte[] Tone = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TestData", "tone.mp3"));

    private sealed class StreamHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct) => respond(request);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(respond(request));
    }

    /// <summary>Like a live server: after the data it sends nothing more until the connection is closed.</summary>
    private sealed class LiveBody(byte[] data) : MemoryStream(data)
    {
        private readonly ManualResetEventSlim _closed = new();

        // MemoryStream hands reads into a Span to this overload in derived classes.
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = base.Read(buffer, offset, count);
            if (n == 0) _closed.Wait(10_000);
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            _closed.Set();
            base.Dispose(disposing);
        }
    }

    /// <summary>Audio with a StreamTitle block after every metaInt bytes, as an ICY server sends it.</summary>
    private static HttpResponseMessage IcyResponse(byte[] audio, string contentType, int metaInt, string title)
    {
        var body = new MemoryStream();
        var meta = Encoding.UTF8.GetBytes($"StreamTitle='{title}';");
        int blocks = (meta.Length + 15) / 16;
        int step = metaInt > 0 ? metaInt : audio.Length;
        for (int pos = 0; pos < audio.Length; pos += step)
        {
            body.Write(audio, pos, Math.Min(step, audio.Length - pos));
            if (metaInt == 0 || pos + metaInt > audio.Length) break;
            body.WriteByte((byte)blocks);
            body.Write(meta);
            body.Write(new byte[blocks * 16 - meta.Length]);
        }
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new LiveBody(body.ToArray())) };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        response.Headers.Add("icy-metaint", metaInt.ToString());
        response.Headers.Add("icy-name", "Testradio");
        return response;
    }

    /// <summary>The engine as AppHost builds it, with a 1 s prebuffer; records its states and signals Playing.</summary>
    private static RadioEngine NewEngine(StubAudioOutputFactory device, Func<HttpRequestMessage, HttpResponseMessage> respond,
        out List<PlayerState> states, out ManualResetEventSlim playing)
    {
        var engine = new RadioEngine(device, () => new StubAacDecoder(), new StreamHandler(respond));
        engine.SetBuffer(1);
        engine.SetVolume(100, false);
        var recorded = states = new List<PlayerState>();
        var signal = playing = new ManualResetEventSlim();
        engine.StateChanged += s =>
        {
            lock (recorded) recorded.Add(s);
            if (s == PlayerState.Playing) signal.Set();
        };
        return engine;
    }

    [Fact]
    public async Task Engine_PlaysMp3StreamWithTitleAndFormat_ThenStops()
    {
        var device = new StubAudioOutputFactory();
        using var engine = NewEngine(device, _ => IcyResponse(Tone, "audio/mpeg", 2000, "Künstler - Titel"), out var states, out var playing);
        var titled = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.MetadataReceived += t => titled.TrySetResult(t);
        var infos = new List<StreamInfo>();
        engine.StreamInfoChanged += i => { lock (infos) infos.Add(i); };

        engine.Play(new[] { "http://radio.test/stream" });

        Assert.True(playing.Wait(5000));
        Assert.Equal("Künstler - Titel", await titled.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The 22050 Hz mono tone reaches the 48 kHz stereo device through resampler and ChannelAdapter.
        Assert.True(device.LastOutput!.WaitUntilPlayed(p => p.Any(v => Math.Abs(v) > 0.2f), 5000));
        var info = infos.Last(i => i.SampleRate > 0);
        Assert.Equal(("MP3", 22050, 1, 32), (info.Codec, info.SampleRate, info.Channels, info.BitrateKbps));
        Assert.Equal("Testradio", info.StationName);

        await engine.StopAsync();
        Assert.Equal(PlayerState.Stopped, engine.State);
        lock (states)
        {
            Assert.Equal(new[] { PlayerState.Connecting, PlayerState.Buffering, PlayerState.Playing }, states.Take(3));
            Assert.Equal(new[] { PlayerState.Stopping, PlayerState.Stopped }, states.TakeLast(2));
        }
    }

    [Fact]
    public void Engine_PlaysAdtsStreamThroughFrameDecoder()
    {
        // Three bytes of junk before the first sync word, then 1.9 s of 44.1 kHz stereo frames.
        var body = new MemoryStream();
        body.Write(new byte[] { 1, 2, 3 });
        for (int i = 0; i < 80; i++)
        {
            var frame = new byte[200];
            frame[0] = 0xFF;
            frame[1] = 0xF1;                        // MPEG-4, no CRC
            frame[2] = (1 << 6) | (4 << 2);         // AAC LC, 44100 Hz
            frame[3] = (2 << 6) | (200 >> 11);      // two channels
            frame[4] = 200 >> 3 & 0xFF;
            frame[5] = (200 & 7) << 5 | 0x1F;
            frame[6] = 0xFC;
            body.Write(frame);
        }
        var device = new StubAudioOutputFactory();
        using var engine = NewEngine(device, _ => IcyResponse(body.ToArray(), "audio/aacp", 0, ""), out _, out var playing);

        engine.Play(new[] { "http://radio.test/aac" });

        Assert.True(playing.Wait(5000));
        Assert.Equal(("AAC", 44100, 2), (engine.StreamInfo!.Codec, engine.StreamInfo.SampleRate, engine.StreamInfo.Channels));
    }

    [Theory]
    [InlineData(false, false, 3, "Serverantwort 503")]     // an error status: three tries, then the next address
    [InlineData(true, false, 1, "ungültige Audiodaten")]   // no MP3 in the answer: the next address at once
    [InlineData(true, true, 1, "ungültige Audiodaten")]    // the same after three failures on an earlier address
    public void Engine_RetriesThenMovesToTheFallbackAddress(bool invalidAudio, bool afterFailedAddress, int expectedTries, string expectedMessage)
    {
        int firstCount = 0;
        using var engine = NewEngine(new StubAudioOutputFactory(), r =>
        {
            if (r.RequestUri!.Host == "b.test") return IcyResponse(Tone, "audio/mpeg", 0, "");
            if (r.RequestUri!.Host == "z.test") return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            Interlocked.Increment(ref firstCount);
            return invalidAudio
                ? IcyResponse(Encoding.UTF8.GetBytes(new string('x', 100_000)), "audio/mpeg", 0, "")
                : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }, out _, out var playing);
        var messages = new List<string?>();
        engine.StatusMessage += (m, _) => { lock (messages) messages.Add(m); };

        engine.Play(afterFailedAddress
            ? new[] { "http://z.test/live", "http://a.test/live", "http://b.test/live" }
            : new[] { "http://a.test/live", "http://b.test/live" });

        // A network change cuts the waits between attempts short.
        var deadline = Environment.TickCount64 + 10_000;
        while (!playing.Wait(50) && Environment.TickCount64 < deadline) engine.NotifyNetworkAvailable();
        Assert.True(playing.IsSet);
        Assert.Equal(expectedTries, firstCount);
        Assert.Equal("http://b.test/live", engine.StreamInfo!.StreamUrl);
        lock (messages) Assert.Contains(messages, m => m?.Contains(expectedMessage) == true);
    }

    [Fact]
    public void Mp3Decoder_FindsFramesMidStream_AndRejectsGarbage()
    {
        var decoder = new Mp3StreamDecoder();
        var output = new float[decoder.MaxFrameSamples];
        var stream = new MemoryStream(Tone, 1001, Tone.Length - 1001);
        int frames = 0;
        while (decoder.DecodeNext(stream, output) > 0) frames++;
        Assert.InRange(frames, 50, 80);                 // about 2 s of 576-sample frames
        Assert.Equal(new AudioFormatInfo("MP3", 22050, 1, 32), decoder.Format);
        Assert.Equal(0, decoder.DecodeNext(stream, output));

        var html = new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 100_000)));
        Assert.Throws<InvalidDataException>(() => new Mp3StreamDecoder().DecodeNext(html, output));
    }

    [Fact]
    public void Playback_PrebuffersUnderrunsAndFadesOut()
    {
        var ring = new PcmRingBuffer(1000);
        // 100 Hz mono: the 0.5 s prebuffer is 50 samples, the 0.25 s fade 25.
        var playback = new PlaybackProvider(ring, 100, 1, new Equalizer(), new LevelMeter(), 0.5);
        playback.SetVolume(100, false);
        playback.SnapVolume();
        int started = 0, underruns = 0, faded = 0;
        playback.PlaybackStarted += () => started++;
        playback.Underrun += () => underruns++;
        playback.FadeOutCompleted += () => faded++;
        var buffer = new float[10];

        ring.Write(Enumerable.Repeat(0.5f, 40).ToArray());
        Assert.Equal(10, playback.Read(buffer, 0, 10));
        Assert.All(buffer, v => Assert.Equal(0f, v));
        Assert.True(playback.IsPrebuffering);

        ring.Write(Enumerable.Repeat(0.5f, 20).ToArray());
        for (int i = 0; i < 6; i++)
        {
            playback.Read(buffer, 0, 10);
            Assert.All(buffer, v => Assert.Equal(0.5f, v));
        }
        Assert.Equal((1, 0), (started, underruns));

        playback.Read(buffer, 0, 10);                   // the ring is empty: silence, prebuffer again
        Assert.All(buffer, v => Assert.Equal(0f, v));
        Assert.Equal(1, underruns);
        Assert.True(playback.IsPrebuffering);

        ring.Write(Enumerable.Repeat(0.5f, 100).ToArray());
        playback.Read(buffer, 0, 10);
        Assert.Equal(2, started);
        playback.RequestStop();
        var played = new List<float>();
        for (int i = 0; i < 4; i++)
        {
            playback.Read(buffer, 0, 10);
            played.AddRange(buffer);
        }
        Assert.Equal(1, faded);
        Assert.True(played[0] < 0.5f && played[20] < played[10] && played[10] < played[0]);
        Assert.All(played.Skip(30), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void Playback_AppliesVolumeAndMute_AndFeedsTheMeter()
    {
        var ring = new PcmRingBuffer(1000);
        var meter = new LevelMeter();
        // 100 Hz stereo without prebuffer: the 50 ms volume ramp takes 5 frames.
        var playback = new PlaybackProvider(ring, 100, 2, new Equalizer(), meter, 0);
        playback.SetVolume(50, false);
        playback.SnapVolume();
        ring.Write(Enumerable.Range(0, 400).Select(i => i % 2 == 0 ? 0.8f : -0.4f).ToArray());
        var buffer = new float[20];

        playback.Read(buffer, 0, 20);
        Assert.Equal((0.4f, -0.2f), (buffer[0], buffer[1]));
        var levels = meter.Take();
        Assert.Equal((0.4f, 0.2f, 0.4f, 0.2f), (levels.RmsLeft, levels.RmsRight, levels.PeakLeft, levels.PeakRight));
        Assert.Equal(default, meter.Take());
        Assert.Equal(-6f, LevelMeter.Levels.ToDb(0.5f), 0.1f);

        playback.SetVolume(50, true);
        playback.Read(buffer, 0, 20);
        Assert.True(buffer[0] < 0.4f && buffer[0] > 0f);
        Assert.All(buffer.Skip(10), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void RingBuffer_WrapsAroundAndWaitsForSpace()
    {
        var ring = new PcmRingBuffer(8);
        Assert.Equal(6, ring.Write(new float[] { 1, 2, 3, 4, 5, 6 }));
        var out4 = new float[4];
        Assert.Equal(4, ring.Read(out4));
        Assert.Equal(6, ring.Write(new float[] { 7, 8, 9, 10, 11, 12, 13 }));   // 13 does not fit
        Assert.False(ring.WaitForSpace(1, 10, CancellationToken.None));

        var all = new float[10];
        Assert.Equal(8, ring.Read(all));
        Assert.Equal(new float[] { 5, 6, 7, 8, 9, 10, 11, 12, 0, 0 }, all);
        Assert.True(ring.WaitForSpace(8, 10, CancellationToken.None));
        Assert.Equal(0, ring.Count);
    }

    [Fact]
    public void Equalizer_NeutralLeavesSignal_BassBoostRaisesBass()
    {
        static float[] Sine(double hz) =>
            Enumerable.Range(0, 44100).SelectMany(i => Enumerable.Repeat((float)(0.3 * Math.Sin(2 * Math.PI * hz * i / 44100)), 2)).ToArray();
        static double Rms(float[] s) => Math.Sqrt(s.Skip(s.Length / 2).Average(v => (double)v * v));

        var eq = new Equalizer { Enabled = true };
        eq.SetGains(Equalizer.Presets["Neutral"]);
        var music = Sine(440).Zip(Sine(5000), (a, b) => a + b).ToArray();
        var filtered = (float[])music.Clone();
        eq.Process(filtered, 44100, 2);
        Assert.Equal(music, filtered, (a, b) => Math.Abs(a - b) < 1e-4f);

        eq.SetGains(Equalizer.Presets["Bass-Boost"]);
        var bass = Sine(62);
        var boosted = (float[])bass.Clone();
        eq.Process(boosted, 44100, 2);
        Assert.True(Rms(boosted) > 1.5 * Rms(bass));
    }
}
