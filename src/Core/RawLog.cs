namespace MegaMudManager.Core;

/// <summary>
/// Text read from MegaMUD, as read, to the raw/ log folder.
///
/// Written as Latin-1 so each byte stays one character, and capped at
/// <see cref="MaxBytes"/> per session.
/// </summary>
public sealed class RawLog : IDisposable
{
    const long MaxBytes = 25L * 1024 * 1024;

    readonly string _path;
    StreamWriter? _writer;
    readonly object _gate = new();
    long _written;
    bool _full;

    public static string Folder => DataFolder.PathTo("logs", "raw");

    public RawLog(string name, DateTime startedLocal)
    {
        // Invalid filename characters become '_' so a character or server name can be used as part
        // of the path.
        var clean = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        Directory.CreateDirectory(Folder);
        // The start timestamp keeps separate sessions of the same name in separate files.
        _path = Path.Combine(Folder, $"{clean}-{startedLocal:yyyyMMdd-HHmmss}.log");
    }

    /// <summary>
    /// ANSI escapes and all. Stops for good at the size limit or on the first write error.
    /// </summary>
    public void Append(string text)
    {
        // Checked outside the lock as a cheap early exit; rechecked inside since another thread
        // may have filled it.
        if (_full || string.IsNullOrEmpty(text)) return;
        try
        {
            lock (_gate)
            {
                if (_full) return;
                // Opened lazily so a session that never sends text leaves no file behind.
                _writer ??= new StreamWriter(_path, append: true, System.Text.Encoding.Latin1) { AutoFlush = true };
                _writer.Write(text);
                // Characters count as bytes because Latin-1 writes one byte per character.
                _written += text.Length;
                // The cap is checked after the write, so the file can run past MaxBytes by up to
                // one chunk plus the marker.
                if (_written >= MaxBytes)
                {
                    _writer.WriteLine();
                    _writer.WriteLine($"--- stopped at {MaxBytes / (1024 * 1024)} MB ---");
                    _full = true;
                    Log.Warn($"Raw capture for this session reached its limit: {_path}", "proxy");
                }
            }
        }
        catch (Exception e)
        {
            // A capture that dies mid-session is not worth the session dying with it.
            _full = true;
            Log.Warn($"Raw capture stopped: {e.Message}", "proxy");
        }
    }

    public void Dispose()
    {
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }
}
