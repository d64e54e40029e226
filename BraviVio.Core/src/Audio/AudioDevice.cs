/*
 * An output device as the device list shows it, and the exception an output factory throws when
 * there is no device to play on (RadioEngine then waits for one instead of reporting a failure).
 */
namespace BraviVio.Core.Audio;

/// <summary>Ein Audioausgabegerät: Kennung, Anzeigename und ob es das Standardgerät ist.</summary>
public sealed record AudioDevice(string Id, string Name, bool IsDefault);

/// <summary>Kein Audioausgabegerät vorhanden oder der Audiodienst ist nicht erreichbar.</summary>
public sealed class NoAudioDeviceException : Exception
{
    public NoAudioDeviceException(string message) : base(message) { }
    public NoAudioDeviceException(string message, Exception inner) : base(message, inner) { }
}
