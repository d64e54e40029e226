/*
 * Lists the player's states, from stopped through connecting and buffering to playing.
 */
namespace BraviVio.Core.Audio {
    public enum PlayerState {
        Stopped,
        Connecting,
        Buffering,
        Playing,
        Reconnecting,
        Stopping,
        Error
    }
}
