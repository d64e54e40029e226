/*
 * Writes timestamped log lines with their level to one file per day in the log directory and
 * deletes files older than two weeks. Lines logged before Initialize are kept in memory and
 * written once the directory is known. All methods are thread-safe and never throw.
 */
using System.Text;

namespace BraviVio.Core.Logging;

public static class Log
{
    private const int KeepDays = 14;
    private static readonly object Gate = new();
    private static readonly List<string> Pending = new();
    private static string? _directory;
    private static StreamWriter? _writer;
    private static DateOnly _writerDay;

    public static void Initialize(string logDirectory)
    {
        lock (Gate)
        {
            _directory = logDirectory;
            try
            {
                Directory.CreateDirectory(logDirectory);
                foreach (var f in new DirectoryInfo(logDirectory).GetFiles("BraviVio-*.log"))
                    if (f.LastWriteTime < DateTime.Now.AddDays(-KeepDays)) f.Delete();
            }
            catch { /* logging must never break the program */ }
            foreach (var line in Pending) Write(line);
            Pending.Clear();
        }
    }

    public static void Debug(string message) => Add(LogLevel.Debug, message, null);
    public static void Info(string message) => Add(LogLevel.Info, message, null);
    public static void Warn(string message, Exception? ex = null) => Add(LogLevel.Warning, message, ex);
    public static void Error(string message, Exception? ex = null) => Add(LogLevel.Error, message, ex);

    public static void Flush()
    {
        lock (Gate)
        {
            try { _writer?.Flush(); } catch { }
        }
    }

    private static void Add(LogLevel level, string message, Exception? ex)
    {
        var sb = new StringBuilder();
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(message);
        if (ex != null) sb.AppendLine().Append(ex);
        lock (Gate)
        {
            if (_directory is null) Pending.Add(sb.ToString());
            else Write(sb.ToString());
        }
    }

    /// <summary>Called under the lock; opens the day's file when the date has changed.</summary>
    private static void Write(string line)
    {
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            if (_writer is null || _writerDay != today)
            {
                _writer?.Dispose();
                var file = Path.Combine(_directory!, $"BraviVio-{today:yyyy-MM-dd}.log");
                _writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8)
                {
                    AutoFlush = true
                };
                _writerDay = today;
            }
            _writer.WriteLine(line);
        }
        catch { /* logging must never break the program */ }
    }
}
