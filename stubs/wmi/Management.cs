// A stand-in for System.Management, for running the manager on Linux: it answers the two
// Win32_Process queries the manager makes from /proc, with each process's command line put back
// together the way Windows shows one (arguments with spaces in quotes), and its Name the file
// name of its program.
//   SELECT <properties> FROM Win32_Process WHERE ProcessId = <pid>
//   SELECT <properties> FROM Win32_Process WHERE Name = '<file name>'
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>Runs one query over the processes running now.</summary>
public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Query = new(
        @"^\s*SELECT\s+.+?\s+FROM\s+Win32_Process\s+WHERE\s+(?:ProcessId\s*=\s*(?<pid>\d+)|Name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)')\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        var match = Query.Match(_query);
        if (!match.Success) throw new ManagementException("Invalid query: " + _query);

        IEnumerable<int> pids = match.Groups["pid"].Success
            ? [int.Parse(match.Groups["pid"].Value)]
            : Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Select(int.Parse);
        string? name = match.Groups["name"].Success ? Regex.Unescape(match.Groups["name"].Value) : null;

        var rows = new List<ManagementBaseObject>();
        foreach (var pid in pids)
        {
            if (ReadProcess(pid) is not { } row) continue;
            if (name is null || string.Equals((string)row["Name"], name, StringComparison.OrdinalIgnoreCase)) rows.Add(row);
        }
        return new ManagementObjectCollection(rows);
    }

    /// <summary>One process's row, or null when it has gone or cannot be read.</summary>
    private static ManagementBaseObject? ReadProcess(int pid)
    {
        try
        {
            var args = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0');
            var commandLine = string.Join(" ", args.Take(args.Length - 1).Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
            // Windows names a process by its program file; for a managed program Mono runs, that is
            // the .exe the runtime was given rather than the runtime.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            var exe = Path.GetFileName(process.MainModule?.FileName ?? "");
            if (exe.StartsWith("mono", StringComparison.Ordinal)
                && args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) is { } program)
                exe = Path.GetFileName(program);
            return new ManagementBaseObject(new Dictionary<string, object?>
            {
                ["ProcessId"] = (uint)pid,
                ["Name"] = exe,
                ["CommandLine"] = commandLine.Length == 0 ? null : commandLine,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                   or InvalidOperationException or ComponentModel.Win32Exception) { return null; }
    }

    public void Dispose() { }
}

/// <summary>The rows a query found.</summary>
public sealed class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementBaseObject> _rows;

    internal ManagementObjectCollection(List<ManagementBaseObject> rows) => _rows = rows;

    public IEnumerator GetEnumerator() => _rows.GetEnumerator();

    public void Dispose() { }
}

/// <summary>One row: its properties by name.</summary>
public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;

    public void Dispose() { }
}

/// <summary>A query this stand-in does not answer.</summary>
public sealed class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}
