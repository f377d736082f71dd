using MegaMudManager.Core;
using static MegaMudManager.Native.Win32;

namespace MegaMudManager.Gui;

/// <summary>
/// The replacement for "type the HWND". The user holds the button, the cursor
/// becomes a target, and whatever MegaMUD window is under it when they let go
/// gets handed back.
/// </summary>
public sealed class WindowPickerButton : Button
{
    private HighlightOverlay? _overlay;
    private IntPtr _candidate;
    private bool _picking;

    /// <summary>
    /// Raised with the picked window's HWND. Not raised for a pick that found
    /// nothing - the cursor was over the desktop, or not over a MegaMUD window.
    /// </summary>
    public event EventHandler<IntPtr>? WindowPicked;

    public WindowPickerButton()
    {
        Text = "Grab Session";
        AutoSize = true;
        FlatStyle = FlatStyle.System;
    }

    /// <summary>
    /// Only a left press starts a pick; other buttons keep normal button behaviour.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        ArgumentNullException.ThrowIfNull(mevent);

        if (mevent.Button != MouseButtons.Left)
        {
            base.OnMouseDown(mevent);
            return;
        }

        _picking = true;
        _candidate = IntPtr.Zero;

        // Without stealing the mouse, whichever control the cursor happens to be
        // over would answer MouseMove and get hit-tested instead of this button.
        Capture = true;
        Cursor = Cursors.Cross;

        _overlay = new HighlightOverlay();
        Log.Debug("Window pick started", "picker");
    }

    protected override void OnMouseMove(MouseEventArgs mevent)
    {
        ArgumentNullException.ThrowIfNull(mevent);

        base.OnMouseMove(mevent);

        if (!_picking)
        {
            return;
        }

        // Only a top-level window whose class is MMMAIN and has no parent counts; anything else
        // under the cursor clears the candidate.
        IntPtr hwnd = TopLevelWindowAt(Cursor.Position);
        bool isMegaMud = hwnd != IntPtr.Zero
            && ClassNameOf(hwnd) == "MMMAIN"
            && GetParent(hwnd) == IntPtr.Zero;

        // Cleared when the cursor moves off, so releasing over the desktop picks nothing.
        _candidate = isMegaMud ? hwnd : IntPtr.Zero;

        // A region around the window's edge, not a fill across its middle - the
        // latter would hide exactly the content being picked.
        if (isMegaMud && GetWindowRect(hwnd, out RECT rect))
        {
            _overlay?.ShowAround(new Rectangle(
                rect.Left, rect.Top, rect.Width, rect.Height));
        }
        else
        {
            _overlay?.HideOverlay();
        }
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        ArgumentNullException.ThrowIfNull(mevent);

        // A release with no pick in progress is handled as an ordinary button click.
        if (!_picking)
        {
            base.OnMouseUp(mevent);
            return;
        }

        _picking = false;
        Capture = false;
        Cursor = Cursors.Default;
        // The overlay is created for each pick and disposed here, so none outlives a pick.
        _overlay?.Dispose();
        _overlay = null;

        if (_candidate != IntPtr.Zero)
        {
            Log.Info($"Picked HWND 0x{_candidate:X}", "picker");
            WindowPicked?.Invoke(this, _candidate);
        }
        else
        {
            Log.Debug("Window pick cancelled - no MegaMUD window under cursor", "picker");
        }

        // Reset so a later release can never hand back a stale handle.
        _candidate = IntPtr.Zero;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _overlay?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Red border drawn inside the picked window's bounds, so it is genuinely
    /// obvious which window an HWND came from. Non-focusable and transparent to
    /// clicks, or showing it would steal the very click that is about to land on
    /// the window underneath.
    /// </summary>
    private sealed class HighlightOverlay : Form
    {
        private const int Thickness = 4;

        public HighlightOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Red;
            // Magenta is the TransparencyKey, so any pixel painted in that colour shows through.
            TransparencyKey = Color.Magenta;
            // A disabled form does not take input, so the overlay does not get in the way of the
            // pick.
            Enabled = false;
            Visible = false;
        }

        /// <summary>
        /// Showing the border must not take focus from the MegaMUD window being pointed at.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void ShowAround(Rectangle target)
        {
            Bounds = target;

            // The window is shaped by what is left of the rectangle once the
            // inset version is cut out of it, so only the border is coloured.
            Region = BuildOutline(target.Size);

            if (!Visible)
            {
                Show();
            }
        }

        public void HideOverlay()
        {
            if (Visible)
            {
                Hide();
            }
        }

        private static Region BuildOutline(Size size)
        {
            Rectangle outer = new(Point.Empty, size);
            Rectangle inner = Rectangle.Inflate(outer, -Thickness, -Thickness);

            Region region = new(outer);
            // For a window 8 pixels or smaller across, the inset is empty, so the whole rectangle
            // is filled instead.
            if (inner.Width > 0 && inner.Height > 0)
            {
                region.Exclude(inner);
            }
            return region;
        }
    }
}
