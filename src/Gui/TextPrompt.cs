namespace MegaMudManager.Gui;

/// <summary>
/// One line of text asked for in a small box: a game command, or what a MUDQOL command should
/// look at. Cancelling is told apart from an empty answer, since an empty answer can still mean
/// "send the command with nothing after it".
/// </summary>
public static class TextPrompt
{
    /// <summary>What was typed, or null when the box was cancelled or closed.</summary>
    public static string? Ask(IWin32Window? owner, string title, string prompt)
    {
        using Form box = new()
        {
            Text = title,
            ClientSize = new Size(420, 124),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
        };

        // Two lines high: a MUDQOL prompt carries the command's description and its arguments.
        Label question = new() { Text = prompt, Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 8, 8, 0) };
        TextBox input = new() { Dock = DockStyle.Top };
        Panel inputRow = new() { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 2, 8, 2) };
        inputRow.Controls.Add(input);

        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 80 };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 80 };
        Panel buttons = new() { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 6, 8, 6) };
        // The control added last is docked first, so Cancel ends up outermost on the right.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        // Top-docked controls stack in reverse order of adding: the question above the input.
        box.Controls.Add(inputRow);
        box.Controls.Add(question);
        box.Controls.Add(buttons);
        box.AcceptButton = ok;
        box.CancelButton = cancel;

        Theme.Apply(box);
        return box.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
    }
}
