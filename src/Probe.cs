/*
 * Runs command-line probes that build real pieces of the manager's interface in a window, check
 * them and print PASS, FAIL, WARN or INFO lines to a console. Each probe saves a PNG and returns 0
 * on success or 1 on failure, for use as the process exit code. Each public entry point first gets
 * a console, then enters a message loop with Application.Run or ShowDialog. A WinForms timer waits
 * for layout to settle, then its tick sets a captured exit variable, calls Capture and closes the
 * window, which ends the loop so the method can return that variable. The panel probes share
 * RunPanel and CheckNothingClipped, and every check walks the control tree through AllControls.
 */
using System.Runtime.InteropServices;

using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;

namespace MegaMudManager;

internal static class Probe
{
    /// <summary>
    /// Horizontal pixels held back in each list column when measuring cell text: a 100px column
    /// accepts text measuring at most 92px.
    /// </summary>
    private const int CellPadding = 8;

    /// <summary>
    /// Passing -1 attaches to the parent process's console, so output reaches the terminal that
    /// started the program.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);
    /// <summary>
    /// Used only when there is no parent console to attach to, so a console window of its own is
    /// created.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();

    // -----------------------------------------------------------------
    //  --embed-probe <MegaMud.exe> <out.png>
    //
    //  Launches the real game inside MegaMudHost, verifies the embedded
    //  window, checks that focus is forwarded to it and takes a screenshot.
    // -----------------------------------------------------------------
    public static int Run(string exePath, string outPng)
    {
        // A WinForms process needs a console before the first Console.WriteLine for the output to
        // be visible.
        AttachConsoleIfNeeded();
        // Starts as failure, so the probe reports failure if the form closes without the Embedded
        // handler running, for example after EmbedFailed.
        var exit = 1;

        using var form = new Form
        {
            Text = "MegaMUD Embed Probe",
            ClientSize = new Size(1024, 740),
            StartPosition = FormStartPosition.CenterScreen,
        };

        // Filling the client area makes the embedded window cover exactly the region that Capture
        // copies.
        var host = new MegaMudHost { Dock = DockStyle.Fill };
        form.Controls.Add(host);

        // This handler only closes the form, so exit keeps its initial 1.
        host.EmbedFailed += (_, _) =>
        {
            Console.WriteLine("FAILED: no window with class MMMAIN appeared");
            form.Close();
        };

        // Passing requires two things: no "[FAIL]" text anywhere in DescribeState's report, and
        // CheckFocus returning true.
        host.Embedded += (_, _) =>
        {
            Console.WriteLine($"Found HWND 0x{host.WindowHandle:X} " +
                              $"class='{Win32.ClassNameOf(host.WindowHandle)}' " +
                              $"title='{Win32.TitleOf(host.WindowHandle)}'");
            Console.WriteLine();
            Console.WriteLine("=== POST-EMBED VERIFICATION ===");
            var state = host.DescribeState();
            Console.Write(state);

            Console.WriteLine();
            Console.WriteLine("=== FOCUS FORWARDING ===");
            var foregroundOk = CheckFocus(form, host);

            // The verdict is fixed here, before the screenshot. Capture catches its own
            // exceptions, so a failed capture never changes the exit code.
            exit = (state.Contains("[FAIL]") || foregroundOk == false) ? 1 : 0;

            // The 1.5 second delay gives the embedded game time to paint before the screen copy.
            // The timer ticks on the UI thread inside Application.Run.
            var settle = new System.Windows.Forms.Timer { Interval = 1500 };
            settle.Tick += (_, _) =>
            {
                // Stopping first keeps a second tick from firing while the capture and close run.
                settle.Stop();
                // This shot is copied from the screen because the game window belongs to another
                // process.
                Capture(form, outPng, fromScreen: true);
                form.Close();
            };
            settle.Start();
        };

        // Launching waits for Shown so the host control already has a handle and its final size to
        // embed into.
        form.Shown += (_, _) =>
        {
            Console.WriteLine("Launching: " + exePath);
            host.Launch(exePath);
            // Process is dereferenced without a null check, so Launch must have set it by this
            // point.
            Console.WriteLine($"MegaMUD PID = {host.Process!.Id}");
        };

        // Blocks until one of the handlers closes the form. The closures write exit, so its value
        // is read only after the loop ends.
        Application.Run(form);
        return exit;
    }

