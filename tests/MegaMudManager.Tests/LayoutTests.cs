/*
 * Checks how SessionLayout saves tabs, loads them and turns them into a restore plan, how a saved
 * session is matched to a running instance and compared with another, how WindowLayouts matches a
 * preset against open windows, and the Tile and Cascade geometry of Arrange. Saved layouts go to
 * the temporary root from DataFolderScope; the matching tests pass in running instances and an ini
 * lookup directly.
 */
using System.Drawing;
using MegaMudManager.Core;
using MegaMudManager.Native;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>The saved tabs and how a restore brings them back, and the window layout presets.</summary>
[Collection(DataFolderCollection.Name)]
public class LayoutTests : DataFolderScope
{
    [Fact]
    public void SavedLayoutComesBackAsARestorePlan()
    {
        // Real files, so that whether an exe or ini exists is part of what decides a relaunch.
        var exe = Write("megamud.exe");
        var ini = Write(Path.Combine("Chars", "frodo.ini"));
        new SessionLayout
        {
            Sessions =
            {
                new() { Adopted = true, ProcessId = 4242, Config = "sam" },
                new() { Adopted = false, Host = "bbs.test", Port = 23, Config = "pip" },
                new() { Adopted = true, ExePath = exe, IniPath = ini, Config = "frodo" },
                new() { Adopted = true, ExePath = exe, IniPath = ini + ".gone", Config = "merry" },
                new() { Adopted = true, Config = "sam" },
            },
        }.Save();

        // Only process 4242 is running, and its title names the sam config.
        var plan = SessionLayout.Load().BuildPlan([new RunningInstance(4242, 0, "Sam (Hobbit) [sam]", "")]);

        // The first sam session is reclaimed by its process id.
        Assert.Equal(("sam", 4242), (plan.Reclaimable.Single().Session.Config, plan.Reclaimable.Single().Instance.ProcessId));
        // pip has a host and port to reconnect with; frodo has an exe and an ini that both exist.
        Assert.Equal(new[] { "pip", "frodo" }, plan.Relaunchable.Select(s => s.Config));
        // merry's ini does not exist, and the last sam has neither a process id nor any paths.
        Assert.Equal(new[] { "merry", "sam" }, plan.Lost.Select(s => s.Config));
    }

    /// <summary>A saved session is found again by process id, then by its ini, then by the title's config.</summary>
    [Theory]
    [InlineData(20, null, null, 20)]
    [InlineData(99, "/mud/Chars/BETA.ini", "alpha", 20)]
    [InlineData(99, "/mud/Chars/gamma.ini", "ALPHA", 10)]
    [InlineData(null, null, "gamma", null)]
    public void SavedSessionIsMatchedByPidThenIniThenConfig(int? pid, string? ini, string? config, int? matched)
    {
        RunningInstance[] running = [new(10, 0, "A (Warrior) [alpha]", ""), new(20, 0, "B (Warrior) [beta]", "")];
        // Ini lookup by process: 10 has alpha.ini and every other process has beta.ini.
        string? IniOf(int p) => p == 10 ? "/mud/Chars/alpha.ini" : "/mud/Chars/beta.ini";

        // With pid 99 absent, BETA.ini still finds process 20 despite config alpha, so ini wins
        // over config, ignoring case; gamma.ini matches no ini, so config ALPHA finds 10 by its
        // title.
        var match = SessionLayout.FindMatch(new RestoredSession { ProcessId = pid, IniPath = ini, Config = config }, running, IniOf);

        Assert.Equal(matched, match?.ProcessId);
    }

    /// <summary>Recently closed keeps one entry per character: the ini decides when both have one.</summary>
    [Theory]
    [InlineData("/mud/a.ini", "x", "/MUD/A.ini", "y", true)]
    [InlineData("/mud/a.ini", "x", "/mud/b.ini", "x", false)]
    [InlineData(null, "frodo", "/mud/b.ini", "FRODO", true)]
    [InlineData(null, " ", null, " ", false)]
    public void SameCharacterPrefersTheIni(string? iniA, string? configA, string? iniB, string? configB, bool same) =>
        Assert.Equal(same, SessionLayout.SameCharacter(
            new RestoredSession { IniPath = iniA, Config = configA }, new RestoredSession { IniPath = iniB, Config = configB }));

    [Fact]
    public void SavedPresetPlacesRunningCharactersAndNamesTheMissing()
    {
        WindowLayouts.Save([new LayoutPreset("Hunt", [new PlacedWindow("Sam", 0, 0, 800, 600), new PlacedWindow("Pip", 800, 0, 800, 600)])]);

        // Only Sam is open, under the item "tab 1".
        var (placed, missing) = WindowLayouts.Match(Assert.Single(WindowLayouts.Load()), new Dictionary<string, string> { ["Sam"] = "tab 1" });

        Assert.Equal((new Rectangle(0, 0, 800, 600), "tab 1"), (placed.Single().Window.Bounds, placed.Single().Item));
        Assert.Equal(new[] { "Pip" }, missing);
    }

    /// <summary>Five windows tile three across and two down, the last column flush right.</summary>
    [Fact]
    public void TileFillsAnEvenGrid()
    {
        var points = Arrange.Tile(Enumerable.Repeat(new Size(640, 480), 5).ToList(), new Rectangle(0, 0, 1920, 1080));

        // 1920 / 640 gives three columns, and the last column ends flush at 1920; the second row
        // starts at 600, so it ends at the bottom edge, 1080.
        Assert.Equal(new[] { new Point(0, 0), new Point(640, 0), new Point(1280, 0), new Point(0, 600), new Point(640, 600) }, points);
    }

    [Fact]
    public void CascadeWrapsToTheCornerWhenTheScreenRunsOut()
    {
        var points = Arrange.Cascade(Enumerable.Repeat(new Size(400, 300), 5).ToList(), new Rectangle(100, 0, 800, 600), step: 100);

        // Each step moves 100 down and across; a fifth window at (500, 400) would reach 700, past
        // the 600-high area, so it wraps back to the corner (100, 0).
        Assert.Equal(new[] { new Point(100, 0), new Point(200, 100), new Point(300, 200), new Point(400, 300), new Point(100, 0) }, points);
    }
}
