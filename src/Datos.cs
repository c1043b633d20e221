/*
 * Everything the widget keeps: the look and window settings, the reminders, the payment history
 * and the monthly budgets, saved as one JSON file whose keys are the field names. Paying, part
 * paying and undoing go through here, so each change to a reminder leaves a Registro holding the
 * reminder as it was before (antes); undoing puts that copy back. Leer also reads the older files
 * Main migrates: obvibex-2.json has the same shape, and the legacy recordatorios.json is a bare
 * list of reminders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public class Datos
{
    public string tema = "cristal";
    public int transparencia = 30, blur = 1, letra = 100, escala = 100, esquina, x, y, ancho, alto;
    public bool privado, siempre_visible, compacto, tres, hora24, animar = true, posicion;
    public List<Pago> recordatorios = new List<Pago>();
    public List<Registro> historial = new List<Registro>();
    public List<Presupuesto> presupuestos = new List<Presupuesto>();

    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    public static Datos Nuevo() { return new Datos(); }

    public static Datos Leer(string ruta)
    {
        string texto = File.ReadAllText(ruta);
        Datos d = texto.TrimStart().StartsWith("[")
            ? new Datos { recordatorios = Json().Deserialize<List<Pago>>(texto) }
            : Json().Deserialize<Datos>(texto);
        if (d == null) throw new InvalidDataException("El archivo no contiene datos de Paga a Tiempo.");
        d.recordatorios = d.recordatorios ?? new List<Pago>();
        d.historial = d.historial ?? new List<Registro>();
        d.presupuestos = d.presupuestos ?? new List<Presupuesto>();
        foreach (Pago p in d.recordatorios) if (p.id == null) p.id = Guid.NewGuid().ToString();
        return d;
    }

    /// <summary>
    /// Writes through a temporary file; the file it replaces stays beside it as ruta.bak.
    /// </summary>
    public void Guardar(string ruta)
    {
        string tmp = ruta + ".tmp";
        File.WriteAllText(tmp, Json().Serialize(this), new UTF8Encoding(false));
        if (File.Exists(ruta)) File.Replace(tmp, ruta, ruta + ".bak");
        else File.Move(tmp, ruta);
    }

    /// <summary>
    /// The day's automatic copy in carpeta\Copias, written once a day.
    /// </summary>
    public void Respaldo(string carpeta, DateTime dia)
    {
        string copias = Path.Combine(carpeta, "Copias"), archivo = Path.Combine(copias, "obvibex-" + Pago.ISO(dia) + ".json");
        if (File.Exists(archivo)) return;
        Directory.CreateDirectory(copias);
        File.WriteAllText(archivo, Json().Serialize(this), new UTF8Encoding(false));
    }

    /// <summary>
    /// A copy whose look settings Config can change for the preview; the lists are shared.
    /// </summary>
    public Datos VistaPrevia() { return (Datos)MemberwiseClone(); }

    public static string Dinero(decimal v, string moneda)
    {
        return (moneda == "DOP" ? "RD$" : moneda == "USD" ? "US$" : moneda) + " " + v.ToString("#,0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pays what is left of the cycle. A one-time reminder stays as paid; a repeating one moves to
    /// its next due date with no part payments and fresh notices, and a card waits for its next
    /// balance while it keeps its cut day and minimum.
    /// </summary>
    public void Pagar(Pago p, DateTime ahora)
    {
        historial.Add(new Registro { antes = p.Copia(), momento = Pago.Momento(ahora), Valor = p.Saldo });
        p.fecha_pago = Pago.ISO(ahora);
        if (p.repeticion == "unica") { p.pagado = true; return; }
        p.inicio = p.fecha; p.fecha = Pago.ISO(p.Siguiente());
        p.abonos = 0; p.avisado = null; p.pospuesto = null;
        if (p.corte > 0) p.importe = null;
    }

    public void Abonar(Pago p, decimal monto, DateTime ahora)
    {
        if (monto <= 0) throw new Exception("Indica el importe del abono.");
        historial.Add(new Registro { antes = p.Copia(), parcial = true, momento = Pago.Momento(ahora), Valor = monto });
        p.abonos += monto;
    }

    /// <summary>
    /// The reminder a record can still be undone on: it must be in the list and the record must be
    /// its latest one. Otherwise null.
    /// </summary>
    public Pago Reversible(Registro r)
    {
        Pago p = recordatorios.Find(t => t.id == r.antes.id);
        return p != null && historial.LastOrDefault(t => t.antes.id == p.id) == r ? p : null;
    }

    public void Deshacer(Registro r)
    {
        Pago p = Reversible(r);
        if (p == null) throw new Exception("Este pago ya no se puede deshacer.");
        recordatorios[recordatorios.IndexOf(p)] = r.antes.Copia();
        historial.Remove(r);
    }

    /// <summary>
    /// Unpaid reminders due in the month that starts at mes.
    /// </summary>
    public IEnumerable<Pago> Agenda(DateTime mes)
    {
        return recordatorios.Where(p => !p.pagado && p.Vence() >= mes && p.Vence() < mes.AddMonths(1));
    }

    /// <summary>
    /// Payments and part payments made in the month that starts at mes.
    /// </summary>
    public IEnumerable<Registro> Movimientos(DateTime mes)
    {
        string clave = Pago.ISO(mes).Substring(0, 7);
        return historial.Where(r => r.momento.StartsWith(clave));
    }

    public decimal Pagado(DateTime mes, string moneda) { return Movimientos(mes).Where(r => r.antes.moneda == moneda).Sum(r => r.Valor ?? 0); }
    public decimal Pendiente(DateTime mes, string moneda) { return Agenda(mes).Where(p => p.moneda == moneda).Sum(p => p.Saldo ?? 0); }
}

/// <summary>
/// One payment or part payment: the reminder as it was before, when it happened and how much.
/// </summary>
public class Registro
{
    public Pago antes;
    public bool parcial;
    public string momento;
    public decimal? Valor;
    public string Monto() { return Valor == null ? "Sin importe" : Datos.Dinero(Valor.Value, antes.moneda); }
}

/// <summary>
/// The income and exchange rate saved for one month (yyyy-MM) and currency.
/// </summary>
public class Presupuesto
{
    public string mes, moneda;
    public decimal ingreso, tasa;
}

/// <summary>
/// A clickable area of the drawn widget, in logical units, with its action and payload.
/// </summary>
public class Zona
{
    public string accion;
    public RectangleF area;
    public object dato;
}
