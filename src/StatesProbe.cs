using MegaMudManager.Core;
using MegaMudManager.Native;


namespace MegaMudManager;

/// <summary>
/// Prints, per running session: the state and rate derived from the status
/// bar, then what the MUD statistics window reports.
/// </summary>
public static class StatesProbe
{
    public static int Run()
    {
        Probe.AttachConsoleIfNeeded();
        foreach (var m in MegaMudDiscovery.FindAll())
        {
            var name = SessionName.Resolve(m.ProcessId, m.Title, m.ExePath);
            var status = StatusBarReader.Read(m.WindowHandle);
            // Capturing is taken from the raw status parts rather than from the parsed state, so
            // both appear side by side.
            bool capturing = status.Parts.Any(p => p.Contains("Capturing", StringComparison.OrdinalIgnoreCase));
            // The stats window rate is printed next to the status bar rate so the two sources can
            // be compared.
            var stats = MegaMudStatsReader.Read(m.WindowHandle);
            Console.WriteLine($"{name,-16} state={status.State,-10} statusRate={status.Rate ?? "-",-12} " +
                              $"capturing={capturing} statsWindowRate={stats.ExperienceRate ?? "-"}");
            Console.WriteLine("    parts: " + string.Join(" || ", status.Parts));
        }
        return 0;
    }
}