    // -----------------------------------------------------------------
    private static bool CheckFocus(Form form, MegaMudHost host)
    {
        // Only Check calls can turn this false. The foreground report at the end is printed for
        // information and does not affect the result.
        var ok = true;

        // Bringing the manager itself to the front first means the test measures whether
        // FocusSession moves focus from the manager into the game.
        Win32.SetForegroundWindow(form.Handle);
        form.Activate();
        // DoEvents pumps pending messages, and the sleeps (250ms, then 400ms below) give the
        // game's process time to process the focus change.
        Application.DoEvents();
        Thread.Sleep(250);

        host.FocusSession();
        Application.DoEvents();
        Thread.Sleep(400);

        // The returned handle is checked twice below: first that it is non-zero, then that it is
        // the embedded window or lies under it.
        var attachedFocus = Win32.FocusedWindowForThreadOf(host.WindowHandle);
        Check("MegaMUD thread reports a focus window", attachedFocus != nint.Zero,
            $"focus=0x{attachedFocus:X}", ref ok);
        // Zero is tested first so that IsSelfOrDescendant and ClassNameOf are never called with a
        // zero handle. In that case the detail text is empty.
        Check("focus is the embedded window or a child",
            attachedFocus != nint.Zero && Win32.IsSelfOrDescendant(attachedFocus, host.WindowHandle),
            attachedFocus == nint.Zero ? "" : "class=" + Win32.ClassNameOf(attachedFocus), ref ok);

        var fg = Win32.GetForegroundWindow();
        // The manager counts as owning the foreground when the foreground window is the form
        // itself or any window below it.
        var manager = fg == form.Handle || Win32.IsSelfOrDescendant(fg, form.Handle);
        Console.WriteLine($"  [INFO] manager owns the foreground     {manager} (foreground=0x{fg:X})");
        return ok;
    }

    // -----------------------------------------------------------------
    //  --launcher-probe [out.png]
    //
    //  Puts the REAL character library in the real launcher and checks that
    //  every character in it is listed, with every action and column on screen.
    // -----------------------------------------------------------------
    public static int Launcher(string outPng)
    {
        AttachConsoleIfNeeded();

        var settings = AppSettings.Load();
        // Search roots are the configured game path first, then the executable path of each
        // running instance, with blank paths dropped.
        var roots = new List<string> { settings.MegaMudPath! };
        
        var running   = MegaMudDiscovery.FindAll();
        
        roots.AddRange(running.Select(i => i.ExePath).Where(p => !string.IsNullOrWhiteSpace(p)));

        var characters = CharacterLibrary.Discover(roots, settings.ExtraCharacterFolders);
        // The set of running configurations comes from the window titles of the running instances
        // and is handed to the dialog as already loaded.
        var loaded     = CharacterLibrary.RunningConfigNames(running.Select(i => i.Title));

        Console.WriteLine($"Library: {characters.Count} character(s), {loaded.Count} running");

        // An empty library would pass the row check with 0 rows against 0 expected, so it fails
        // here before any window opens.
        if (characters.Count == 0)
        {
            Console.WriteLine("FAILED: the launcher would open with an empty list");
            return 1;
        }

        // When no game path is configured, the dialog receives the bare name "megamud.exe".
        using var dialog = new CharacterLauncherDialog(settings.MegaMudPath ?? "megamud.exe",
            characters, loaded);
        dialog.TopMost = true;   // above the real desktop MegaMUD windows between frames

        var exit = 1;
        dialog.Shown += (_, _) =>
        {
            // Wait long enough for the layout to settle before reading it.
            var settle = new System.Windows.Forms.Timer { Interval = 900 };
            settle.Tick += (_, _) =>
            {
                settle.Stop();

                // Takes the first ListView in depth-first order. With none, listed is 0 and the
                // column check reports WARN.
                var listView = AllControls(dialog).OfType<ListView>().FirstOrDefault();
                var listed   = listView?.Items.Count ?? 0;
                // An exact match is required: a library of 12 characters needs exactly 12 rows.
                var listOk   = listed == characters.Count;
                Console.WriteLine($"  [{(listOk ? "PASS" : "FAIL")}] list shows every character  " +
                                  $"rows={listed} expected={characters.Count}");

                // Allows 40px of slack: a 600px client width accepts columns summing to 640. This
                // result is only a warning and does not feed into exit.
                var columnsOk = listView != null
                             && listView.Columns.Cast<ColumnHeader>().Sum(c => c.Width) <= listView.ClientSize.Width + 40;
                Console.WriteLine($"  [{(columnsOk ? "PASS" : "WARN")}] columns fit without horizontal scroll");

                // Both Buttons and LinkLabels count as actions.
                var actions = AllControls(dialog)
                    .Where(c => c is Button or LinkLabel)
                    .ToList();

                var clip       = dialog.ClientRectangle;
                // Each action's bounds are mapped to the screen and back into dialog client
                // coordinates. Rectangle.Contains(Rectangle) needs the whole rectangle inside, so
                // a partly clipped action is listed by its text.
                var offscreen  = actions
                    .Where(c => !clip.Contains(dialog.RectangleToClient(c.RectangleToScreen(c.ClientRectangle))))
                    .Select(c => c.Text)
                    .ToList();

                // Needs at least four actions, with none clipped.
                var actionsOk = actions.Count >= 4 && offscreen.Count == 0;
                Console.WriteLine($"  [{(actionsOk ? "PASS" : "FAIL")}] every button and link is on screen  " +
                                  $"found=[{string.Join(", ", actions.Select(c => c.Text))}]" +
                                  (offscreen.Count > 0 ? " clipped=[" + string.Join(", ", offscreen) + "]" : ""));

                // Only the row and action checks decide the result. The column check is left out.
                exit = listOk && actionsOk ? 0 : 1;
                Capture(dialog, outPng);
                dialog.Close();
            };
            settle.Start();
        };

        // ShowDialog runs its own modal loop until the timer tick closes the dialog.
        dialog.ShowDialog();
        Console.WriteLine(exit == 0 ? "\nLAUNCHER OK" : "\nLAUNCHER PROBE FAILED");
        return exit;
    }

