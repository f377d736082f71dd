using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Answers one question: does MegaMUD re-read its BBS entry every time it connects,
/// or does it hold the address it started with?
///
/// If it re-reads, a docked session can be moved onto the proxy by rewriting one field
/// and reconnecting, which avoids restarting a character.
///
/// Uses two throwaway local listeners and an entry that no character has, so nothing real
/// is touched. The probe owns its own scratch folder and removes it afterwards.
/// </summary>
internal static class ReconnectProbe
{
    private const string ProbeBbs = "ManagerReconnectProbe";

    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();

        if (!File.Exists(exePath))
        {
            Console.WriteLine("No MegaMUD at " + exePath);
            return 1;
        }

        // The first non-empty parent folder of the character directories is taken as MegaMUD's
        // data folder, and the BBS and Chars paths are built under it.
        var megaMudDir = MegaMudConfig.CharacterDirectories(exePath)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault(d => !string.IsNullOrEmpty(d));

        if (megaMudDir is null)
        {
            Console.WriteLine("Could not find MegaMUD's data directory.");
            return 1;
        }

        var bbsFolder = Path.Combine(megaMudDir, "BBS", ProbeBbs);
        var charIni   = Path.Combine(megaMudDir, "Chars", "ManagerReconnectProbe.ini");

        Process? process = null;

