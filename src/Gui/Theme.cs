using System.Drawing.Drawing2D;

namespace MegaMudManager.Gui;

/// <summary>
/// One named colour scheme for the manager's own windows. The terminals inside the tabs keep
/// their own colours whichever is chosen; only the chrome around them changes.
/// </summary>
public sealed class Palette
{
    /// <summary>What the Theme menu shows, and what settings.json remembers.</summary>
    public string Name { get; init; } = "";

    /// <summary>Whether the title bars should be drawn dark to match.</summary>
    public bool IsDark { get; init; }

    public Color Background { get; init; }
    public Color Surface { get; init; }
    public Color SurfaceAlt { get; init; }
    public Color Foreground { get; init; }
    public Color Muted { get; init; }
    public Color Accent { get; init; }
    public Color Border { get; init; }
    public Color Warning { get; init; }
    public Color Offline { get; init; }
    public Color OfflineRow { get; init; }
    public Color Online { get; init; }
    public Color Active { get; init; }
    public Color Plugin { get; init; }
    public Color Relay { get; init; }

    /// <summary>
    /// Every colour in one fixed order, so a colour taken from one palette can be found again by
    /// its role in another when the theme is switched.
    /// </summary>
    internal Color[] Roles =>
    [
        Background, Surface, SurfaceAlt, Foreground, Muted, Accent, Border,
        Warning, Offline, OfflineRow, Online, Active, Plugin, Relay,
    ];
}

/// <summary>
/// The colours every window of the manager is drawn in, read at paint time so a switch of theme
/// reaches whatever is drawn next. Chosen once in Main from the saved name, before any window
/// exists, so the probes and the repair run are dressed the same as the manager.
/// </summary>
public static class Theme
{
    private static readonly Palette Dark = new()
    {
        Name = "Dark",
        IsDark = true,
        Background = Color.FromArgb(30, 30, 32),
        Surface = Color.FromArgb(40, 40, 43),
        SurfaceAlt = Color.FromArgb(54, 54, 58),
        Foreground = Color.FromArgb(226, 226, 226),
        Muted = Color.FromArgb(150, 150, 156),
        Accent = Color.FromArgb(72, 152, 232),
        Border = Color.FromArgb(72, 72, 78),
        Warning = Color.FromArgb(240, 172, 64),
        Offline = Color.FromArgb(222, 92, 92),
        OfflineRow = Color.FromArgb(52, 36, 36),
        Online = Color.FromArgb(92, 200, 112),
        Active = Color.FromArgb(206, 236, 210),
        Plugin = Color.FromArgb(96, 176, 255),
        Relay = Color.FromArgb(184, 140, 255),
    };

    private static readonly Palette Light = new()
    {
        Name = "Light",
        IsDark = false,
        Background = Color.FromArgb(243, 243, 245),
        Surface = Color.FromArgb(255, 255, 254),
        SurfaceAlt = Color.FromArgb(228, 228, 232),
        Foreground = Color.FromArgb(28, 28, 30),
        Muted = Color.FromArgb(108, 108, 114),
        Accent = Color.FromArgb(0, 102, 204),
        Border = Color.FromArgb(196, 196, 202),
        Warning = Color.FromArgb(186, 104, 0),
        Offline = Color.FromArgb(192, 40, 40),
        OfflineRow = Color.FromArgb(250, 230, 230),
        Online = Color.FromArgb(30, 140, 62),
        Active = Color.FromArgb(16, 92, 40),
        Plugin = Color.FromArgb(24, 110, 220),
        Relay = Color.FromArgb(120, 60, 200),
    };

    /// <summary>Every palette on offer, in menu order.</summary>
    public static IReadOnlyList<Palette> All { get; } = [Dark, Light];

    /// <summary>The palette in use. Dark until Main says otherwise, as the settings do.</summary>
    public static Palette Current { get; private set; } = Dark;

    public static bool IsDark => Current.IsDark;

    public static Color Background => Current.Background;
    public static Color Surface => Current.Surface;
    public static Color SurfaceAlt => Current.SurfaceAlt;
    public static Color Foreground => Current.Foreground;
    public static Color Muted => Current.Muted;
    public static Color Accent => Current.Accent;
    public static Color Border => Current.Border;
    public static Color Warning => Current.Warning;
    public static Color Offline => Current.Offline;
    public static Color OfflineRow => Current.OfflineRow;
    public static Color Online => Current.Online;
    public static Color Active => Current.Active;
    public static Color Plugin => Current.Plugin;
    public static Color Relay => Current.Relay;

    /// <summary>
    /// The palette saved under a name, ignoring case. A name this build does not know - a hand
    /// edit, or a theme since removed - gets Dark, the default, rather than no colours at all.
    /// </summary>
    public static Palette ByName(string? name)
        => All.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Dark;

