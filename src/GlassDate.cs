/*
 * Builds a date field from a borderless TextBox and a chevron GXButton placed over a frame painted
 * by GlassUI.Lens. The text is the only stored value: Value parses it against five fixed formats
 * on every read and writes it back in one fixed form. The button, Alt+Down or F4 opens a
 * MonthCalendar in a drop-down, and picking a date writes Value and closes it. The popup field
 * records whether a drop-down is open, so a second request closes it instead of opening another.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;

internal class GlassDate : Superficie
{
	/// <summary>
	/// The Value getter, the Value setter and the calendar's MinDate/MaxDate all use these bounds,
	/// so typed and picked dates share one range.
	/// </summary>
	private static readonly DateTime min = new DateTime(1800, 1, 1);
	private static readonly DateTime max = new DateTime(9890, 12, 31);
	private readonly TextBox input;
	private readonly GXButton calendar;
	private readonly bool light;
	/// <summary>
	/// Non-null only while a drop-down is showing; Open sets it and the Closed handler clears it.
	/// </summary>
	private ToolStripDropDown popup;
	/// <summary>
	/// Set when a press on the button closed the drop-down, so the Click that follows that press
	/// does not open it again; MouseUp clears it.
	/// </summary>
	private bool dismissed;

	public DateTime Value
	{
		get
		{
			DateTime value;
			// Reading throws on text that matches no format or falls outside min..max, so callers
			// must catch; "3/7/2024" parses through "d/M/yyyy" as 3 July 2024, while "31/02/2024"
			// fails as no such date exists.
			if (!DateTime.TryParseExact(input.Text.Trim(),
				new string[] { "dd / MM / yyyy", "d/M/yyyy", "dd/MM/yyyy", "d / M / yyyy", "yyyy-MM-dd" },
				CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value) ||
				value < min || value > max)
				throw new Exception("Fecha incorrecta. Usa día / mes / año.");
			return value.Date;
		}
		set
		{
			if (value < min || value > max) throw new ArgumentOutOfRangeException("Value");
			// Unlike the getter, the setter throws ArgumentOutOfRangeException, and it always
			// writes the first format with any time part dropped.
			input.Text = value.ToString("dd / MM / yyyy", CultureInfo.InvariantCulture);
		}
	}

	public GlassDate(string name, DateTime value, bool l)
	{
		light = l; BackColor = Color.Transparent; AccessibleName = name; TabStop = false;
		// The bordered parent is the actual field; this box is borderless so no second box shows through.
		input = new TextBox { BorderStyle = BorderStyle.None, BackColor = GlassUI.Surface(light), ForeColor = GlassUI.Ink(light), AccessibleName = name, MaxLength = 16 };
		calendar = new GXButton { Text = "⌄", glass = true, light = light, ForeColor = GlassUI.Ink(light), BackColor = Color.Transparent, AccessibleName = "Abrir calendario" };
		// Value is set last because its setter writes input.Text; an out-of-range starting date
		// throws from the constructor.
		Controls.Add(input); Controls.Add(calendar); Value = value;
		// Focus changes repaint the frame because OnPaint passes ContainsFocus to it.
		input.Enter += delegate { Invalidate(); }; input.Leave += delegate { Invalidate(); };
		calendar.Click += delegate { if (!dismissed) Open(); };
		calendar.MouseUp += delegate { dismissed = false; };
		input.KeyDown += delegate(object o, KeyEventArgs e) { if ((e.Alt && e.KeyCode == Keys.Down) || e.KeyCode == Keys.F4) { e.Handled = true; e.SuppressKeyPress = true; Open(); } };
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		if (input == null || calendar == null) return; // an early resize can run before controls exist
		// For example, with Font.Height 15 the button is 30 px wide at Width − 36, and the text
		// box is Width − 60 wide.
		int d = Math.Max(28, Font.Height * 2);
		input.SetBounds(13, Math.Max(3, (Height - input.PreferredHeight) / 2), Math.Max(1, Width - d - 30), input.PreferredHeight);
		calendar.SetBounds(Math.Max(1, Width - d - 6), 4, d, Math.Max(1, Height - 8));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		GlassUI.Lens(e.Graphics, ClientRectangle, light, false, ContainsFocus);
	}

	private void Open()
	{
		// A second request while open closes the drop-down, which makes the button a toggle.
		if (popup != null) { popup.Close(); return; }
		DateTime selected;
		// Unparsable text falls back to today, so the getter's exception never escapes here.
		try { selected = Value; } catch { selected = DateTime.Today; }
		var calendar = new MonthCalendar { MinDate = min, MaxDate = max, MaxSelectionCount = 1, ShowToday = true, BackColor = GlassUI.Surface(light), ForeColor = GlassUI.Ink(light), TitleBackColor = GlassUI.Surface(light), TitleForeColor = GlassUI.Ink(light) };
		calendar.SetDate(selected);
		var host = new ToolStripControlHost(calendar) { AutoSize = false, Size = calendar.Size, Margin = Padding.Empty, Padding = Padding.Empty };
		var menu = new ToolStripDropDown { AutoSize = true, Padding = new Padding(3), BackColor = GlassUI.Surface(light), Renderer = new GlassMenu(light) };
		popup = menu; menu.Items.Add(host);
		calendar.DateSelected += delegate(object o, DateRangeEventArgs e) { Value = e.Start; menu.Close(); input.Focus(); };
		// Disposal is queued with BeginInvoke so the menu is not disposed inside its own Closed
		// event.
		menu.Closed += delegate(object o, ToolStripDropDownClosedEventArgs e) { popup = null;
			dismissed = e.CloseReason == ToolStripDropDownCloseReason.AppClicked && this.calendar.RectangleToScreen(this.calendar.ClientRectangle).Contains(MousePosition);
			if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(menu.Dispose)); else menu.Dispose(); };
		menu.Show(this, new Point(0, Height + 2));
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && popup != null) { var p = popup; popup = null; p.Dispose(); }
		base.Dispose(disposing);
	}
}