    // -----------------------------------------------------------------
    //  --welcome-probe [out.png]
    //
    //  Checks that the actions are present and unclipped, then writes an
    //  image of the panel.
    // -----------------------------------------------------------------
    public static int Welcome(string outPng)
    {
        AttachConsoleIfNeeded();

        var panel = new WelcomePanel();

        using var form = new Form
        {
            Text = "Welcome Probe",
            ClientSize = new Size(1100, 800),
            StartPosition = FormStartPosition.CenterScreen,
            TopMost = true,
        };

        form.Controls.Add(panel);
        Theme.Apply(form);

        var settings = AppSettings.Load();
        var instances = MegaMudDiscovery.FindAll();
        // Uses the same root list as the launcher probe: configured path first, then non-blank
        // executable paths of running instances.
        var roots = new List<string> { settings.MegaMudPath! };
        roots.AddRange(instances.Select(i => i.ExePath).Where(p => !string.IsNullOrWhiteSpace(p)));

        var characters = CharacterLibrary.Discover(roots, settings.ExtraCharacterFolders).Count;
        // Counts only the instances not marked as embedded.
        var running    = instances.Count(i => !i.IsEmbedded);
        panel.ShowCounts(characters, running);

        var exit = 1;
        form.Shown += (_, _) =>
        {
            var settle = new System.Windows.Forms.Timer { Interval = 700 };
            settle.Tick += (_, _) =>
            {
                settle.Stop();

                // Only Button controls are counted here; LinkLabels are not.
                var buttons = AllControls(form).OfType<Button>().ToList();
                var clip    = form.ClientRectangle;
                var outside = buttons
                    .Where(c => !clip.Contains(form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle))))
                    .Select(c => c.Text)
                    .ToList();

                // Exactly three buttons are required: a fourth one also fails, as does any button
                // outside the client area.
                var ok = buttons.Count == 3 && outside.Count == 0;
                Console.WriteLine($"  [{(ok ? "PASS" : "FAIL")}] actions present and on screen  " +
                                  $"[{string.Join(", ", buttons.Select(l => l.Text))}]" +
                                  (outside.Count > 0 ? " offscreen=[" + string.Join(", ", outside) + "]" : ""));

                // Prints every button's rectangle in form client coordinates, whether or not the
                // check passed.
                foreach (var button in buttons)
                    Console.WriteLine($"         {button.Text,-30} " +
                                      $"{form.RectangleToClient(button.RectangleToScreen(button.ClientRectangle))}");

                exit = ok ? 0 : 1;
                Capture(form, outPng);
                form.Close();
            };
            settle.Start();
        };

        Application.Run(form);
        Console.WriteLine(exit == 0 ? "\nWELCOME OK" : "\nWELCOME PROBE FAILED");
        return exit;
    }

    // -----------------------------------------------------------------
    //  --monitor-probe [out.png]
    //
    //  The default tab shows every running session at once: name, class,
    //  where they are and how they are doing. The probe fills it with an
    //  invented cast.
    // -----------------------------------------------------------------
    public static int Monitor(string outPng)
    {
        AttachConsoleIfNeeded();

        // The panel receives the invented cast instead of live sessions and refreshes once its
        // handle exists. The rows are then present before RunPanel's checks, which fail on an
        // empty list.
        var overview = new SessionOverview { Dock = DockStyle.Fill };
        overview.SessionsForProbe = Invented;
        overview.HandleCreated += (_, _) => overview.Refresh(true);
        // The fill step is empty and contentOk is true, so only the geometry checks decide the
        // result.
        return RunPanel(overview, "MegaMUD Sessions", new Size(1080, 380), outPng,
                        () => { }, label: "MONITOR", contentOk: true);
    }
    // -----------------------------------------------------------------

    private readonly record struct CastMember(string Name, string Cls, string Where,
                                              SessionState State, string? Rate, string Doing,
                                              int? Health, string? Loop, string? LevelIn, bool Fresh);

    /// <summary>
    /// Builds eight fixed sessions, one per cast member, covering a range of states, health values
    /// and empty optional fields.
    /// </summary>
    private static List<SessionFacts> Invented()
    {
        var cast = new CastMember[]
        {
            new("Aldric",   "Warrior",   "Paradigm PVE 2",  SessionState.Active,  "412 k/hr",  "Attacking dark-elf",  96, "Deep Halls",  "2-3 days",       true),
            new("Brannoc",  "Mystic",    "Paradigm PVE 2",  SessionState.Active,  "388 k/hr",  "Resting",             74, "Deep Halls",  "2-3 days",       true),
            new("Cadfael",  "Missionary","OmniverseBBS",    SessionState.Active,  "1,204 k/hr","Casting heal",       100, "Misty Bog",   "+2 in 15 hours", true),
            new("Dyfed",    "Ninja",     "OmniverseBBS",    SessionState.Online,  "0 exp/hr",  "Idle",               100, null,          "A millenium",    true),
            new("Eluned",   "Bard",      "OmniverseBBS",    SessionState.Manual,  null,        "Driven by hand",      61, null,          null,             false),
            new("Fionn",    "Thief",     "Crimson",         SessionState.Active,  "263 k/hr",  "Backstabbing troll",  18, "Bandit Camp", "6-7 hours",      true),
            new("Gwendol",  "Cleric",    "Crimson",         SessionState.Offline, null,        "Hung up at 22%",      22, null,          null,             true),
            new("Hywel",    "Warlock",   "BearBBS",         SessionState.Active,  "907 k/hr",  "Attacking slime",     88, "Sewers",      "1-2 days",       false),
        };

        var list = new List<SessionFacts>();
        // n runs from 1 to 8, giving each entry distinct first two arguments: 1001 to 1008 and
        // 0x1001 to 0x1008.
        var n = 1;
        foreach (var c in cast)
        {
            list.Add(new SessionFacts(
                1000 + n,
                (nint)(0x1000 + n),
                c.Name,
                c.Cls,
                c.Where,
                c.State,
                c.Rate,
                c.Doing,
                c.Health,
                c.Loop,
                c.LevelIn,
                "Stats, Talk, Party",
                c.Fresh,
                $"{c.Name} ({c.Cls}) on {c.Where}",
                false,
                null));
            n++;
        }
        return list;
    }

    // --history-probe [out.png]
    //
    //  History and the event log are built from things that really happened,
    //  so the probe writes that story into a throwaway data folder and then
    //  shows it in the history panel.
    // -----------------------------------------------------------------
    public static int History(string outPng)
    {
        AttachConsoleIfNeeded();

        // A GUID in "N" format makes a new folder name for each run, so earlier runs leave nothing
        // behind that shows up in this one.
        var folder = Path.Combine(Path.GetTempPath(), "mmm-historyprobe-" + Guid.NewGuid().ToString("N"));
        // The data folder is reset and pointed at the new root before any Append call below.
        DataFolder.ResetForTests();
        DataFolder.UseRoot(folder);

        // --- five past sessions, every other one with its own tally -------
        var stamp = DateTime.UtcNow.AddHours(-8);
        // Entries with i = 0, 2 and 4 get a tally, and the others get null. For example, i = 2
        // gives DamageTotal 14280 and BestHit 315.
        for (var i = 0; i < 5; i++)
        {
            SessionStats? stats = null;
            if (i % 2 == 0)
            {
                stats = new SessionStats
                {
                    StartedUtc  = stamp.AddHours(i),
                    DamageTotal = 12480 + i * 900, DamageCount = 96 + i * 4, BestHit = 301 + i * 7,
                    TakenTotal  = 2140 + i * 311,  TakenCount  = 88, HealingTotal = 640 + i * 90,
                    XpTotal     = 1200000 + i * 90000,
                };
                stats.Kills["black dragon"]  = 120 + i * 9;
                stats.Kills["swamp leech"]   = 30 + i;
            }

            var mm = new MegaMudSnapshot
            {
                ReadAtUtc = stamp.AddHours(i + 1),
            };
            // Figures vary with i. For i = 4, the duration is "02:04:59" because 1 + 4 % 3 = 2. N0
            // inserts the current culture's group separators.
            foreach (var (key, value) in new[]
            {
                ("Stats/Duration",       $"0{1 + i % 3}:0{i}:59"),
                ("Stats/Exp. made",      $"{24385225 + i * 913004:N0}"),
                ("Stats/Exp. needed",    "22,532,286"),
                ("Stats/Exp. rate",      $"{1362 - i * 97:N0} k/hr"),
                ("Stats/Will level in",  i % 2 == 0 ? "2-3 days" : "+2 in 15 hours"),
                ("Stats/Hit",            "53%"),
                ("Stats/Hit [1]",        "5-49"),
                ("Stats/Hit [2]",        "26"),
                ("Session/Killed",       "1,204 monsters"),
                ("Time/Attacking",       "03:24:52 (45%)"),
            })
                mm.Figures[key] = value;

            // Integer division keeps Level at 47 for i = 0 to 2 and at 48 for i = 3 and 4.
            var sheet = new PlayerRecord
            {
                Level = 47 + i / 3, Experience = 2299903882L + i * 4100000L, Lives = 9,
                CharacterPoints = 2, MaxHealth = 480, MaxMana = 223,
            };

            // Each entry is stamped one hour after its tally start, and the loop alternates
            // between Deep Halls and Misty Bog.
            var entry = SessionHistory.EntryFor(stats, "ProbeCharacter", "Omniverse",
                stamp.AddHours(i + 1), mm, null, i % 2 == 0 ? "Deep Halls" : "Misty Bog", sheet);
            SessionHistory.Append(entry, path: null);
        }

        // --- something that happened along the way -------------------------
        var death = new LoggedEvent
        {
            AtUtc = stamp.AddHours(1).AddMinutes(20),
            Character = "ProbeCharacter",
            Kind = "death",
            Reason = "killed by the fierce purple worm",
            Lines = new List<string>
            {
                "The fierce purple worm chomps you for 108 damage!",
                "You have been killed!",
            },
        };
        // The events fall at 1:20, 2:30, 2:40 and 2:44 after the stamp, which places them among
        // the past sessions.
        EventLog.Append(death, path: null);

        var escape = new LoggedEvent
        {
            AtUtc = stamp.AddHours(2).AddMinutes(30),
            Character = "ProbeCharacter",
            Kind = "escape",
            Reason = "hung up at 18% health",
        };
        EventLog.Append(escape, path: null);

        var outage = new LoggedEvent
        {
            AtUtc = stamp.AddHours(2).AddMinutes(40),
            Character = "ProbeCharacter",
            Kind = "disconnected",
            Reason = "dropped off the BBS",
            HealthBefore = 62,
        };
        EventLog.Append(outage, path: null);

        EventLog.Append(new LoggedEvent
        {
            AtUtc = stamp.AddHours(2).AddMinutes(44),
            Character = "ProbeCharacter",
            Kind = "reconnected",
            Reason = "came back",
        }, path: null);

        // Two sessions for the same name, on different boards.
        var running = new HistoryEntry
        {
            Character = "ProbeCharacter",
            StartedUtc = stamp.AddHours(5),
            EndedUtc   = DateTime.UtcNow,
            Config     = "ProbeCharacterMain",
            Loop       = "Deep Halls",
            MegaMud    = new MegaMudSnapshot
            {
                ReadAtUtc = DateTime.UtcNow,
                Figures =
                {
                    ["Stats/Duration"]      = "00:41:12",
                    ["Stats/Exp. made"]     = "9,204,663",
                    ["Stats/Exp. rate"]     = "1,802 k/hr",
                    ["Stats/Will level in"] = "9-10 hours",
                    ["Session/Killed"]      = "318 monsters",
                },
            },
        };

        // This entry shares the character name with the one above but has a different Config.
        // Together they give the panel two running sessions with the same name.
        var alsoRunning = new HistoryEntry
        {
            Character = "ProbeCharacter",
            Config    = "ProbeOnOtherBoard",
            StartedUtc = stamp.AddHours(6),
            EndedUtc   = DateTime.UtcNow,
            Loop      = "Misty Bog",
            MegaMud   = new MegaMudSnapshot
            {
                ReadAtUtc = DateTime.UtcNow,
                Figures =
                {
                    ["Stats/Duration"]      = "00:12:40",
                    ["Stats/Exp. made"]     = "412,900",
                    ["Stats/Exp. rate"]     = "1,955 k/hr",
                    ["Stats/Will level in"] = "3-4 days",
                },
            },
        };

        // The Running delegate ignores its argument and always returns both entries.
        var panel = new HistoryPanel
        {
            Dock = DockStyle.Fill,
            Running = _ => new[] { running, alsoRunning },
        };

        // The fill step selects the character's main configuration after the theme has been
        // applied.
        return RunPanel(panel, "History Probe", new Size(1280, 520), outPng,
                        () => panel.ShowSession("ProbeCharacter", "ProbeCharacterMain"),
                        label: "HISTORY", contentOk: true);
    }

    //  Host a control in a plain window of a known size, let it lay out,
    //  run the geometry checks, write a PNG. Shared by the panel probes.
    private static int RunPanel(Control panel, string title, Size size, string outPng,
                                Action fill, string label, bool contentOk)
    {
        // Not shown in the taskbar. The window exists only to host the panel for measuring and
        // capturing.
        using var form = new Form
        {
            Text = title,
            ClientSize = size,
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = false,
        };

        // No TopMost: it floats above the MegaMUD windows and hides them.
        form.Controls.Add(panel);
        // The theme is applied before fill, so fill sees the themed controls.
        Theme.Apply(form);
        fill();

        var exit = 1;
        form.Shown += (_, _) =>
        {
            var settle = new System.Windows.Forms.Timer { Interval = 700 };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                // Passes only if nothing is clipped and the caller's contentOk is true.
                exit = CheckNothingClipped(form) == 0 && contentOk ? 0 : 1;
                Capture(form, outPng);
                form.Close();
            };
            settle.Start();
        };

        Application.Run(form);
        Console.WriteLine(exit == 0 ? $"\n{label} OK" : $"\n{label} PROBE FAILED");
        return exit;
    }

    /// <summary>
    /// Longer text is cut to 57 characters plus "...", so a 75-character label prints as 60
    /// characters.
    /// </summary>
    private static string Short(string text) =>
        text.Length > 60 ? text[..57] + "..." : text;

    // -----------------------------------------------------------------
    //  Checks geometry rather than colour: what gets measured is whether
    //  each label's own text would fit in the box it was given, and whether
    //  every list cell fits its column.
    // -----------------------------------------------------------------
    private static int CheckNothingClipped(Form form)
    {
        // Collects every problem first, prints them, and returns 1 if there was any problem.
        var client   = form.ClientRectangle;
        var failures = new List<string>();

        foreach (var label in AllControls(form).OfType<Label>())
        {
            // Hidden labels are neither checked nor printed.
            if (!label.Visible) continue;

            var screen = form.RectangleToClient(label.RectangleToScreen(label.ClientRectangle));
            var needed = TextRenderer.MeasureText(label.Text, label.Font);

            // Only the right and bottom edges are tested. Because of else-if, a label already off
            // the window is not also reported for width.
            if (screen.Right > client.Right || screen.Bottom > client.Bottom)
                failures.Add($"off the window: '{Short(label.Text)}'");
            else if (needed.Width > label.Width + 2)
                failures.Add($"text wider than its label: '{Short(label.Text)}'");

            // Every visible label is printed, whether it passed or failed.
            Console.WriteLine($"    {screen,-34} needs {needed.Width,4}px  '{Short(label.Text)}'");
        }

        foreach (var list in AllControls(form).OfType<ListView>())
        {
            if (!list.Visible) continue;
            var columns = list.Columns.Cast<ColumnHeader>().Sum(c => c.Width);
            Console.WriteLine($"    list: {columns}px of columns in {list.ClientSize.Width}px");
            // Unlike the launcher probe, this check allows no slack.
            if (columns > list.ClientSize.Width)
                failures.Add("a list needs a horizontal scrollbar");
            if (list.Items.Count == 0)
                failures.Add("a list is empty");

            // Each cell is checked against its column. The loop stops at whichever is fewer,
            // columns or sub-items.
            foreach (ListViewItem item in list.Items)
                for (var i = 0; i < list.Columns.Count && i < item.SubItems.Count; i++)
                {
                    var text = item.SubItems[i].Text;
                    // Empty cells are skipped because they cannot overflow.
                    if (text.Length == 0) continue;
                    var needed = TextRenderer.MeasureText(text, item.SubItems[i].Font);
                    if (needed.Width > list.Columns[i].Width - CellPadding)
                        failures.Add($"'{Short(text)}' is cut off in column '{list.Columns[i].Text}'");
                }
        }

        // Distinct removes repeated messages from the printout only. The pass test below counts
        // every failure, including duplicates.
        foreach (var failure in failures.Distinct())
            Console.WriteLine("  [FAIL] " + failure);
        if (failures.Count == 0)
            Console.WriteLine("  [PASS] every figure and column fits");

        return failures.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Paints each visible child, then its own children, onto bmp in form coordinates.
    /// </summary>
    private static void DrawChildren(Control parent, Bitmap bmp, Point origin)
    {
        // The last child in the collection is the bottom of the z-order, so it is drawn first.
        foreach (var child in parent.Controls.Cast<Control>().Reverse().Where(c => c.Visible))
        {
            // Offsets build up through the recursion, so a nested child lands at its parent's
            // position plus its own.
            var at = new Point(origin.X + child.Left, origin.Y + child.Top);
            // A Bitmap cannot be created with zero width or height, so zero-sized children get a
            // 1x1 image.
            using (var part = new Bitmap(Math.Max(1, child.Width), Math.Max(1, child.Height)))
            {
                child.DrawToBitmap(part, new Rectangle(Point.Empty, part.Size));
                using var g = Graphics.FromImage(bmp);
                g.DrawImage(part, at);
            }
            // Recursing after the child is drawn puts its own children on top of it.
            DrawChildren(child, bmp, at);
        }
    }

    /// <summary>
    /// Lazy pre-order walk of all descendants, not including root. Hidden controls are included, so
    /// callers filter on Visible themselves.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var child in AllControls(c)) yield return child;
        }
    }

    // -----------------------------------------------------------------
    private static void Capture(Form form, string outPng, bool fromScreen = false)
    {
        try
        {
            // Only the client area is captured, at its current size.
            var size = form.ClientSize;
            using var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // DrawToBitmap renders the form including child windows hosted in-process. Mono's
            // renders only the control it is asked for, so there each child is drawn over its
            // parent in turn. A window embedded from another process is drawn by neither, so
            // that shot is copied from the screen.
            if (fromScreen)
            {
                using var g = Graphics.FromImage(bmp);
                // Copies whatever is on screen over the form's client area, including any window
                // lying on top of it.
                g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, size);
            }
            else
            {
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, size));
                if (MonoRuntime.Present) DrawChildren(form, bmp, Point.Empty);
            }
            bmp.Save(outPng, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine($"\nScreenshot -> {outPng}  ({size.Width}x{size.Height})");
        }
        catch (Exception ex)
        {
            Console.WriteLine("\nScreenshot failed: " + ex.Message);
        }
    }

    public static void AttachConsoleIfNeeded()
    {
        if (!AttachConsole(-1)) AllocConsole();
    }

    /// <summary>
    /// Only ever lowers ok, so a later pass cannot undo an earlier failure.
    /// </summary>
    private static void Check(string name, bool passed, string detail, ref bool ok)
    {
        if (!passed) ok = false;
        Console.WriteLine($"  [{(passed ? "PASS" : "FAIL")}] {name,-34} {detail}");
    }
}
