using System.Diagnostics;
using System.Reflection;
using MegaMudManager.Core;
using MegaMudManager.Native;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// The command-line switches that run quickly here, each through the program's own entry with
/// <c>--datadir</c> pointing at the test's folder, judged by exit code and the verdict printed.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class SwitchTests : DataFolderScope, IClassFixture<StandInClientTests.TryFolder>, IDisposable
{
    private readonly StandInClientTests.TryFolder _try;
    private readonly List<int> _started = [];

    public SwitchTests(StandInClientTests.TryFolder folder) => _try = folder;

    [Fact]
    public void CharactersListsTheConfiguredClientsCharacters()
    {
        var exe = Write(Path.Combine("Game", "megamud.exe"));
        Write(Path.Combine("Game", "Chars", "frodo.ini"), "[Player]\r\nName=Frodo\r\n");
        Write("settings.json", $"{{\"megaMudPath\": {System.Text.Json.JsonSerializer.Serialize(exe)}}}");

        var (code, output) = Run("--characters");

        Assert.Equal(0, code);
        Assert.Contains("Configured MegaMUD: " + exe, output);
        Assert.Contains("1 character(s), 0 already running:", output);
        Assert.Contains("Frodo", output);
    }

    [Fact]
    public void InstallPluginDeploysOnceThenFindsItUpToDate()
    {
        var exe = Write(Path.Combine("Game", "megamud.exe"));

        Assert.Equal((0, "Session plugin: Deployed"), Verdict(Run("--installplugin", exe)));
        Assert.Equal((0, "Session plugin: UpToDate"), Verdict(Run("--installplugin", exe)));
        Assert.True(File.Exists(Path.Combine(Root, "Game", "Plugins", "mmcm_bridge", "mmcm_bridge.dll")));
    }

    [Fact]
    public void RestoreProbeSortsTheSavedTabsAndCountsTheLost()
    {
        var layout = Path.Combine(Root, "saved.json");
        new SessionLayout
        {
            Sessions =
            {
                new() { Adopted = false, Host = "bbs.test", Port = 23, Label = "Pip" },
                new() { Adopted = true, ProcessId = 999_999, Config = "sam", Label = "Sam" },
            },
        }.Save(layout);

        var (code, output) = Run("--restoreprobe", layout);

        Assert.Equal(0, code);
        Assert.Contains("RELAUNCHABLE (1)", output);
        Assert.Contains("[SKIP] Sam", output);
        Assert.Equal("1 saved session(s) could not be resolved", Verdict((code, output)).Item2);
    }

    [Fact]
    public void ListShowsTheRunningClientsRow()
    {
        var pid = Start().Pid;

        var (code, output) = Run("--list");

        Assert.Equal(0, code);
        Assert.Contains(output.Split('\n'), l => l.StartsWith(pid + " ") && l.Contains("Bob") && l.Contains("Offline"));
    }

    [Fact]
    public void RepairGivesADockedLookingWindowItsFrameBack()
    {
        var (pid, window) = Start();
        Win32.WriteWindowLong(window, Win32.GWL_STYLE, Win32.ReadWindowLong(window, Win32.GWL_STYLE) & ~Win32.WS_CAPTION);

        var (code, output) = Run("--repair");

        Assert.Equal(0, code);
        Assert.Contains(output.Split('\n'), l => l.Contains("REPAIRED") && l.Contains("PID " + pid + " "));
        Assert.Equal(Win32.WS_CAPTION, Win32.ReadWindowLong(window, Win32.GWL_STYLE) & Win32.WS_CAPTION);
    }

    [Fact]
    public void ParseBenchRunsTheGivenLineCount()
    {
        var (code, output) = Run("--parsebench", "1000");

        Assert.Equal(0, code);
        Assert.StartsWith($"{1000:N0} lines of ordinary BBS output:", output);
        Assert.EndsWith($"rejects the same {1000:N0} lines.", Verdict((code, output)).Item2);
    }

    /// <summary>The Windows stand-in has no keyboard to hook, and the probe says so.</summary>
    [Fact]
    public void HotkeyProbeReportsTheHookRefused()
    {
        Assert.Equal((1, "FAIL: keyboard hook did not install."), Verdict(Run("--hotkeyprobe")));
    }

    /// <summary>
    /// The watchdog waits as long as the manager it watches runs, though it did not start that
    /// manager, and only then puts back the frame of the window the manager left docked.
    /// </summary>
    [Fact]
    public async Task WatchdogWaitsForTheManagerThenRestoresItsWindows()
    {
        var (_, window) = Start();
        var style = Win32.ReadWindowLong(window, Win32.GWL_STYLE);
        // A manager this process did not start: a shell's background job, left running on its own.
        using var shell = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"sleep 3 & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var manager = int.Parse(shell.StandardOutput.ReadLine()!);
        DockedState.ReplaceEverything([new DockedWindow { OwnerProcessId = manager, Handle = window, OriginalStyle = style, X = 10, Y = 20, Width = 640, Height = 480, Label = "Bob" }]);
        Win32.WriteWindowLong(window, Win32.GWL_STYLE, style & ~Win32.WS_CAPTION);

        var watchdog = Task.Run(() => Run("--watchdog", manager.ToString()));

        Assert.NotSame(watchdog, await Task.WhenAny(watchdog, Task.Delay(1500)));
        Assert.Same(watchdog, await Task.WhenAny(watchdog, Task.Delay(10_000)));
        Assert.Equal(style, Win32.ReadWindowLong(window, Win32.GWL_STYLE));
    }

    /// <summary>Runs the program's Main on these arguments plus this test's --datadir, capturing what it prints.</summary>
    private (int Code, string Output) Run(params string[] args)
    {
        var main = typeof(AppVersion).Assembly.GetType("MegaMudManager.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var console = Console.Out;
        using var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var code = (int)main.Invoke(null, [args.Concat(["--datadir", Root]).ToArray()])!;
            return (code, output.ToString());
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>The last line printed, which is where every switch puts its verdict.</summary>
    private static (int, string) Verdict((int Code, string Output) run) =>
        (run.Code, run.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Last().Trim());

    /// <summary>Starts the stand-in client on Bob's file and waits for its titled main window.</summary>
    private (int Pid, nint Window) Start() =>
        StandInClientTests.StartClient(_try.Exe, _try.Ini, title => title == "Bob (Warrior) [Bob] - MegaMUD", _started);

    void IDisposable.Dispose()
    {
        StandInClientTests.Kill(_started);
        base.Dispose();
    }
}
