/*
 * Tests for the reminder data, the update checks and the scrolling panel. DatosTests starts each
 * test from a new Datos holding one monthly reminder due on the 31st, then drives Pagar, Abonar,
 * Deshacer, the monthly totals and the file round trips through it. ActualizacionTests reaches
 * Widget's non-public static update checks by reflection and signs manifests with the private key
 * file, the same way ServidorGX does. GlassScrollTests checks that focusing a field deep in a long
 * list moves the list up into view.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using NUnit.Framework;

public class DatosTests
{
    /// <summary>
    /// A fixed moment, so every Registro made with it has a momento starting "2027-01" and counts
    /// in January's Movimientos and Pagado.
    /// </summary>
    static readonly DateTime Hoy = new DateTime(2027, 1, 20, 10, 0, 0);
    Datos s;
    Pago luz;

    [SetUp]
    public void Preparar()
    {
        s = Datos.Nuevo();
        // dia_original = 31 lets Siguiente return to the 31st after a shorter month instead of
        // staying on the 28th.
        luz = new Pago { id = "1", nombre = "Luz", fecha = "2027-01-31", dia_original = 31, importe = 100 };
        s.recordatorios.Add(luz);
    }

    [Test]
    public void PagarLlevaAlSiguienteVencimientoConservandoElDia()
    {
        s.Pagar(luz, Hoy);
        // 2027-01-31 plus one month lands in February, which has 28 days, so Min(31, 28) gives
        // 2027-02-28; the next payment gives Min(31, 31), which is 2027-03-31.
        Assert.AreEqual("2027-02-28", luz.fecha);
        Assert.AreEqual(100, s.historial.Single().Valor);
        Assert.AreEqual("2027-01-31", s.historial.Single().antes.fecha);
        s.Pagar(luz, Hoy);
        Assert.AreEqual("2027-03-31", luz.fecha);
    }

    [Test]
    public void PagarUnicaYTarjeta()
    {
        // No id is needed here: Pagar only copies the reminder and never looks it up.
        var unica = new Pago { nombre = "Seguro", fecha = "2027-01-25", repeticion = "unica", importe = 50 };
        s.Pagar(unica, Hoy);
        Assert.IsTrue(unica.pagado);
        Assert.AreEqual("2027-01-25", unica.fecha);
        var tarjeta = new Pago { nombre = "Visa", fecha = "2027-01-25", importe = 900, minimo = 90, corte = 5, abonos = 10, avisado = "x" };
        // This card is monthly by default and has no dia_original, so it keeps day 25. Its
        // recorded Valor is Saldo, 900 − 10 = 890, taken before abonos is reset. Because corte >
        // 0, importe is cleared while minimo stays.
        s.Pagar(tarjeta, Hoy);
        Assert.AreEqual("2027-02-25", tarjeta.fecha);
        Assert.IsNull(tarjeta.importe);
        Assert.AreEqual(90, tarjeta.minimo);
        Assert.AreEqual(0, tarjeta.abonos);
        Assert.IsNull(tarjeta.avisado);
        Assert.AreEqual(890, s.historial.Last().Valor);
    }

    [Test]
    public void AbonarRestaDelSaldo()
    {
        s.Abonar(luz, 30, Hoy);
        Assert.AreEqual(70, luz.Saldo);
        Assert.IsTrue(s.historial.Single().parcial);
        // A zero amount throws before any Registro is added, so the history still has one entry.
        Assert.Throws<Exception>(() => s.Abonar(luz, 0, Hoy));
        Assert.AreEqual(1, s.historial.Count);
    }

    [Test]
    public void DeshacerSoloElUltimoPago()
    {
        s.Pagar(luz, Hoy);
        Registro primero = s.historial.Last();
        // Deshacer puts a copy back in the list, so later steps read s.recordatorios[0] and do not
        // use the luz reference.
        s.Abonar(s.recordatorios[0], 20, Hoy);
        // The part payment is now the reminder's latest record, so the earlier payment cannot be
        // undone until the part payment is undone.
        Assert.IsNull(s.Reversible(primero));
        s.Deshacer(s.historial.Last());
        Assert.AreEqual(0, s.recordatorios[0].abonos);
        s.Deshacer(primero);
        Assert.AreEqual("2027-01-31", s.recordatorios[0].fecha);
        Assert.AreEqual(0, s.historial.Count);
    }

    [Test]
    public void EliminarImpideDeshacerYConservaHistorial()
    {
        s.Pagar(luz, Hoy);
        // The reminder leaves the list, but its history stays. Reversible finds no reminder with
        // that id, so Deshacer throws.
        s.recordatorios.Remove(luz);
        Assert.AreEqual(1, s.historial.Count);
        Assert.Throws<Exception>(() => s.Deshacer(s.historial[0]));
    }

    [Test]
    public void ClaveAvisaUnaVezPorAviso()
    {
        // Only the 7-day and 3-day bits are on. On Jan 20, 11 days remain, so no notice is due. On
        // Jan 24, 7 remain, so bit 0 is due. On Jan 25 bit 0 is still the latest reached, and it
        // is already avisado. On Jan 28, 3 remain, so bit 1 is due.
        luz.avisos = 1 | 2;
        Assert.IsNull(luz.Clave(new DateTime(2027, 1, 20)));
        Assert.AreEqual("2027-01-31#0", luz.Clave(new DateTime(2027, 1, 24)));
        luz.avisado = "2027-01-31#0";
        Assert.IsNull(luz.Clave(new DateTime(2027, 1, 25)));
        Assert.AreEqual("2027-01-31#1", luz.Clave(new DateTime(2027, 1, 28)));
        luz.pagado = true;
        Assert.IsNull(luz.Clave(new DateTime(2027, 1, 28)));
    }

    [Test]
    public void PosponerAvisaOtraVezPasadaLaHora()
    {
        // One day before the due date, all five default bits are on, and the latest one reached is
        // bit 2 (one day). Aplazar sets pospuesto to 10:00. From then on the key comes back even
        // though it equals avisado.
        var ahora = new DateTime(2027, 1, 30, 9, 0, 0);
        luz.avisado = luz.Clave(ahora);
        luz.Aplazar(ahora);
        Assert.IsNull(luz.Clave(ahora.AddMinutes(59)));
        Assert.AreEqual(luz.avisado, luz.Clave(ahora.AddMinutes(60)));
    }

    [Test]
    public void TotalesDelMesPorMoneda()
    {
        // January DOP pending is Luz's 100 minus the 25 part payment, which is 75. Agua is due in
        // February and Netflix is in USD, so neither counts. After Pagar records the remaining 75,
        // 100 has been paid. Luz then moves to February with abonos reset, so February owes 100 +
        // 40 = 140.
        var mes = new DateTime(2027, 1, 1);
        s.recordatorios.Add(new Pago { nombre = "Netflix", fecha = "2027-01-15", moneda = "USD", importe = 12 });
        s.recordatorios.Add(new Pago { nombre = "Agua", fecha = "2027-02-03", importe = 40 });
        s.Abonar(luz, 25, Hoy);
        Assert.AreEqual(25, s.Pagado(mes, "DOP"));
        Assert.AreEqual(75, s.Pendiente(mes, "DOP"));
        Assert.AreEqual(12, s.Pendiente(mes, "USD"));
        s.Pagar(luz, Hoy);
        Assert.AreEqual(100, s.Pagado(mes, "DOP"));
        Assert.AreEqual(0, s.Pendiente(mes, "DOP"));
        Assert.AreEqual(140, s.Pendiente(mes.AddMonths(1), "DOP"));
    }

    [Test]
    public void GuardarYLeerConservaTodoYDejaCopia()
    {
        string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        s.tema = "oscuro";
        s.presupuestos.Add(new Presupuesto { mes = "2027-01", moneda = "DOP", ingreso = 5000.5m, tasa = 58 });
        s.Pagar(luz, Hoy);
        s.recordatorios.Add(new Pago { nombre = "Visa", fecha = "2027-01-25", corte = 20, ultimos = "4321", imagen = "iVBORw0KGgo=" });
        // The first save has no file to replace and moves the temporary file into place. The
        // second save goes through File.Replace, which leaves ruta.bak.
        s.Guardar(ruta);
        s.Guardar(ruta);
        Datos d = Datos.Leer(ruta);
        Assert.IsTrue(File.Exists(ruta + ".bak"));
        Assert.AreEqual("oscuro", d.tema);
        Assert.AreEqual("2027-02-28", d.recordatorios[0].fecha);
        Assert.AreEqual(100, d.historial[0].Valor);
        Assert.AreEqual("2027-01-31", d.historial[0].antes.fecha);
        Assert.AreEqual(20, d.recordatorios[1].corte);
        Assert.AreEqual("iVBORw0KGgo=", d.recordatorios[1].imagen);
        Presupuesto b = d.presupuestos.Find(q => q.mes == "2027-01" && q.moneda == "DOP");
        Assert.AreEqual(5000.5m, b.ingreso);
        // The record read back is still the latest for reminder id "1", so it can still be undone
        // after the round trip.
        Assert.IsNotNull(d.Reversible(d.historial[0]));
    }

    [Test]
    public void LeerMigraLaListaAntigua()
    {
        string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // A bare JSON list, like the legacy reminder file. Fields missing from it keep their
        // defaults, such as repeticion "mensual". Leer then gives the reminder an id and creates
        // empty lists.
        File.WriteAllText(ruta, "[{\"nombre\":\"Luz\",\"fecha\":\"2027-01-05\",\"importe\":1500}]");
        Datos d = Datos.Leer(ruta);
        Assert.AreEqual("Luz", d.recordatorios[0].nombre);
        Assert.AreEqual("mensual", d.recordatorios[0].repeticion);
        Assert.IsNotNull(d.recordatorios[0].id);
        Assert.IsNotNull(d.historial);
    }

    [Test]
    public void RespaldoUnaVezAlDia()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        s.Respaldo(carpeta, Hoy);
        s.recordatorios.Clear();
        // A copy for that day already exists, so this call returns early, and the cleared list
        // never reaches the file.
        s.Respaldo(carpeta, Hoy);
        string copia = Path.Combine(carpeta, "Copias", "obvibex-2027-01-20.json");
        Assert.AreEqual(1, Datos.Leer(copia).recordatorios.Count);
    }

    [Test]
    public void ValidarRechazaDatosInvalidos()
    {
        Assert.Throws<Exception>(() => new Pago { nombre = " ", fecha = "2027-01-05" }.Validar());
        // Lowercase letters fail the three-capital-letter currency pattern.
        Assert.Throws<Exception>(() => new Pago { nombre = "Luz", moneda = "dop" }.Validar());
        luz.Validar();
    }

    [Test]
    public void DetectarServicioPorNombre()
    {
        Assert.AreEqual("netflix", Servicio.Detectar("Netflix familiar").clave);
        Assert.AreSame(Servicio.Detectar("netflix"), Servicio.Buscar("netflix"));
        Assert.IsNull(Servicio.Detectar("Colegio"));
    }
}

public class ActualizacionTests
{
    static object Llamar(string metodo, params object[] a)
    {
        // Invoke wraps whatever the method throws. Rethrowing the inner exception lets
        // Assert.Throws see InvalidDataException itself.
        try { return typeof(Widget).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// Manifest urls are built under the address the checks expect.
    /// </summary>
    static string Inicio { get { return (string)typeof(Widget).GetField("InicioGX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

    static Widget.Publicacion Firmar(string version, string sha)
    {
        var p = new Widget.Publicacion { version = version, url = Inicio + "paga/paga-" + version + ".exe", sha256 = sha };
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../stubs/gx-private.xml")));
            // The same message layout ServidorGX signs: a fixed tag, then the version, url and
            // hash, each followed by a newline.
            p.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("OBVIBEX-PAGA-V1\n" + version + "\n" + p.url + "\n" + sha + "\n"), "SHA256"));
        }
        return p;
    }

    static string Sha(string archivo)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(archivo))).Replace("-", "").ToLowerInvariant();
    }

    [Test]
    public void ManifiestoFirmadoSeAceptaYAlteradoNo()
    {
        var p = Firmar("3.3.3", new string('a', 64));
        var js = new JavaScriptSerializer();
        Assert.AreEqual("3.3.3", ((Widget.Publicacion)Llamar("VerificarGX", js.Serialize(p))).version);
        // Changing the hash, or moving the url to another host, must make the signature check
        // fail.
        p.sha256 = new string('b', 64);
        Assert.Throws<InvalidDataException>(() => Llamar("VerificarGX", js.Serialize(p)));
        p = Firmar("3.3.4", new string('a', 64));
        p.url = "http://otro.example/paga/paga-3.3.4.exe";
        Assert.Throws<InvalidDataException>(() => Llamar("VerificarGX", js.Serialize(p)));
    }

    [Test]
    public void PaqueteDebeSerMasNuevoYCoincidir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), nuevo = Path.Combine(dir, "nuevo.exe");
        Directory.CreateDirectory(dir);
        // Compiles a small program stamped 9.9.9 so the check can compare the manifest against the
        // package's own assembly version and hash.
        var r = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = nuevo },
            "[assembly: System.Reflection.AssemblyVersion(\"9.9.9\")] class P { static void Main() { } }");
        Assert.IsEmpty(r.Errors);
        Llamar("ComprobarGX", new Widget.Publicacion { version = "9.9.9", sha256 = Sha(nuevo) }, nuevo);
        Assert.Throws<InvalidDataException>(() => Llamar("ComprobarGX", new Widget.Publicacion { version = "9.9.9", sha256 = new string('0', 64) }, nuevo));
        Assert.Throws<InvalidDataException>(() => Llamar("ComprobarGX", new Widget.Publicacion { version = "9.9.8", sha256 = Sha(nuevo) }, nuevo));
        string actual = typeof(Widget).Assembly.Location;
        // The running assembly, offered with its correct hash under version 3.3.2, must still be
        // refused.
        Assert.Throws<InvalidDataException>(() => Llamar("ComprobarGX", new Widget.Publicacion { version = "3.3.2", sha256 = Sha(actual) }, actual));
    }
}

public class GlassScrollTests
{
    [Test]
    public void EnfocarUnCampoQueYaEstabaEnLaListaLoTraeALaVista()
    {
        var lista = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown };
        var campos = Enumerable.Range(0, 20).Select(i => new System.Windows.Forms.TextBox()).ToArray();
        lista.Controls.AddRange(campos);
        using (var f = new System.Windows.Forms.Form { Width = 300, Height = 200 })
        {
            f.Controls.Add(new GlassScroll(lista, 280, true));
            // DoEvents lets the form show and lay out before the last field takes focus, so the
            // list must scroll and its Top goes below 0.
            f.Show(); System.Windows.Forms.Application.DoEvents();
            f.ActiveControl = campos[19];
            Assert.Less(lista.Top, 0);
        }
    }
}
