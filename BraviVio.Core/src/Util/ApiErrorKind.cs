/*
 * Kinds of service errors, separating setup, connection, server and data problems.
 */
namespace BraviVio.Core.Util;

public enum ApiErrorKind{
    Configuration,
    NotConnected,
    Offline,
    Timeout,
    Server,
    InvalidData,
    Rejected
}
