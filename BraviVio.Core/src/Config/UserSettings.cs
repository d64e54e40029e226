/*
 * The user's settings in five groups (general, audio, design, notifications, windows), saved as
 * JSON by SettingsStore. New settings start from the defaults given here.
 */
namespace BraviVio.Core.Config;

public sealed class UserSettings
{
    public GeneralSettings General { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public DesignSettings Design { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public WindowSettings Windows { get; set; } = new();
}

public sealed class GeneralSettings
{
    public bool StartWithWindows { get; set; }
    public bool AutoPlayOnStart { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    public bool OnlineCoverLookup { get; set; } = true;
    /// <summary>Set after the first start; SettingsStore.IsFirstRun reads it.</summary>
    public bool FirstRunCompleted { get; set; }
    /// <summary>An update version the automatic check no longer offers.</summary>
    public string? SkippedUpdateVersion { get; set; }
}

public sealed class AudioSettings
{
    /// <summary>0–100, the last used volume.</summary>
    public int Volume { get; set; } = 70;
    public bool IsMuted { get; set; }
    public StartVolumeMode StartVolumeMode { get; set; } = StartVolumeMode.LastUsed;
    public int FixedStartVolume { get; set; } = 50;
    public int BufferSeconds { get; set; } = 3;
    public bool AdaptiveBuffer { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;
    /// <summary>Null follows the Windows default device.</summary>
    public string? DeviceId { get; set; }
    /// <summary>Kept so that a disconnected saved device can still be named.</summary>
    public string? DeviceName { get; set; }
    public bool EqualizerEnabled { get; set; }
    public string EqualizerPreset { get; set; } = "Neutral";
    /// <summary>One gain in dB per equalizer band.</summary>
    public float[] EqualizerGains { get; set; } = new float[10];
}

public sealed class DesignSettings
{
    public ThemeKind Theme { get; set; } = ThemeKind.Mystic;
    public bool Animations { get; set; } = true;
    public bool BackgroundEffects { get; set; } = true;
}

public sealed class NotificationSettings
{
    public bool TrackChange { get; set; } = true;
    public bool ShowChange { get; set; } = true;
    public bool NewEvents { get; set; } = true;
    public bool ConnectionLoss { get; set; } = true;
    public bool Updates { get; set; } = true;
}

public sealed class WindowSettings
{
    public bool MainMaximized { get; set; }
    public bool MiniPlayerOpen { get; set; }
    /// <summary>The main window's position; null until it was saved once.</summary>
    public double? MainLeft { get; set; }
    public double? MainTop { get; set; }
    public double MainWidth { get; set; } = 1200;
    public double MainHeight { get; set; } = 780;
}
