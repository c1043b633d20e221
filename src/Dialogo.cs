/*
 * Builds borderless, rounded dialog windows in a glass style or a flat gradient style, and stacks
 * labeled inputs in one scrolling top-down column. The constructor derives colors, font size and
 * window size from the settings object and the DPI factor. It then adds a draggable header, the
 * column and a footer with Save and Cancel. Callers add fields in order through Campo, Combo,
 * Numero and the other builders, and each of them goes through Poner. Editar builds the reminder
 * editor from these pieces on a copy of the reminder, and writes values back only when Save passes
 * every check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

// Ventanas sin caja del sistema. Todo se dibuja con el mismo lenguaje visual.
// Los controles permanecen disponibles para enlazarse con la lógica, pero se pintan sobre el lienzo transparente.
internal class Dialogo : Form
{
    /// <summary>
    /// The Save button has no DialogResult of its own, so the dialog closes with OK only when a
    /// Click handler sets DialogResult, as Editar does after validation.
    /// </summary>
    public Button aceptar;
    /// <summary>
    /// First day of the month shown by the Periodo bar; the update callback reads it after each
    /// change.
    /// </summary>
    public DateTime Mes;
    /// <summary>
    /// The scrolling column that Poner appends to. Editar finds controls here by position, so the
    /// order in which fields are added matters.
    /// </summary>
    FlowLayoutPanel lista;
    Color fondo, texto, linea, muted;
    bool luz, glass;
    Datos datos;
    /// <summary>
    /// ancho is the usable row width: client width minus 40 px of margins and a scroll bar. H is
    /// the font line height, the unit for most heights.
    /// </summary>
    int ancho, H;

    /// <summary>
    /// Fills a rounded shape with a 22-degree gradient from a to b and outlines it. The path starts
    /// at 1,1 whatever r.X and r.Y are, so it matches r only when r starts at the origin, as a
    /// ClientRectangle does.
    /// </summary>
    public static void Caja(Graphics g, Rectangle r, Color a, Color b, Color borde)
    {
        // Evita el constructor de GraphicsPath que lanza «insensitive argument»
        // cuando alguna medida queda negativa durante paneles muy pequeños por DPI.
        if (r.Width < 4 || r.Height < 4)
            return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corner radius is at most 15 px and at most a third of the height; a 30 px tall box
        // gets radius 10.
        using (var path = Vista.Caja(1, 1, r.Width - 3, r.Height - 3, Math.Min(15, r.Height / 3)))
        using (var br = new LinearGradientBrush(r, a, b, 22))
        using (var pen = new Pen(borde))
        {
            g.FillPath(br, path);
            g.DrawPath(pen, path);
        }
    }

    public Dialogo(string titulo, Datos s, float dpi, bool configuracion = true)
    {
        // configuracion selects the glass style and defaults to true. In that style the GlassUI
        // colors below replace the flat theme colors.
        glass = configuracion;
        datos = s;
        Text = "ObviBex · " + titulo;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        // Only "claro" gives the light theme. Any other value is dark, and "oscuro" just picks a
        // different dark background.
        luz = s.tema == "claro";
        BackColor = Vista.C(luz ? 0xF2F4FF : (s.tema == "oscuro" ? 0x111423 : 0x0E0B26), 255);
        fondo = Vista.C(luz ? 0xFFFFFF : 0x201D41, 255); texto = ForeColor = Vista.C(luz ? 0x191539 : 0xFFFFFF, 255);
        linea = Vista.C(luz ? 0xC1C4E8 : 0x49416E, 255); muted = Vista.C(luz ? 0x504D79 : 0xC9C6E9, 255);
        if (glass)
        {
            BackColor = GlassUI.C(luz ? 0xE6EDF7 : 0x1B304B);
            fondo = GlassUI.Surface(luz); texto = ForeColor = GlassUI.Ink(luz);
            linea = GlassUI.Edge(luz); muted = GlassUI.C(luz ? 0x405B76 : 0xCFE5F5);
        }
        // Pixel size is 14 × dpi × letra / 100; with dpi 1.5 and letra 100 that is 21 px.
        Font = new Font("Segoe UI", 14 * dpi * s.letra / 100, GraphicsUnit.Pixel);
        H = Font.Height;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The width grows with the letter scale only above 110%: letra 132 gives 424 × dpi × 1.2.
        // Both width and height are clamped to the working area of the screen under the cursor.
        int w = Math.Min((int)(424 * dpi * Math.Max(1, s.letra / 110f)), area.Width - 18);
        ClientSize = new Size(w, Math.Min((int)(748 * dpi), area.Height - 24));
        Padding = new Padding(2);
        // With w = 424 and a 17 px scroll bar, ancho is 424 − 40 − 17 = 367.
        ancho = w - 40 - SystemInformation.VerticalScrollBarWidth;
        // Clips the window to a rounded shape; without a border, Height equals the client height.
        using (var path = Vista.Caja(0, 0, w, Height, 18)) Region = new Region(path);
        // Subscribed before the outline handler, so the glass background is painted first and the
        // outline lands on top.
        if (glass) Paint += (o, e) => GlassUI.Background(e.Graphics, ClientRectangle, luz);
        Paint += (o, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Vista.Caja(1, 1, w - 3, Height - 3, 17))
            using (var pen = new Pen(glass ? linea : Vista.C(0x9062DF, 255), 2)) e.Graphics.DrawPath(pen, path);
        };
        // Four text lines plus 6 px hold the small brand line and the large title.
        var top = new Superficie { Dock = DockStyle.Top, Height = H * 4 + 6 };
        if (glass) top.BackColor = Color.Transparent;
        var logo = new Font("Segoe UI", Font.Size * 0.94f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
        var title = new Font("Segoe UI", Font.Size * 1.46f, FontStyle.Bold, GraphicsUnit.Pixel);
        // The header paint handler uses these fonts for the whole life of the form, so they are
        // disposed only with the form.
        Disposed += (o, e) => { logo.Dispose(); title.Dispose(); };
        top.Paint += (o, e) =>
        {
            var g = e.Graphics;
            if (glass) GlassUI.Background(g, top.ClientRectangle, luz);
            else
                using (var br = new LinearGradientBrush(top.ClientRectangle, Vista.C(luz ? 0xEAE2FF : 0x321555, 255), Vista.C(luz ? 0xDFEFFF : 0x0E1B45, 255), 10)) g.FillRectangle(br, top.ClientRectangle);
            TextRenderer.DrawText(g, "ObviBex   /   Paga a Tiempo", logo, new Point(17, 10), glass ? muted : Vista.C(luz ? 0x6630BC : 0xDABAFF, 255));
            TextRenderer.DrawText(g, titulo, title, new Point(16, H + 14), texto);
            using (var br = new LinearGradientBrush(top.ClientRectangle, Vista.C(glass ? 0x719DC3 : 0xC638FF, 255), Vista.C(glass ? 0x96DCFA : 0x29CCFF, 255), 0f))
                g.FillRectangle(br, 0, top.Height - 2, w, glass ? 1 : 2);
        };
        // Arrastrar la ventana desde la cabecera.
        var pos = Point.Empty;
        // Remembers where the press happened inside the header. Each move with the left button
        // held shifts the window by the difference, which keeps the grabbed point under the
        // cursor.
        top.MouseDown += (o, e) => pos = e.Location;
        top.MouseMove += (o, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - pos.X, Top + e.Y - pos.Y); };
        // A square close button, 2H wide, right-aligned with a 21 px margin and centered in the
        // header. DialogResult.Cancel ends the modal loop.
        var c = Boton("✕"); c.Size = new Size(H * 2, H * 2); c.Location = new Point(w - c.Width - 21, (top.Height - c.Height) / 2);
        c.DialogResult = DialogResult.Cancel; c.AccessibleName = "Cerrar";
        top.Controls.Add(c);

        lista = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(15, 10, 0, 15) };
        var pie = new Superficie { Dock = DockStyle.Bottom, Height = H * 2 + 30 };
        if (glass) { pie.BackColor = Color.Transparent; pie.Paint += (o, e) => GlassUI.Background(e.Graphics, pie.ClientRectangle, luz); }
        var guardar = (GXButton)Boton("Guardar"); aceptar = guardar; guardar.principal = true;
        guardar.ForeColor = glass && luz ? GlassUI.Ink(true) : Color.White;
        guardar.linea = Vista.C(0xBF78FF, 255);
        // Save takes the right two thirds of the footer and Cancel the left third.
        guardar.SetBounds(w / 3 + 9, 8, w - w / 3 - 29, pie.Height - 18);
        var cancel = Boton("Cancelar");
        cancel.SetBounds(15, 8, w / 3 - 14, pie.Height - 18);
        cancel.DialogResult = DialogResult.Cancel;
        pie.Controls.Add(aceptar); pie.Controls.Add(cancel);
        // The fill column is added before the footer and header. Docking runs in reverse z-order,
        // so it is laid out last and takes only the space they leave.
        Controls.Add(glass ? (Control)new GlassScroll(lista, w - 19, luz) : lista);
        Controls.Add(pie);
        Controls.Add(top);
        // Makes Esc act like Cancel.
        CancelButton = cancel;
    }

    public Button Boton(string t)
    {
        // Every button gets its own bold font at the dialog size and a height of 2H + 8. Colors
        // and the glass and light flags depend on the style.
        return new GXButton
        {
            Text = t,
            Height = H * 2 + 8,
            ForeColor = texto,
            BackColor = glass ? Color.Transparent : fondo,
            linea = linea,
            glass = glass,
            light = luz,
            Font = new Font("Segoe UI", Font.Size, FontStyle.Bold, GraphicsUnit.Pixel)
        };
    }

    public T Poner<T>(T a) where T : Control
    {
        // Labels and buttons keep the font they were built with, such as Rotulo's larger bold one.
        if (!(a is Label || a is Button)) a.Font = Font;
        a.Width = ancho;
        if (glass && (a is Label || a is Interruptor || a is Superficie || a is PictureBox)) a.BackColor = Color.Transparent;
        var b = a as TextBox; var num = a as NumericUpDown; var cb = a as ComboBox; var lb = a as ListBox;
        // Input controls are wrapped in a Superficie frame that draws the rounded box and
        // highlights it on focus. The frame, not the control, is added to lista, so hiding a row
        // in Editar must target the frame. The control itself is still returned.
        if (b != null || num != null || cb != null || lb != null || a is DateTimePicker)
        {
            a.BackColor = fondo; a.ForeColor = texto;
            if (b != null) b.BorderStyle = BorderStyle.None;
            if (num != null) { num.BorderStyle = BorderStyle.None; num.TextAlign = HorizontalAlignment.Left; }
            if (lb != null)
            {
                lb.BorderStyle = BorderStyle.None;
                lb.IntegralHeight = false;
                // Owner-drawn rows are one text line plus 8 px. Index −1 arrives when there is
                // nothing to draw.
                lb.ItemHeight = H + 8;
                lb.DrawMode = DrawMode.OwnerDrawFixed;
                lb.DrawItem += (o, e) =>
                {
                    if (e.Index < 0) return;
                    string valor = lb.Items[e.Index].ToString();
                    e.DrawBackground();
                    TextRenderer.DrawText(e.Graphics, valor, e.Font, e.Bounds, e.ForeColor,
                        TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                };
            }
            var panel = new Superficie();
            panel.Font = Font; panel.Width = ancho;
            // The frame is at least 2H + 5 tall, or the control height plus 7 px above and below.
            panel.Height = Math.Max(H * 2 + 5, a.Height + 14);
            if (glass)
            { panel.BackColor = Color.Transparent; panel.Paint += (o, e) => GlassUI.Lens(e.Graphics, panel.ClientRectangle, luz, false, panel.ContainsFocus); }
            else panel.Paint += (o, e) => Caja(e.Graphics, panel.ClientRectangle, fondo, fondo, panel.ContainsFocus ? Vista.C(0xA068FF, 255) : linea);
            // Todos los controles usan un carril interior de 13 px sobre el mismo lienzo.
            a.Enter += (o, e) => panel.Invalidate(); a.Leave += (o, e) => panel.Invalidate();
            // 13 px on each side: ancho − 26 wide, starting at x = 13.
            a.Width = ancho - 26;
            panel.Controls.Add(a); a.Left = 13;
            // Centra el control también al terminar el redimensionado por DPI, donde el alto cambia más tarde.
            Action centrar = () =>
            {
                panel.Height = Math.Max(H * 2 + 5, a.Height + 14);
                // The parent check matters for NumericUpDown and glass ComboBox, which are moved
                // into another container below; after that, centering no longer moves them.
                if (a.Parent == panel) a.Top = (panel.Height - a.Height) / 2;
            };
            a.SizeChanged += (o, e) => centrar();
            centrar();
            if (num != null)
            {
                // Carril independiente para los botones, de modo que el valor no llegue a taparlos.
                var carril = new Panel { Font = Font, BackColor = fondo, Left = 13, Top = a.Top, Width = ancho - H * 4 - 30, Height = a.Height };
                panel.Controls.Add(carril);
                carril.Controls.Add(num);
                num.Location = Point.Empty;
                // The number box is wider than its lane by a scroll bar width plus 5, so its
                // built-in spin buttons fall outside the visible lane.
                num.Width = carril.Width + SystemInformation.VerticalScrollBarWidth + 5;
                if (glass)
                    foreach (Control c in num.Controls)
                        if (!(c is TextBox)) c.Visible = false;
                foreach (var dir in new[] { -1, +1 })
                {
                    var step = Boton(dir < 0 ? "−" : "+");
                    // Minus starts at ancho − 8 − 4H and plus at ancho − 8 − 2H. With H 20 and
                    // ancho 367 they start at 279 and 319, and plus ends at 359.
                    step.SetBounds(ancho - 8 - (dir < 0 ? 4 : 2) * H, 4, H * 2, panel.Height - 8);
                    step.AccessibleName = dir < 0 ? "Disminuir" : "Aumentar";
                    // Each button captures its own dir value, so minus steps down and plus steps
                    // up.
                    step.Click += (o, e) => { if (dir < 0) num.DownButton(); else num.UpButton(); };
                    step.Enabled = num.Enabled;
                    // The step buttons follow the number box's Enabled state.
                    num.EnabledChanged += (o, e) => step.Enabled = num.Enabled;
                    panel.Controls.Add(step);
                }
            }
            // Un ComboBox fijo siempre aparece cerrado y en gris. Una superficie recortada y un control más ancho dejan
            // visibles solo su texto y un botón propio para desplegar la lista.
            if (glass && cb != null)
            {
                // The open button is at least 28 px wide.
                var btn = Math.Max(28, H * 2);
                var clip = new Superficie();
                clip.BackColor = fondo;
                // Visible text width; it never drops below 30 px.
                var largo = Math.Max(30, ancho - btn - 30);
                clip.Left = 13; clip.Top = a.Top + 2; clip.Width = largo; clip.Height = Math.Max(1, a.Height - 4);
                panel.Controls.Add(clip);
                clip.Controls.Add(cb);
                // Hacerlo más largo que el ancho del visor preserva la interacción del control
                // sin mostrarle su borde al usuario.
                cb.Location = new Point(-2, -2);
                // The extra width pushes the combo's own arrow past the clip's right edge.
                cb.Width = largo + SystemInformation.VerticalScrollBarWidth + 8;
                cb.DropDownWidth = Math.Max(cb.Width, ancho - 16);
                var abrir = Boton("⌄");
                abrir.SetBounds(ancho - btn - 7, 4, btn, panel.Height - 8);
                abrir.AccessibleName = "Abrir " + cb.AccessibleName;
                abrir.TabStop = false;
                // Focuses the combo first, then toggles its list.
                abrir.Click += (o, e) => { cb.Focus(); cb.DroppedDown = !cb.DroppedDown; };
                abrir.Enabled = cb.Enabled;
                cb.EnabledChanged += (o, e) => abrir.Enabled = cb.Enabled;
                panel.Controls.Add(abrir);
                Action ajustar = () =>
                {
                    // Top is computed again after the height changes, so the clip stays centered
                    // for its new height.
                    clip.Top = (panel.Height - clip.Height) / 2;
                    clip.Height = Math.Max(1, cb.Height - 4);
                    clip.Top = (panel.Height - clip.Height) / 2;
                    abrir.Height = panel.Height - 8;
                };
                cb.SizeChanged += (o, e) => ajustar();
                panel.SizeChanged += (o, e) => ajustar();
                ajustar();
            }
            lista.Controls.Add(panel);
        }
        else lista.Controls.Add(a);
        return a;
    }

    public void Rotulo(string t, bool grande = false)
    {
        // Large headings use 1.2× the size and the main text color; normal labels use 0.96× and
        // the muted color. The height is the wrapped text at row width plus 7 px, and bottom
        // alignment puts the text just above the next field.
        var f = new Font("Segoe UI", Font.Size * (grande ? 1.2f : .96f), FontStyle.Bold, GraphicsUnit.Pixel);
        Poner(new Label { Text = t, ForeColor = grande ? texto : muted, Height = TextRenderer.MeasureText(t, f, new Size(ancho, 999), TextFormatFlags.WordBreak).Height + 7, TextAlign = ContentAlignment.BottomLeft, Font = f });
    }

    public TextBox Campo(string t, string v, int max = 240)
    {
        Rotulo(t, false);
        // The label text doubles as the accessible name; max defaults to 240 characters.
        return Poner(new TextBox { Text = v, MaxLength = max, AccessibleName = t });
    }

    public CheckBox Opcion(string t, bool v)
    {
        // The height is at least 2H + 8, or the wrapped text height plus 14. The text width is
        // reduced by 2H + 42 to leave room for the switch track.
        return Poner(new Interruptor
        {
            Text = t,
            Checked = v,
            Height = Math.Max(H * 2 + 8, TextRenderer.MeasureText(t, Font, new Size(ancho - 2 * H - 42, 999), TextFormatFlags.WordBreak).Height + 14),
            pista = linea,
            baseColor = fondo,
            glass = glass,
            light = luz
        });
    }

    public ComboBox Combo(string t, string[] opts, int sel, bool editable = false, bool iconos = false)
    {
        Rotulo(t, false);
        // editable allows free typing, as in the currency field.
        var cb = Poner(new ComboBox { AccessibleName = t, DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        // sel must be a valid index or −1, since the SelectedIndex setter throws for other values.
        cb.Items.AddRange(opts); cb.SelectedIndex = sel;
        // Passing iconos skips this drawing so the caller can install its own, as Editar does for
        // the icon list.
        if (glass && !iconos)
        {
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.ItemHeight = H + 4;
            cb.DrawItem += (o, e) =>
            {
                if (e.Index < 0) return;
                using (var br = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? GlassUI.C(luz ? 0xB5DCF8 : 0x2C659C) : fondo))
                    e.Graphics.FillRectangle(br, e.Bounds);
                TextRenderer.DrawText(e.Graphics, cb.Items[e.Index].ToString(), e.Font, e.Bounds, texto, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            };
        }
        return cb;
    }

    public GlassDate Fecha(string t, DateTime v) { Rotulo(t, false); return Poner(new GlassDate(t, v, luz) { Height = H * 2 + 8 }); }
    public GlassChoice Eleccion(string t, string[] opts, int sel) { Rotulo(t, false); return Poner(new GlassChoice(t, opts, sel, datos) { Height = H * 2 + 8 }); }
    public GlassSlider Deslizador(int valor) { return Poner(new GlassSlider { Light = luz, Height = H * 2 + 8, Minimum = 0, Maximum = 85, Value = valor }); }

    public NumericUpDown Numero(string t, int v, int min, int max)
    {
        Rotulo(t, false);
        // Minimum and Maximum are set before Value, so any v from min through max is accepted; a
        // value outside that range throws.
        return Poner(new NumericUpDown { AccessibleName = t, Minimum = min, Maximum = max, Value = v });
    }

    public void Accion(string t, Action f)
    {
        var b = Poner(Boton(t));
        // Exceptions from the action are shown by Seguro instead of escaping the click.
        b.Click += (o, e) => Seguro(f);
    }

    public void Seguro(Action f)
    {
        // Any exception shows its Message as a warning and the dialog stays open. Editar's
        // validation relies on this: a throw stops before DialogResult is set.
        try { f(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Paga a Tiempo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    public void Periodo(Action actualizar)
    {
        // Every call resets the bar to the current month.
        Mes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var bar = Poner(new Superficie { Height = H * 2 + 9 });
        var mes = Boton("");
        // The month button sits between two square arrow buttons, each as wide as the bar is tall.
        mes.SetBounds(bar.Height + 6, 0, ancho - 2 * bar.Height - 12, bar.Height);
        bar.Controls.Add(mes);
        var es = CultureInfo.GetCultureInfo("es-DO");
        Action pintar = () => mes.Text = es.TextInfo.ToTitleCase(Mes.ToString("MMMM yyyy", es));
        pintar();
        mes.AccessibleName = "Volver al mes actual";
        // Clicking the month label jumps back to the current month and notifies the caller.
        mes.Click += (o, e) => { var h = DateTime.Today; Mes = new DateTime(h.Year, h.Month, 1); pintar(); actualizar(); };
        foreach (var dir in new[] { -1, 1 })
        {
            var b = Boton(dir < 0 ? "❮" : "❯"); b.SetBounds(dir < 0 ? 0 : ancho - bar.Height, 0, bar.Height, bar.Height);
            b.AccessibleName = dir < 0 ? "Mes anterior" : "Mes siguiente";
            b.Click += (o, e) =>
            {
                var i = Mes.AddMonths(dir);
                // Solo se navega dentro de un intervalo de años razonable.
                if (i.Year >= 1900 && i.Year <= 2200) { Mes = i; pintar(); actualizar(); }
            };
            bar.Controls.Add(b);
        }
    }

    public Action<string, string, string, bool, int> Tarjeta()
    {
        // Adds a summary card and returns a setter for its values. The paint handler reads the
        // captured strings, so each setter call updates them and invalidates the card.
        var p = Poner(new Superficie { Height = H * 7 + 20 });
        string disponible = "", pagado = "", pendiente = "", nota = "";
        bool deficit = false;
        var f = new Font("Segoe UI", Font.Size * 1.55f, FontStyle.Bold, GraphicsUnit.Pixel);
        var small = new Font("Segoe UI", Font.Size * 0.89f, GraphicsUnit.Pixel);
        p.Disposed += (o, e) => { f.Dispose(); small.Dispose(); };
        p.Paint += (o, e) =>
        {
            var g = e.Graphics;
            if (glass) GlassUI.Lens(g, p.ClientRectangle, luz, false, false);
            else Caja(g, p.ClientRectangle, Vista.C(luz ? 0xE4EEFF : 0x122753, 255), Vista.C(luz ? 0xF1E6FF : 0x31144D, 255), Vista.C(luz ? 0xB39DE9 : 0x68569E, 255));
            // w is the text width. Paid and pending each get half of it, side by side.
            int w = p.Width - 32;
            Action<string, Font, int, int, int, Color> t = (s, fuente, x, y, largo, c) =>
                TextRenderer.DrawText(g, s, fuente, new Rectangle(16 + x, y, largo, fuente.Height + 3), c, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            t("DISPONIBLE", small, 0, 10, w, muted);
            // If the large amount would be wider than the card, it falls back to the normal font.
            // A deficit is drawn in the warning color.
            t(disponible, TextRenderer.MeasureText(disponible, f).Width > w ? Font : f, 0, H + 10, w, deficit ? Vista.C(luz ? 0xB31946 : 0xFF8CA5, 255) : texto);
            t("Pagado", small, 0, H * 3 + 10, w / 2, Vista.C(luz ? 0x007152 : 0x58EFC6, 255));
            t("Pendiente", small, w / 2, H * 3 + 10, w / 2, Vista.C(luz ? 0x884400 : 0xFFC467, 255));
            t(pagado, TextRenderer.MeasureText(pagado, Font).Width > w / 2 ? small : Font, 0, H * 4 + 10, w / 2, texto);
            t(pendiente, TextRenderer.MeasureText(pendiente, Font).Width > w / 2 ? small : Font, w / 2, H * 4 + 10, w / 2, texto);
            t(nota, small, 0, H * 6 + 3, w, muted);
        };
        return (d, a, b, neg, n) =>
        {
            disponible = d; pagado = a; pendiente = b; deficit = neg;
            // n counts entries without an amount; with n = 2 the note reads "2 sin importe · fuera
            // del cálculo".
            nota = n == 0 ? "Todos los pagos tienen importe" : n + " sin importe · fuera del cálculo";
            p.AccessibleName = "Disponible " + d + ", pagado " + a + ", pendiente " + b; p.Invalidate();
        };
    }

    // Devuelve null si se cancela. Los cambios no tocan la lista original hasta confirmar.
    public static Pago Editar(Form padre, Datos s, float dpi, Pago orig)
    {
        // A null orig means a new reminder: a fresh GUID, due today, monthly, a 30-day interval,
        // DOP, and avisos 31, which sets bits 0 to 4 so all five notices are on. An existing one
        // is edited through Copia, so cancelling leaves the caller's object as it was.
        bool nuevo = orig == null;

        var p = nuevo
            ? new Pago { id = Guid.NewGuid().ToString(), fecha = Pago.ISO(DateTime.Today), repeticion = "mensual", intervalo = 30, moneda = "DOP", avisos = 31 }
            : orig.Copia();

        using (var d = new Dialogo(nuevo ? "Nuevo recordatorio" : "Editar recordatorio", s, dpi))
        {
            var nombre = d.Campo("Nombre", p.nombre);

            var fecha = d.Fecha("Vencimiento", p.Vence());

            // Array.IndexOf gives −1 if the stored repetition is not in Pago.Frec.
            var frec = d.Eleccion("Frecuencia", Pago.Texto, Array.IndexOf(Pago.Frec, p.repeticion));
            var dias = d.Numero("Intervalo personalizado en días", p.intervalo, 1, 3650);
            // Numero adds a label and then a framed field, so the last two entries of lista are
            // that frame and its label. Both are shown only for frequency index 7.
            var intervalo = d.lista.Controls[d.lista.Controls.Count - 1];
            var etiqueta = d.lista.Controls[d.lista.Controls.Count - 2];
            Action intervaloVisible = () => intervalo.Visible = etiqueta.Visible = frec.SelectedIndex == 7;
            intervaloVisible();
            frec.SelectedIndexChanged += (o, e) => intervaloVisible();

            // Written with the invariant culture, so the decimal point is '.'.
            var monto = d.Campo("Importe opcional · sin separador de miles", p.importe.HasValue ? p.importe.Value.ToString(CultureInfo.InvariantCulture) : "", 16);
            var moneda = d.Combo("Moneda · código de tres letras", new[] { "DOP", "USD", "EUR", "MXN", "COP", "ARS", "BRL", "PEN", "CLP", "GBP", "CAD", "JPY", "CRC", "GTQ", "UYU" }, 0, true);
            // The text is set to the stored code even when it is not in the list.
            moneda.MaxLength = 3; moneda.Text = p.moneda;
            var tarjeta = d.Opcion("Tarjeta de crédito · una por moneda", p.corte > 0);
            // desde and hasta bracket the three card-only fields, each a label plus a frame.
            int desde = d.lista.Controls.Count;
            var ult = d.Campo("Últimos 4 dígitos únicamente", p.ultimos, 4);
            // Math.Max keeps a corte of 0, meaning no card, inside the 1–31 range.
            var corte = d.Numero("Día de corte", Math.Max(1, p.corte), 1, 31);
            var minimo = d.Campo("Pago mínimo del ciclo", p.minimo.ToString(CultureInfo.InvariantCulture), 16);
            int hasta = d.lista.Controls.Count;
            Action mostrar = () =>
            {
                for (int i = desde; i < hasta; i++) d.lista.Controls[i].Visible = tarjeta.Checked;
                // A card forces frequency index 3 and locks the choice.
                if (tarjeta.Checked) frec.SelectedIndex = 3;
                frec.Enabled = !tarjeta.Checked;
            };
            tarjeta.CheckedChanged += (o, e) => mostrar();
            mostrar();
            var sub = d.Opcion("Incluir en suscripciones", p.suscripcion);
            var desc = d.Campo("Descripción opcional", p.descripcion, 1000);
            var cat = d.Campo("Categoría", p.categoria);
            // El catálogo ordena alfabéticamente, así que localizar el servicio guardado por la clave
            // estable no depende de dónde aparezca actualmente en esa lista.
            var servicios = Servicio.Todos.OrderBy(z => z.nombre).ToList();
            // guardado is −1 when the stored key is not in the catalog.
            int guardado = servicios.FindIndex(z => z.clave == p.servicio);
            // Items are the generic names followed by the sorted service names. Index 8 means the
            // imported picture and index 9 or more means servicios[k − 9]. The start is the
            // picture if one exists, else the saved service, else the stored icon number.
            var icon = d.Combo("Icono · escribe para buscar",
                Servicio.Genericos.Concat(servicios.Select(z => z.nombre)).ToArray(),
                p.imagen != null ? 8 : (guardado >= 0 ? guardado + 9 : p.icono), false, true);
            icon.AutoCompleteSource = AutoCompleteSource.ListItems;
            icon.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            icon.DrawMode = DrawMode.OwnerDrawFixed;
            icon.ItemHeight = Math.Max(30, d.Font.Height + 8);
            icon.DrawItem += (o, e) =>
            {
                if (e.Index < 0) return;
                using (var br = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? GlassUI.C(d.luz ? 0xB5DCF8 : 0x2C659C) : d.fondo))
                    e.Graphics.FillRectangle(br, e.Bounds);
                int sz = e.Bounds.Height - 4, x = e.Bounds.X + 3;
                // Service rows show their logo as a square two pixels smaller than the row on each
                // side.
                if (e.Index >= 9) { e.Graphics.DrawImage(servicios[e.Index - 9].logo, x, e.Bounds.Y + 2, sz, sz); x += sz + 6; }
                TextRenderer.DrawText(e.Graphics, icon.Items[e.Index].ToString(), e.Font, new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height),
                    d.texto, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            var muestra = d.Poner(new PictureBox { Height = 56, SizeMode = PictureBoxSizeMode.Zoom });
            bool manual = !nuevo; // al editar manda lo que ya había guardado
            Action refrescar = () =>
            {
                // The previous preview is disposed first. The catalog logo is copied into a new
                // Bitmap, so disposing the preview never disposes the shared logo.
                if (muestra.Image != null) muestra.Image.Dispose();
                int k = icon.SelectedIndex;
                muestra.Image = k >= 9 ? (Image)new Bitmap(servicios[k - 9].logo)
                    : (k == 8 && p.imagen != null ? p.Imagen() : null);
            };
            icon.SelectedIndexChanged += (o, e) => refrescar();
            // Once the user commits a choice, typing in the name no longer changes the icon.
            icon.SelectionChangeCommitted += (o, e) => manual = true;
            Action detectar = () =>
            {
                // A matched service selects its entry. Otherwise "electricidad" or exactly "luz"
                // gives 2, "agua" gives 7, a card gives 3, and anything else 0.
                var sv = Servicio.Detectar(nombre.Text);
                string t = nombre.Text.ToLowerInvariant();
                icon.SelectedIndex = sv != null ? 9 + servicios.IndexOf(sv)
                    : (t.Contains("electricidad") || t == "luz" ? 2 : t.Contains("agua") ? 7 : (tarjeta.Checked ? 3 : 0));
            };
            nombre.TextChanged += (o, e) => { if (!manual) detectar(); };
            // Turns automatic detection back on and applies it at once.
            d.Accion("Detectar icono por nombre", () => { manual = false; detectar(); });
            refrescar();
            d.Accion("Importar imagen PNG o JPG", () =>
            {
                using (var dlg = new OpenFileDialog { Filter = "Imagen|*.png;*.jpg;*.jpeg" })
                {
                    if (dlg.ShowDialog(d) != DialogResult.OK) return;
                    // Files over 12,000,000 bytes are refused through the exception Seguro shows.
                    if (new FileInfo(dlg.FileName).Length > 12000000L) throw new Exception("Elige una imagen de menos de 12 MB.");
                    using (var src = Image.FromFile(dlg.FileName))
                    using (var small = new Bitmap(96, 96))
                    using (var g = Graphics.FromImage(small))
                    using (var m = new MemoryStream())
                    {
                        // The longer side is scaled to 96 px and the image centered. A 400×200
                        // picture gives r = 0.24 and is drawn 96×48 at y = 24. It is stored as
                        // Base64 PNG.
                        float r = 96f / Math.Max(src.Width, src.Height);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, (96 - src.Width * r) / 2, (96 - src.Height * r) / 2, src.Width * r, src.Height * r);
                        small.Save(m, ImageFormat.Png);
                        p.imagen = Convert.ToBase64String(m.ToArray());
                        // Marks the choice as manual and switches to the picture entry so the
                        // preview shows it.
                        manual = true; icon.SelectedIndex = 8; refrescar();
                    }
                }
            });

            d.Rotulo("Avisos de Windows");
            var nombres = new[] { "7 días antes", "3 días antes", "1 día antes", "El día del vencimiento", "Al quedar vencido" };
            // Checkbox i maps to bit i of avisos. avisos 5 sets bits 0 and 2: seven days before
            // and one day before.
            var checks = nombres.Select((t, i) => d.Opcion(t, (p.avisos & (1 << i)) != 0)).ToList();

            // Every check throws to stop with a message. Fields assigned before a throw stay on
            // the copy but are reassigned on the next try, and the copy is returned only with OK.
            d.aceptar.Click += (o, e) => d.Seguro(() =>
            {
                if (string.IsNullOrWhiteSpace(nombre.Text)) throw new Exception("Escribe el nombre del pago.");
                p.nombre = nombre.Text.Trim(); p.descripcion = desc.Text.Trim(); p.categoria = cat.Text.Trim();
                p.importe = null;
                if (monto.Text.Trim() != "")
                {
                    decimal im;
                    // A comma is read as the decimal point, so "3500,50" is accepted. Thousands
                    // separators are not allowed, and more than two decimals fail the round check:
                    // 3500.505 rounds to 3500.50 and is rejected.
                    if (!decimal.TryParse(monto.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out im) || im < 0
                        || Math.Round(im, 2) != im)
                        throw new Exception("Importe incorrecto. Ejemplo válido: 3500.50");
                    p.importe = im;
                }
                p.moneda = moneda.Text.Trim().ToUpperInvariant();
                if (icon.SelectedIndex == 8 && p.imagen == null) throw new Exception("Importa una imagen.");
                // Generic icons keep their index and services store icono 0 plus their key. Any
                // choice other than 8 drops the imported picture, but only once Save succeeds.
                if (icon.SelectedIndex != 8) p.icono = icon.SelectedIndex < 8 ? icon.SelectedIndex : 0;
                p.servicio = icon.SelectedIndex >= 9 ? servicios[icon.SelectedIndex - 9].clave : null;
                p.corte = tarjeta.Checked ? (int)corte.Value : 0;
                p.ultimos = tarjeta.Checked ? ult.Text.Trim() : null;
                p.minimo = 0;
                if (tarjeta.Checked && !decimal.TryParse(minimo.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out p.minimo))
                    throw new Exception("Revisa el pago mínimo.");
                // A null importe makes the lifted comparison false, so a card always needs a
                // positive amount.
                if (tarjeta.Checked && !(p.importe > 0)) throw new Exception("Indica el balance al corte en Importe.");
                // Rejects twelve or more digits, each optionally followed by one space or hyphen,
                // in the name plus description; "1234-5678-9012" matches.
                if (tarjeta.Checked && System.Text.RegularExpressions.Regex.IsMatch(p.nombre + " " + p.descripcion, @"(?:[0-9][ -]?){12,}"))
                    throw new Exception("Usa únicamente los últimos cuatro dígitos.");
                p.suscripcion = sub.Checked;
                // Once an existing cycle has payments, its currency and due date are locked.
                if (!nuevo && p.abonos > 0 && (orig.moneda != p.moneda || fecha.Value.Date != orig.Vence())) throw new Exception("No cambies la moneda ni la fecha de un ciclo con abonos.");
                p.avisos = 0;
                for (int i = 0; i < 5; i++) if (checks[i].Checked) p.avisos |= 1 << i;
                var fv = fecha.Value.Date;
                var fr = Pago.Frec[frec.SelectedIndex];
                // The date anchors are reset only for a new reminder or when the due date or
                // frequency changed. The notice and snooze markers are cleared, and inicio becomes
                // the earlier of the due date and today.
                if (nuevo || fv != orig.Vence() || fr != orig.repeticion)
                {
                    p.dia_original = fv.Day; p.mes_original = fv.Month;
                    p.avisado = null; p.pospuesto = null;
                    p.inicio = Pago.ISO(fv < DateTime.Today ? fv : DateTime.Today);
                }
                p.fecha = Pago.ISO(fv);
                p.repeticion = fr;
                p.intervalo = (int)dias.Value;
                // Validar runs last, so anything it throws is also shown by Seguro and keeps the
                // dialog open.
                p.Validar();
                if (icon.SelectedIndex != 8) p.imagen = null;
                d.DialogResult = DialogResult.OK;
            });
            // Returns the edited copy only when Save completed; otherwise null.
            var resultado = d.ShowDialog(padre) == DialogResult.OK ? p : null;
            // Libera los mapas de bits al cerrar el diálogo. En una aplicación residente,
            // no basta con desechar los controles: las imágenes grandes también deben salir.
            if (muestra.Image != null) muestra.Image.Dispose();
            return resultado;
        }
    }
}
