using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// The MegaMUD sessions already running on the desktop that can be taken into tabs, every one
/// ticked to start with: importing is usually "take them all", and unticking the odd one out is
/// less work than ticking the rest.
/// </summary>
public sealed class ImportSessionDialog : Form
{
    private readonly BufferedListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        CheckBoxes = true,
        FullRowSelect = true,
        HideSelection = false,
        ShowItemToolTips = true,
    };
    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "No MegaMUD sessions are running outside the manager.",
        Visible = false,
    };
    private readonly Button _import = new() { Text = "&Import", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 96 };

    /// <summary>The sessions ticked when the dialog was closed.</summary>
    public IReadOnlyList<RunningInstance> Selected =>
        _list.CheckedItems.Cast<ListViewItem>().Select(i => (RunningInstance)i.Tag!).ToList();

    /// <summary>The window taken with Grab Session, which closes the dialog in place of the
    /// ticked list; zero when none was.</summary>
    public nint Picked { get; private set; }

    public ImportSessionDialog()
    {
        Text = "Import Running Sessions";
        ClientSize = new Size(620, 320);
        MinimumSize = new Size(420, 220);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;

        _list.Columns.Add("Character", 170);
        _list.Columns.Add("Class", 110);
        _list.Columns.Add("Config", 150);
        _list.Columns.Add("PID", 70, HorizontalAlignment.Right);
        _list.ItemChecked += (_, _) => _import.Enabled = _list.CheckedItems.Count > 0;

        Button refresh = new() { Text = "&Refresh", Dock = DockStyle.Left, Width = 96 };
        refresh.Click += (_, _) => Fill();
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 96 };
        WindowPickerButton grab = new() { Dock = DockStyle.Left };
        grab.WindowPicked += (_, window) =>
        {
            Picked = window;
            DialogResult = DialogResult.OK;
        };
        Panel buttons = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        // The control added last is docked first, so Cancel ends up outermost on the right.
        buttons.Controls.Add(_import);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(grab);
        buttons.Controls.Add(refresh);

        Controls.Add(_list);
        Controls.Add(_empty);
        Controls.Add(buttons);
        AcceptButton = _import;
        CancelButton = cancel;

        Fill();
        Theme.Apply(this);
        _empty.ForeColor = Theme.Muted;
    }

    /// <summary>
    /// List what can be taken right now: visible sessions not already inside some window, which
    /// leaves out the ones this manager holds.
    /// </summary>
    private void Fill()
    {
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (RunningInstance instance in MegaMudDiscovery.FindAdoptable())
            {
                SessionTitle title = SessionTitle.Parse(instance.Title);
                _list.Items.Add(new ListViewItem(
                [
                    SessionName.Resolve(instance.ProcessId, instance.Title, instance.ExePath),
                    title.ClassName ?? "",
                    title.ConfigName ?? "",
                    instance.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ])
                {
                    Tag = instance,
                    Checked = true,
                    ToolTipText = instance.Title,
                });
            }
        }
        finally { _list.EndUpdate(); }

        _list.Visible = _list.Items.Count > 0;
        _empty.Visible = _list.Items.Count == 0;
        _import.Enabled = _list.CheckedItems.Count > 0;
    }
}
