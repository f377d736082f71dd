using System.Diagnostics;
using System.Runtime.CompilerServices;
using MegaMudManager.Native;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// The manager's own classes against the stand-in client (stubs/megamud): launching and docking it,
/// reading its status bar and statistics windows, finding it, and handing it back. They join the
/// data folder collection because docking writes the docked record, and so they run one at a time.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class StandInClientTests : DataFolderScope, IClassFixture<StandInClientTests.TryFolder>, IDisposable
{
    private const string Title = "Bob (Warrior) [Bob] - MegaMUD";
    private readonly TryFolder _try;
    /// <summary>Process ids, not objects: a host disposes the Process it launched.</summary>
    private readonly List<int> _started = [];

    public StandInClientTests(TryFolder folder) => _try = folder;

    [Fact]
    public void LaunchDocksTheClientAndNamesItsTab()
    {
        using var form = Form();
        var host = Host(form);
        host.Launch(_try.Exe, _try.Ini);
        _started.Add(host.Process.Id);

        Until(() => host.IsEmbedded && host.Title.TabLabel == "Bob (Warrior)");
        // Owned by the form rather than made its child, so it outlives a killed manager.
        Assert.Equal(form.Handle.ToInt64(), Win32.ReadWindowLong(host.WindowHandle, Win32.GWLP_HWNDPARENT));
        Assert.Equal(0, Win32.ReadWindowLong(host.WindowHandle, Win32.GWL_STYLE) & (Win32.WS_CHILD | Win32.WS_THICKFRAME));
    }

    [Fact]
    public void DetachPutsBackTheStyleAndOwnerItHadBeforeDocking()
    {
        using var form = Form();
        var host = Host(form);
        host.Launch(_try.Exe, _try.Ini);
        _started.Add(host.Process.Id);

        // The embed timer only ticks while messages are pumped, so the window is read undocked first.
        var window = Until(() => MegaMudHost.FindMainWindow(host.Process.Id), pump: false);
        var before = (Win32.ReadWindowLong(window, Win32.GWL_STYLE), Win32.ReadWindowLong(window, Win32.GWLP_HWNDPARENT));
        Until(() => host.IsEmbedded);
        Assert.NotEqual(before.Item1, Win32.ReadWindowLong(window, Win32.GWL_STYLE));

        host.Detach();

        Assert.Equal(before, (Win32.ReadWindowLong(window, Win32.GWL_STYLE), Win32.ReadWindowLong(window, Win32.GWLP_HWNDPARENT)));
        Assert.False(host.IsEmbedded);
    }

    /// <summary>The statistics windows start closed; their figures are read all the same.</summary>
    [Fact]
    public void StatsReaderReadsTheStatsTimeAndSessionWindows()
    {
        var window = Start();
        // The desktop pass is reused for half a second and may predate this client's windows.
        OwnedWindows.Invalidate();

        var report = MegaMudStatsReader.Read(window);
        MegaMudStatsReader.Forget(window);

        Assert.Equal(("0", "0 copper"), (report.ExperienceMade, Core.MegaMudFigures.Value(report.Stats, "Collected")));
        Assert.Equal(new[] { "0-0", "0" }, report.Stats.Single(f => f.Name == "Hit").Extra);
        Assert.Equal("0 monsters", Core.MegaMudFigures.Value(report.Session, "Killed"));
        Assert.Equal(new[] { "Moving", "Attacking", "Resting" }, report.Time.Select(f => f.Name));
    }

    /// <summary>Starts the client on Bob's file and waits for its main window.</summary>
    private nint Start() => StartClient(_try.Exe, _try.Ini, title => title == Title, _started).Window;

    private static Form Form()
    {
        var form = new Form { ClientSize = new Size(900, 700), Text = "Stand-in host" };
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static MegaMudHost Host(Form form)
    {
        var host = new MegaMudHost { Dock = DockStyle.Fill };
        form.Controls.Add(host);
        return host;
    }

    private static void Until(Func<bool> done) => GuiTests.Until(() => done() ? (object)true : null, 20);

    /// <summary>Polls until <paramref name="find"/> gives a non-zero answer; fails after 20 seconds.</summary>
    private static nint Until(Func<nint> find, bool pump = true) =>
        (nint)GuiTests.Until(() => find() is var found && found != 0 ? (object)found : null, 20, pump);

    /// <summary>Every client a test started is killed, docked or not, before the data folder goes.</summary>
    void IDisposable.Dispose()
    {
        Kill(_started);
        base.Dispose();
    }

    /// <summary>Kills the given clients, docked or not; one already gone is passed over.</summary>
    internal static void Kill(IEnumerable<int> started)
    {
        foreach (var pid in started)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                process.WaitForExit(3000);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { /* already gone */ }
        }
    }

    /// <summary>Starts the client on a character file, left on the desktop, noting its pid in
    /// <paramref name="started"/>, and waits up to 20 seconds for its main window to be titled.</summary>
    internal static (int Pid, nint Window) StartClient(string exe, string ini, Func<string, bool> titled, List<int> started)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, $"\"{ini}\"") { UseShellExecute = false })!;
        started.Add(process.Id);
        var window = Until(() => MegaMudHost.FindMainWindow(process.Id) is var found && found != 0
            && titled(Win32.TitleOf(found)) ? found : 0, pump: false);
        return (process.Id, window);
    }

    /// <summary>
    /// A folder laid out as the client is installed: its build output beside a character file
    /// for Bob, whose empty BBS keeps him offline.
    /// </summary>
    public sealed class TryFolder : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mmm-standin-" + Guid.NewGuid().ToString("N"));
        public string Exe => Path.Combine(_root, "megamud.exe");
        public string Ini => Path.Combine(_root, "Chars", "Bob.ini");

        public TryFolder()
        {
            // The test assembly sits in tests/MegaMudManager.Tests/bin/<Configuration>/net48.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var repo = output;
            while (!File.Exists(Path.Combine(repo.FullName, "stubs", "megamud", "megamud.csproj")))
                repo = repo.Parent ?? throw new DirectoryNotFoundException("No repository above " + output);
            var build = Path.Combine(repo.FullName, "stubs", "megamud", "bin", output.Parent!.Name, "net48");

            Directory.CreateDirectory(Path.GetDirectoryName(Ini)!);
            foreach (var file in new[] { "megamud.exe", "megamud.exe.config", "libwin32stub.so" })
                File.Copy(Path.Combine(build, file), Path.Combine(_root, file));
            File.WriteAllText(Ini, "[Player]\r\nName=Bob\r\nClass=Warrior\r\n[BBS]\r\nBbsName=\r\n");
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// Gives the test run its own Windows API state: the stand-in library reads WIN32STUB_DIR once, at
/// its first call from this process, and the clients the tests start inherit it.
/// </summary>
internal static class Win32StubState
{
    [ModuleInitializer]
    internal static void UseOwnFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mmm-win32stub-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("WIN32STUB_DIR", folder);
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        };
    }
}
