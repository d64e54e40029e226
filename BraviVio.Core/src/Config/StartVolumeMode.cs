/*
 * Chooses whether playback starts at the last used volume or a fixed one.
 */
namespace BraviVio.Core.Config {
    public enum StartVolumeMode{
        LastUsed,
        Fixed
    }
}
