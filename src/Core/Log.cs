using System.Diagnostics;
using System.IO;

namespace MegaMudManager.Core;

/// <summary>
/// The manager's own diagnostic log.
/// </summary>
/// <remarks>
/// Debugging has meant re-reading source and inferring from behaviour; there was no
/// record of what the manager did while it was doing anything. One file in the data
/// folder is where to look. It survives being restarted, because a problem that
/// reproduces on the next start is still evidence.
/// </remarks>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>The log's path.</summary>
    public static string Path => DataFolder.PathTo("logs", "manager.log");
    /// <summary>
    /// The log is rolled at 5 MiB, leaving at most four older files beside it, about 25 MiB in all.
    /// </summary>
    const long MaxBytes = 5 * 1024 * 1024;
    const int Backups = 4;

    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    public static void Debug(string message, string? scope = null) =>
        Write(LogLevel.Debug, message, scope);

    public static void Info(string message, string? scope = null) =>
        Write(LogLevel.Info, message, scope);

    public static void Warn(string message, string? scope = null) =>
        Write(LogLevel.Warn, message, scope);

    public static void Error(string message, Exception? ex = null, string? scope = null) =>
        Write(LogLevel.Error, ex is null ? message : $"{message}: {ex}", scope);

    public static void Write(LogLevel level, string message, string? scope = null)
    {
        // Filtered before formatting, so a disabled level costs no string building.
        if (level < MinimumLevel) return;

        // Local time, not UTC, so the log reads against the user's clock.
        var line = new System.Text.StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(' ')
            .Append(level.ToString().ToUpperInvariant().PadRight(5))
            .Append(' ')
            .Append(scope is null ? "" : $"[{scope}] ")
            .Append(message)
            .ToString();

        // Sent to the trace listeners before the file is tried, so a line that cannot reach the file
        // still goes somewhere.
        Trace.WriteLine(line);

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                // Rolled inside the lock, so two threads cannot both rename the file while another
                // line is being appended.
                Roll();
                File.AppendAllLines(Path, [line]);
            }
        }
        catch
        {
            // Losing a log line must never take the manager down with it.
        }
    }

    // Ages the file rather than deleting it, so the moment something went wrong is still
    // reachable after more of it has happened.
    static void Roll()
    {
        var info = new FileInfo(Path);
        // Checked before each write, so a file may go just past the limit by one line before it is
        // aged.
        if (!info.Exists || info.Length < MaxBytes) return;

        try
        {
            var oldest = $"{Path}.{Backups}";
            // The oldest backup is dropped first to make room; each remaining one then moves up by
            // one, highest number first, so nothing is overwritten before it has been moved.
            if (File.Exists(oldest)) File.Delete(oldest);

            for (var i = Backups - 1; i >= 1; i--)
            {
                var from = $"{Path}.{i}";
                if (File.Exists(from)) File.Move(from, $"{Path}.{i + 1}", overwrite: true);
            }

            // The next write starts a fresh file, because the current one has just been renamed to
            // the first backup.
            File.Move(Path, Path + ".1", overwrite: true);
        }
        catch
        {
            // Rolling is best-effort.
        }
    }
}
