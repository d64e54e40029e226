/*
 * Stand-in for the sound device (the WASAPI output and device list of BraviVio.Windows, which
 * need Windows): an IAudioOutputFactory with one device whose output pulls its sample provider in
 * real time on its own thread, 10 ms at a time, and keeps every sample it played, so a test can see
 * what reached the "speaker". It never reports device changes or failures.
 */
using System.Diagnostics;
using BraviVio.Core.Audio;
using NAudio.Wave;

namespace BraviVio.Stubs;

public sealed class StubAudioOutputFactory : IAudioOutputFactory
{
    private readonly int _sampleRate, _channels;

    public StubAudioOutputFactory(int sampleRate = 48000, int channels = 2)
    {
        _sampleRate = sampleRate;
        _channels = channels;
    }

    /// <summary>The output opened last.</summary>
    public StubAudioOutput? LastOutput { get; private set; }

    public IReadOnlyList<AudioDevice> GetDevices() => new[] { new AudioDevice("stub", "Ersatzgerät", true) };

    public IAudioOutput Create(string? deviceId) => LastOutput = new StubAudioOutput(_sampleRate, _channels);

    public event Action DevicesChanged { add { } remove { } }
    public event Action DefaultDeviceChanged { add { } remove { } }
}

public sealed class StubAudioOutput : IAudioOutput
{
    private readonly List<float> _played = new();
    private ISampleProvider? _provider;
    private Thread? _thread;
    private volatile bool _stop;

    public StubAudioOutput(int sampleRate, int channels)
    {
        DeviceSampleRate = sampleRate;
        DeviceChannels = channels;
    }

    public int DeviceSampleRate { get; }
    public int DeviceChannels { get; }
    public string DeviceName => "Ersatzgerät";

    public event Action<Exception>? Failed { add { } remove { } }

    public void Init(ISampleProvider provider) => _provider = provider;

    public void Play()
    {
        var provider = _provider ?? throw new InvalidOperationException("Init fehlt.");
        _stop = false;
        _thread = new Thread(() =>
        {
            var block = new float[DeviceSampleRate / 100 * DeviceChannels];
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!_stop)
            {
                // Pulls every block that is due by the clock, then waits for the next.
                while (!_stop && (frames + block.Length / DeviceChannels) * 1000 <= clock.ElapsedMilliseconds * DeviceSampleRate)
                {
                    int n = provider.Read(block, 0, block.Length);
                    lock (_played)
                    {
                        _played.AddRange(block.AsSpan(0, n));
                        Monitor.PulseAll(_played);
                    }
                    frames += block.Length / DeviceChannels;
                }
                Thread.Sleep(2);
            }
        }) { IsBackground = true, Name = "Stub-Audio" };
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
    }

    public void Dispose() => Stop();

    /// <summary>Everything played so far, interleaved.</summary>
    public float[] Played
    {
        get { lock (_played) return _played.ToArray(); }
    }

    /// <summary>Waits until what was played so far meets the condition; false after the timeout.</summary>
    public bool WaitUntilPlayed(Func<IReadOnlyList<float>, bool> condition, int timeoutMs)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        lock (_played)
        {
            while (!condition(_played))
            {
                long left = deadline - Environment.TickCount64;
                if (left <= 0 || !Monitor.Wait(_played, (int)left)) return condition(_played);
            }
            return true;
        }
    }
}
