/*
 * Draws the app's custom controls in one glass style chosen by a light/dark flag. GlassUI holds
 * the colour helpers and the frame, line and background painters, and the slider, the drop-down
 * choice and the menu renderer call them from their paint code. GlassSlider and GlassChoice keep
 * their value in a private field and clamp or check it in the property setter. The setter repaints
 * and raises the change event only when the value really changes, and every pointer and key
 * handler writes through that property, so all input paths share the same checks. GlassChoice
 * builds a new pop-up menu each time it opens, draws it with GlassMenu, and disposes it after it
 * closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/* One physical material. Rectangular cartouches
   light lens frames, noir glass across the whole surface. */
internal static class GlassUI
{
    public static Color C(int v) { return Vista.C(v, 255); }
    /// <summary>
    /// Surface is the pop-up menu's back colour, Ink is the text and chevron colour of enabled
    /// controls, and Edge is both the disabled text colour and the menu border; each returns one of
    /// two fixed values picked by the light flag.
    /// </summary>
    public static Color Surface(bool light)
    { return C(light ? 0xE6EDF7 : 0x253650); }
    public static Color Ink(bool light)
    { return C(light ? 0x172C48 : 0xF1F8FF); }
    public static Color Edge(bool light)
    { return C(light ? 0x9DB3CB : 0x7492AE); }

    /* A rectangular light lens frame; tiny rectangles are skipped. */
    public static void Lens(Graphics g, RectangleF r, bool light,
        bool active = false, bool focus = false)
    {
        // Returns before SmoothingMode is touched, so a skipped call leaves the caller's Graphics
        // as it was; after the 0.8 inset on each side, a 3-pixel frame is still 1.4 pixels wide.
        if (r.Width < 3 || r.Height < 3) return;
        // Lens leaves AntiAlias set on the caller's Graphics after it returns.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        /* size/position unchanged: move the ring inward. */
        r.Inflate(-0.8F, -0.8F);
        // The last argument is min(15, half the inset height): for the 6-pixel slider rail that is
        // 4.4 / 2 = 2.2, and any frame 32 or more pixels high gets 15.
        using (GraphicsPath p = Vista.Caja(r.X, r.Y, r.Width, r.Height,
            Math.Min(15F, r.Height / 2F)))
        {
            // The two colours given here are replaced by the blend below; at 90 degrees the
            // gradient runs from top to bottom.
            using (LinearGradientBrush b = new LinearGradientBrush(r,
                C(light ? 0xFFFFFF : 0x405D78), C(light ? 0xD5E1F0 : 0x14243D), 90))
            {
                // Light frames use the same near-white four stops whether active or not; dark
                // frames switch to the blue four stops only when active.
                b.InterpolationColors = new ColorBlend
                {
                    Positions = new[] { 0F, 0.28F, 0.62F, 1F },
                    Colors = light
                        ? new[] { C(0xFFFFFF), C(0xEAF1F9), C(0xE3EBF6), C(0xD9E6F3) }
                        : active
                            ? new[] { C(0x4DB6F4), C(0x267FD6), C(0x255AB7), C(0x183C87) }
                            : new[] { C(0x405D78), C(0x2C415D), C(0x253650), C(0x1C2D46) },
                };
                // Active light frames replace that blend with a three-stop blue one, so an active
                // frame is blue in both themes.
                if (light && active)
                    b.InterpolationColors = new ColorBlend
                    {
                        Positions = new[] { 0F, 0.4F, 1F },
                        Colors = new[] { C(0xAEE5FF), C(0x82C4F1), C(0x6DA5E4) },
                    };
                g.FillPath(b, p);
                // The rim is a second gradient at 55 degrees; focus takes precedence over the
                // theme and also thickens the pen from 1 to 1.7.
                using (LinearGradientBrush rim = new LinearGradientBrush(r,
                    C(focus ? 0x65DFFF : light ? 0xFFFFFF : 0xC0D9E8),
                    C(focus ? 0x56BBFF : light ? 0x9DB3CB : 0x526D8C), 55))
                using (Pen k = new Pen(rim, focus ? 1.7F : 1F)) g.DrawPath(k, p);
            }
        }
    }

