/*
 * Both classes take their look from the Datos object: the context menu reads tema each time it
 * opens, and Material reads tema, transparencia and blur each time it is called. Crear builds the
 * menu and installs MenuGX as its renderer, whose overrides paint the flat background, border,
 * highlight and text. Dibujar copies a finished Bitmap into a native 32-bit buffer and hands it to
 * UpdateLayeredWindow, so the window takes that image's pixels and alpha. The two Auto overloads
 * read and write one value under the per-user Run registry key.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal class MenuGX : ToolStripProfessionalRenderer
{
    public MenuGX()
    {
        // Square corners, so the rectangle drawn in OnRenderToolStripBorder lines up with the
        // strip's edges.
        RoundedEdges = false;
    }
    public static ContextMenuStrip Crear(Datos datos)
    {
        ContextMenuStrip m = new ContextMenuStrip
        {
            ShowImageMargin = false,
            Renderer = new MenuGX(),
            Padding = new Padding(5)
        };
        // Colors are worked out on every opening rather than once, so a theme change after the
        // menu was built, or items added later, still get the current colors and padding.
        m.Opening += (o, e) =>
        {
            bool claro = datos.tema == "claro";
            m.BackColor = Vista.C(claro ? 0xF2F4FF : 0x181432, 255);
            foreach (ToolStripItem item in m.Items)
            {
                item.Padding = new Padding(10, 7, 10, 7);
                // Only an item whose text is exactly "Eliminar" gets the separate color; any other
                // text falls to the normal one.
                item.ForeColor = item.Text == "Eliminar"
                    ? Vista.C(claro ? 0xB01E48 : 0xFF9BB4, 255)
                    : Vista.C(claro ? 0x181432 : 0xF8F7FF, 255);
            }
        };
        return m;
    }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        e.Graphics.Clear(e.ToolStrip.BackColor);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using (Pen p = new Pen(Vista.C(0x7959B6, 255)))
        {
            e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
    }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // The item's area is refilled with the strip color first, so unselected items blend into
        // the background set in Crear.
        using (SolidBrush fondo = new SolidBrush(e.ToolStrip.BackColor))
        {
            e.Graphics.FillRectangle(fondo, new Rectangle(Point.Empty, e.Item.Size));
        }
        if (e.Item.Selected)
        {
            Dialogo.Caja(e.Graphics, new Rectangle(Point.Empty, e.Item.Size), Vista.C(0x7225AF, 255), Vista.C(0x4333BA, 255), Vista.C(0x9779EE, 255));
        }
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Selected items are drawn in white so the text stays readable over the highlight box
        // painted for them.
        e.TextColor = e.Item.Selected ? Color.White : e.Item.ForeColor;
        base.OnRenderItemText(e);
    }
}

internal class Win
{
    [DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref Point pos, ref Size size, IntPtr src, ref Point from, int key, ref Blend blend, int flags);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);
    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr h, ref Composition attr);
    [DllImport("user32.dll")]
    public static extern int RegisterWindowMessage(string name);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref Info info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    private static extern void Copy(IntPtr dest, IntPtr src, UIntPtr length);
    public static void Material(IntPtr h, Datos s)
    {
        // Blur applies only to the "cristal" and "liquido" themes with transparencia above zero;
        // for example "cristal" with transparencia 0 gives 0, and state becomes 0.
        int blur = (s.tema == "cristal" || s.tema == "liquido") && s.transparencia > 0 ? s.blur : 0;
        Accent a = new Accent
        {
            state = blur == 2 ? 4 : blur == 1 ? 3 : 0,
            flags = 2,
            color = 0x070E0807U
        };
        Composition c = new Composition { attr = 19, size = Marshal.SizeOf(a) };
        c.data = Marshal.AllocHGlobal(c.size);
        try
        {
            Marshal.StructureToPtr(a, c.data, false);
            // A zero return with blur level 2 retries with the state used for level 1, so systems
            // that reject the first state still get a blur.
            if (SetWindowCompositionAttribute(h, ref c) == 0 && blur == 2)
            {
                a.state = 3;
                Marshal.StructureToPtr(a, c.data, false);
                SetWindowCompositionAttribute(h, ref c);
            }
        }
        catch (EntryPointNotFoundException)
        {
        }
        finally
        {
            Marshal.FreeHGlobal(c.data);
        }
    }
    public static void Dibujar(Form ventana, Bitmap b)
    {
        Info i = new Info
        {
            size = 40,
            width = b.Width,
            height = -b.Height,
            planes = 1,
            bits = 32
        };
        IntPtr bits;
        IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
        IntPtr hBitmap = CreateDIBSection(dc, ref i, 0, out bits, IntPtr.Zero, 0);
        IntPtr old = IntPtr.Zero;
        try
        {
            if (dc == IntPtr.Zero || bits == IntPtr.Zero || hBitmap == IntPtr.Zero) throw new Exception("No se pudo reservar el búfer gráfico.");
            // UpdateLayeredWindow with per-pixel alpha expects premultiplied ARGB, so the bits are
            // read out in that format.
            BitmapData data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int length = b.Width * 4;
                // For a width of 300, length is 1200 bytes; when the stride matches, one copy of
                // 1200 × height bytes is enough, otherwise each row is copied at its own stride.
                if (data.Stride == length)
                {
                    Copy(bits, data.Scan0, (UIntPtr)(uint)(length * b.Height));
                }
                else
                {
                    for (int row = 0; row < b.Height; row++)
                    {
                        Copy(IntPtr.Add(bits, row * length), IntPtr.Add(data.Scan0, row * data.Stride), (UIntPtr)(uint)length);
                    }
                }
            }
            finally
            {
                b.UnlockBits(data);
            }
            old = SelectObject(dc, hBitmap);
            Point destino = ventana.Location;
            Size tamano = b.Size;
            Point origen = Point.Empty;
            Blend blend = new Blend { alpha = 255, format = 1 };
            if (!UpdateLayeredWindow(ventana.Handle, IntPtr.Zero, ref destino, ref tamano, dc, ref origen, 0, ref blend, 2))
            {
                throw new Exception("Windows no pudo dibujar la ventana.");
            }
        }
        finally
        {
            // The old bitmap is selected back into the DC before the bitmap and DC are deleted.
            if (old != IntPtr.Zero) SelectObject(dc, old);
            DeleteObject(hBitmap);
            DeleteDC(dc);
        }
    }
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Nombre = "ObviBex Paga a Tiempo";
    public static bool Auto()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run))
        {
            return k != null && k.GetValue(Nombre) != null;
        }
    }
    public static void Auto(bool on)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run))
        {
            // The path is quoted so the Run entry still works when it contains spaces.
            if (on) k.SetValue(Nombre, "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue(Nombre, false);
        }
    }
    /// <summary>
    /// Field order and types here set the native layout, so they must not be reordered.
    /// </summary>
    private struct Accent
    {
        public int state, flags;
        public uint color;
        public int animation;
    }
    private struct Blend
    {
        public byte op, flags, alpha, format;
    }
    private struct Composition
    {
        public int attr;
        public IntPtr data;
        public int size;
    }
    /// <summary>
    /// Three ints, two ushorts and six ints add up to the 40 bytes given in size.
    /// </summary>
    private struct Info
    {
        public int size, width, height;
        public ushort planes, bits;
        public int compression, bytes, x, y, used, important;
    }
}
