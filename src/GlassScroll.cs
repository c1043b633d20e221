/*
 * Scrolls a long FlowLayoutPanel inside a fixed viewport by holding one pixel offset and setting
 * the panel's Top to -offset. Reflow measures the content and sets limit, the largest allowed
 * offset; ScrollTo clamps to 0..limit and moves the panel. Three inputs lead to ScrollTo: wheel
 * messages caught by an application-wide message filter, drags on the private Rail, and keyboard
 * focus entering a field, which brings that field into view. The filter is registered when the
 * handle is created and removed when the handle is destroyed or the control is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/*
 * GlassScroll owns its geometry: wheel, rail drag and keyboard focus
 * change one integer offset and move the content panel by it.
*/
internal class Superficie : Panel
{
    /// <summary>
    /// Double-buffered panel used as both the scroller itself and its viewport.
    /// </summary>
    public Superficie() { DoubleBuffered = true; }
}

internal class GlassScroll : Superficie, IMessageFilter
{
    private readonly FlowLayoutPanel content;
    private readonly Superficie viewport;
    private readonly Rail rail;
    /// <summary>
    /// Largest content width; narrower viewports shrink it.
    /// </summary>
    private readonly int width;
    /// <summary>
    /// layouting blocks Reflow from re-entering itself; filter records whether the message filter
    /// is registered.
    /// </summary>
    private bool layouting, filter;
    /// <summary>
    /// offset is how far the content is scrolled down in pixels; limit is 0 when everything fits.
    /// </summary>
    private int offset, limit;

    public GlassScroll(FlowLayoutPanel list, int contentWidth, bool light)
    {
        content = list; width = contentWidth;
        Dock = DockStyle.Fill; BackColor = Color.Transparent;
        viewport = new Superficie { Dock = DockStyle.Fill,
            BackColor = Color.Transparent };
        rail = new Rail(this, light) { Dock = DockStyle.Right, Width = 15,
            BackColor = Color.Transparent };
        // With Dock None and AutoScroll off, only this class positions the list; WrapContents
        // false keeps its children from wrapping.
        content.Dock = DockStyle.None; content.AutoScroll = false;
        content.WrapContents = false; content.BackColor = Color.Transparent;
        // The rail is added last, so it docks on the right first and the filling viewport takes
        // the space left of it.
        viewport.Controls.Add(content); Controls.Add(viewport); Controls.Add(rail);
        content.ControlAdded += delegate(Object o, ControlEventArgs e)
            { Watch(e.Control); Reflow(); };
        foreach (Control k in content.Controls) Watch(k);
        content.ControlRemoved += delegate { Reflow(); };
        viewport.SizeChanged += delegate { Reflow(); };
        // Reflow's SetBounds raises Layout again; the layouting flag stops that loop.
        content.Layout += delegate { Reflow(); };
        // The flag prevents a second registration if the handle is created again.
        HandleCreated += delegate { if (!filter)
            { Application.AddMessageFilter(this); filter = true; } Reflow(); };
        HandleDestroyed += delegate { Unfilter(); };
        VisibleChanged += delegate { Reflow(); };
    }
    private void Unfilter()
    {
        if (filter) { Application.RemoveMessageFilter(this); filter = false; }
    }
    protected override void Dispose(bool disposing)
    { if (disposing) Unfilter(); base.Dispose(disposing); }
    private void Watch(Control c)
    {
        /* Keyboard entry may otherwise focus a field that is logically
           beyond the viewport, leaving the list rigid but unreachable. */
        c.Enter += delegate { Ensure(c); };
        // Watches descendants added later and all existing descendants, at any depth.
        c.ControlAdded += delegate(Object o, ControlEventArgs e)
            { Watch(e.Control); };
        foreach (Control k in c.Controls) Watch(k);
    }
    private void Ensure(Control c)
    {
        // Only measures controls that are visible and have a handle, since screen mapping needs
        // both.
        if (!Visible || !c.Visible || c.IsDisposed || !c.IsHandleCreated) return;
        Point p = viewport.PointToClient(c.PointToScreen(Point.Empty));
        // With offset 100 and the field 30 pixels above the viewport, this scrolls to 66, which
        // leaves a 4-pixel margin; a field overflowing the bottom by 20 moves the offset down by
        // 24.
        if (p.Y < 0) ScrollTo(offset + p.Y - 4);
        else if (p.Y + c.Height > viewport.Height)
            ScrollTo(offset + p.Y + c.Height - viewport.Height + 4);
    }
    private void Reflow()
    {
        // Skips viewports too small to measure, such as before first layout.
        if (layouting || viewport.Width < 2 || viewport.Height < 2) return;
        layouting = true;
        try
        {
            // A viewport 300 high with content preferring 750 gives limit 450; content shorter
            // than the viewport is stretched to it and gives limit 0, and a shrinking list pulls
            // offset back within limit.
            int w = Math.Max(1, Math.Min(width, viewport.Width));
            int h = Math.Max(viewport.Height,
                content.GetPreferredSize(new Size(w, 0)).Height);
            limit = Math.Max(0, h - viewport.Height);
            offset = Math.Min(offset, limit);
            content.SetBounds(0, -offset, w, h);
            rail.Invalidate();
        }
        finally { layouting = false; }
    }
    private void ScrollTo(int n)
    {
        // Only Top changes here, so scrolling causes no new measurement.
        int v = Math.Max(0, Math.Min(limit, n));
        if (v == offset) return;
        offset = v; content.Top = -offset; rail.Invalidate();
    }
    public bool PreFilterMessage(ref Message m)
    {
        // WM_MOUSEWHEEL; returning false lets a message go on to its window unchanged.
        const int Wheel = 0x020A;
        /* Only wheel messages while the form holds focus, the pointer
           is over the viewport and there is something to scroll.     */
        if (m.Msg != Wheel || !Visible || limit == 0
            || FindForm() == null || !FindForm().ContainsFocus
            || !viewport.RectangleToScreen(viewport.ClientRectangle)
                .Contains(Cursor.Position))
            return false;
        // The receiving window must be the viewport or inside it, so wheels aimed at other panes
        // are left alone.
        Control target = Control.FromChildHandle(m.HWnd);
        if (target == null || (target != viewport
            && !viewport.Contains(target))) return false;
        // The signed high word of WParam holds the wheel delta, 120 per notch: one notch toward
        // the user (-120) with 3 lines and a 15-pixel font scrolls 45 pixels down.
        int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
        int lines = SystemInformation.MouseWheelScrollLines;
        // When the system is set to scroll 0 lines, the wheel is consumed without moving.
        if (lines == 0) return true;
        /* For -1, native operating-system convention scrolls one
           screen height; do not change the user's signed direction. */
        ScrollTo(offset - (int)((delta / 120.0)
            * (lines < 0 ? viewport.Height
               : Math.Max(1, lines) * Math.Max(14, content.Font.Height))));
        return true;
    }

