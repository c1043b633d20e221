/*
 * Renders the whole window into an off-screen bitmap and records the clickable rectangles that the
 * host later hit-tests. Pintar sets the theme flags and palette fields, then draws from top to
 * bottom: the title bar, the header and summary cards (left out in the compact layout), the
 * section title, a virtualized list of cards drawn by Tarjeta, the scrollbar, the bottom tabs and
 * the border. Every drawing helper works through the shared g field, so helpers only work while
 * Pintar or Recurso has set it. Pintar clears zonas first, and Hit refills it in drawing order.
 * Buscar returns the last match, so areas drawn later take precedence.
 */
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

public class Vista
{
	/// <summary>
	/// pagina indexes the four-entry section arrays, so it must be 0–3. Pintar clamps scroll to [0,
	/// max] and recomputes max on every paint. ancho and alto are logical sizes: pixels divided by
	/// the scale factor. A non-null nueva shows the update banner.
	/// </summary>
	public Datos s; public string nueva; public int pagina; public float ancho, alto, scroll, max;
	/// <summary>
	/// Multiplies the progress-bar fill width; 1 draws the full progress.
	/// </summary>
	public DateTime ahora; public float anim = 1;
	public List<Zona> zonas = new List<Zona>();
	/// <summary>
	/// g is only usable inside Pintar's using block or in Recurso. The three theme flags are
	/// derived from s.tema on every paint.
	/// </summary>
	Drawing.Graphics g; bool luz; bool glass; bool liquid;
	/// <summary>
	/// Palette colors are 0xRRGGBB ints, reassigned each Pintar. The liquid theme overrides mora
	/// and gris after the first assignment.
	/// </summary>
	int tinta, gris, azul, mora, verde, rojo;
	/// <summary>
	/// Vertical bounds of the list viewport. Pintar sets them before any card is drawn, because Hit
	/// with clip reads them.
	/// </summary>
	float bordeLista, finLista;

