using System.ComponentModel;
using System.Diagnostics;
using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>Every session of one character, from the first night on.</summary>
public sealed class HistoryPanel : UserControl
{
    private readonly BufferedListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
    };

    private readonly Label _totals = new()
    {
        Dock = DockStyle.Bottom,
        Height = 26,
        Padding = new Padding(6, 5, 0, 0),
    };

    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.Muted,
        Visible = false,
        Text = "No sessions recorded yet.",
    };

    private readonly Label _happenedIn = new()
    {
        Dock = DockStyle.Bottom,
        Height = 22,
        Padding = new Padding(6, 3, 0, 0),
    };

    private readonly BufferedListView _events = new()
    {
        Dock = DockStyle.Bottom,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
    };

    // Every five seconds while open, so a session that has just begun, or one in
    // progress, fills in without anyone pressing anything.
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 5000 };

    /// <summary>The sessions running right now, so the one in progress is shown.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, IReadOnlyList<HistoryEntry>>? Running { get; set; }

    /// <summary>
    /// Null means no column has been clicked, and the default order applies.
    /// </summary>
    private int? _sortOn;
    private bool _descending = true;
    private bool _rebuilding;
    private string _character = "";
    private string? _config;
    private IReadOnlyList<LoggedEvent> _allEvents = [];
    /// <summary>
    /// The row keys and column names of the last rebuild, compared on each Draw to choose between
    /// rebuilding and updating in place.
    /// </summary>
    private string[] _rowKeys = [];
    private string[] _columnNames = [];
    private string _eventKeys = "";

    /// <summary>The column everything else is shown beside, whatever column is sorted on.</summary>
    private const string WhenColumn = "When";

    /// <summary>
    /// Every column there is, in the order they are shown. <see cref="Of"/> is
    /// null for columns that have no figure of their own, so the list is never
    /// asked for a value it has not got.
    /// </summary>
    private static readonly Column[] AllColumns =
    [
        new("When", 118, HorizontalAlignment.Left, Of: null),
        new("Config", 196, HorizontalAlignment.Left, r => r.Config),
        new("Ran for", 64, HorizontalAlignment.Right, r => r.Ran),
        new("Experience", 84, HorizontalAlignment.Right, r => r.Experience),
        new("Rate", 74, HorizontalAlignment.Right, r => r.Rate),
        new("To level", 96, HorizontalAlignment.Right, r => r.ToLevel),
        new("Killed", 100, HorizontalAlignment.Right, r => r.Killed),
        new("Loop", 104, HorizontalAlignment.Left, r => r.Loop),
        new("Level", 52, HorizontalAlignment.Right, r => r.Level),
        new("Taken", 64, HorizontalAlignment.Right, r => r.Taken),
        new("Healed", 64, HorizontalAlignment.Right, r => r.Healed),
        new("Died", 52, HorizontalAlignment.Right, r => r.Died),
        new("Source", 86, HorizontalAlignment.Left, r => r.Source),
        new("What happened", 170, HorizontalAlignment.Left, Of: null),
    ];

    /// <summary>One visible column in the list, reading one figure off a session.</summary>
    private sealed record Column(string Name, int Width, HorizontalAlignment Align,
                                 Func<SessionReport, Figure>? Of);

    public HistoryPanel()
    {
        // The guard matters because clearing and refilling the list, and reselecting the pinned
        // row, each raise SelectedIndexChanged. Draw shows the events once, after the rebuild, so
        // they are not refilled over and over mid-rebuild.
        _list.SelectedIndexChanged += (_, _) => { if (!_rebuilding) ShowEventsForSelection(); };
        // This overrides the Nonclickable set in the initializer. ColumnClick is raised only when
        // the headers are clickable, and sorting hangs on it.
        _list.HeaderStyle = ColumnHeaderStyle.Clickable;
        _list.ColumnClick += (_, e) => SortBy(e.Column);
        _list.DoubleClick += (_, _) => ShowEverything();
        _happenedIn.Font = new Font(_happenedIn.Font, FontStyle.Bold);

        _events.Height = LogicalToDeviceUnits(130);
        // Sized so the times read quickly and the words do not crowd them.
        _events.Columns.Add(WhenColumn, LogicalToDeviceUnits(115));
        _events.Columns.Add("What", LogicalToDeviceUnits(110));
        _events.Columns.Add("Detail", LogicalToDeviceUnits(430));
        _events.DoubleClick += (_, _) => ShowMoment();

        // The timer redraws without a rebuild, so only changed cells are touched. It does nothing
        // while hidden or before any character has been chosen.
        _tick.Tick += (_, _) => { if (Visible && _character.Length > 0) Draw(false); };
        _tick.Start();

        Controls.Add(_list);
        Controls.Add(_empty);
        Controls.Add(_happenedIn);
        Controls.Add(_events);
        Controls.Add(_totals);
        Padding = new Padding(4);
    }

    /// <summary>Shows the sessions of one character, narrowed to one config when one is given.</summary>
    public void ShowSession(string character, string? config)
    {
        _character = character ?? "";
        // A blank or whitespace config becomes null, which Mine treats as every config.
        _config = string.IsNullOrWhiteSpace(config) ? null : config;
        Draw(true);
    }

    /// <summary>
    /// Whether a session belongs to the config being shown. Records that carry
    /// no config at all are shown for every session.
    /// </summary>
    private bool Mine(HistoryEntry entry)
        => _config is null || entry.Config is null
           || string.Equals(entry.Config, _config, StringComparison.OrdinalIgnoreCase);

    private void Draw(bool rebuild)
    {
        // First, because one of its numbers can stand in for a column the scan
        // missed - and have to, before the table below is built to show it.
        _allEvents = Core.EventLog.For(_character, _config);
        // Running sessions come from the host and are marked running. Finished ones come from the
        // stored history, both sharing the same event list.
        var reports = (Running?.Invoke(_character) ?? Array.Empty<HistoryEntry>())
            .Where(Mine).Select(e => SessionReport.For(e, _allEvents, running: true)).ToList();
        reports.AddRange(SessionHistory.ReadFor(_character, _config).Select(e => SessionReport.For(e, _allEvents)));

        // A column with nothing to say is left out rather than drawn empty:
        // most sessions never report Taken, and a table that can be nothing but
        // dashes is not a table at all.
        var shown = AllColumns.Where(c => c.Of is null || reports.Any(r => c.Of(r).IsKnown)).ToList();
        var ordered = InOrder(reports, shown).ToList();
        var rows = ordered.Select(r => r.Key).ToArray();
        var headers = shown.Select(c => c.Name).ToArray();

        // The list is refilled only when there is something new to show, or
        // there is no table yet at all: every few seconds, on nothing but that,
        // the whole thing flickered. Otherwise the rows that are there are
        // filled in place.
        if (rebuild || !rows.SequenceEqual(_rowKeys, StringComparer.Ordinal)
                    || !headers.SequenceEqual(_columnNames, StringComparer.Ordinal))
        {
            RebuildList(ordered, shown);
            _rowKeys = rows;
            _columnNames = headers;
        }
        else
        {
            UpdateInPlace(ordered, shown);
        }
        ShowTotals(reports);
        ShowEventsForSelection();
        // The empty-state label and the list fill the same space, so exactly one of them is shown.
        _empty.Visible = reports.Count == 0;
        _list.Visible = reports.Count > 0;
    }

    /// <summary>Updates the sessions still present and in the same order, cell by cell.</summary>
    private void UpdateInPlace(List<SessionReport> ordered, IReadOnlyList<Column> shown)
    {
        _list.BeginUpdate();
        try
        {
            // Both counts are checked. This is reached only when the row keys and headers matched
            // the last rebuild, so they should agree, but an index past either end would throw.
            for (var i = 0; i < ordered.Count && i < _list.Items.Count; i++)
            {
                var item = _list.Items[i];
                // The tag is refreshed so that the events and the double-click detail read the
                // latest report, not the one captured at the last rebuild.
                item.Tag = ordered[i];
                for (var c = 0; c < shown.Count && c < item.SubItems.Count; c++)
                {
                    var (text, colour) = CellFor(ordered[i], shown[c]);
                    // A cell is written only when it differs, because setting Text or ForeColor
                    // repaints it even when the value is the same.
                    if (item.SubItems[c].Text != text) item.SubItems[c].Text = text;
                    if (item.SubItems[c].ForeColor != colour) item.SubItems[c].ForeColor = colour;
                }
            }
        }
        finally { _list.EndUpdate(); }
    }

    private void RebuildList(List<SessionReport> ordered, IReadOnlyList<Column> shown)
    {
        // Remembered by session rather than by row - clearing drops the
        // selection, and the events beneath it ought not to go with it.
        var pinned = _list.SelectedItems.Count > 0
            ? (_list.SelectedItems[0].Tag as SessionReport)?.Key : null;

        _rebuilding = true;
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            // One column per figure there is among the sessions.
            _list.Columns.Clear();
            foreach (var column in shown)
                _list.Columns.Add(column.Name, LogicalToDeviceUnits(column.Width), column.Align);
            foreach (var report in ordered) _list.Items.Add(RowFor(report, shown));

            if (pinned is not null)
                foreach (ListViewItem row in _list.Items)
                    if (row.Tag is SessionReport report && report.Key == pinned)
                    { row.Selected = true; break; }
        }
        finally { _list.EndUpdate(); _rebuilding = false; }
    }

    /// <summary>One row of the list for one session.</summary>
    private ListViewItem RowFor(SessionReport r, IReadOnlyList<Column> shown)
    {
        ListViewItem? item = null;
        // No cell has to carry a figure for a column to be shown: the column
        // exists because one does exist somewhere among the sessions.
        foreach (var column in shown)
        {
            var (text, colour) = CellFor(r, column);
            if (item is null)
            {
                // Without UseItemStyleForSubItems = false, every subitem takes the item's colour
                // and the per-cell colours are ignored.
                item = new ListViewItem(text) { Tag = r, UseItemStyleForSubItems = false };
                item.SubItems[0].ForeColor = colour;
            }
            else
            {
                item.SubItems.Add(text).ForeColor = colour;
            }
        }
        // Double-clicking any of it gives the whole session report.
        if (item is not null) item.ToolTipText = "Double-click for detail.";
        // Shown always keeps the When and What happened columns, since their Of is null, so item
        // is set. The fallback only keeps the return type non-null.
        return item ?? new ListViewItem();
    }

    /// <summary>One cell for one session - its text, and its colour.</summary>
    private (string Text, Color Colour) CellFor(SessionReport r, Column column)
    {
        // The columns with no figure of their own: when it was, and what happened.
        if (column.Of is null)
        {
            // A death outranks anything else said about the session, so the cell turns the warning
            // colour whenever there is one, even if Happened is empty.
            if (column.Name != WhenColumn)
                return (r.Happened, r.Events.Any(e => e.Kind == "death") ? Theme.Warning
                      : r.Happened.Length > 0 ? Theme.Accent : Theme.Muted);
            // A running session has no end yet, so it shows words instead of a time.
            var when = r.Running ? "running now" : r.EndedUtc.ToLocalTime().ToString("g");
            return (when, r.Running ? Theme.Active : _list.ForeColor);
        }

        var figure = column.Of(r);
        var cell = figure.IsKnown ? figure.Text : "-";
        // Counted here rather than reported, in the violet these windows keep
        // for that and for nothing else.
        var colour = figure.Source switch
        {
            FigureSource.Relay => Theme.Relay,
            FigureSource.MegaMud => _list.ForeColor,
            // A dash, in the muted grey everything else left unsaid uses.
            _ => Theme.Muted,
        };
        return (cell, colour);
    }

    private void ShowTotals(List<SessionReport> reports)
    {
        // With no sessions the totals line is blanked, not left showing another character's
        // figures.
        if (reports.Count == 0) { _totals.Text = ""; return; }

        var parts = new List<string> { SessionRows.Plural(reports.Count, "session") };
        var ran = reports.Aggregate(TimeSpan.Zero, (t, r) => t + r.Entry.Duration);
        parts.Add(SessionReport.Describe(ran));

        // A session with no readable experience adds 0, not nothing, so the total still counts the
        // others.
        var experience = reports.Sum(r => SessionReport.AsNumber(r.Experience) ?? 0);
        if (experience > 0) parts.Add($"{experience:N0} experience");

        // The best session is worth more than the average, so it is named when
        // there are enough sessions for the difference to mean anything.
        var rates = reports.Select(r => SessionReport.PerHour(r.Rate.IsKnown ? r.Rate.Text : null))
                           .Where(v => v is > 0).Select(v => v!.Value).OrderBy(v => v).ToArray();
        if (rates.Length > 0)
        {
            // The array is ascending, so the last one is the highest.
            parts.Add("best " + Rate(rates[^1]));
            // The rates are sorted ascending, so Length / 2 is the middle one. With 5 rates it is
            // index 2, the third smallest. With only one or two rates a middle value says nothing
            // beyond the best, so it is skipped.
            if (rates.Length > 2) parts.Add("usually " + Rate(rates[rates.Length / 2]));
        }

        var deaths = reports.Sum(r => r.Events.Count(e => e.Kind == "death"));
        if (deaths > 0) parts.Add(SessionRows.Plural(deaths, "death"));
        if (reports.Any(r => r.Cells.Any(f => f.Source == FigureSource.Relay))) parts.Add("violet: counted here");

        _totals.Text = string.Join("   -   ", parts);
        _totals.ForeColor = Theme.Muted;
    }

    /// <summary>A rate of a thousand and up as k/hr rather than dragging a run of zeros along behind it.</summary>
    private static string Rate(double perHour)
        => perHour >= 1000 ? $"{perHour / 1000:N0} k/hr" : $"{perHour:N0} exp/hr";

    /// <summary>Clicking the same column again turns the order round, as it does in Explorer.</summary>
    private void SortBy(int column)
    {
        // A different column always starts descending. Only a repeat click on the same column
        // flips the order.
        _descending = column == _sortOn ? !_descending : true;
        _sortOn = column;
        // This goes through ShowSession so the list is rebuilt in the new order instead of updated
        // in place.
        ShowSession(_character, _config);
    }

    /// <summary>
    /// The sessions in order: the one running at the very top, and otherwise
    /// most recent first. A click sorts on that column instead - first one way,
    /// then back the other - with the text of the cell as the tie-break.
    /// </summary>
    private IEnumerable<SessionReport> InOrder(IEnumerable<SessionReport> reports,
                                               IReadOnlyList<Column> shown)
    {
        // Ordering descending on a bool puts true first, so a running session stays at the top
        // whatever the sort.
        var running = reports.OrderByDescending(r => r.Running);
        // The sort falls back to the default order when nothing has been clicked, or when the
        // clicked index is past the end. That can happen because the set of shown columns changes
        // as figures come and go, so a stored index may point at a column that is no longer there.
        if (_sortOn is not int index || index >= shown.Count) return running.ThenByDescending(r => r.EndedUtc);

        var column = shown[index];
        if (column.Of is null)
        {
            // What happened sorts by its words; the time sorts by when the
            // session ended.
            if (column.Name != WhenColumn)
                return _descending ? running.ThenByDescending(r => r.Happened, StringComparer.OrdinalIgnoreCase)
                                  : running.ThenBy(r => r.Happened, StringComparer.OrdinalIgnoreCase);
            return _descending ? running.ThenByDescending(r => r.EndedUtc)
                               : running.ThenBy(r => r.EndedUtc);
        }

        // Time and level read as numbers: alphabetical, "2:13:44" is below
        // "45:08" and "9" below "85". A row with nothing to read comes last,
        // whichever way round the sort is, and the text keeps sessions in the
        // same order for whatever reads the same.
        return _descending
            ? running.ThenByDescending(r => SessionReport.AsNumber(column.Of(r)) ?? double.MinValue)
                     .ThenByDescending(r => column.Of(r).Text, StringComparer.OrdinalIgnoreCase)
            : running.ThenBy(r => SessionReport.AsNumber(column.Of(r)) ?? double.MaxValue)
                     .ThenBy(r => column.Of(r).Text, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Everything the history can say, onto the clipboard for a pasted enquiry.</summary>
    public void Copy()
    {
        if (_list.Items.Count == 0) return;

        var text = new System.Text.StringBuilder();
        // The output is tab-separated, with headers first, so it pastes into a spreadsheet as
        // columns.
        text.AppendLine(string.Join('\t',
            _list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex).Select(c => c.Text)));
        foreach (ListViewItem row in _list.Items)
            text.AppendLine(string.Join('\t', row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)));

        // The clipboard can be held by another process and then SetText throws. This is logged,
        // not raised, since nothing depends on the copy.
        try { Clipboard.SetText(text.ToString()); }
        catch (Exception e) { Log.Warn("Could not copy the history: " + e.Message, "history"); }
    }

    private void ShowEventsForSelection()
    {
        // The first chosen session shows its own events; with nothing chosen,
        // every event is shown, capped.
        var chosen = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as SessionReport : null;
        _happenedIn.Text = chosen is null ? "What happened" : $"What happened - {chosen.EndedUtc.ToLocalTime():g}";
        ShowEvents(chosen?.Events ?? _allEvents, capped: chosen is null);
    }

    private void ShowEvents(IReadOnlyList<LoggedEvent> events, bool capped)
    {
        // The same events are shown for as long as nothing has happened, so
        // the list is filled only when they have changed - refilling a sorted
        // list on every beat is what made it flicker when something else forced
        // a repaint mid-way.
        var key = string.Join("|", (capped ? events.Take(200) : events)
                                              .Select(e => e.AtUtc.Ticks + ":" + e.Kind));
        // The key starts as "" and so does an empty event list, so the Items.Count check ensures
        // the first call still fills in the "Nothing recorded." row. After any fill the list holds
        // at least one row.
        if (key == _eventKeys && _events.Items.Count > 0) return;
        _eventKeys = key;

        _events.BeginUpdate();
        try
        {
            _events.Items.Clear();
            // Every session together can run to many events, so the list is
            // capped rather than slowly filling with rows going back to the first.
            foreach (var e in capped ? events.Take(200) : events)
            {
                var row = new ListViewItem(e.AtUtc.ToLocalTime().ToString("g")) { Tag = e };
                row.SubItems.Add(SessionReport.Name(e.Kind));
                row.SubItems.Add(e.Reason ?? "");
                row.ForeColor = e.Kind switch
                {
                    "death" => Theme.Warning,
                    "escape" => Theme.Accent,
                    "disconnected" or "reconnected" => Theme.Muted,
                    _ => _events.ForeColor,
                };
                // The tooltip is offered only when double-clicking will open something.
                if (e.Lines is { Count: > 0 })
                    row.ToolTipText = "Double-click to see what happened.";
                _events.Items.Add(row);
            }
            // The placeholder row has no tag, so double-clicking it opens nothing.
            if (_events.Items.Count == 0)
                _events.Items.Add(new ListViewItem("Nothing recorded.") { ForeColor = Theme.Muted });
        }
        finally { _events.EndUpdate(); }
    }

    /// <summary>Double-clicked - every figure there is for the chosen session.</summary>
    private void ShowEverything()
    {
        if (_list.SelectedItems.Count == 0) return;
        // The tag is checked too, since a row without a session report has nothing to show.
        if (_list.SelectedItems[0].Tag is not SessionReport report) return;

        var list = new FigureList(nameWidth: 200, valueWidth: 330) { Dock = DockStyle.Fill };
        list.Draw(report.Detail);

        using var window = new StatsForm
        {
            Text = $"{_character} - session ending {report.EndedUtc.ToLocalTime():g}",
            ClientSize = new Size(LogicalToDeviceUnits(620), LogicalToDeviceUnits(560)),
            StartPosition = FormStartPosition.CenterParent,
        };
        window.Controls.Add(list);
        // The label is added only when there are no figures, so it stands in for the empty list. It
        // is brought to the front, since the list added first would otherwise lie on top of it.
        if (report.Detail.Count == 0)
        {
            var nothing = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted, Text = "Nothing kept for this session.",
            };
            window.Controls.Add(nothing);
            nothing.BringToFront();
        }
        Theme.Apply(window);
        window.ShowDialog(FindForm()!);
    }

    public void OpenFolder()
    {
        try
        {
            // Each character's own folder rather than the history folder as a
            // whole, so opening one does not spill every character's records out.
            var folder = string.IsNullOrWhiteSpace(_character)
                ? SessionHistory.Folder : HistoryStore.FolderFor(SessionHistory.Folder, _character);
            // The folder is created first so the shell has something to open even before anything
            // has been recorded.
            Directory.CreateDirectory(folder);
            Process.Start(FolderWindow.For(folder));
        }
        catch (Exception e) { Log.Warn("Could not open the history folder: " + e.Message, "history"); }
    }

    /// <summary>The session records and the event records together.</summary>
    public void Clear(IWin32Window owner)
    {
        // Both folders together, including records from before sessions were
        // told apart, which are shown for each of the matching sessions.
        var files = HistoryStore.Everything(SessionHistory.Folder, Core.EventLog.Folder, _character, _config)
                               .Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            MessageBox.Show(owner, "Nothing has been recorded for this session yet.",
                "Clear History", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var who = _config is null ? _character : $"{_character} ({_config})";
        // This file name marks the records that are shared by every session. When one is among the
        // files, the prompt warns that deleting it affects them all.
        var kept = files.Any(f => string.Equals(Path.GetFileNameWithoutExtension(f),
            "(before sessions were told apart)", StringComparison.Ordinal))
            ? Environment.NewLine + Environment.NewLine
              + "This includes records from before sessions were told apart, which are shown for every session of this character."
            : "";
        // Nothing is deleted unless Yes is chosen. Closing the box counts as no.
        if (MessageBox.Show(owner,
                $"Delete every session and event recorded for {who}?"
                + Environment.NewLine + Environment.NewLine
                + "Nothing MegaMUD keeps is touched." + kept,
                "Clear History", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        foreach (var file in files)
        {
            // Each file is deleted on its own, so one that is locked or already gone does not stop
            // the rest.
            try { File.Delete(file); }
            catch (Exception e) { Log.Warn($"Could not clear {file}: {e.Message}", "history"); }
        }

        // This rebuilds from what is left on disk, so any file that could not be deleted still
        // shows.
        ShowSession(_character, _config);
    }

    private void ShowMoment()
    {
        if (_events.SelectedItems.Count == 0) return;
        // Only events carrying captured lines open a window, matching the tooltip that promises
        // one.
        if (_events.SelectedItems[0].Tag is not LoggedEvent e || e.Lines is not { Count: > 0 }) return;

        // A control leaves its font undisposed, so this one is disposed here, after the window.
        using var font = new Font("Consolas", 9f);
        using var window = new StatsForm
        {
            Text = $"{SessionReport.Name(e.Kind)} - {_character} - {e.AtUtc.ToLocalTime():g}",
            ClientSize = new Size(LogicalToDeviceUnits(720), LogicalToDeviceUnits(340)),
            StartPosition = FormStartPosition.CenterParent,
        };
        window.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Font = font,
            Text = string.Join(Environment.NewLine, e.Lines),
        });
        Theme.Apply(window);
        window.ShowDialog(FindForm()!);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is stopped with the control, so it cannot tick into a disposed panel.
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }
}
