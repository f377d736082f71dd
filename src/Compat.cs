using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;

namespace MegaMudManager;

/// <summary>
/// The few newer framework members the code is written against that .NET Framework 4.8 lacks and
/// no package supplies. Each does what the newer framework's member does, so the calling lines
/// stay as they were written.
/// </summary>
internal static class Compat
{
    extension(nint)
    {
        /// <summary>The null handle.</summary>
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint value)
    {
        public long ToInt64() => ((IntPtr)value).ToInt64();
        public int ToInt32() => ((IntPtr)value).ToInt32();
    }

    extension(Environment)
    {
        /// <summary>
        /// This program's own executable, which the program starts again for its watchdog and
        /// probes. Under Mono the process's executable is the runtime itself, which does not take
        /// the program's switches; the entry assembly is what starts this program on both.
        /// </summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(TimeSpan)
    {
        public static TimeSpan operator /(TimeSpan span, int divisor) => TimeSpan.FromTicks(span.Ticks / divisor);
    }

    extension(PipeOptions)
    {
        /// <summary>
        /// The framework has no such flag and refuses unknown ones, so it maps to no option: the
        /// pipe keeps the framework's default security, which does not shut out other users.
        /// </summary>
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    extension(TcpListener listener)
    {
        /// <summary>An accept that a token can abandon: stopping the listener ends the wait.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancel)
        {
            using (cancel.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
            }
        }
    }

    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(string text)
    {
        /// <summary>Every caller asks for an ordinal replacement, which is what the framework's own
        /// two-argument form does.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparison) => text.Replace(oldValue, newValue);
    }
}

/// <summary>Whether this process runs on Mono, looked up once.</summary>
internal static class MonoRuntime
{
    public static readonly bool Present = Type.GetType("Mono.Runtime") is not null;
}

/// <summary>
/// What Mono's Windows Forms lacks. It draws at 96 DPI and never scales, so a logical unit is a
/// device unit there. Only a build against Mono's own Windows Forms (off Windows) binds to these;
/// on Windows the framework's <c>Control</c> members are used.
/// </summary>
internal static class MonoForms
{
    public static int LogicalToDeviceUnits(int value) => value;
    public static Size LogicalToDeviceUnits(Size value) => value;

    /// <summary>ShowWindow for one of this process's forms under Mono: SW_HIDE hides it, any other
    /// command shows it. Null on Windows or for any other window.</summary>
    public static bool? ShowWindow(nint hWnd, int cmdShow)
    {
        if (!MonoRuntime.Present || Control.FromHandle(hWnd) is not Form form) return null;
        var was = form.Visible;
        form.Visible = cmdShow != Native.Win32.SW_HIDE;
        return was;
    }
}

/// <summary>
/// Mono's WaitForExit returns at once, unfinished, for a process this one did not start (the
/// manager a watchdog watches, a session it adopted), while HasExited stays true to it. So the
/// wait polls HasExited, which works on both runtimes.
/// </summary>
internal static class ProcessWait
{
    /// <summary>True once <paramref name="process"/> has ended, false after the bound
    /// (<see cref="Timeout.Infinite"/> for none).</summary>
    public static bool ForExit(Process process, int milliseconds = Timeout.Infinite)
    {
        var clock = Stopwatch.StartNew();
        while (!process.HasExited)
        {
            if (milliseconds != Timeout.Infinite && clock.ElapsedMilliseconds >= milliseconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}

/// <summary>
/// A process's own program file. Under Mono the main module of a managed program is the runtime
/// (mono-sgen), and the program's .exe is the first one the runtime mapped into it.
/// </summary>
internal static class ProgramFile
{
    public static string Of(Process process)
    {
        var main = process.MainModule?.FileName ?? "";
        if (!MonoRuntime.Present || !File.Exists($"/proc/{process.Id}/maps")) return main;
        return File.ReadLines($"/proc/{process.Id}/maps")
            .Select(line => line.Split([' '], 6, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length == 6)
            .Select(fields => fields[5])
            .FirstOrDefault(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? main;
    }
}

/// <summary>
/// How a folder is opened for a person to look at. On Windows the shell opens it; Mono 6.8's shell
/// start finds its opener (xdg-open) and then fails before running it, so under Mono the folder
/// goes to explorer.exe, the program Windows' shell runs for a folder.
/// </summary>
internal static class FolderWindow
{
    public static ProcessStartInfo For(string folder) => MonoRuntime.Present
        ? new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = true }
        : new ProcessStartInfo(folder) { UseShellExecute = true };
}