    /// <summary>
    /// Make <paramref name="palette"/> the one everything is drawn in from now on. Menus and the
    /// status strip are painted by the shared renderer, which reads the palette as it paints;
    /// setting it again makes every strip repaint straight away.
    /// </summary>
    public static void Use(Palette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);
        Current = palette;
        ToolStripManager.Renderer = new PaletteRenderer();
    }

    /// <summary>
    /// Colour <paramref name="root"/> and everything inside it. A colour that came from a palette
    /// keeps its role, so a label muted or warning under one theme is muted or warning under the
    /// next; anything else gets the plain colours for its kind of control.
    /// </summary>
    public static void Apply(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);
        Colour(root);
        foreach (Control child in root.Controls)
        {
            Apply(child);
        }
    }

    private static void Colour(Control control)
    {
        switch (control)
        {
            case ToolStrip strip:
                strip.BackColor = Background;
                strip.ForeColor = Foreground;
                break;
            case LinkLabel link:
                link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = Accent;
                break;
            case Label label:
                label.ForeColor = InCurrent(label.ForeColor, Foreground);
                break;
            case Button button:
                // The system look ignores BackColor, so a flat button is the only one that can be
                // dark.
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Border;
                button.UseVisualStyleBackColor = false;
                button.BackColor = SurfaceAlt;
                button.ForeColor = Foreground;
                break;
            case CheckBox or RadioButton:
                control.ForeColor = Foreground;
                break;
            case TextBoxBase or ListBox or ComboBox or ListView or TreeView or UpDownBase:
                // Things that hold what the user reads or types sit a step off the background.
                control.BackColor = Surface;
                control.ForeColor = Foreground;
                break;
            default:
                if (control is TabPage page)
                {
                    page.UseVisualStyleBackColor = false;
                }
                control.BackColor = Background;
                control.ForeColor = Foreground;
                break;
        }
    }

    /// <summary>
    /// The current palette's colour for whatever role <paramref name="colour"/> plays in any
    /// palette - the current one first, so a colour set after a switch stays as it is - or
    /// <paramref name="otherwise"/> when it is no palette's colour at all (a system default).
    /// </summary>
    private static Color InCurrent(Color colour, Color otherwise)
    {
        int argb = colour.ToArgb();
        foreach (Palette palette in All.OrderBy(p => ReferenceEquals(p, Current) ? 0 : 1))
        {
            int role = Array.FindIndex(palette.Roles, c => c.ToArgb() == argb);
            if (role >= 0)
            {
                return Current.Roles[role];
            }
        }
        return otherwise;
    }

    /// <summary>
    /// Paints every menu, context menu and status strip in the palette. Item text keeps a palette
    /// role it was given (the status line's warning) and is otherwise the plain foreground; a
    /// disabled item is muted.
    /// </summary>
    private sealed class PaletteRenderer : ToolStripProfessionalRenderer
    {
        public PaletteRenderer() : base(new PaletteColours())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? InCurrent(e.TextColor, Foreground) : Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item?.Enabled == false ? Muted : Foreground;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// The stock tick is a black bitmap, lost on a dark menu, so the tick is drawn in the
        /// foreground instead.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle box = e.ImageRectangle;
            using (SolidBrush back = new(SurfaceAlt))
            {
                e.Graphics.FillRectangle(back, box);
            }
            using Pen tick = new(Foreground, 2);
            SmoothingMode was = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(tick,
            [
                new Point(box.Left + box.Width / 4, box.Top + box.Height / 2),
                new Point(box.Left + box.Width * 5 / 12, box.Bottom - box.Height / 4),
                new Point(box.Right - box.Width / 4, box.Top + box.Height / 4),
            ]);
            e.Graphics.SmoothingMode = was;
        }
    }

    /// <summary>The renderer's surfaces, read from the palette each time they are painted.</summary>
    private sealed class PaletteColours : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Surface;
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => SurfaceAlt;
        public override Color MenuItemSelectedGradientBegin => SurfaceAlt;
        public override Color MenuItemSelectedGradientEnd => SurfaceAlt;
        public override Color MenuItemPressedGradientBegin => SurfaceAlt;
        public override Color MenuItemPressedGradientMiddle => SurfaceAlt;
        public override Color MenuItemPressedGradientEnd => SurfaceAlt;
        public override Color MenuStripGradientBegin => Background;
        public override Color MenuStripGradientEnd => Background;
        public override Color StatusStripGradientBegin => Background;
        public override Color StatusStripGradientEnd => Background;
        public override Color ToolStripBorder => Border;
        public override Color ToolStripGradientBegin => Background;
        public override Color ToolStripGradientMiddle => Background;
        public override Color ToolStripGradientEnd => Background;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Surface;
        public override Color CheckBackground => SurfaceAlt;
        public override Color CheckSelectedBackground => SurfaceAlt;
        public override Color CheckPressedBackground => SurfaceAlt;
    }
}