	/// <summary>
	/// Shifts and masks unpack an 0xRRGGBB int, so bits above 24 are ignored. For example, 0x54cdff
	/// gives R 0x54, G 0xcd, B 0xff, with alpha passed separately.
	/// </summary>
	public static Drawing.Color C(int rgb, int a = 255)
	{
		return Drawing.Color.FromArgb(a, rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
	}

	/// <summary>
	/// The corner diameter n is min(w, h, 2r), so corners can never overlap. For example, w=62,
	/// h=24, r=12 gives n=24 and a fully rounded pill; a 1-pixel-high divider gets n=1.
	/// </summary>
	public static Drawing.Drawing2D.GraphicsPath Caja(float x, float y, float w, float h, float r)
	{
		Drawing.Drawing2D.GraphicsPath path = new Drawing.Drawing2D.GraphicsPath();
		float n = Math.Min(Math.Min(w, h), r * 2);
		path.AddArc(x, y, n, n, 180, 90);
		path.AddArc(x + w - n, y, n, n, 270, 90);
		path.AddArc(x + w - n, y + h - n, n, n, 0, 90);
		path.AddArc(x, y + h - n, n, n, 90, 90);
		path.CloseFigure();
		return path;
	}

	/// <summary>
	/// Fills a rounded box with a 24-degree gradient from a to b, both at the same alpha. It
	/// strokes an outline at alpha op only when line is not -1. Tiny sizes are skipped, which is
	/// how a progress fill of 0 draws nothing.
	/// </summary>
	void Panel(float x, float y, float w, float h, float r, int a, int b, int alpha = 255,
		int line = -1, int op = 115)
	{
		if (w < .1f || h < .1f)
			return;
		using (Drawing.Drawing2D.GraphicsPath path = Caja(x, y, w, h, r))
		using (Drawing.Drawing2D.LinearGradientBrush brush = new Drawing.Drawing2D.LinearGradientBrush(
			new Drawing.RectangleF(x - 1, y - 1, w + 2, h + 2), C(a, alpha), C(b, alpha), 24))
		{
			g.FillPath(brush, path);
			if (line != -1)
				using (Drawing.Pen pen = new Drawing.Pen(C(line, op), .9f))
					g.DrawPath(pen, path);
		}
	}

	/// <summary>
	/// In glass themes, scales alpha by the percentage left after transparencia, with a floor of
	/// 42. For example, 228 at transparencia 50 gives 114; at 90 it gives 22, raised to 42. Other
	/// themes return baseAlpha unchanged.
	/// </summary>
	int Capa(int baseAlpha)
	{
		return glass ? Math.Max(42, baseAlpha * (100 - s.transparencia) / 100) : baseAlpha;
	}

	/// <summary>
	/// Liquid-theme pane: a four-stop body gradient, a gradient edge pen and a highlight arc near
	/// the top-left corner. All body alphas are offsets from 115 - transparencia; transparencia 15
	/// gives a=100 and stops of 126, 50, 115 and 134.
	/// </summary>
	void Lente(float x, float y, float w, float h, float r, int tone = 0x7ecbff)
	{
		using (Drawing.Drawing2D.GraphicsPath path = Caja(x, y, w, h, r))
		using (Drawing.Drawing2D.LinearGradientBrush body = new Drawing.Drawing2D.LinearGradientBrush(
			new Drawing.RectangleF(x - 1, y - 1, w + 2, h + 2), Drawing.Color.White, Drawing.Color.Black, 76))
		using (Drawing.Drawing2D.LinearGradientBrush edge = new Drawing.Drawing2D.LinearGradientBrush(
			new Drawing.RectangleF(x - 1, y - 1, w + 2, h + 2), Drawing.Color.White, Drawing.Color.Black, 38))
		{
			int a = 115 - s.transparencia;
			body.InterpolationColors = new Drawing.Drawing2D.ColorBlend {
				Positions = new[]{0f, .23f, .55f, 1f},
				Colors = new[]{C(0xf2fcff, a + 26), C(tone, a / 2), C(0x091937, a + 15), C(0x172b49, a + 34)}};
			edge.InterpolationColors = new Drawing.Drawing2D.ColorBlend {
				Positions = new[]{0f, .35f, .64f, 1f},
				Colors = new[]{C(0xffffff, 232), C(0xbdeaff, 69), C(0xc4e2ff, 53), C(0xffffff, 181)}};
			g.FillPath(body, path);
			using (Drawing.Pen pen = new Drawing.Pen(edge, 1.1f))
				g.DrawPath(pen, path);
			using (Drawing.Pen shine = new Drawing.Pen(C(0xffffff, 85), 1.1f))
			// Curved internal highlight.
				g.DrawArc(shine, x + 2, y + 2, 2 * r - 4, 2 * r - 4, 187, 75);
		}
	}

	/// <summary>
	/// Unlike Panel, (x, y) is the centre of the ellipse. Color c at alpha a fades to fully
	/// transparent at the rim.
	/// </summary>
	void Halo(float x, float y, float w, float h, int c, int a)
	{
		using (Drawing.Drawing2D.GraphicsPath path = new Drawing.Drawing2D.GraphicsPath())
		{
			path.AddEllipse(x - w / 2, y - h / 2, w, h);
			using (Drawing.Drawing2D.PathGradientBrush brush = new Drawing.Drawing2D.PathGradientBrush(path))
			{
				brush.CenterColor = C(c, a);
				brush.SurroundColors = new[] { C(c, 0) };
				g.FillPath(brush, path);
			}
		}
	}

	/// <summary>
	/// xy is a flat list of x, y pairs. Integer division drops an odd trailing value.
	/// </summary>
	void Line(int color, float size, params float[] xy)
	{
		Drawing.PointF[] points = new Drawing.PointF[xy.Length / 2];
		for (int i = 0; i < points.Length; i++)
			points[i] = new Drawing.PointF(xy[2 * i], xy[2 * i + 1]);
		using (Drawing.Pen pen = new Drawing.Pen(C(color), size) {
			StartCap = Drawing.Drawing2D.LineCap.Round, EndCap = Drawing.Drawing2D.LineCap.Round,
			LineJoin = Drawing.Drawing2D.LineJoin.Round }) g.DrawLines(pen, points);
	}

	/// <summary>
	/// Draws one vertically centred line of text; align is cast to StringAlignment (0 near, 1
	/// centre, 2 far). The size is size×letra/100, capped at 82% of the box height. grad of -1
	/// means a solid brush; otherwise a 75-degree gradient runs from c to grad.
	/// </summary>
	void T(string str, float x, float y, float w, float h, float size, int c, bool bold = false,
		int align = 0, int grad = -1, bool italic = false)
	{
		if (string.IsNullOrEmpty(str) || w <= 0)
			return;
		using (Drawing.StringFormat format = new Drawing.StringFormat {
			Alignment = (Drawing.StringAlignment)align, LineAlignment = Drawing.StringAlignment.Center,
			FormatFlags = Drawing.StringFormatFlags.NoWrap, Trimming = Drawing.StringTrimming.EllipsisCharacter })
		using (Drawing.Brush brush = grad >= 0 ? (Drawing.Brush)new Drawing.Drawing2D.LinearGradientBrush(
		new Drawing.RectangleF(x, y, w, h), C(c), C(grad), 75) : new Drawing.SolidBrush(C(c)))
		{
			// FontStyle values are Bold=1 and Italic=2, so the two flags are OR-ed together.
			Drawing.FontStyle style = (Drawing.FontStyle)((bold ? 1 : 0) | (italic ? 2 : 0));
			float fontSize = Math.Min(size * s.letra / 100f, h * .82f);
			using (Drawing.Font font = new Drawing.Font("Segoe UI", fontSize, style, Drawing.GraphicsUnit.Pixel))
			{
		// A 2000-pixel layout width with NoWrap yields the text's natural width. If it is too
		// wide, the size shrinks in proportion, but not below 78% of size; ellipsis trimming
		// handles the rest. For example, size 14 measuring 200 in w=150 gives 10.5, raised to the
		// floor of 10.92.
		float measured = g.MeasureString(str, font, 2000, format).Width;
		if (measured > w)
			fontSize = Math.Max(size * .78f, fontSize * w / measured);
			using (Drawing.Font fit = new Drawing.Font("Segoe UI", fontSize, style, Drawing.GraphicsUnit.Pixel))
				g.DrawString(str, fit, brush, new Drawing.RectangleF(x, y, w, h), format);
}
		}
	}

	/// <summary>
	/// clip intersects the area with the full-width list viewport, so a card scrolled partly out is
	/// clickable only where it is visible. A card entirely outside gets an empty rectangle that
	/// contains no point.
	/// </summary>
	void Hit(string a, float x, float y, float w, float h, object d = null, bool clip = false)
	{
		Drawing.RectangleF area = new Drawing.RectangleF(x, y, w, h);
		if (clip)
			area = Drawing.RectangleF.Intersect(area, new Drawing.RectangleF(.0f, bordeLista, ancho, finLista - bordeLista));
		zonas.Add(new Zona { accion = a, area = area, dato = d });
	}

	/// <summary>
	/// FindLast makes zones added later win. A card's menu and pay zones are added after its
	/// detalle zone, so they take the click. If nothing matches, it returns the default Zona.
	/// </summary>
	public Zona Buscar(float x, float y)
	{
		return zonas.FindLast(delegate(Zona z) { return z.area.Contains(x, y); });
	}

	/// <summary>
	/// Draws glyph id in a 24-unit design grid scaled to n pixels at (x, y). Any other id draws
	/// nothing. Save and Restore keep the translate and scale from leaking into later drawing.
	/// </summary>
	void Icon(int id, float x, float y, float n, int c)
	{
		Drawing.Drawing2D.GraphicsState st = g.Save();
		g.TranslateTransform(x, y); g.ScaleTransform(n / 24, n / 24);
		using (Drawing.Pen pen = new Drawing.Pen(C(c), 1.8f) { LineJoin = Drawing.Drawing2D.LineJoin.Round })
		using (Drawing.SolidBrush brush = new Drawing.SolidBrush(C(c)))
			switch (id)
			{
				case 0: using (Drawing.Drawing2D.GraphicsPath calendar = Caja(2, 4, 20, 18, 4)) g.DrawPath(pen, calendar);
					Line(c, 2, 7, 2, 7, 6);
					Line(c, 2, 17, 2, 17, 6);
					Line(c, 1.6f, 3, 9, 21, 9);
					Line(c, 2, 8, 15, 11, 18, 16, 13);
					break;
				case 1:
					for (int i = 0; i < 3; i++)
						g.DrawArc(pen, 2 + 3 * i, 4 + 4 * i, 20 - 6 * i, 19 - 6 * i, 217, 106);
					g.FillEllipse(brush, 10, 18, 4, 4);
					break;
				case 2:
					g.FillPolygon(brush, new[]{new Drawing.Point(14, 1),
						new Drawing.Point(3, 14), new Drawing.Point(11, 14),
						new Drawing.Point(9, 23), new Drawing.Point(21, 9),
						new Drawing.Point(13, 9) });
					break;
				case 3: using (Drawing.Drawing2D.GraphicsPath wallet = Caja(1, 4, 22, 16, 3)) g.DrawPath(pen, wallet);
					Line(c, 2, 2, 9, 22, 9);
					Line(c, 2, 5, 15, 9, 15);
					break;
				case 4: Line(c, 2, 2, 11, 12, 2, 22, 11);
					Line(c, 2, 5, 10, 5, 21, 10, 21, 10, 15, 14, 15, 14, 21, 19, 21, 19, 10);
					break;
				case 5: g.DrawEllipse(pen, 3, 3, 18, 18); Line(c, 2, 10, 8, 16, 12, 10, 16, 10, 8); break;
				case 6: using (Drawing.Drawing2D.GraphicsPath phone = Caja(6, 1, 12, 22, 3))
				g.DrawPath(pen, phone); Line(c, 2, 11, 19, 13, 19); break;
				case 7: Line(c, 2, 12, 2, 5, 12); g.DrawArc(pen, 4, 6, 16, 16, -25, 230);
					Line(c, 2, 12, 2, 19, 12); break;
				case 8: g.DrawEllipse(pen, 2, 2, 20, 20); Line(c, 2, 7, 12, 11, 16, 17, 9); break;
				case 9: Line(c, 2, 2, 21, 12, 2, 22, 21, 2, 21); Line(c, 2, 12, 9, 12, 14);
					g.FillEllipse(brush, 11, 16, 2, 2); break;
				case 10: g.DrawArc(pen, 3, 3, 18, 18, 200, 306); Line(c, 2, 2, 5, 3, 10, 8, 9);
					Line(c, 2, 12, 7, 12, 12, 16, 14); break;
				case 11: g.DrawEllipse(pen, 4, 4, 16, 16); g.DrawEllipse(pen, 9, 9, 6, 6);
					// Each pass strokes a tick at the top, then rotates 45° about the centre (12,
					// 12); eight passes make 360°. The accumulated rotation is undone by Restore.
					for (int i = 0; i < 8; i++) { Line(c, 2.8f, 12, 2, 12, 4);
						g.TranslateTransform(12, 12); g.RotateTransform(45); g.TranslateTransform(-12, -12); } break;
				case 12: Line(c, 2, 9, 8, 15, 2, 22, 9, 16, 15, 15, 20, 4, 9, 9, 8); Line(c, 2, 9, 15, 2, 22); break;
				case 13: for (int i = 0; i < 3; i++) g.FillEllipse(brush, 3 + 7 * i, 10, 3.7f, 3.7f); break;
			}
		g.Restore(st);
	}

	/// <summary>
	/// Every offset is proportional to n, so the mark scales to any size.
	/// </summary>
	void Logo(float x, float y, float n)
	{
		Panel(x, y, n, n, n * .23f, 0x5313a0, 0x001e61, 255, 0xb77aff, 235);
		Halo(x + n * .38f, y + n * .2f, n, n * .48f, 0xd500ff, 180);
		Halo(x + n * .56f, y + n * .81f, n, n * .55f, 0x008bff, 240);
		Icon(0, x + n * .11f, y + n * .1f, n * .78f, 0xe2faff);
		Line(0x03fffe, n * .07f, x + n * .37f, y + n * .59f, x + n * .47f, y + n * .69f,
			x + n * .65f, y + n * .51f);
	}

	/// <summary>
	/// Builds a temporary Vista with only g set. This works because Logo, Panel, Halo, Icon and
	/// Line never read s. The 1-pixel margin keeps strokes inside the bitmap. The caller owns the
	/// returned bitmap.
	/// </summary>
	public static Drawing.Bitmap Recurso(int n)
	{
		Drawing.Bitmap bitmap = new Drawing.Bitmap(n, n);
		using (Drawing.Graphics graphics = Drawing.Graphics.FromImage(bitmap))
		{
			graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
			Vista view = new Vista { g = graphics };
			view.Logo(1, 1, n - 2);
		}
		return bitmap;
	}

	/// <summary>
	/// W and H are device pixels and escala is the scale factor; all layout is in logical units, so
	/// W=800 at escala 2 gives ancho 400. Each call returns a new bitmap for the caller to dispose.
	/// </summary>
	public Drawing.Bitmap Pintar(int W, int H, float escala)
	{
		ancho = W / escala;
		alto = H / escala;
		zonas.Clear();
		Drawing.Bitmap bitmap = new Drawing.Bitmap(W, H, PixelFormat.Format32bppPArgb);
		using (g = Drawing.Graphics.FromImage(bitmap))
		{
			g.ScaleTransform(escala, escala);
			g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

			// The liquid theme also sets glass, so glass-only decoration tests glass && !liquid.
			luz = s.tema == "claro";
			liquid = s.tema == "liquido";
			glass = liquid || s.tema == "cristal";
			tinta = luz ? 0x171739 : 0xFFFFFF;
			gris = luz ? 0x444969 : 0xe3e7ff;
			azul = luz ? 0x0752bc : 0x54cdff;
			mora = luz ? 0x7130c3 : 0xcd8bff;
			rojo = luz ? 0xb90030 : 0xff4864;
			verde = luz ? 0x006D39 : 0x26ff87;

			float width = ancho, height = alto;
			// Everything up to the final border stroke is clipped to this rounded window shape.
			using (Drawing.Drawing2D.GraphicsPath outer = Caja(1, 1, width - 2, height - 2, 19))
			{
				g.SetClip(outer);
				if (liquid)
				{
					// transparencia is a percentage; 50 gives alpha 255 - 127 = 128.
					Panel(0, 0, width, height, 18, 0x253856, 0x0c203d, 255 - s.transparencia * 255 / 100);
					Halo(28, 65, width * 1.4f, 300, 0x7fcfff, 58);
					Halo(width, height * .75f, width, 420, 0x897aff, 48);
					Halo(0, height, width, 230, 0x37efff, 43);
					mora = 0xb8eaff; gris = 0xf2fbff;
				}
				else
				Panel(0, 0, width, height, 18, luz ? 0xf8faff : glass ? 0x060920 : 0x101322,
					luz ? 0xeaeafd : glass ? 0x0e0327 : 0x141127,
					glass ? 255 - s.transparencia * 255 / 100 : 255);
				if (glass && !liquid)
				{
					Halo(1, 1, 290, 200, 0x6033f9, 116);
					Halo(width * .56f, 53, width, 96, 0x005DFF, 85);
					Halo(width, height - 35, 260, 360, 0xc000ff, 130);
					Halo(0, height * .80f, 340, 400, 0x0037FF, 95);
					Halo(0, height, 200, 170, 0xd500ff, 115);
				}

			// Compact layout applies when either setting flag is set or the window is under 540
			// high or 335 wide. It drops the header and summary, moves the clock into the title
			// bar and shrinks rows from 81 to 63.
			bool tres = s.tres || s.compacto || height < 540 || width < 335;
			if (!tres)
			{
				T("ObviBex", 18, 4, 129, 33, 24, tinta, true, 0, mora, true);
				using (Drawing.Pen flash = new Drawing.Pen(C(mora), 1.7f))
				// Arching decorative mark under the title.
				g.DrawArc(flash, 49, 20, 65, 17, 7, 168);
			}
			else
				Reloj(10, 4, width - 130, 35, 21);

			if (s.siempre_visible)
				Panel(width - 117, 7, 30, 28, 8, 0x5525f7, 0xaf19cf, 245, mora);
			Icon(12, width - 111, 12, 18, s.siempre_visible ? 0xffffff : tinta);
			Line(tinta, 1.7f, width - 69, 21, width - 58, 21);      // −
			Line(tinta, 1.7f, width - 31, 16, width - 21, 26);      // ×
			Line(tinta, 1.7f, width - 21, 16, width - 31, 26);
			// The three title-bar zones sit side by side: pin ends at width-82, where min starts,
			// and min ends at width-44, where cerrar starts.
			Hit("pin", width - 122, 3, 40, 36);
			Hit("min", width - 82, 3, 38, 36);
			Hit("cerrar", width - 44, 3, 39, 36);

			Panel(12, 44, width - 24, 1, 1, 0x615492, 0x299bff, 125);
			// top is the running y position for the next section: 49 in compact mode and 257 after
			// the header.
			float top = 49;
			if (!tres)
			{
				// ── Marca, título y estado ──────────────────────────────
				Logo(19, 57, 51);
				T("Paga a", 78, 55, 81, 31, 23, tinta, true, 0, -1);
				T("Tiempo", 161, 53, width - 222, 35, 26, luz ? 0x8036b2 : liquid ? 0xFFFFFF : 0xFFCAFF,
					true, 0, liquid ? 0x7adfff : 0xB328FF, true);
				T("Recordatorios de pagos", 79, 85, width - 158, 23, 14, gris);
				if (liquid) Lente(width - 76, 76, 62, 24, 12); else
				Panel(width - 76, 76, 62, 24, 11, luz ? 0xe4edff : 0x32466b, luz ? 0xd0ddf6 : 0x17243d,
					245, mora, 180);
				T("3.3.2", width - 72, 77, 41, 22, 11, tinta, true, 1);
				Line(tinta, 1.25f, width - 29, 91, width - 21, 83, width - 29, 83);
				Line(tinta, 1.25f, width - 21, 83, width - 21, 91);
				Hit("gxweb", width - 76, 76, 62, 24);

				// ── Tarjeta Inicio ─────────────────────────────────────
				if (liquid) Lente(14, 120, width - 28, 69, 21, 0x7ecbff); else
				Panel(14, 120, width - 28, 69, 15, luz ? 0xffffff : 0x27265d,
					luz ? 0xdcdcfc : 0x0d1235,
					glass ? Capa(175) : 255, mora);
				if (glass && !liquid)
				{
					Halo(width * .74f, 184, width * .52f, 35, 0x354fff, 148);
					using (Drawing.Drawing2D.GraphicsPath shine = Caja(14, 120, width - 28, 69, 15))
				// Las curvas se dibujan en un área recortada, sin fondos rectangulares.
					{
						Drawing.Drawing2D.GraphicsState water = g.Save();
						g.SetClip(shine, Drawing.Drawing2D.CombineMode.Intersect);
						// Seventeen strokes go from widest (17 px, alpha 6) to thinnest (1 px,
						// alpha 22), so the overlaps brighten toward the curve's centre line.
						for (int i = 16; i >= 0; i--)
						{
							using (Drawing.Pen flow = new Drawing.Pen(C(0x7870ff, 6 + (16 - i)), 1 + i))
								g.DrawBezier(flow, 5, 161 , width * .7f, 233, width * .73f, 175, width - 4, 150);
						}
						g.Restore(water);
					}
				} 
				// forma always contains literal text, so indexing its first character for
				// capitalizing is within range.
				string forma = ahora.ToString("dddd, d 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("es-DO"));
				T(char.ToUpper(forma[0]) + forma.Substring(1),
					19, 122, width - 38, 24, 14, tinta, false, 1);
				Reloj(18, 144, width - 36, 40, 31);

				// ── Resumen ──────────────────────────────────────────────
				int pendientes = 0, vencidos = 0;
				foreach (Pago p in s.recordatorios)
					if (!p.pagado)
						if (p.Dias(ahora) < 0) vencidos++; else pendientes++;
				// Three equal columns: width-46 is two 14-pixel margins plus two 9-pixel gaps. For
				// example, width 400 gives w=118 and x positions 14, 141 and 268.
				float w = (width - 46) / 3; int[] colores = { azul, rojo, verde };
				for (int i = 0; i < 3; i++)
				{
					float x = 14f + (w + 9) * i;
					int color = colores[i];
					if (liquid) Lente(x, 199, w, 47, 15, color); else
					Panel(x, 199, w, 47, 12, luz ? 0xffffff : new[] { 0x0631a6, 0x940937, 0x006644 }[i],
							luz ? 0xffffff : 0x10152e, Capa(228), color, 195);
					if (!luz && !liquid)
				{
						Halo(x + 18, 222, 48, 43, color, 145);
						Panel(x + 4, 200, w - 8, 2, 1, color, 0xffffff, 110);
					}
					Icon(new[] { 0, 9, 8 }[i], x + 9, 213, 18, luz || liquid ? color : tinta);
					// All three values, including the history count, are computed on every pass;
					// only index i is shown.
					T(new[] { pendientes, vencidos, s.historial.Count(delegate (Registro r) { return !r.parcial; }) }[i].ToString(),
						x + 32, 201, w - 36, 23, 19, tinta, true);
					T(new[] { "Pendientes", "Vencidos", "Pagados" }[i], x + 32, 223, w - 35, 19, 12, gris);
					Hit("resumen", x, 199, w, 47);
				}
				top = 257;
			}
			// ── Aviso, sección y acciones ──────────────────────────────
			if (nueva != null)
			{
				// The banner pushes the section down by 37, its height of 31 plus a 6-pixel gap.
				Panel(14, top, width - 28, 31, 10, 0x075eb8, 0x7e20d7, 255, 0x7edfff);
				T("Actualización disponible · v" + nueva, 15, top, width - 30, 31, 13, 0xFFFFFF, true, 1);
				Hit("gxupdate", 14, top, width - 28, 31);
				top += 37;
			}

			Panel(16, top + 6, 4, 22, 2, liquid ? 0x76FFFF : 0xfe43f6, liquid ? 0x109fff : 0x5531ff, 255);
			T(new[] { "Próximos pagos", "Recordatorios", "Historial", "Configuración" }[pagina], 26, top, width - 139, 33, 18, tinta, true);
			if (pagina < 2) {
				Panel(width - 110, top + 1, 96, 31, liquid ? 16 : 10, liquid ? 0x159eff : 0xc226eb, liquid ? 0x2758d7 : 0x5821EC,
					255, 0xFEBCFF, 175);
				T("+ Agregar", width - 110, top, 96, 32, 14, 0xFFFFFF, true, 1);
				Hit("nuevo", width - 112, top, 100, 34);
			}

			// ── Lista virtualizada ─────────────────────────────────────
			bordeLista = top + 40;
			// The viewport starts 40 below the section title and stops 57 or 82 above the bottom,
			// leaving room for the tab bar.
			finLista = height - (tres ? 57 : 82);

			// Page 1 includes paid items; other pages show only unpaid ones. Unpaid items sort
			// first, then by fecha, then by nombre. The three-item cut depends on s.tres alone,
			// not on the automatic compact layout.
			var visibles = (from p in s.recordatorios where pagina == 1 || !p.pagado orderby p.pagado, p.fecha, p.nombre select p).ToList();
			if (s.tres && pagina == 0) visibles = visibles.Take(3).ToList();
			int filas = pagina == 2 ? s.historial.Count : visibles.Count;
			float fila = tres ? 63 : 81;
			// max is the content height beyond the viewport. For example, 10 rows of 81 in a 300
			// viewport give max 510. If everything fits, max is 0 and scroll becomes 0.
			max = Math.Max(0, filas * fila - (finLista - bordeLista)); scroll = Math.Min(max, Math.Max(0, scroll));
			Drawing.Drawing2D.GraphicsState estado = g.Save();
			g.SetClip(new Drawing.RectangleF(7, bordeLista, width - 14, finLista - bordeLista));
			if (filas == 0)
			{
				float c = (finLista + bordeLista) / 2f;
				Icon(pagina == 2 ? 10 : 0, width / 2 - 19, c - 41, 38, mora);
				T(pagina == 2 ? "Aún no hay pagos registrados" :
					s.recordatorios.Count == 0 ? "Agrega tu primer recordatorio" : "Estás al día",
					10, c + 4, width - 20, 30, 16, gris, true, 1);
			}
			// Only rows that reach the viewport are drawn. The loop starts at floor(scroll/fila) and
			// stops at the first row below finLista. For example, scroll 170 with fila 81 starts at
			// row 2, whose top is 6 above bordeLista and clipped.
			for (int i = (int)(scroll / fila); i < filas; i++)
			{
				float yy = bordeLista + fila * i - scroll + 2;
				if (yy >= finLista) break;
				// History is shown newest first. The card draws the Pago held in r.antes, with r
				// marking it as a record.
				Registro r = pagina == 2 ? s.historial[s.historial.Count - 1 - i] : null;
				Tarjeta(r == null ? visibles[i] : r.antes, r, yy, fila - 8, tres);
			}
			g.Restore(estado);
			if (max > 0)
			{
				// Thumb length is len×len/(max+len), the viewport's share of the content, with a
				// minimum of 18. For example, 300×300/810 ≈ 111. The position formula puts the
				// thumb at the bottom when scroll equals max.
				float len = finLista - bordeLista, block = Math.Max(18, len * len / (max + len));
				Panel(width - 8, bordeLista + (len - block) * scroll / max, 3, block, 1.5f, mora, azul, 190);
				// Added after the cards, so this strip wins over card zones along the right edge.
				Hit("scroll", width - 14, bordeLista, 14, len);
			}

			// ── Navegación inferior ────────────────────────────────────
			float shelf = finLista + 6, barH = height - shelf - 12;
			if (liquid) Lente(14, shelf, width - 28, barH, barH / 2, 0x7ecbff); else
			Panel(14, shelf, width - 28, barH, 15, luz ? 0xffffff : 0x111e48, luz ? 0xf9f5ff : 0x240f45,
				Capa(199), mora);
			// Four equal tabs share width-36. Each Hit carries its tab index as the payload.
			float cw = (width - 36) / 4f;
			for (int i = 0; i < 4; i++)
			{
				float x = 18f + cw * i;
				bool active = i == pagina;
				if (active)
						Panel(x + 2, shelf + 4, cw - 4, barH - 8, liquid ? 29 : 11, liquid ? 0x1b8fff : 0x4820c4,
							liquid ? 0x3469d5 : 0x9821e8, liquid ? 160 : 245, 0xeacfff, 190);
				Icon(new[] { 4, 0, 10, 11 }[i], x + cw / 2 - 11, shelf + (tres ? 8 : 10), 22, active ? 0xffffff : tinta);
				if (!tres) T(new[] { "Inicio", "Record.", "Historial", "Config." }[i],
					x, shelf + 33, cw, 23, 13, active ? 0xffffff : gris, false, 1);
				Hit("nav", x, shelf, cw, barH, i);
			}

			// The border is stroked without a clip, so its full pen width shows over the rounded
			// edge.
			g.ResetClip();
			using (Drawing.Drawing2D.LinearGradientBrush border = new Drawing.Drawing2D.LinearGradientBrush(
				new Drawing.PointF(0, 0), new Drawing.PointF(width, height), C(liquid ? 0xffffff : mora),
				C(liquid ? 0xbadfff : 0x8553ff)))
			using (Drawing.Pen pen = new Drawing.Pen(border, 1.4f))
				g.DrawPath(pen, outer);
			}
		}
		return bitmap;
	}

	/// <summary>
	/// The 12-hour pattern keeps a leading zero and has no AM/PM marker; Reloj draws that marker
	/// separately.
	/// </summary>
	public static string Hora(DateTime fecha, bool formato24)
	{
		return fecha.ToString(formato24 ? "HH:mm" : "hh:mm", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// In 24-hour mode the time is one centred string. Otherwise, a block of min(w, 4.5×size) is
	/// centred and split into 72% right-aligned time and 28% suffix after a 5-pixel gap. For
	/// example, size 31 and w 364 give a 139.5 block shifted 112.25.
	/// </summary>
	void Reloj(float x, float y, float w, float h, float size)
	{
		string hora = Hora(ahora, s.hora24);
		if (s.hora24)
		{
			T(hora, x, y, w, h, size, tinta, true, 1);
			return;
		}
		float reloj = Math.Min(w, size * 4.5f); x += (w - reloj) / 2;
		T(hora, x, y, reloj * .72f, h, size, tinta, true, 2);
		T(ahora.Hour < 12 ? "AM" : "PM", x + reloj * .72f + 5, y, reloj * .28f, h,
			size * .66f, luz ? 0x6726a7 : liquid ? 0xFCFFFF : 0xf287ff, true, 0,
			liquid ? 0x80dcff : 0x902cff);
	}

	/// <summary>
	/// A non-null r means a history record, which always draws as paid. Color bands: paid or more
	/// than 7 days is green, 4–7 amber, 1–3 orange, and 0 or less red; for example, dias 5 gives
	/// amber.
	/// </summary>
	void Tarjeta(Pago p, Registro r, float y, float h, bool mini)
	{
		int dias = p.Dias(ahora); bool pagado = r != null || p.pagado;
		int color = pagado || dias > 7 ? verde : dias > 3 ? (luz ? 0x946000 : 0xffdc43) :
			dias > 0 ? (luz ? 0xbc4b00 : 0xffa01a) : rojo;
		// div, at 52% of the width, splits the text column from the status column. Text starts
		// after the 44-pixel icon, or at 11 in mini cards.
		float width = ancho - 28, x = 14, right = x + width, div = x + width * .52f;
		float left = x + (mini ? 11 : 61);
		if (liquid) Lente(x, y, width, h, 21, 0x7ecbff); else
		Panel(x, y, width, h, 14, luz ? 0xffffff : 0x131937, luz ? 0xf5f7ff : 0x231540,
			glass ? Capa(212) : 255, mora);

		// Intersecting with the card shape keeps the stripe and glows inside the rounded corners.
		// Restore then brings back the list viewport clip.
		Drawing.Drawing2D.GraphicsState state = g.Save();
		using (Drawing.Drawing2D.GraphicsPath edge = Caja(x, y, width, h, 14))
		{
			g.SetClip(edge, Drawing.Drawing2D.CombineMode.Intersect);
			if (!liquid)
				Panel(x, y, 6, h, 3, color, color);
			if (glass && !liquid)
			{
				Halo(x, y + h * .5f, 84, h * 1.7f, color, 105);
				Halo(right, y + h, 120, h * 1.7f, 0x8d24ff, 92);
				Halo(div, y - 4, width * .68f, 24, color, 45);
			}
		}
		g.Restore(state);
		if (!mini)
		{
			float icon = y + (h - 44) / 2;
			// p.icono indexes this eight-color table, so here it must be 0–7.
			Panel(x + 11, icon, 44, 44, 12, new[] { 0x7013CC, 0xF12A38, 0x047AFF, 0x1D9D86, 0xEA6526, 0xB5104A, 0x3438EA, 0x069ACA }[p.icono], 0x0A0F32, 255, 0x8A91FF);
			// Logo priority: a found service logo, then the item's own image (disposed right after
			// drawing), then a glyph.
			Servicio svc = Servicio.Buscar(p.servicio);
			if (svc != null)
			{
				Panel(x + 11, icon, 44, 44, 12, 0xFFFFFF, 0xF2F5FF);
				g.DrawImage(svc.logo, x + 15, icon + 4, 36, 36);
			}
			else if (!string.IsNullOrEmpty(p.imagen))
				using (Drawing.Bitmap image = p.Imagen())
					g.DrawImage(image, x + 11, icon, 44, 44);
			else Icon(p.icono, x + 19, icon + 8, 28, 0xffffff);
		}
		// The payload is the record for history cards and the Pago otherwise. This zone is added
		// first, so the menu, pay and undo zones drawn over it win.
		Hit("detalle", x, y, width, h, r ?? (object)p, true);

		// When importe is null the layout has two lines, so the name and date move down.
		T(p.nombre + (p.corte > 0 && !s.privado ? " · " + p.ultimos : ""), left,
			y + (mini ? 4 : p.importe != null ? 4 : 10), div - left - 3, 22, 15, tinta, true);
		if (!mini)
				T(s.privado ? "••••" : r != null ? r.Monto() : p.abonos > 0 ? "Resta " + p.Monto() : p.Monto(), left, y + 25, div - left - 2, 20, 13, gris, true);
		T(p.Vence().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
			left, y + (mini ? 26 : p.importe != null ? 44 : 32), div - left, 21, 13, gris);

		Icon(13, right - 26, y + 5, 20, tinta); Hit("menu", right - 32, y, 32, 30, r ?? (object)p, true);

		float bw = right - div - 9;
		if (pagado)
		{
			// Parses the first 10 characters of r.momento, so momento must be at least that long.
			T(r == null ? "Pagado" : (r.parcial ? "Abono " : "Pagado el ") + Pago.Fecha(r.momento.Substring(0, 10)).ToString("dd/MM/yy", CultureInfo.InvariantCulture),
				div, y + 5, bw - 20, 23, 13, color, true);
			// Undo is offered only when s.Reversible returns something for this record.
			if (r != null && s.Reversible(r) != null)
			{
				T("↶ Deshacer", div, y + h - 28, bw, 24, 13, gris, true);
				Hit("undo", div, y + h - 29, bw, 29, r, true);
			}
			return;
		}
		// Paid cards have already returned, so only unpaid cards get this low-alpha tint of the
		// status color behind the remaining-time text.
		Panel(div, y + 5, bw - 25, 21, 7, color, color, luz ? 23 : 34);
		T(p.Falta(ahora), div + 2, y + 4, bw - 29, 23, 13, color, true, 1);
		double prog = p.Progreso(ahora);
		float yp = y + (mini ? 36 : 34);
		Panel(div, yp, bw - 39, 8, 4, luz ? 0xd4d7e9 : 0x47435e, luz ? 0xe2e4ef : 0x37344c);
		// Fill width is track × prog × anim; for example, track 100, prog .6 and anim .5 give 30.
		// Dark themes pick the second gradient color with the same day thresholds.
		Panel(div, yp, (float)((bw - 39) * prog * anim), 8, 4, color, luz ? color : dias <= 0 ? 0xff1753 :
			dias <= 3 ? 0xffcb27 : dias <= 7 ? 0xffb531 : 0x00e569);
		// For example, prog .456 shows 46%.
		T(Math.Round(prog * 100) + "%", right - 48, yp - 7, 42, 21, 12, tinta, true, 1);
		if (!mini)
		{
			// Full cards get a wide action row below the bar. Mini cards make the status pill
			// itself the pay target.
			T(p.corte > 0 && p.importe == null ? "Actualizar saldo" : "✓  Ya pagué", div, y + 45, bw, 24, 12, gris, true, 1);
			Hit("pagar", div, y + 44, bw, 29, p, true);
		}
		else
			Hit("pagar", div, y + 3, bw - 25, 23, p, true);
	}
}
