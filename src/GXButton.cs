/*
 * Draws a flat Button entirely by hand in one of two styles. With glass set, it paints a GlassUI
 * lens whose highlight follows focus or hover. Otherwise it paints a Dialogo.Caja box over the
 * parent's color, using fixed fill and highlight colors. The mouse enter and leave overrides keep
 * hover current and repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class GXButton : Button
{
    /// <summary>
    /// principal selects the emphasized fill; linea is the border color when neither focused nor
    /// hovered.
    /// </summary>
    public bool principal, hover, glass, light;
    public Color linea;
    public GXButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; DoubleBuffered = true; Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        if (glass) { OnPaintBackground(e); GlassUI.Lens(g, ClientRectangle, light, principal, Focused || hover); }
        else { g.Clear(Parent.BackColor); Dialogo.Caja(g, ClientRectangle, principal ? Vista.C(0xB42CE7, 255) : BackColor, principal ? Vista.C(0x5729DF, 255) : BackColor, (Focused || hover) ? Vista.C(0x47CBFF, 255) : linea); }
        if (glass && Text == "⌄") { float x = Width / 2f, y = Height / 2f; GlassUI.Line(g, ForeColor, 1.6f, new PointF(x - 5, y - 2), new PointF(x, y + 3), new PointF(x + 5, y - 2)); return; }
        // Each arm of the cross reaches m from the center, at least 4 px; Font.Height 20 gives
        // 5.8.
        if (glass && Text == "✕") { float x = Width / 2f, y = Height / 2f, m = Math.Max(4, Font.Height * .29f); GlassUI.Line(g, ForeColor, 1.6f, new PointF(x - m, y - m), new PointF(x + m, y + m)); GlassUI.Line(g, ForeColor, 1.6f, new PointF(x + m, y - m), new PointF(x - m, y + m)); return; }
        // NoPrefix shows an ampersand literally instead of as a mnemonic.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.Gray, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }
}
