/*
 * Severity levels for log messages, with values rising from Debug to Error.
 */
namespace BraviVio.Core.Logging;

public enum LogLevel {
    Debug,
    Info,
    Warning,
    Error,
}
