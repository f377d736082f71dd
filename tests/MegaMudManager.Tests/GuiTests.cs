using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// The windows that need no MegaMUD window, built from the manager's own classes the way the main
/// window joins them, under Xvfb. One class, so they never run side by side: the theme is
/// process-wide and the overview reads the settings.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class GuiTests : DataFolderScope
{
    private static readonly DateTime T0 = new(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The running session on top, then the finished ones of this config and the records from
    /// before configs were told apart, newest first; another config's sessions, running or not,
    /// are not listed. Events are all of them until a session is chosen, then that session's own.
    /// </summary>
    [Fact]
    public void HistoryPanelListsTheStoredSessionsOfOneConfig()
    {
        Session(T0.AddHours(1), "pip.ini", xp: 100);
        Session(T0.AddHours(2), "other.ini", xp: 200);
        Session(T0.AddHours(3), null, xp: 300);
        EventLog.Append(new LoggedEvent { AtUtc = T0.AddMinutes(30), Kind = EventLog.Death, Character = "Pippin", Config = "pip", Reason = "troll" });
        HistoryEntry Live(string config) => new() { Character = "Pippin", Config = config, StartedUtc = T0.AddHours(4), EndedUtc = T0.AddHours(5) };

        using var form = new StatsForm();
        using var panel = new HistoryPanel { Dock = DockStyle.Fill, Running = _ => [Live("other"), Live("pip")] };
        form.Controls.Add(panel);
        Theme.Apply(form);
        panel.ShowSession("Pippin", "pip");
        form.Show();

        var lists = All(panel).OfType<ListView>().ToList();
        var rows = lists[0].Items.Cast<ListViewItem>().ToList();
        var headers = lists[0].Columns.Cast<ColumnHeader>().Select(c => c.Text).ToList();
        Assert.Equal(new[] { "running now", T0.AddHours(3).ToLocalTime().ToString("g"), T0.AddHours(1).ToLocalTime().ToString("g") },
            rows.Select(r => r.Text));
        Assert.Equal(new[] { "pip", "-", "pip" }, rows.Select(r => r.SubItems[headers.IndexOf("Config")].Text));
        Assert.Equal(new[] { "-", "300", "100" }, rows.Select(r => r.SubItems[headers.IndexOf("Experience")].Text));
        Assert.Equal("troll", lists[1].Items.Cast<ListViewItem>().Single().SubItems[2].Text);

        rows[1].Selected = true;
        Assert.Equal("Nothing recorded.", lists[1].Items.Cast<ListViewItem>().Single().Text);
    }

    /// <summary>
    /// Docked sessions first in tab order, the rest by name; the summary counts them by state; a row
    /// stands for whichever character its process holds now.
    /// </summary>
    [Fact]
    public void SessionOverviewShowsTheSessionsItIsGiven()
    {
        List<SessionFacts> facts =
        [
            Facts(1, "Cadfael", SessionState.Active, docked: false),
            Facts(2, "Brannoc", SessionState.Offline, docked: true),
            Facts(3, "Aldric", SessionState.Online, docked: false),
        ];
        using var form = new Form { ClientSize = new Size(1080, 380), ShowInTaskbar = false };
        using var overview = new SessionOverview { Dock = DockStyle.Fill, SessionsForProbe = () => facts, DockedProvider = () => [(nint)0x1002] };
        form.Controls.Add(overview);
        Theme.Apply(form);
        form.Show();

        var list = All(overview).OfType<ListView>().Single();
        // The overview fills its rows from a worker, posted back through the message queue.
        Until(() => list.Items.Count > 0 ? list : null, 5);

        Assert.Equal(new[] { "■ Brannoc", "Aldric", "Cadfael" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal(Theme.Offline, list.Items[0].ForeColor);
        Assert.Contains("3 sessions - 1 active, 1 online, 1 offline - 1 docked", All(overview).OfType<Label>().Select(l => l.Text));

        // Another character loaded in the same process keeps the row, which now stands for it.
        facts[0] = Facts(1, "Dunstan", SessionState.Active, docked: false);
        overview.Refresh(force: true);
        Until(() => list.Items[2].Text == "Dunstan" ? list : null, 5);
        Assert.Equal("Dunstan (Warrior)", ((RunningInstance)list.Items[2].Tag!).Title);
    }

    /// <summary>Each way the hint can read: nothing found, characters only, sessions only, both.</summary>
    [Theory]
    [InlineData(0, 0, "No characters found yet. Open Character will ask where MegaMUD is.")]
    [InlineData(1, 0, "1 character ready to open.")]
    [InlineData(0, 2, "2 MegaMUD sessions already running - import them to take them over.")]
    [InlineData(4, 2, "4 characters ready to open, and 2 sessions already running you can import.")]
    [InlineData(1, 1, "1 character ready to open, and 1 session already running you can import.")]
    public void WelcomeHintSaysWhatThereIsToWorkWith(int characters, int running, string hint)
    {
        using var panel = new WelcomePanel();

        panel.ShowCounts(characters, running);

        Assert.Contains(hint, All(panel).Select(c => c.Text));
    }

    /// <summary>
    /// Every character is listed, the one being played marked; typing narrows the list, and a
    /// search down to one character opens it without a selection.
    /// </summary>
    [Fact]
    public void LauncherListsAndFiltersTheLibrary()
    {
        var exe = Write(Path.Combine("Game", "megamud.exe"));
        Write(Path.Combine("Game", "Chars", "frodo.ini"), "[Player]\r\nName=Frodo\r\n");
        Write(Path.Combine("Game", "Chars", "sam.ini"), "[Player]\r\nName=Samwise\r\n");
        Write(Path.Combine("Game", "Chars", "merry.ini"), "[Player]\r\nName=Meriadoc\r\n");
        var library = CharacterLibrary.Discover([exe]);
        IReadOnlyList<CharacterEntry>? opened = null;

        using var dialog = new CharacterLauncherDialog(exe, library, CharacterLibrary.RunningConfigNames(["Samwise (Hobbit) [sam] - MegaMUD"]));
        dialog.OpenRequested += chosen => opened = chosen;
        dialog.Show();
        Application.DoEvents();
        var list = All(dialog).OfType<ListView>().Single();

        Assert.Equal(new[] { "Frodo", "Meriadoc", "Samwise" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
        Assert.Equal("Running", list.Items.Cast<ListViewItem>().Single(i => i.Text == "Samwise").SubItems[4].Text);

        All(dialog).OfType<TextBox>().Single().Text = "  ROD ";
        Assert.Equal("Frodo", Assert.Single(list.Items.Cast<ListViewItem>()).Text);
        ButtonIn("&Open", dialog).PerformClick();
        Assert.Equal("frodo", Assert.Single(opened!).ConfigName);
    }

    /// <summary>
    /// Each move and tick hands out the whole arrangement; the overview shows it, and a new one
    /// starts with it.
    /// </summary>
    [Fact]
    public void ColumnArrangementFollowsTheDialog()
    {
        var changes = new List<List<MonitorColumnSetting>>();
        using var dialog = new ColumnConfigDialog(MonitorColumns.Defaults());
        dialog.Show();
        Application.DoEvents();
        dialog.ArrangementChanged += (_, arrangement) => changes.Add(arrangement);
        var columns = All(dialog).OfType<ListView>().Single();

        columns.Items[1].Selected = true;
        ButtonIn("Move &up", dialog).PerformClick();
        ButtonIn("Move &up", dialog).PerformClick();
        columns.Items[2].Checked = false;

        Assert.Equal(2, changes.Count);
        Assert.Equal(new[] { "class", "char_name", "health" }, changes[1].Take(3).Select(s => s.Id));
        Assert.False(changes[1][2].Visible);

        using (var overview = new SessionOverview { SessionsForProbe = () => [] })
        {
            overview.ApplyColumnArrangement(changes[1]);
            Assert.Equal(new[] { "Class", "Character", "Mana" }, Headers(overview).Take(3));
        }
        using var reopened = new SessionOverview { SessionsForProbe = () => [] };
        Assert.Equal(new[] { "Class", "Character", "Mana" }, Headers(reopened).Take(3));
    }

    /// <summary>
    /// A switch recolours an open form: a colour from the old palette keeps its role, anything
    /// else takes the plain colour for its kind; an unknown name falls back to Dark.
    /// </summary>
    [Fact]
    public void ThemeSwitchRecoloursAnOpenForm()
    {
        var was = Theme.Current;
        try
        {
            Theme.Use(Theme.ByName("Dark"));
            using var form = new Form { ShowInTaskbar = false };
            var muted = new Label { ForeColor = Theme.Muted };
            var plain = new Label();
            var box = new TextBox();
            form.Controls.AddRange([muted, plain, box]);
            form.Show();

            Theme.Use(Theme.ByName(" light "));
            Theme.Apply(form);

            var light = Theme.Current;
            Assert.Equal(("Light", false), (light.Name, Theme.IsDark));
            Assert.Equal((light.Background, light.Muted, light.Foreground, light.Surface),
                (form.BackColor, muted.ForeColor, plain.ForeColor, box.BackColor));

            Theme.Use(Theme.ByName("Solarized"));
            Theme.Apply(form);
            Assert.Equal(("Dark", Theme.Muted), (Theme.Current.Name, muted.ForeColor));
        }
        finally { Theme.Use(was); }
    }

    private static void Session(DateTime ended, string? ini, long xp) =>
        SessionHistory.Append(SessionHistory.EntryFor(new SessionStats { StartedUtc = ended.AddMinutes(-50), XpTotal = xp },
            "Pippin", "Shire", ended, characterFile: ini));

    private static SessionFacts Facts(int n, string name, SessionState state, bool docked) =>
        new(1000 + n, (nint)(0x1000 + n), name, "Warrior", "Shire", state, "1 k/hr", "Resting", 90, "Loop", "1 day", "", docked, name);

    private static IEnumerable<string> Headers(SessionOverview overview) =>
        All(overview).OfType<ListView>().Single().Columns.Cast<ColumnHeader>().Select(c => c.Text);

    private static Button ButtonIn(string text, Control root) => All(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>Every control under <paramref name="root"/>, depth first.</summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Polls until <paramref name="find"/> gives an answer, pumping this thread's messages
    /// unless told not to; fails after <paramref name="seconds"/>.</summary>
    internal static T Until<T>(Func<T?> find, int seconds, bool pump = true) where T : class
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (pump) Application.DoEvents();
            if (find() is { } found) return found;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"Not there within {seconds} seconds.");
    }
}
