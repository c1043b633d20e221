/*
 * Draws a CheckBox as a text label with a pill-shaped track at its right edge, framed as glass or
 * as a plain box. Track size comes from the font: height tw = Font.Height + 3 and width twice
 * that, so Font.Height 13 gives a 16 × 32 track. When checked, the track takes a fixed color and
 * the white knob moves right by tw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

internal class Interruptor : CheckBox
{
    public Color pista, baseColor;
    public bool glass, light;
    public Interruptor()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; int tw = Font.Height + 3, tr = tw * 2; int ty = (Height - tw) / 2;
        if (glass) { OnPaintBackground(e); GlassUI.Lens(g, ClientRectangle, light, false, Focused); }
        else { g.Clear(Parent.BackColor); Dialogo.Caja(g, ClientRectangle, baseColor, baseColor, Focused ? Vista.C(0x45BDFF, 255) : baseColor); }
        using (GraphicsPath p = Vista.Caja(Width - tr - 12, ty, tr, tw, tw / 2f)) using (SolidBrush b = new SolidBrush(Checked ? Vista.C(glass ? 0x268EE5 : 0x7742EF, 255) : pista)) g.FillPath(b, p);
        // The knob starts 3 px inside the track's left end, and its diameter is tw − 6.
        g.FillEllipse(Brushes.White, Width - tr - 9 + (Checked ? tw : 0), ty + 3, tw - 6, tw - 6);
        // The text area ends 7 px before the track begins.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(11, 0, Width - tr - 30, Height), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
}
