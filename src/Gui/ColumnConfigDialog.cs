using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>
/// Which of the monitor's columns show, and in what order. Every change is handed out at once so
/// the monitor behind the dialog shows it as it is made; the caller puts the old arrangement back
/// if the dialog is cancelled.
/// </summary>
public sealed class ColumnConfigDialog : Form
{
    private readonly ListView _columns = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        CheckBoxes = true,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        HeaderStyle = ColumnHeaderStyle.None,
    };

    /// <summary>Set while the list is being filled, when a tick is not the user's change.</summary>
    private bool _filling;

    /// <summary>Raised with the whole arrangement after every change.</summary>
    public event EventHandler<List<MonitorColumnSetting>>? ArrangementChanged;

    public ColumnConfigDialog(List<MonitorColumnSetting> initial)
    {
        Text = "Configure Columns";
        ClientSize = new Size(400, 480);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        _columns.Columns.Add("Column", 340);
        _columns.ItemChecked += (_, _) => Changed();
        // Room is left for the scroll bar, which a list this long always has.
        _columns.Resize += (_, _) => _columns.Columns[0].Width = _columns.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;

        Button up = new() { Text = "Move &up", Width = 110, Height = 30, Location = new Point(8, 8) };
        Button down = new() { Text = "Move &down", Width = 110, Height = 30, Location = new Point(8, 44) };
        Button reset = new() { Text = "&Reset to defaults", Width = 110, Height = 44, Location = new Point(8, 92) };
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(+1);
        reset.Click += (_, _) =>
        {
            Fill(MonitorColumns.Defaults());
            Changed();
        };
        Panel side = new() { Dock = DockStyle.Right, Width = 126 };
        side.Controls.AddRange([up, down, reset]);

        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };
        Panel bottom = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        bottom.Controls.Add(ok);
        bottom.Controls.Add(cancel);

        Label hint = new()
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(8, 6, 8, 0),
            Text = "Tick the columns to show; their order here is their order in the monitor. (MMP) columns need the session plugin.",
        };

        Controls.Add(_columns);
        Controls.Add(side);
        Controls.Add(hint);
        Controls.Add(bottom);
        AcceptButton = ok;
        CancelButton = cancel;

        // The saved arrangement against the columns this build has, so every column is listed
        // once, new ones at the end.
        Fill(MonitorColumns.Effective(initial));
        Theme.Apply(this);
    }

    private void Fill(List<MonitorColumnSetting> arrangement)
    {
        _filling = true;
        _columns.BeginUpdate();
        try
        {
            _columns.Items.Clear();
            foreach (MonitorColumnSetting setting in arrangement)
            {
                // Effective lists only ids this build knows, so the lookup always finds one.
                ColumnDef column = MonitorColumns.Find(setting.Id)!;
                _columns.Items.Add(new ListViewItem(column.RequiresMmp ? column.DisplayName + "  (MMP)" : column.DisplayName)
                {
                    Tag = setting.Id,
                    Checked = setting.Visible,
                });
            }
        }
        finally
        {
            _columns.EndUpdate();
            _filling = false;
        }
    }

    /// <summary>Move the selected column one place up or down, keeping it selected.</summary>
    private void MoveSelected(int by)
    {
        if (_columns.SelectedItems.Count == 0)
        {
            return;
        }
        ListViewItem item = _columns.SelectedItems[0];
        int to = item.Index + by;
        if (to < 0 || to >= _columns.Items.Count)
        {
            return;
        }

        // Taken out and put back, the item keeps its tick; the flag stops that counting as a change
        // until the move is complete.
        _filling = true;
        try
        {
            _columns.Items.RemoveAt(item.Index);
            _columns.Items.Insert(to, item);
        }
        finally { _filling = false; }
        item.Selected = true;
        item.EnsureVisible();
        _columns.Focus();
        Changed();
    }

    private void Changed()
    {
        if (_filling)
        {
            return;
        }
        List<MonitorColumnSetting> arrangement = _columns.Items.Cast<ListViewItem>()
            .Select(i => new MonitorColumnSetting((string)i.Tag!, i.Checked))
            .ToList();
        ArrangementChanged?.Invoke(this, arrangement);
    }
}
