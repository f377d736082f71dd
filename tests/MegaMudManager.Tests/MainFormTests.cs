using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// The main window's jobs as a person does them, on stand-in clients: its own menu items, keys and
/// methods, with a dialog answerer standing in for the person's clicks on Yes, OK or a name.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class MainFormTests : DataFolderScope, IClassFixture<StandInClientTests.TryFolder>, IDisposable
{
    private const uint ConnectCommand = 201;
    private readonly StandInClientTests.TryFolder _try;
    private readonly List<int> _started = [];
    private readonly List<MainForm> _forms = [];
    /// <summary>The BBS listeners and dialog answerers, stopped after each test.</summary>
    private readonly List<IDisposable> _servers = [];
    /// <summary>The captions of the dialogs answered, in order.</summary>
    private readonly List<string> _asked = [];

    public MainFormTests(StandInClientTests.TryFolder folder)
    {
        _try = folder;
        // No update check leaves this machine, and no plugin is deployed into the try folder.
        Write("settings.json", "{ \"releasesUrl\": \"http://127.0.0.1:9/\", \"mmpBridge\": false }");
    }

    [Fact]
    public void RestartReadoptsRunningSessionsAndRelaunchesClosedOnes()
    {
        var first = Open();
        var bob = Launch(first, "Bob").Host.Process.Id;
        var cat = Launch(first, "Cat").Host.Process.Id;
        first.Close();
        StandInClientTests.Kill([cat]);

        Answer(DialogResult.Yes);
        var second = Open();

        var tabs = Until(() => Tabs(second) is { Count: 2 } t && t.All(x => x.Host.IsEmbedded) ? t : null);
        Assert.Equal(new[] { "Bob (Warrior)", "Cat (Thief)" }, tabs.Select(t => t.Text));
        Assert.Equal((bob, true, false), (tabs[0].Host.Process.Id, tabs[0].IsAdopted, tabs[1].IsAdopted));
        Assert.Equal("Restore Previous Session", Assert.Single(_asked));
    }

    [Fact]
    public void ReleaseAllRemembersTheSessionsAndRecentlyClosedDocksOneAgain()
    {
        var form = Open();
        var bob = Launch(form, "Bob");
        var window = bob.Host.WindowHandle;

        Answer(DialogResult.Yes);
        Menu(form, "Release All to &Desktop");
        Until(() => Tabs(form).Count == 0);
        Assert.Equal(0, Win32.ReadWindowLong(window, Win32.GWLP_HWNDPARENT));

        var previous = Submenu(form, "Previous &Sessions").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList();
        Assert.Equal("Recently closed", previous[previous.IndexOf("Bob   · running") - 1]);
        Menu(form, "Previous &Sessions", "Bob   · running");
        Assert.Equal(window, Until(() => Tabs(form).SingleOrDefault()?.Host.WindowHandle ?? 0));
    }

    [Fact]
    public void TabKeysSelectAndMoveTheTabsAndAHoverShowsTheTip()
    {
        var form = Open();
        Launch(form, "Bob");
        Launch(form, "Cat");

        Key(form, Keys.Control | Keys.D1);
        Assert.Equal(0, TabControl(form).SelectedIndex);
        Key(form, Keys.Control | Keys.Shift | Keys.PageDown);

        Assert.Equal(new[] { "Cat (Thief)", "Bob (Warrior)" }, Tabs(form).Select(t => t.Text));
        Assert.Equal(1, TabControl(form).SelectedIndex);
        Key(form, Keys.Control | Keys.Tab);
        Assert.Equal(0, TabControl(form).SelectedIndex);

        var strip = TabControl(form);
        var over = strip.GetTabRect(1);
        typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(strip, [new MouseEventArgs(MouseButtons.None, 0, over.Left + 4, over.Top + over.Height / 2, 0)]);
        var tip = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "TipWindow" && f.Visible));
        Assert.StartsWith("Bob (Warrior)", tip.Controls[0].Text);
        Assert.EndsWith("Close ✕ releases the window; MegaMUD keeps running", tip.Controls[0].Text);
    }

    /// <summary>A connected client asks before it exits; quitting answers Yes for the person, and
    /// the bridged session is recorded once, under the configuration it ran, with the bridge's kill.</summary>
    [Fact]
    public void QuitSessionAnswersTheClientsExitQuestionAndKeepsItsHistory()
    {
        Bridged();
        Bbs("Quiet", lines: false, answer: typed => typed == "kill rat" ? "You have slain the rat.\r\nYou gain 40 experience.\r\n" : "");
        var form = Open();
        var dan = Launch(form, "Dan", "Quiet");
        var process = Process.GetProcessById(dan.Host.Process.Id);
        Connect(dan);
        // The watch has found the session and its character file, and the bridge counts a kill.
        Until(() => Call(form, "SeenOf", dan.Host.WindowHandle));
        Assert.True(Until(() => MmpBridges.For(process.Id)).SendCommand("kill rat"));
        Until(() => MmpBridges.For(process.Id)?.CountedKills == 1);

        Answer(DialogResult.Yes);
        Menu(form, "&Quit Session");

        Until(() => process.HasExited && Tabs(form).Count == 0);
        // Past the watch's next pass, which must leave the quit session to its tab.
        Pump(6000);
        var record = Assert.Single(Directory.GetFiles(SessionHistory.Folder, "*.jsonl", SearchOption.AllDirectories)
            .SelectMany(SessionHistory.Read).Where(r => r.Character.StartsWith("Dan", StringComparison.Ordinal)));
        Assert.Equal("Quit Session", Assert.Single(_asked));
        Assert.Equal(("Dan", 1L), (record.Config, record.Kills));
    }

    /// <summary>A client started in an exited tab's place reaches its tab when it exits in turn.</summary>
    [Fact]
    public void ASessionThatTookAnExitedTabsPlaceStillEnds()
    {
        var form = Open();
        StandInClientTests.Kill([Launch(form, "Bob").Host.Process.Id]);
        Until(() => Tabs(form).Single().IsExited);
        var bob = Launch(form, "Bob");

        StandInClientTests.Kill([bob.Host.Process.Id]);

        Until(() => bob.IsExited);
    }

    /// <summary>
    /// A session that falls to its character's HpLogoff% and hangs up is recorded as an escape,
    /// under the character and the configuration its command line names.
    /// </summary>
    [Fact]
    public void AHangUpAtTheCharactersLineIsRecordedAsAnEscape()
    {
        Bbs("Fight", lines: true);
        var form = Open();
        Connect(Launch(form, "Dan", "Fight"));

        var escape = Until(() => Core.EventLog.For("Dan", "Dan").FirstOrDefault(e => e.Kind == Core.EventLog.Escape), seconds: 60);

        Assert.Equal("MegaMUD hung up at 30% health (logs off below 30%)", escape.Reason);
    }

    /// <summary>The monitor's live row for a docked session: its character, class and the BBS its
    /// character file names, found beside the client's own program file. (A character of its own:
    /// the monitor keeps each configuration's BBS for the run.)</summary>
    [Fact]
    public void SessionMonitorListsTheSessionWithItsBbs()
    {
        Bbs("Quiet", lines: false);
        var form = Open();
        Launch(form, "Eve", "Quiet");

        var monitor = (SessionMonitorForm)typeof(MainForm).GetField("_monitor", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        var list = GuiTests.All(monitor).OfType<ListView>().Single();
        var headers = list.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToList();
        var row = Until(() => list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.SubItems[headers.IndexOf("BBS")].Text.StartsWith("Quiet", StringComparison.Ordinal)));

        Assert.Equal(("Eve", "Mage"), (row.Text.TrimStart('■', ' '), row.SubItems[headers.IndexOf("Class")].Text));
        Assert.StartsWith("Quiet (127.0.0.1:", row.SubItems[headers.IndexOf("BBS")].Text);
    }

    [Fact]
    public void ADraggedWindowIsDockedAndADockedOneIsRefused()
    {
        var form = Open();
        var window = StartUndocked("Bob");
        var centre = form.PointToScreen(new Point(form.ClientSize.Width / 2, form.ClientSize.Height / 2));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_try.Exe)!, "drag.now"), $"{centre.X} {centre.Y}");

        Assert.Equal(window, Until(() => Tabs(form).SingleOrDefault()?.Host.WindowHandle ?? 0));

        var instance = MegaMudDiscovery.FindAll().Single(i => i.WindowHandle == window);
        Call(form, "Adopt", instance, null);
        Assert.Single(Tabs(form));
        Assert.EndsWith("is already open in a tab.", Status(form));
    }

    /// <summary>Grab Session in the import dialog: held, let go over a MegaMUD window on the
    /// desktop, which is docked.</summary>
    [Fact]
    public void GrabSessionDocksTheWindowLetGoOver()
    {
        var form = Open();
        var window = StartUndocked("Bob");
        var over = Bounds(window);
        Answer(dialog =>
        {
            var grab = GuiTests.All(dialog).OfType<WindowPickerButton>().Single();
            void Mouse(string what) => typeof(Control).GetMethod(what, BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grab, [new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)]);
            Mouse("OnMouseDown");
            Cursor.Position = new Point(over.Left + over.Width / 2, over.Top + over.Height / 2);
            Mouse("OnMouseMove");
            Mouse("OnMouseUp");
        });

        Call(form, "ImportSessions");

        Assert.Equal(window, Until(() => Tabs(form).SingleOrDefault()?.Host.WindowHandle ?? 0));
    }

    [Fact]
    public void WindowLayoutTilesSavesAndAppliesDesktopSessions()
    {
        var form = Open();
        var bob = StartUndocked("Bob");
        var cat = StartUndocked("Cat");

        Menu(form, "&Window Layout", "&Tile Desktop Sessions");
        var tiled = (Bounds(bob), Bounds(cat));
        Assert.NotEqual(tiled.Item1.Location, tiled.Item2.Location);
        Answer(DialogResult.OK, "Pair");
        Menu(form, "&Window Layout", "&Save Current Layout...");
        Menu(form, "&Window Layout", "&Cascade Desktop Sessions");
        Assert.NotEqual(tiled, (Bounds(bob), Bounds(cat)));

        Menu(form, "&Window Layout", "Pair");

        Assert.Equal(tiled, (Bounds(bob), Bounds(cat)));
        Assert.Equal("Applied 'Pair' to 2 sessions.", Status(form));
    }

    /// <summary>Open Log Folder hands the log folder to what shows folders: under Mono, an
    /// explorer.exe on the PATH, here one that notes what it was given.</summary>
    [Fact]
    public void OpenLogFolderShowsTheLogFolder()
    {
        var opened = Path.Combine(Root, "opened");
        var explorer = Write(Path.Combine("bin", "explorer.exe"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        Process.Start("chmod", $"+x \"{explorer}\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(explorer) + ":" + path);
        try
        {
            Menu(Open(), "Open Log &Folder");
            Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            Assert.Equal(Path.GetDirectoryName(Log.Path), File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>History with no session chosen, and a layout given no name, only say so.</summary>
    [Fact]
    public void HarmlessMistakesChangeNothing()
    {
        var form = Open();
        StartUndocked("Bob");

        Answer(DialogResult.OK);
        Menu(form, "Session &History");
        Answer(DialogResult.OK, "");
        Menu(form, "&Window Layout", "&Save Current Layout...");

        Assert.Equal(new[] { "Session History", "Save Layout" }, _asked);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is StatsForm);
        Assert.False(File.Exists(Path.Combine(Root, "layouts.json")));
    }

    /// <summary>The selected tab's history lists its session running now, under the name its
    /// events and finished sessions are kept by.</summary>
    [Fact]
    public void SessionHistoryOfTheSelectedTabShowsItsRunningSession()
    {
        var form = Open();
        Launch(form, "Bob");
        // The watch names the session on its next pass.
        Until(() => Call(form, "SeenOf", Tabs(form)[0].Host.WindowHandle) is not null);

        Menu(form, "Session &History");

        var window = Assert.Single(Application.OpenForms.Cast<Form>().OfType<StatsForm>());
        var sessions = GuiTests.All(window).OfType<ListView>().First();
        Assert.Equal(("History - Bob", "running now"), (window.Text, sessions.Items[0].Text));
        window.Close();
    }

    /// <summary>
    /// With the session plugin deployed, a client started afterwards is bridged: the game's Manager
    /// menu docks it, and a MUDQOL command reaches the BBS, whose answer becomes the command's tile
    /// on the dashboard.
    /// </summary>
    [Fact]
    public void ABridgedSessionDocksFromTheGameAndItsMudqolAnswerBecomesATile()
    {
        Bridged();
        Bbs("Game", lines: false, answer: typed => typed == "INSIGHT" ? "\r\nLevel : 5\r\n[HP=100/MA=50]:" : "");
        var folder = Path.GetDirectoryName(_try.Exe)!;
        var form = Open();
        var window = StartUndocked("Bob", "Game");

        File.WriteAllText(Path.Combine(folder, "manager.now"), "DOCK");
        var tab = Until(() => Tabs(form).SingleOrDefault(t => t.Host.WindowHandle == window));
        // Its dot shows the connection the bridge reports.
        Until(() => TabControl(form).DotColour!(tab) == Theme.Offline);
        Connect(tab);
        Until(() => TabControl(form).DotColour!(tab) == Theme.Online);
        Menu(form, "MUD&QOL", "&Dashboard...");
        var dashboard = Until(() => Application.OpenForms.OfType<MudqolDashboardForm>().FirstOrDefault(f => f.Visible));
        Menu(form, "MUD&QOL", "INSIGHT");

        var tiles = GuiTests.All(dashboard).OfType<ListView>().Single();
        Assert.Equal("INSIGHT", Until(() => tiles.Items.Cast<ListViewItem>().SingleOrDefault()).Text);
        Assert.Equal("Level : 5", MudqolBoard.For(tab.Host.Process.Id).Single().RawOutput);
        dashboard.Close();

        // UNDOCK releases it, even with the typing cursor in its command bar.
        Assert.True(tab.FocusCommandBar());
        File.WriteAllText(Path.Combine(folder, "manager.now"), "UNDOCK");
        Until(() => Tabs(form).Count == 0);
        Assert.Null(TabControl(form).SelectedTab);
    }

    [Fact]
    public void MudqolDashboardOpensAndCommandsSayThereIsNoBridge()
    {
        var form = Open();
        Launch(form, "Bob");

        Menu(form, "MUD&QOL", "&Dashboard...");
        var dashboard = Until(() => Application.OpenForms.OfType<MudqolDashboardForm>().FirstOrDefault(f => f.Visible));
        Answer(DialogResult.OK);
        Menu(form, "MUD&QOL", "INSIGHT");

        Assert.Equal("MUDQOL", Assert.Single(_asked));
        dashboard.Close();
    }

    /// <summary>The next manager deploys the plugin, as one started afresh does (this process's
    /// earlier managers turned the bridges off); the plugin goes afterwards, and the bridge file a
    /// client killed at the end leaves behind.</summary>
    private void Bridged()
    {
        Write("settings.json", "{ \"releasesUrl\": \"http://127.0.0.1:9/\" }");
        MmpBridges.Enabled = true;
        _servers.Add(new Stopper(() =>
        {
            Directory.Delete(Path.Combine(Path.GetDirectoryName(_try.Exe)!, "Plugins"), recursive: true);
            File.Delete(Path.Combine(Path.GetTempPath(), "MMP_Bridge_" + _started.Last()));
        }));
    }

    // ---- the person's side ----

    private MainForm Open()
    {
        var form = new MainForm(_try.Exe);
        _forms.Add(form);
        form.Show();
        Pump(500);
        return form;
    }

    /// <summary>Opens a character as the launcher does, and waits for its tab to dock.</summary>
    private SessionTab Launch(MainForm form, string name, string? bbs = null)
    {
        var ini = Character(name, bbs);
        Call(form, "StartCharacter", ini, name);
        var tab = Until(() => Tabs(form).LastOrDefault(t => t.Host.IsEmbedded && t.Text.StartsWith(name, StringComparison.Ordinal)));
        _started.Add(tab.Host.Process.Id);
        return tab;
    }

    /// <summary>Starts a client on its own, left on the desktop, and returns its main window.</summary>
    private nint StartUndocked(string name, string? bbs = null)
    {
        return StandInClientTests.StartClient(_try.Exe, Character(name, bbs), title => title.StartsWith(name, StringComparison.Ordinal), _started).Window;
    }

    /// <summary>A character file beside the client; Dan logs off at 30% health.</summary>
    private string Character(string name, string? bbs = null)
    {
        var classes = new Dictionary<string, string> { ["Bob"] = "Warrior", ["Cat"] = "Thief", ["Dan"] = "Priest", ["Eve"] = "Mage" };
        var ini = Path.Combine(Path.GetDirectoryName(_try.Exe)!, "Chars", name + ".ini");
        File.WriteAllText(ini, $"[Player]\r\nName={name}\r\nClass={classes[name]}\r\n[BBS]\r\nBbsName={bbs}\r\n[Health]\r\nHpLogoff%=30\r\n");
        return ini;
    }

    /// <summary>A BBS on this machine that takes every caller and, when told to, sends a line
    /// every fifth of a second, or answers each line typed.</summary>
    private void Bbs(string name, bool lines, Func<string, string>? answer = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _servers.Add(new Stopper(listener.Stop));
        var folder = Path.Combine(Path.GetDirectoryName(_try.Exe)!, "BBS", name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "BBS.INI"),
            $"[{name}]\r\nTelnetAddr=127.0.0.1\r\nTelnetPort={((IPEndPoint)listener.LocalEndpoint).Port}\r\n");
        Task.Run(async () =>
        {
            while (true)
            {
                var caller = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var stream = caller.GetStream();
                    while (lines)
                    {
                        await stream.WriteAsync("The orc hits you!\r\n"u8.ToArray(), 0, 19);
                        await Task.Delay(200);
                    }
                    // The client sends each line whole, ended by '\r'.
                    for (var typed = new byte[256]; answer is not null && await stream.ReadAsync(typed, 0, typed.Length) is > 0 and var count;)
                    {
                        var reply = Encoding.ASCII.GetBytes(answer(Encoding.ASCII.GetString(typed, 0, count).Trim()));
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
                    await Task.Delay(Timeout.Infinite);
                });
            }
        });
    }

    private static void Connect(SessionTab tab)
    {
        Win32.PostMessage(tab.Host.WindowHandle, Win32.WM_COMMAND, (nint)ConnectCommand, 0);
        Until(() => StatusBarReader.Read(tab.Host.WindowHandle).State == SessionState.Online);
    }

    /// <summary>Answers the next modal dialog the way a person would: typing the text, if given,
    /// into its input box, then choosing <paramref name="result"/>.</summary>
    private void Answer(DialogResult result, string? text = null) => Answer(dialog =>
    {
        if (text is not null) GuiTests.All(dialog).OfType<TextBox>().Single().Text = text;
        dialog.DialogResult = result;
    });

    /// <summary>Does what a person does in the next modal dialog.</summary>
    private void Answer(Action<Form> person)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        _servers.Add(timer);
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Modal && f.Visible) is not { } dialog) return;
            timer.Dispose();
            _asked.Add(dialog.Text);
            person(dialog);
        };
        timer.Start();
    }

    /// <summary>Clicks an item of the manager's menu, opening each submenu on the way as a
    /// person's pointer does.</summary>
    private static void Menu(MainForm form, params string[] path)
    {
        var item = path.Length == 1 ? Find(form, path[0]) : Submenu(form, path[0]).DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == path[1]);
        item.PerformClick();
        Pump(300);
        form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single().HideDropDown();
    }

    /// <summary>Opens a submenu, which is what fills the ones built on demand.</summary>
    private static ToolStripMenuItem Submenu(MainForm form, string text)
    {
        // Mono places a submenu beside its parent's, so the parent opens first.
        ((ToolStripMenuItem)form.MainMenuStrip!.Items[0]).ShowDropDown();
        var item = Find(form, text);
        item.ShowDropDown();
        Pump(100);
        return item;
    }

    private static ToolStripMenuItem Find(MainForm form, string text) =>
        ((ToolStripMenuItem)form.MainMenuStrip!.Items[0]).DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == text);

    private static void Key(MainForm form, Keys keys)
    {
        var message = new Message { HWnd = form.Handle };
        typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [message, keys]);
        Pump(300);
    }

    private static object? Call(MainForm form, string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    private static ClosableTabControl TabControl(MainForm form) => GuiTests.All(form).OfType<ClosableTabControl>().Single();

    private static List<SessionTab> Tabs(MainForm form) => TabControl(form).TabPages.OfType<SessionTab>().ToList();

    private static string Status(MainForm form) => GuiTests.All(form).OfType<StatusStrip>().Single().Items[0].Text;

    private static Rectangle Bounds(nint window)
    {
        Win32.GetWindowRect(window, out var rect);
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    private static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void Until(Func<bool> done, int seconds = 30) => Until(() => done() ? (object)true : null, seconds);

    private static nint Until(Func<nint> find) => (nint)Until(() => find() is var found && found != 0 ? (object)found : null);

    private static T Until<T>(Func<T?> find, int seconds = 30) where T : class => GuiTests.Until(find, seconds);

    private sealed class Stopper(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }

    void IDisposable.Dispose()
    {
        foreach (var form in _forms.Where(f => !f.IsDisposed)) form.Close();
        foreach (var server in _servers) server.Dispose();
        StandInClientTests.Kill(_started.Concat(MegaMudDiscovery.FindAll().Select(i => i.ProcessId)).Distinct());
        base.Dispose();
    }
}
