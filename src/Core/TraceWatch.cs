namespace MegaMudManager.Core
{
    /// <summary>
    /// Follows MegaMUD's own trace log.
    ///
    /// The log is appended to, so it is followed by remembering how far each
    /// file has been read, and only the lines written since the last look are
    /// handed back.
    /// </summary>
    public sealed class TraceWatch
    {
        private readonly Dictionary<string, long> _readTo =
            new(StringComparer.OrdinalIgnoreCase);

        private const int MostAtOnce = 256 * 1024; // never more in one look, for a responsive UI

        /// <summary>
        /// How many MegaMUD logs are being followed.
        /// </summary>
        public int Following => _readTo.Count;

        /// <summary>
        /// Lines MegaMUD has written since the last look, or none.
        /// </summary>
        public IReadOnlyList<TraceEvent> NewSince(string? tracePath)
        {
            if (string.IsNullOrWhiteSpace(tracePath)) return Array.Empty<TraceEvent>();

            try
            {
                var info = new FileInfo(tracePath);
                if (!info.Exists) return Array.Empty<TraceEvent>();

                // The first call for a path only records the file's end, so it never returns
                // lines. Events start with the second look.
                if (!_readTo.TryGetValue(tracePath, out var position))
                {
                    // First look: start at the end. The log holds hours of other
                    // characters and other days, and only MegaMUD's words from
                    // now on are wanted.
                    _readTo[tracePath] = info.Length;
                    Log.Info("Following MegaMUD's own log: " + tracePath, "trace");
                    return Array.Empty<TraceEvent>();
                }

                // A shorter file resets the position to the new end. Lines already in a
                // replacement file are skipped, not read.
                if (info.Length < position)
                {
                    // Truncated or replaced - start again from what is now there.
                    _readTo[tracePath] = info.Length;
                    return Array.Empty<TraceEvent>();
                }

                // An unchanged length means there is nothing new to read.
                if (info.Length == position) return Array.Empty<TraceEvent>();

                // A whole evening logged between two polls is capped rather than
                // read in full.
                long start = Math.Max(position, info.Length - MostAtOnce);

                // MegaMUD writes its logs Latin-1; the share mode lets the read sit
                // beside a program still writing or replacing the file.
                using var stream = new FileStream(tracePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // When the cap applies, start can land in the middle of a line, so the first line
                // read may be partial. MegaMudTrace.Read sees it as it is.
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, System.Text.Encoding.Latin1);

                var events = new List<TraceEvent>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parsed = MegaMudTrace.Read(line);
                    if (parsed != null) events.Add(parsed);
                }

                // Saving the stream's end lets the next look resume there. A final line still
                // being written is read now, and the rest of it will come back as a separate line.
                _readTo[tracePath] = stream.Position;
                return events;
            }
            catch (Exception ex)
            {
                // Any failure returns no events and leaves the saved position as it was, so the
                // same range is tried again on the next poll.
                Log.Debug($"Could not read {tracePath}: {ex.Message}", "trace");
                return Array.Empty<TraceEvent>();
            }
        }

        /// <summary>True once this log has been followed at least once.</summary>
        public bool IsFollowing(string? tracePath) =>
            !string.IsNullOrWhiteSpace(tracePath) && _readTo.ContainsKey(tracePath!);

        /// <summary>
        /// After Forget, the next NewSince treats the path as a first look and jumps to the end.
        /// </summary>
        public void Forget(string? tracePath)
        {
            if (!string.IsNullOrWhiteSpace(tracePath)) _readTo.Remove(tracePath);
        }
    }
}
