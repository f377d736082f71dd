using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>
/// The character picker: every character the manager can find, freshest first, narrowed by what
/// is typed in the search box. It is a tool window that stays open while characters are opened
/// from it, so the owner refreshes it in place rather than building a new one.
/// </summary>
public sealed class CharacterLauncherDialog : Form
{
    /// <summary>Share of the list's width each column takes, so the columns always fit it.</summary>
    private static readonly double[] ColumnShares = [0.24, 0.17, 0.29, 0.18, 0.12];

    private readonly TextBox _search = new() { Dock = DockStyle.Fill };
    private readonly BufferedListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = true,
        ShowItemToolTips = true,
    };
    private readonly Button _open = new() { Text = "&Open", AutoSize = true, MinimumSize = new Size(96, 30) };
    private readonly Label _exeLine = new() { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(8, 4, 8, 0), AutoEllipsis = true };

    private string _exePath;
    private IReadOnlyList<CharacterEntry> _all;
    private HashSet<string> _running;

    /// <summary>Raised with the characters to open, all of them for the same executable.</summary>
    public event Action<IReadOnlyList<CharacterEntry>>? OpenRequested;

    /// <summary>Raised for a MegaMUD with no character file, as if started from its shortcut.</summary>
    public event Action? BlankRequested;

    /// <summary>
    /// Raised before characters are opened that belong to another copy of MegaMUD, and when the
    /// user points the picker at one, so the owner launches that copy from then on.
    /// </summary>
    public event Action<string>? ExecutableChanged;

    /// <summary>Raised when the user asks which characters are running now.</summary>
    public event Action? RefreshRequested;

    public CharacterLauncherDialog(string exePath, IReadOnlyList<CharacterEntry> characters, HashSet<string> running)
    {
        _exePath = exePath;
        _all = characters;
        _running = running;

        Text = "Open Character";
        ClientSize = new Size(780, 460);
        MinimumSize = new Size(600, 320);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;

        _list.Columns.Add("Character");
        _list.Columns.Add("Config");
        _list.Columns.Add("BBS");
        _list.Columns.Add("Last played");
        _list.Columns.Add("");
        _list.Resize += (_, _) => FitColumns();
        _list.SelectedIndexChanged += (_, _) => _open.Enabled = _list.SelectedItems.Count > 0 || _list.Items.Count == 1;
        _list.DoubleClick += (_, _) => OpenChosen();

        _search.TextChanged += (_, _) => Fill();
        // Down from the search box goes to the first match, so a search can be finished from the
        // keyboard.
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
            {
                _list.Focus();
                _list.Items[0].Selected = true;
                _list.Items[0].Focused = true;
                e.Handled = true;
            }
        };
        Label searchLabel = new() { Text = "Search:", Dock = DockStyle.Left, Width = 56, TextAlign = ContentAlignment.MiddleLeft };
        Panel top = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 6, 8, 4) };
        top.Controls.Add(_search);
        top.Controls.Add(searchLabel);

        _open.Click += (_, _) => OpenChosen();
        Button blank = new() { Text = "&Blank MegaMUD", AutoSize = true, MinimumSize = new Size(96, 30) };
        blank.Click += (_, _) => BlankRequested?.Invoke();
        Button refresh = new() { Text = "&Refresh", AutoSize = true, MinimumSize = new Size(96, 30) };
        refresh.Click += (_, _) => RefreshRequested?.Invoke();
        Button locate = new() { Text = "Find &MegaMUD...", AutoSize = true, MinimumSize = new Size(96, 30) };
        locate.Click += (_, _) => LocateExecutable();
        Button close = new() { Text = "Close", AutoSize = true, MinimumSize = new Size(96, 30), Dock = DockStyle.Right };
        close.Click += (_, _) => Close();

        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, WrapContents = false };
        actions.Controls.AddRange([_open, blank, refresh, locate]);
        Panel bottom = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8, 6, 8, 6) };
        bottom.Controls.Add(actions);
        bottom.Controls.Add(close);

        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(_exeLine);
        Controls.Add(bottom);
        AcceptButton = _open;
        CancelButton = close;

        // Nothing found means the manager does not know where MegaMUD is yet, so the picker asks.
        Shown += (_, _) =>
        {
            if (_all.Count == 0)
            {
                LocateExecutable();
            }
        };

        Fill();
        Theme.Apply(this);
    }

    /// <summary>Show a fresh library, keeping what was typed and what was selected.</summary>
    public void SetData(string exePath, IReadOnlyList<CharacterEntry> characters, HashSet<string> running)
    {
        _exePath = exePath;
        _all = characters;
        _running = running;
        Fill();
    }

    /// <summary>Mark which characters are being played right now.</summary>
    public void SetRunning(HashSet<string> running)
    {
        _running = running;
        foreach (ListViewItem item in _list.Items)
        {
            ShowRunning(item, (CharacterEntry)item.Tag!);
        }
    }

    private void Fill()
    {
        HashSet<string> selected = new(_list.SelectedItems.Cast<ListViewItem>()
            .Select(i => ((CharacterEntry)i.Tag!).IniPath), StringComparer.OrdinalIgnoreCase);

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (CharacterEntry entry in CharacterFilter.Filter(_all, _search.Text))
            {
                ListViewItem item = new([entry.DisplayName, entry.ConfigName, entry.BbsLabel, entry.LastPlayed.ToString("g"), ""])
                {
                    Tag = entry,
                    // Where the file is tells apart two copies holding the same character.
                    ToolTipText = entry.IniPath,
                };
                ShowRunning(item, entry);
                _list.Items.Add(item);
                item.Selected = selected.Contains(entry.IniPath);
            }
        }
        finally { _list.EndUpdate(); }

        _open.Enabled = _list.SelectedItems.Count > 0 || _list.Items.Count == 1;
        _exeLine.Text = "Opens with " + _exePath;
        _exeLine.ForeColor = Theme.Muted;
    }

    private void ShowRunning(ListViewItem item, CharacterEntry entry)
    {
        bool running = _running.Contains(entry.ConfigName);
        item.SubItems[4].Text = running ? "Running" : "";
        // Empty hands the row back to the list's own colour, whatever the theme makes that.
        item.ForeColor = running ? Theme.Muted : Color.Empty;
    }

    private void FitColumns()
    {
        // The last column takes what rounding leaves, so the total is exactly the visible width.
        int width = _list.ClientSize.Width;
        int used = 0;
        for (int i = 0; i < _list.Columns.Count - 1; i++)
        {
            _list.Columns[i].Width = (int)(width * ColumnShares[i]);
            used += _list.Columns[i].Width;
        }
        _list.Columns[_list.Columns.Count - 1].Width = Math.Max(0, width - used);
    }

    /// <summary>
    /// Open what is selected - or, when a search has narrowed the list to one character, that
    /// one. Characters from another copy of MegaMUD are opened with that copy, one copy at a time.
    /// </summary>
    private void OpenChosen()
    {
        List<CharacterEntry> chosen = _list.SelectedItems.Count > 0
            ? _list.SelectedItems.Cast<ListViewItem>().Select(i => (CharacterEntry)i.Tag!).ToList()
            : _list.Items.Count == 1 ? [(CharacterEntry)_list.Items[0].Tag!] : [];

        foreach (IGrouping<string, CharacterEntry> copy in chosen.GroupBy(ExecutableFor, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.Equals(copy.Key, _exePath, StringComparison.OrdinalIgnoreCase))
            {
                _exePath = copy.Key;
                _exeLine.Text = "Opens with " + _exePath;
                ExecutableChanged?.Invoke(copy.Key);
            }
            OpenRequested?.Invoke(copy.ToList());
        }
    }

    /// <summary>
    /// The copy of MegaMUD a character belongs to: the one beside its <c>Chars</c> folder, when
    /// there is one there by the same name; otherwise the copy the picker opens with.
    /// </summary>
    private string ExecutableFor(CharacterEntry entry)
    {
        string? folder = Path.GetDirectoryName(entry.IniPath);
        string? home = Path.GetDirectoryName(folder);
        if (home is null || !string.Equals(Path.GetFileName(folder), "Chars", StringComparison.OrdinalIgnoreCase))
        {
            return _exePath;
        }
        string beside = Path.Combine(home, Path.GetFileName(_exePath));
        return File.Exists(beside) ? beside : _exePath;
    }

    /// <summary>
    /// Ask where a copy of MegaMUD is, open with it from now on, and add its characters to the
    /// list.
    /// </summary>
    private void LocateExecutable()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Locate megamud.exe",
            Filter = "MegaMUD (megamud.exe)|megamud.exe|Executables (*.exe)|*.exe",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        string path = dialog.FileName;
        HashSet<string> known = new(_all.Select(c => c.IniPath), StringComparer.OrdinalIgnoreCase);
        List<CharacterEntry> all = [.. _all, .. CharacterLibrary.Discover([path]).Where(c => known.Add(c.IniPath))];
        all.Sort((a, b) => b.LastPlayed.CompareTo(a.LastPlayed));

        ExecutableChanged?.Invoke(path);
        SetData(path, all, _running);
    }
}