        // The listeners are declared outside the try, so they are disposed only after the finally
        // has killed MegaMUD and removed the files.
        using var listenerA = new CountingListener("A");
        using var listenerB = new CountingListener("B");
        try
        {
            listenerA.Start();
            listenerB.Start();
            Console.WriteLine($"Listener A on 127.0.0.1:{listenerA.Port}");
            Console.WriteLine($"Listener B on 127.0.0.1:{listenerB.Port}");
            Console.WriteLine("Probe BBS entry: " + bbsFolder);

            Directory.CreateDirectory(bbsFolder);
            Directory.CreateDirectory(Path.Combine(megaMudDir, "Chars"));
            // Listener A gets the first address, so a later connection at B can only have come
            // from the rewritten entry.
            WriteBbs(bbsFolder, listenerA.Port);
            // The INI's BbsName must match ProbeBbs, the section name WriteBbs writes, or MegaMUD
            // would not find the probe's entry.
            File.WriteAllText(charIni, "[BBS]\r\nBbsName=ManagerReconnectProbe\r\nUserID=probe\r\n\r\n[Player]\r\nName=Probe\r\n");

            // Start it pointed at A, then move it to B, so the source of any redirect is certain
            Console.WriteLine("\nStarting MegaMUD...");
            process = LaunchWith(exePath, charIni);
            var hwnd = WaitForWindow(process, TimeSpan.FromSeconds(30));
            if (hwnd == IntPtr.Zero)
            {
                Console.WriteLine("FAILED: MegaMUD's window never appeared.");
                return 1;
            }

            Console.WriteLine($"Window 0x{hwnd:X}  '{Win32.TitleOf(hwnd)}'");
            DumpMenu(hwnd);

            Console.WriteLine("\nAsking MegaMUD to connect...");
            if (!PostCommand(hwnd, "connect", avoid: "disconnect"))
            {
                Console.WriteLine("FAILED: no Connect item on the menu.");
                return 1;
            }
            // The first connection has to be a real one: until it lands, we do not know the
            // probe entry is being read at all, only that it is possible.
            if (!listenerA.WaitForConnection(TimeSpan.FromSeconds(25)))
            {
                Console.WriteLine("\nINCONCLUSIVE: MegaMUD never connected to listener A, so it was not reading the probe entry at all.");
                // Exit code 2 separates "never read the entry" from a plain fail, which uses exit
                // code 1.
                return 2;
            }

            Console.WriteLine($"\n[OK] first connection arrived at A ({listenerA.Count} total)");
            Console.WriteLine($"Rewriting the entry to point at B ({listenerB.Port})...");
            // The entry is rewritten while A's connection is still open, so the reconnect has to
            // read the file again to pick up B.
            WriteBbs(bbsFolder, listenerB.Port);

            Console.WriteLine("Asking MegaMUD to disconnect and reconnect...");
            var reconnected = DriveReconnect(hwnd);
            if (!reconnected)
                Console.WriteLine("  (no Connect item found on the menu - drop the connection instead)");

            // Closing A from our side makes sure the first session is gone even if the menu hangup
            // was not found or did not take effect.
            listenerA.DropAll();

            var movedToB = listenerB.WaitForConnection(TimeSpan.FromSeconds(25));
            // The first connection at A is subtracted, so this counts only the reconnections that
            // went to the old address.
            var strayAtA = listenerA.Count - 1;

            Console.WriteLine();
            Console.WriteLine("=== RESULT ===");
            if (movedToB)
            {
                Console.WriteLine("  [PASS] the reconnection arrived at B.");
                Console.WriteLine("  MegaMUD re-reads the BBS address on every connection, so a docked");
                Console.WriteLine("  session CAN be moved onto the proxy by rewriting the entry and");
                Console.WriteLine("  reconnecting - no restart needed.");
                return 0;
            }

            Console.WriteLine($"  [FAIL] nothing arrived at B (A saw {strayAtA} further connection(s)).");
            Console.WriteLine("  MegaMUD holds the address it started with, so redirecting a live");
            Console.WriteLine("  session cannot work; the character has to be restarted to move it.");
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Probe failed: " + ex.Message);
            return 1;
        }
        finally
        {
            if (process is not null && !process.HasExited)
            {
                // Kill comes before Cleanup so MegaMUD no longer holds the scratch INI files while
                // they are deleted.
                try { process.Kill(); process.WaitForExit(5_000); }
                catch (Exception ex) { Console.WriteLine("(could not stop the probe's MegaMUD: " + ex.Message + ")"); }
            }

            Cleanup(bbsFolder, charIni);
        }
    }

    /// <summary>
    /// ArgumentList quotes the INI path, so a data folder containing spaces still reaches MegaMUD
    /// as one argument.
    /// </summary>
    private static Process LaunchWith(string exePath, string charIni) => Process.Start(new ProcessStartInfo(exePath)
    {
        UseShellExecute = false,
        ArgumentList = { charIni },
    })!;

    private static void WriteBbs(string folder, int port)
    {
        File.WriteAllText(Path.Combine(folder, "BBS.INI"),
            $"[{ProbeBbs}]\r\nPhoneNum=\r\nTelnetAddr=127.0.0.1\r\nTelnetPort={port}\r\n");
    }

    private static IntPtr WaitForWindow(Process p, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Stops early if MegaMUD exits, so a crash at start-up does not wait out the whole
        // timeout.
        while (DateTime.UtcNow < deadline && !p.HasExited)
        {
            var hit = IntPtr.Zero;
            Win32.EnumWindows((window, _) =>
            {
                // Only a top-level window of class MMMAIN owned by this process is accepted, so
                // other running MegaMUD copies are ignored.
                if (Win32.ClassNameOf(window) != "MMMAIN") return true;
                Win32.GetWindowThreadProcessId(window, out var owner);
                if ((int)owner != p.Id) return true;
                hit = window;
                // Returning false stops EnumWindows at the first match.
                return false;
            }, IntPtr.Zero);

            if (hit != IntPtr.Zero) return hit;
            Thread.Sleep(200);
        }
        return IntPtr.Zero;
    }

    private static void DumpMenu(IntPtr hwnd)
    {
        var menu = Win32.GetMenu(hwnd);
        if (menu == IntPtr.Zero) { Console.WriteLine("\n(no menu bar)"); return; }
        Console.WriteLine("\n=== MENU ===");
        var count = Win32.GetMenuItemCount(menu);
        for (var i = 0; i < count; i++)
        {
            var text = Win32.MenuTextAt(menu, i);
            Console.WriteLine("  " + text);
            var sub = Win32.GetSubMenu(menu, i);
            if (sub == IntPtr.Zero) continue;
            var subCount = Win32.GetMenuItemCount(sub);
            for (var j = 0; j < subCount; j++)
            {
                var t = Win32.MenuTextAt(sub, j);
                if (t.Length > 0) Console.WriteLine($"      {t}   (id {Win32.GetMenuItemID(sub, j)})");
            }
        }
    }

    /// <summary>
    /// Drops the connection through the menu and connects again.
    /// Returns false if no Connect item can be found on MegaMUD's menu.
    /// </summary>
    private static bool DriveReconnect(IntPtr hwnd)
    {
        // There is no single "reconnect" command, so: drop the line, then connect again.
        // If MegaMUD does read the BBS entry on each connect, the second one picks up the
        // rewritten address.
        if (PostCommand(hwnd, "hangup")) Thread.Sleep(3_000);
        return PostCommand(hwnd, "connect", avoid: "disconnect");
    }

    private static bool PostCommand(IntPtr hwnd, string needle, string? avoid = null)
    {
        var menu = Win32.GetMenu(hwnd);
        if (menu == IntPtr.Zero) return false;

        var id = FindCommand(menu, needle, avoid);
        if (id == 0) return false;

        Console.WriteLine($"  posting '{needle}' (id {id})");
        // Posted rather than sent, so the probe does not block inside MegaMUD's command handling.
        Win32.PostMessage(hwnd, Win32.WM_COMMAND, (IntPtr)id, IntPtr.Zero);
        return true;
    }

    private static uint FindCommand(IntPtr menu, string needle, string? avoid = null)
    {
        var count = Win32.GetMenuItemCount(menu);
        for (var i = 0; i < count; i++)
        {
            var sub = Win32.GetSubMenu(menu, i);
            if (sub == IntPtr.Zero) continue;
            var subCount = Win32.GetMenuItemCount(sub);
            for (var j = 0; j < subCount; j++)
            {
                // Ampersands are removed so the search matches the label text without its
                // accelerator marks.
                var text = Win32.MenuTextAt(sub, j).Replace("&", "");
                if (text.Length == 0) continue;
                // Without "avoid", looking for "connect" would also match "Disconnect"; the first
                // remaining match across all submenus wins.
                if (avoid is not null && text.Contains(avoid, StringComparison.OrdinalIgnoreCase)) continue;
                if (!text.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                return Win32.GetMenuItemID(sub, j);
            }
        }
        // Zero means not found, so a real menu command whose id is 0 could not be posted this way.
        return 0;
    }

    private static void Cleanup(string bbsFolder, string charIni)
    {
        try { if (Directory.Exists(bbsFolder)) Directory.Delete(bbsFolder, recursive: true); }
        catch (Exception ex) { Console.WriteLine($"(left {bbsFolder}: {ex.Message})"); }
        // A failure to delete the character INI is ignored without a message, unlike the BBS
        // folder above.
        try { if (File.Exists(charIni)) File.Delete(charIni); } catch { }
    }

    /// <summary>
    /// A local TCP listener that counts connections and shows that the program behind it
    /// really did connect, so the test cannot pass by the client simply being redirected
    /// somewhere that is not listening.
    /// </summary>
    private sealed class CountingListener : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _name;
        private readonly List<TcpClient> _clients = new();
        private readonly CancellationTokenSource _cts = new();
        private int _count;

        public int Port { get; }
        public int Count => Volatile.Read(ref _count);

        public CountingListener(string name)
        {
            _name = name;
            // Port 0 is not available here: it is the entry's "no telnet configured" value
            // and leaves this machine's OCX on the modem path, so probe on a real port.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            // There is a short gap between this Stop and Start in which another program could take
            // the port.
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _listener.Stop();

            _listener = new TcpListener(IPAddress.Loopback, Port);
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        var client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                        // The list is shared with DropAll, which runs on other threads, hence the
                        // lock.
                        lock (_clients) _clients.Add(client);
                        // The count goes up before the greeting is written, so a connection counts
                        // even if the write fails.
                        Interlocked.Increment(ref _count);
                        Console.WriteLine("    <- connection on " + _name);
                        // A bare exchange so MegaMUD gets something to reply to rather than
                        // timing out and reporting a different fault to the one being tested
                        var hello = System.Text.Encoding.ASCII.GetBytes("\r\nProbe listener\r\nlogin: ");
                        await client.GetStream().WriteAsync(hello, _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// since is a baseline count: true once more than that many connections have arrived, and a
        /// final check is made at the deadline.
        /// </summary>
        public bool WaitForConnection(TimeSpan timeout, int since = 0)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (Count > since) return true;
                Thread.Sleep(100);
            }
            return Count > since;
        }

        public void DropAll()
        {
            lock (_clients)
            {
                foreach (var c in _clients) { try { c.Close(); } catch { } }
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            // Cancelling first ends the accept loop before the clients and the listener are torn
            // down.
            _cts.Cancel();
            DropAll();
            try { _listener.Stop(); } catch { }
            _cts.Dispose();
        }
    }
}