    /// <summary>
    /// DrawLines needs at least two points; the chevron in GlassChoice passes three.
    /// </summary>
    public static void Line(Graphics g, Color c, float width,
        params PointF[] points)
    {
        using (Pen p = new Pen(c, width)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        })
            g.DrawLines(p, points);
    }

    /* The shared world: every control is a cavity of this glass. */
    public static void Background(Graphics g, Rectangle r, bool light)
    {
        // A LinearGradientBrush cannot be built from a zero-width or zero-height rectangle, so
        // empty areas return early.
        if (r.Width < 1 || r.Height < 1) return;
        using (LinearGradientBrush b = new LinearGradientBrush(r,
            C(light ? 0xEAF4FC : 0x294663), C(light ? 0xDDE8F5 : 0x10213B), 65F))
            g.FillRectangle(b, r);
    }
}

/* Track and thumb belong to ONE lens. Pointer, keyboard
   and value stay on this control. */
internal class GlassSlider : Control
{
    /// <summary>
    /// Raised only from the Value setter, after the stored value has changed.
    /// </summary>
    public event EventHandler ValueChanged;
    private int value;

    public int Value
    {
        get { return value; }
        set
        {
            // Clamps into Minimum..Maximum: with the defaults, -3 becomes 0 and 90 becomes 85; the
            // equality check means holding Right at 85 causes no repaint and no event.
            int v = Math.Max(Minimum, Math.Min(Maximum, value));
            if (v == this.value) return;
            this.value = v; Invalidate();
            // The handler is copied to a local before the null check so the test and the call use
            // the same delegate.
            var h = ValueChanged; if (h != null) h(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Range and step sizes used by the setter and the keys; the thumb position divides by Maximum
    /// - Minimum, with a floor of 1.
    /// </summary>
    public int Minimum = 0, Maximum = 85, SmallChange = 1, LargeChange = 5;
    public bool Light;

    public GlassSlider()
    {
        // Selectable together with TabStop lets the control take keyboard focus; transparent back
        // colour lets the parent's glass background show around the lenses.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        TabStop = true; Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Slider; AccessibleName = "Transparencia";
    }
    /// <summary>
    /// Margin at each end of the rail; it grows with the font so the thumb, at most 1.25 font
    /// heights across, stays inside the control.
    /// </summary>
    private float Pad { get { return Math.Max(16, Font.Height); } }
    /// <summary>
    /// Usable rail length, kept at 1 or more so SetAt and OnPaint never divide by zero.
    /// </summary>
    private float Range { get { return Math.Max(1F, Width - 2F * Pad); } }
    private void SetAt(int x)
    {
        // Inverse of the thumb position in OnPaint: with Width 200 and Pad 16, Range is 168, and x
        // = 100 gives 85 * 84 / 168 = 42.5, which Math.Round turns into 42; points left of Pad
        // give negative values that the setter clamps to Minimum.
        Value = Minimum + (int)Math.Round((Maximum - Minimum) * (x - Pad) / Range);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // y is the vertical centre; h is the rail height, at least 6 pixels.
        float y = Height / 2F, h = Math.Max(6, Font.Height * 0.44F);
        // Maps Value onto the rail: Minimum sits at Pad and Maximum at Pad + Range.
        float x = Pad + Range * (Value - Minimum) / Math.Max(1, Maximum - Minimum);
        // The empty rail is drawn one pixel wider at each end and shows focus on its rim.
        GlassUI.Lens(g, new RectangleF(Pad - 1, y - h / 2, Range + 2, h), Light, false, Focused);
        /* filled part: a stronger light of the same map; it clips
           through the rail width, with no gap at any value.      */
        if (x > Pad + 1)
            GlassUI.Lens(g,
                new RectangleF(Pad - 1, y - h / 2, x - Pad + 2, h),
                Light, Enabled, false);
        // Thumb side length, at least 14, centred on x.
        float t = Math.Max(14, Font.Height * 1.25F);
        GlassUI.Lens(g, new RectangleF(x - t / 2, y - t / 2, t, t),
            Light, Enabled, Focused);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Capture keeps drag moves arriving even outside the control, and the thumb jumps to the
        // pressed point at once.
        Focus(); Capture = true; SetAt(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) SetAt(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
    /// <summary>
    /// Returning true for these keys sends them to OnKeyDown instead of letting the form use them
    /// to move focus.
    /// </summary>
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
            case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End:
                return true;
        }
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Steps may overshoot the range; the Value setter clamps them.
            case Keys.Left: case Keys.Down: Value = Value - SmallChange; break;
            case Keys.Right: case Keys.Up: Value = Value + SmallChange; break;
            case Keys.Home: Value = Minimum; break;
            case Keys.End: Value = Maximum; break;
            case Keys.PageUp: Value = Value + LargeChange; break;
            case Keys.PageDown: Value = Value - LargeChange; break;
            default: base.OnKeyDown(e); return;
        }
        // Marks handled keys as consumed so they are not processed again as key presses.
        e.Handled = true; e.SuppressKeyPress = true;
    }
    /// <summary>
    /// Focus changes the rim colour and width, so the control must repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    /// <summary>
    /// Enabled decides whether the filled part and the thumb use the active blend.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}

/* Value and pop-up share one lens and one rhythm. */
internal class GlassChoice : Control
{
    /// <summary>
    /// The caller's array is kept as it is; indexes are checked against its length.
    /// </summary>
    private readonly string[] items;
    private readonly bool light;
    /// <summary>
    /// -1 lasts only until the constructor assigns the starting index.
    /// </summary>
    private int selected = -1;
    private bool hover;
    public event EventHandler SelectedIndexChanged;

    public int SelectedIndex
    {
        get { return selected; }
        set
        {
            // Unlike a standard ComboBox, -1 is rejected here, so after construction an item is
            // always selected.
            if (value < 0 || value >= items.Length)
                throw new ArgumentOutOfRangeException("SelectedIndex");
            if (selected == value) return;
            // The selected text is exposed to accessibility tools through AccessibleDescription.
            selected = value; AccessibleDescription = items[value]; Invalidate();
            var h = SelectedIndexChanged; if (h != null) h(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Uses the light theme when s.tema equals "claro"; opts must be non-empty and index inside it,
    /// otherwise the SelectedIndex setter throws here.
    /// </summary>
    public GlassChoice(string name, string[] opts, int index, Datos s)
    {
        items = opts; light = s.tema == "claro";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent; TabStop = true; Cursor = Cursors.Hand;
        AccessibleName = name; AccessibleRole = AccessibleRole.ComboBox; SelectedIndex = index;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics;
        // The rim shows focus when the control is focused or when the pointer is over an enabled
        // control.
        GlassUI.Lens(g, ClientRectangle, light, false, Focused || (hover && Enabled));
        Color ink = Enabled ? GlassUI.Ink(light) : GlassUI.Edge(light);
        int sz = Font.Height, pad = 13;
        // The text box ends before the chevron: with Width 200 and a 15-pixel font it starts at 13
        // and is 200 - 15 - 13 - 17 = 155 pixels wide, cut with an ellipsis if too long.
        TextRenderer.DrawText(g, items[selected], Font,
            new Rectangle(pad, 0, Math.Max(1, Width - sz - pad - 17), Height), ink,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // The chevron is a V with its tip at x = Width - sz - 4 (181 for Width 200), 5 pixels wide
        // on each side and 5 pixels tall around the vertical centre.
        float left = Width - sz - 4, h2 = Height / 2F;
        GlassUI.Line(g, ink, 1.6F, new PointF(left - 5, h2 - 2),
            new PointF(left, h2 + 3), new PointF(left + 5, h2 - 2));
    }
    private void Open()
    {
        // Both the mouse and the keys come through here, so a disabled control opens no menu from
        // either.
        if (!Enabled) return;
        ContextMenuStrip menu = new ContextMenuStrip
        {
            ShowImageMargin = false, ShowCheckMargin = false,
            Renderer = new GlassMenu(light),
            BackColor = GlassUI.Surface(light), ForeColor = GlassUI.Ink(light),
            Padding = new Padding(5)
        };
        // The menu is at least as wide as the control.
        menu.Font = Font; menu.MinimumSize = new Size(Width, 0);
        for (int i = 0; i < items.Length; i++)
        {
            // j holds this pass's index; the for-loop variable is shared by all the delegates and
            // would read items.Length after the loop, which the setter rejects.
            int j = i;
            // A check mark marks the current item, and spaces keep the other items' text aligned.
            ToolStripItem it = menu.Items.Add(
                (i == selected ? "✓  " : "    ") + items[i], null,
                delegate { SelectedIndex = j; });
            it.Padding = new Padding(8, 5, 8, 5);
        }
        /* The menu is disposed once closed, after the pending click. */
        menu.Closed += delegate(object o, ToolStripDropDownClosedEventArgs e)
        {
            // BeginInvoke needs this control's live handle, so if the control is already disposed
            // the menu is disposed at once.
            if (IsDisposed) { menu.Dispose(); return; }
            // Disposing through BeginInvoke waits until the queued messages, including the item
            // click, have been handled.
            Invalidate(); BeginInvoke(new Action(menu.Dispose));
        };
        // Opens 2 pixels below the control's bottom edge.
        menu.Show(this, new Point(0, Height + 2));
    }
    protected override void OnMouseClick(MouseEventArgs e)
    { base.OnMouseClick(e); if (e.Button == MouseButtons.Left) { Focus(); Open(); } }
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            // These keys reach OnKeyDown instead of moving focus; Space and F4 are also handled
            // there.
            case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                return true;
        }
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Down:
                // Alt+Down opens the list; a plain Down stops at the last item so the setter never
                // sees an index that is out of range.
                if (e.Alt) Open();
                else SelectedIndex = Math.Min(items.Length - 1, selected + 1); break;
            case Keys.Up: SelectedIndex = Math.Max(0, selected - 1); break;
            case Keys.Home: SelectedIndex = 0; break;
            case Keys.End: SelectedIndex = items.Length - 1; break;
            // Space and F4 also open the list.
            case Keys.Space: case Keys.F4: Open(); break;
            default: base.OnKeyDown(e); return;
        }
        e.Handled = true; e.SuppressKeyPress = true;
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}

/// <summary>
/// Draws the choice pop-up with the same glass background, an Edge-coloured border, an active lens
/// behind the highlighted item, and theme-matched text.
/// </summary>
internal class GlassMenu : ToolStripProfessionalRenderer
{
    private readonly bool light;
    public GlassMenu(bool l) { light = l; RoundedEdges = false; }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    { GlassUI.Background(e.Graphics, e.ToolStrip.ClientRectangle, light); }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // DrawRectangle covers its right and bottom edges as well, so Width - 1 and Height - 1
        // keep the border inside the strip.
        using (Pen p = new Pen(GlassUI.Edge(light)))
            e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Only the highlighted item gets a lens; the others show the strip's background.
        if (e.Item.Selected)
            GlassUI.Lens(e.Graphics, new Rectangle(Point.Empty, e.Item.Size), light, true, false);
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // A highlighted item in the dark theme gets white text on the blue lens; everything else
        // uses Ink.
        e.TextColor = e.Item.Selected && !light ? Color.White : GlassUI.Ink(light);
        base.OnRenderItemText(e);
    }
}
