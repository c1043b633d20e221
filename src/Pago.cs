/*
 * One payment reminder as it is stored in the JSON data file: the field names are the keys. Dates
 * are kept as ISO strings (yyyy-MM-dd, and yyyy-MM-ddTHH:mm:ss for moments). A repeating reminder
 * is one cycle at a time: paying it moves fecha to the next due date (see Datos.Pagar), and inicio
 * marks where the current cycle began, which the progress bar measures from. avisos holds one bit
 * per notice (7, 3 and 1 days before, the due day, overdue); Clave names the notice that is due
 * now, avisado the last one shown, and pospuesto the moment a postponed notice comes back. Corte()
 * and Imagen() stay internal: the serializer matches keys to public members ignoring case.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public class Pago
{
    /// <summary>
    /// Repetitions in the order Widget.Resumen's yearly factors and Dialogo.Editar's indexes use;
    /// Texto holds their labels in the same order.
    /// </summary>
    public static readonly string[] Frec = { "unica", "semanal", "quincenal", "mensual", "trimestral", "semestral", "anual", "personalizada" };
    public static readonly string[] Texto = { "Una sola vez", "Semanal", "Quincenal", "Mensual", "Trimestral", "Semestral", "Anual", "Personalizado" };

    public string id, nombre, fecha, repeticion = "mensual", moneda = "DOP", ultimos, imagen, servicio, descripcion, categoria;
    public string inicio, fecha_pago, avisado, pospuesto;
    public int intervalo = 30, avisos = 31, corte, icono, dia_original, mes_original;
    public decimal? importe;
    public decimal minimo, abonos;
    public bool pagado, suscripcion;

    public static string ISO(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    public static DateTime Fecha(string s) { return DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
    internal static string Momento(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

    public DateTime Vence() { return Fecha(fecha); }
    public int Dias(DateTime ahora) { return (Vence() - ahora.Date).Days; }
    /// <summary>
    /// What is left to pay in this cycle, or null when the reminder has no amount.
    /// </summary>
    [ScriptIgnore]
    public decimal? Saldo { get { return importe - abonos; } }
    public string Monto() { return Saldo == null ? "Sin importe" : Datos.Dinero(Saldo.Value, moneda); }
    public Pago Copia() { return (Pago)MemberwiseClone(); }

    public string Falta(DateTime hoy)
    {
        int d = Dias(hoy);
        if (pagado) return "Pagado";
        if (d < 0) return "Vencido hace " + -d + (d == -1 ? " día" : " días");
        return d == 0 ? "Vence hoy" : d == 1 ? "Vence mañana" : "Faltan " + d + " días";
    }

    /// <summary>
    /// Share of the cycle already gone, from inicio to the due date, between 0 and 1.
    /// </summary>
    public double Progreso(DateTime ahora)
    {
        DateTime fin = Vence(), desde = inicio == null ? fin : Fecha(inicio);
        if (ahora >= fin) return 1;
        if (desde >= fin) return 0;
        return Math.Max(0, (ahora - desde).TotalDays / (fin - desde).TotalDays);
    }

    /// <summary>
    /// The card's cut date for this cycle: the last day numbered corte on or before the due date,
    /// moved to the month's last day in shorter months.
    /// </summary>
    internal DateTime Corte()
    {
        DateTime v = Vence();
        for (int i = 0; ; i--)
        {
            DateTime m = new DateTime(v.Year, v.Month, 1).AddMonths(i);
            DateTime c = m.AddDays(Math.Min(corte, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
            if (c <= v) return c;
        }
    }

    /// <summary>
    /// The due date after this one: months keep the original day where the month has it, so a
    /// reminder on the 31st comes back on the 31st after a shorter month.
    /// </summary>
    internal DateTime Siguiente()
    {
        DateTime v = Vence();
        int meses = new[] { 0, 0, 0, 1, 3, 6, 12, 0 }[Array.IndexOf(Frec, repeticion)];
        if (meses == 0) return v.AddDays(repeticion == "semanal" ? 7 : repeticion == "quincenal" ? 15 : intervalo);
        DateTime m = new DateTime(v.Year, v.Month, 1).AddMonths(meses);
        return m.AddDays(Math.Min(dia_original > 0 ? dia_original : v.Day, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
    }

    /// <summary>
    /// The notice due now, named by due date and notice bit, or null. The latest notice reached
    /// among those switched on in avisos counts; it is due once, unless it was postponed and the
    /// hour has passed.
    /// </summary>
    public string Clave(DateTime ahora)
    {
        if (pagado) return null;
        int d = Dias(ahora), bit = -1;
        int[] limite = { 7, 3, 1, 0, -1 };
        for (int i = 0; i < 5; i++) if ((avisos & 1 << i) != 0 && d <= limite[i]) bit = i;
        if (bit < 0) return null;
        string clave = fecha + "#" + bit;
        if (pospuesto != null) return ahora >= DateTime.Parse(pospuesto, CultureInfo.InvariantCulture) ? clave : null;
        return clave == avisado ? null : clave;
    }

    public void Aplazar(DateTime ahora) { pospuesto = Momento(ahora.AddHours(1)); }

    internal Bitmap Imagen()
    {
        using (var m = new MemoryStream(Convert.FromBase64String(imagen)))
        using (var i = Image.FromStream(m)) return new Bitmap(i);
    }

    /// <summary>
    /// Refuses a reminder that could not be shown or repeated, with a message for the user.
    /// </summary>
    public void Validar()
    {
        if (string.IsNullOrWhiteSpace(nombre)) throw new Exception("Escribe el nombre del pago.");
        if (moneda == null || !System.Text.RegularExpressions.Regex.IsMatch(moneda, @"\A[A-Z]{3}\z")) throw new Exception("La moneda debe ser un código de tres letras, por ejemplo DOP.");
        if (!Frec.Contains(repeticion)) throw new Exception("Elige una frecuencia.");
        if (repeticion == "personalizada" && intervalo < 1) throw new Exception("El intervalo debe ser de al menos un día.");
        if (importe < 0 || minimo < 0) throw new Exception("Los importes no pueden ser negativos.");
        if (icono < 0 || icono > 7) throw new Exception("Elige un icono.");
    }
}
