/*
 * Finds MegaMUD's data directory and a BBS entry whose Telnet address is the loopback address, and
 * starts a TCP listener on that entry's port before launching MegaMUD with --plugins and its
 * last-used character INI. It waits for MegaMUD's main window, prints the connect-related menu
 * items, posts the Connect command, lists any dialogs that appeared, then waits for the connection
 * and lets the listener stream combat text for 25 seconds. Run returns 0 on success, 2 when
 * MegaMUD never connected, and 1 for every other failure. The finally block kills the launched
 * MegaMUD, and the listener is disposed when Run returns.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Live experiment for the plugin's combat-log feature: starts MegaMUD with --plugins, has it connect
/// to a local loopback BBS that streams combat text, and leaves the plugin to log what it observes.
/// Only a BBS entry whose address is 127.0.0.1 is used, so nothing touches the network.
/// </summary>
internal static class PluginProbe
{
    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();
        if (!File.Exists(exePath)) { Console.WriteLine("No MegaMUD at " + exePath); return 1; }

        // The first non-empty parent directory among the character directories is taken as the
        // data directory that holds the BBS folder.
        var dataDir = MegaMudConfig.CharacterDirectories(exePath)
            .Select(Path.GetDirectoryName).FirstOrDefault(d => !string.IsNullOrEmpty(d));
        if (dataDir is null) { Console.WriteLine("Could not find MegaMUD's data directory."); return 1; }

        // FindLocalBbs returns a port of 0 when no entry qualifies, which is the signal checked
        // here.
        var (bbsName, port) = FindLocalBbs(dataDir);
        if (port == 0) { Console.WriteLine("No local (127.0.0.1) BBS entry found to hook."); return 1; }
        var charIni = FirstLastIni(exePath); // match MegaMUD's sticky character so the profile is accepted

        Process? megamud = null;
        // The using declaration disposes the listener when Run returns, which is after the finally
        // block has stopped MegaMUD.
        using var bbs = new StreamingListener(port);
        try
        {
            // The listener has to be accepting before MegaMUD starts, so the port is already open
            // when the Connect command fires.
            bbs.Start();
            Console.WriteLine($"Listening on the '{bbsName}' port 127.0.0.1:{port}; sticky char: {charIni ?? "(default)"}");
            Console.WriteLine("Starting MegaMUD with --plugins...");
            megamud = LaunchWith(exePath, charIni);

            var hwnd = WaitForWindow(megamud, TimeSpan.FromSeconds(30));
            if (hwnd == nint.Zero) { Console.WriteLine("FAILED: MegaMUD's window never appeared."); return 1; }
            Console.WriteLine($"Window 0x{hwnd:X}  '{Win32.TitleOf(hwnd)}'");
            DumpMenu(hwnd);

            // "connect" would also match a profile's "Disconnect from current BBS", so exclude Disconnect.
            Console.WriteLine("Posting the Connect command...");
            if (!PostCommand(hwnd, "connect", avoid: "disconnect")) { Console.WriteLine("FAILED: no Connect item on the menu."); return 1; }

            // The pause gives any dialog raised by the connect attempt time to show before the
            // dialogs are listed.
            Thread.Sleep(2500);
            DumpDialogs((uint)megamud.Id);

            // A missing connection returns 2 rather than 1, so it can be told apart from a setup
            // failure.
            if (!bbs.WaitForConnection(TimeSpan.FromSeconds(25)))
            { Console.WriteLine("INCONCLUSIVE: MegaMUD never connected to the local BBS."); return 2; }

            Console.WriteLine("[OK] connected - streaming combat text; the plugin is now logging live events.");
            Thread.Sleep(TimeSpan.FromSeconds(25));
            Console.WriteLine(@"Done. See C:\mmprobe\probe2.log for what the plugin observed.");
            return 0;
        }
        catch (Exception ex) { Console.WriteLine("Probe failed: " + ex.Message); return 1; }
        finally
        {
            // megamud is still null when the exception came before the launch, and then there is
            // nothing to stop.
            if (megamud is not null && !megamud.HasExited)
            {
                try { megamud.Kill(); megamud.WaitForExit(5000); }
                catch (Exception ex) { Console.WriteLine("(could not stop the probe's MegaMUD: " + ex.Message + ")"); }
            }
        }
    }

    private static Process LaunchWith(string exePath, string? charIni)
    {
        // The working directory is set to MegaMUD's own folder, and a null or empty charIni
        // launches with --plugins alone.
        var psi = new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exePath)! };
        psi.ArgumentList.Add("--plugins");
        if (!string.IsNullOrEmpty(charIni)) psi.ArgumentList.Add(charIni);
        return Process.Start(psi)!;
    }

    /// <summary>Picks the first loopback BBS entry: its name and TelnetPort.</summary>
    private static (string name, int port) FindLocalBbs(string dataDir)
    {
        var root = Path.Combine(dataDir, "BBS");
        if (!Directory.Exists(root)) return ("", 0);
        // The first match in the order Directory.GetDirectories returns wins, and the folder name
        // becomes the BBS name.
        foreach (var dir in Directory.GetDirectories(root))
        {
            var ini = Path.Combine(dir, "BBS.INI");
            if (!File.Exists(ini)) continue;
            var lines = File.ReadAllLines(ini);
            // Spaces are removed before comparing, so a key written as "TelnetAddr = ..." still
            // matches.
            var local = lines.Any(l => l.Replace(" ", "").StartsWith("TelnetAddr=127.0.0.1", StringComparison.OrdinalIgnoreCase));
            var portLine = lines.FirstOrDefault(l => l.Replace(" ", "").StartsWith("TelnetPort=", StringComparison.OrdinalIgnoreCase));
            // The text after the first '=' is parsed, and an entry whose port is not a number is
            // skipped instead of failing the search.
            if (local && portLine is not null && int.TryParse(portLine.Split('=')[1].Trim(), out var port))
                return (Path.GetFileName(dir), port);
        }
        return ("", 0);
    }

    /// <summary>
    /// Reads MegaMud.INI beside the executable and returns the first LastIni value that names a
    /// file that exists, or null.
    /// </summary>
    private static string? FirstLastIni(string exePath)
    {
        var dataIni = Path.Combine(Path.GetDirectoryName(exePath)!, "MegaMud.INI");
        if (!File.Exists(dataIni)) return null;
        foreach (var raw in File.ReadAllLines(dataIni))
        {
            var line = raw.Replace(" ", "");
            if (line.StartsWith("LastIni", StringComparison.OrdinalIgnoreCase) && raw.Contains('='))
            {
                // Splitting into at most two parts keeps any '=' inside the path itself.
                var path = raw.Split('=', 2)[1].Trim();
                if (path.Length > 0 && File.Exists(path)) return path;
            }
        }
        return null;
    }

    private static nint WaitForWindow(Process p, TimeSpan timeout)
    {
        // Stop polling the instant the process exits - otherwise a MegaMUD that dies at start blocks
        // here for the full timeout (EnumWindows over the whole desktop, repeatedly).
        var deadline = DateTime.UtcNow + timeout;
        // Polls about every 200ms until the timeout or until the process exits, and returns zero
        // in both cases.
        while (DateTime.UtcNow < deadline && !p.HasExited)
        {
            var hit = nint.Zero;
            // The callback returns false at the first MMMAIN window owned by this process, which
            // stops the enumeration early.
            Win32.EnumWindows((h, _) =>
            {
                if (Win32.ClassNameOf(h) != "MMMAIN") return true;
                Win32.GetWindowThreadProcessId(h, out var pid);
                if ((int)pid != p.Id) return true;
                hit = h; return false;
            }, nint.Zero);
            if (hit != nint.Zero) return hit;
            Thread.Sleep(200);
        }
        return nint.Zero;
    }

    private static void DumpMenu(nint hwnd)
    {
        var menu = Win32.GetMenu(hwnd);
        if (menu == nint.Zero) { Console.WriteLine("(no menu bar)"); return; }
        Console.WriteLine("=== MENU (items mentioning connect/dial/hangup/logon) ===");
        var count = Win32.GetMenuItemCount(menu);
        for (var i = 0; i < count; i++)
        {
            var sub = Win32.GetSubMenu(menu, i);
            if (sub == nint.Zero) continue;
            // Ampersands are stripped so the printed labels and keyword checks see the text
            // without mnemonic markers.
            var top = Win32.MenuTextAt(menu, i).Replace("&", "");
            var n = Win32.GetMenuItemCount(sub);
            for (var j = 0; j < n; j++)
            {
                var text = Win32.MenuTextAt(sub, j).Replace("&", "");
                if (text.Length == 0) continue;
                var t = text.ToLowerInvariant();
                // Only submenu items whose lower-cased text has one of these keywords are printed,
                // together with their command IDs.
                if (t.Contains("connect") || t.Contains("dial") || t.Contains("hangup") || t.Contains("logon") || t.Contains("log on") || t.Contains("online"))
                    Console.WriteLine($"  {top} > {text}   (id {Win32.GetMenuItemID(sub, j)})");
            }
        }
    }

    private static void DumpDialogs(uint pid)
    {
        Console.WriteLine("=== dialogs (#32770) up after connect ===");
        // Lists every visible standard dialog window (#32770) owned by the process, whatever its
        // title.
        Win32.EnumWindows((h, _) =>
        {
            Win32.GetWindowThreadProcessId(h, out var owner);
            if (owner == pid && Win32.ClassNameOf(h) == "#32770" && Win32.IsWindowVisible(h))
                Console.WriteLine($"  dialog '{Win32.TitleOf(h)}'");
            return true;
        }, nint.Zero);
    }

    /// <summary>
    /// Walks each submenu in order and posts WM_COMMAND with the ID of the first item containing
    /// needle, skipping any item that contains avoid. It returns true once the message is posted,
    /// which does not show that MegaMUD acted on it.
    /// </summary>
    private static bool PostCommand(nint hwnd, string needle, string? avoid = null)
    {
        var menu = Win32.GetMenu(hwnd);
        if (menu == nint.Zero) return false;
        var count = Win32.GetMenuItemCount(menu);
        for (var i = 0; i < count; i++)
        {
            var sub = Win32.GetSubMenu(menu, i);
            if (sub == nint.Zero) continue;
            var n = Win32.GetMenuItemCount(sub);
            for (var j = 0; j < n; j++)
            {
                var text = Win32.MenuTextAt(sub, j).Replace("&", "");
                if (text.Length == 0) continue;
                if (avoid is not null && text.Contains(avoid, StringComparison.OrdinalIgnoreCase)) continue;
                if (!text.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                var id = Win32.GetMenuItemID(sub, j);
                Console.WriteLine($"  posting '{text.Trim()}' (id {id})");
                // PostMessage does not wait for MegaMUD to handle the command, so the connection
                // is confirmed later by the listener.
                Win32.PostMessage(hwnd, Win32.WM_COMMAND, (nint)id, nint.Zero);
                return true;
            }
        }
        return false;
    }

    /// <summary>Accepts one connection, then streams a short combat fragment on a loop.</summary>
    private sealed class StreamingListener : IDisposable
    {
        private readonly TcpListener _listener;
        /// <summary>
        /// One token cancels the accept, the writes and the delays, so Dispose can end the
        /// background task from any of them.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Incremented on the background task and read on the calling thread, hence Interlocked on
        /// write and Volatile on read.
        /// </summary>
        private int _count;
        public int Port { get; }
        public int Count => Volatile.Read(ref _count);

        public StreamingListener(int port) { Port = port; _listener = new TcpListener(IPAddress.Loopback, port); }

        public void Start()
        {
            _listener.Start();
            // Runs detached, and only one connection is ever accepted; any later connection
            // attempt is left unanswered.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                    Interlocked.Increment(ref _count);
                    Console.WriteLine("    <- MegaMUD connected");
                    var stream = client.GetStream();
                    await Send(stream, "\r\nWelcome to the Test MUD!\r\nYou awaken in a damp cell.\r\n\r\n");
                    // client.Connected reflects the last I/O, so a peer that goes away is usually
                    // noticed as a failed write, which the catch below absorbs.
                    while (!_cts.IsCancellationRequested && client.Connected)
                    {
                        await Send(stream,
                            "A goblin attacks you for 7 damage!\r\n" +
                            "You slash the goblin for 15 damage!\r\n" +
                            "The goblin dies!\r\n" +
                            "You gain 100 experience.\r\n" +
                            "[HP=100/100 MA=50/50]: ");
                        // Repeats the fragment about every 700ms until cancelled.
                        await Task.Delay(700, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            });
        }

        private async Task Send(NetworkStream s, string text)
        {
            // The text is plain ASCII, so each character is sent as one byte.
            var bytes = Encoding.ASCII.GetBytes(text);
            await s.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
        }

        public bool WaitForConnection(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            // Checks every 100ms, and checks once more after the deadline so a connection that
            // lands at the last moment still counts.
            while (DateTime.UtcNow < deadline) { if (Count > 0) return true; Thread.Sleep(100); }
            return Count > 0;
        }

        public void Dispose()
        {
            // Cancelling first ends the pending accept, write or delay before the listener is
            // stopped.
            _cts.Cancel();
            try { _listener.Stop(); } catch { }
            _cts.Dispose();
        }
    }
}