    /* Lens track and thumb of the same light map. Pointer-only: no
       focus, keyboard layout nor event graph. */
    private class Rail : Control
    {
        private readonly GlassScroll host;
        private readonly bool light;
        private bool dragging;
        private float grab;
        public Rail(GlassScroll h, bool l)
        {
            host = h; light = l;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand; TabStop = false;
            AccessibleRole = AccessibleRole.ScrollBar;
            AccessibleName = "Desplazamiento del formulario";
        }
        /// <summary>
        /// Rail length with a 6-pixel margin at each end.
        /// </summary>
        private float Track { get { return Math.Max(1, Height - 12F); } }
        /// <summary>
        /// Thumb length in proportion to the visible share: Track 300, viewport 300 and limit 450
        /// give 300 * 300 / 750 = 120; at least 26 pixels and never longer than Track.
        /// </summary>
        private float Len
        {
            get
            {
                return Math.Min(Track, Math.Max(26F,
                    Track * host.viewport.Height
                        / Math.Max(1F, host.viewport.Height + host.limit)));
            }
        }
        /// <summary>
        /// Thumb top: with the numbers above and offset 225, it is 6 + 180 * 225 / 450 = 96.
        /// </summary>
        private float Y
        {
            get
            {
                return 6F + (Track - Len) * host.offset
                    / Math.Max(1, host.limit);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // With nothing to scroll, the rail draws nothing.
            base.OnPaint(e); if (host.limit == 0) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GlassUI.Lens(g, new RectangleF(Width / 2F - 3, 6, 6, Track),
                light, false, false);
            GlassUI.Lens(g, new RectangleF(Width / 2F - 5, Y, 10, Len),
                light, true, dragging);
        }
        private void MoveTo(float y)
        {
            // Inverse of Y: the thumb top at y - grab becomes an offset, and ScrollTo clamps
            // overshoot.
            host.ScrollTo((int)Math.Round(host.limit
                * (y - 6 - grab) / Math.Max(1F, Track - Len)));
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || host.limit == 0) return;
            // A press on the thumb keeps the grab point under the pointer; a press elsewhere
            // centres the thumb there, so y = 250 gives 450 * (250 - 6 - 60) / 180 = 460, clamped
            // to 450.
            grab = e.Y >= Y && e.Y <= Y + Len ? e.Y - Y : Len / 2F;
            dragging = true; Capture = true; MoveTo(e.Y); Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        { base.OnMouseMove(e); if (dragging) MoveTo(e.Y); }
        protected override void OnMouseUp(MouseEventArgs e)
        { dragging = false; Capture = false; Invalidate(); base.OnMouseUp(e); }

        /* A captured drag can end by focus loss, alt-tab, deactivation
           or Escape without ever delivering WM_LBUTTONUP: watch
           capture loss.                                               */

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Clearing dragging here stops later moves from scrolling and removes the drag
            // highlight.
            if (!Capture)
                { dragging = false; Invalidate(); }
            base.OnMouseCaptureChanged(e);
        }
    }
}
