/*
 * A borderless, tray-resident Windows Forms widget that holds one Datos instance, draws it through
 * a Vista into a bitmap, and routes every click, key and tray command through Ejecutar, which
 * changes the data and then saves and redraws. A one-second timer refreshes the view when the
 * minute changes, raises balloon reminders for due payments, and runs a daily backup and a check
 * for updates every six hours. Updates are fetched as a signed manifest and a package, checked
 * against an embedded RSA key and a SHA-256 hash, and installed by a copy of this executable
 * started with --gx-install after the running instance saves and exits. Main lets only one
 * instance run per session and loads data from a portable or per-user folder, migrating older
 * files on first run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Text;

class Widget : Form {
    static readonly Version LocalGX = new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
    static readonly string InicioGX = System.Configuration.ConfigurationManager.AppSettings["InicioGX"] ?? "https://updates.example/";
    const string Titulo = "ObviBex - Paga a Tiempo";
    /// <summary>
    /// Manifest shape deserialized by JavaScriptSerializer; property names must match the JSON keys
    /// exactly as written.
    /// </summary>
    public class Publicacion { public string version { get; set; } public string url { get; set; } public string sha256 { get; set; } public string signature { get; set; } }
    /// <summary>
    /// Parses and authenticates a manifest, throwing InvalidDataException on any mismatch. The
    /// version must be three dot-separated runs of 1–5 digits, the url must equal the one rebuilt
    /// from that version, so a manifest cannot point elsewhere, and sha256 must be 64 lowercase hex
    /// digits. Only then is the signature checked over a newline-joined message of a fixed prefix,
    /// version, url and sha256, using the public key stored as the GXUpdatePublicKey manifest
    /// resource in XML key format.
    /// </summary>
    static Publicacion VerificarGX(string json) {
        Publicacion p = new JavaScriptSerializer { MaxJsonLength = 8192 }.Deserialize<Publicacion>(json);
        if (p == null || !Regex.IsMatch(p.version ?? "", @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")
            || p.url != InicioGX + "paga/paga-" + p.version + ".exe"
            || !Regex.IsMatch(p.sha256 ?? "", @"\A[a-f0-9]{64}\z"))
            throw new InvalidDataException();
        using (var pem = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("GXUpdatePublicKey")))
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // The key is loaded for verification only and is not kept in the key container after
            // disposal.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(pem.ReadToEnd());
            byte[] d = Encoding.UTF8.GetBytes("OBVIBEX-PAGA-V1\n" + p.version + "\n" + p.url + "\n" + p.sha256 + "\n");
            // VerifyData hashes d with SHA-256 and compares it with the base64-decoded signature,
            // so changing any signed field or the prefix makes this fail.
            if (!rsa.VerifyData(d, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(p.signature))) throw new InvalidDataException();
        }
        return p;
    }
    /// <summary>
    /// Downloads url into memory with TLS 1.2, 12-second timeouts, no cache and no redirect
    /// following, so a 3xx reply fails the OK check. At most max bytes are accepted.
    /// </summary>
    static byte[] LeerGX(string url, int max) {
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var q = (HttpWebRequest)WebRequest.Create(url);
        q.AllowAutoRedirect = false; q.Timeout = q.ReadWriteTimeout = 12000; q.UserAgent = "ObviBex-Paga/" + LocalGX; q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (var r = (HttpWebResponse)q.GetResponse()) using (var s = r.GetResponseStream()) using (var m = new MemoryStream()) {
            // ContentLength is -1 when the server omits it, which passes this test, so the loop
            // below enforces max again while reading.
            if (r.StatusCode != HttpStatusCode.OK || r.ContentLength > max) throw new InvalidDataException();
            byte[] t = new byte[16384]; int n;
            // Checks before each write: with max 8192 and 8000 bytes already buffered, a 500-byte
            // chunk throws rather than growing past the limit.
            while ((n = s.Read(t, 0, t.Length)) > 0) { if (m.Length + n > max) throw new InvalidDataException(); m.Write(t, 0, n); }
            return m.ToArray();
        }
    }
    /// <summary>
    /// Accepts a downloaded package only if its signed version is newer than LocalGX, its SHA-256
    /// (BitConverter's "AB-CD-…" output with dashes removed and lowercased to match the manifest
    /// format) equals p.sha256, and the assembly version in the file, cut to three parts, equals
    /// p.version.
    /// </summary>
    static void ComprobarGX(Publicacion p, string file) {
        using (var hash = SHA256.Create()) using (var input = File.OpenRead(file))
            if (new Version(p.version) <= LocalGX || BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != p.sha256
                || AssemblyName.GetAssemblyName(file).Version.ToString(3) != p.version)
                throw new InvalidDataException("El paquete no coincide con la versión firmada.");
    }
    /// <summary>
    /// Checks for updates. Automatic calls (from Shown and the timer) only refresh v.nueva. Manual
    /// calls also report the result and, on confirmation, download, verify, stage and hand off to
    /// the installer. buscandoGX stops overlapping checks, and proximaGX is pushed six hours ahead
    /// before any network work, so a failure still waits for the next slot. As async void, its
    /// errors are caught here and shown only for manual checks.
    /// </summary>
    async void BuscarGX(bool manual) {
        if (buscandoGX) { if (manual) MessageBox.Show(this, "Ya se está consultando ObviBex.", Titulo); return; }
        buscandoGX = true; proximaGX = DateTime.UtcNow.AddHours(6);
        try {
            // The manifest is fetched off the UI thread, capped at 8192 bytes to match the
            // serializer's MaxJsonLength.
            string json = await Task.Run(() => System.Text.Encoding.UTF8.GetString(LeerGX(InicioGX + "api/paga/updates", 8192)));
            Publicacion p = VerificarGX(json);
            // After each await the form may have closed or be closing, so work stops when it is
            // disposed or listo is false.
            if (IsDisposed || !listo) return;
            // v.nueva drives the drawn update hint and the Config button label, and is null when
            // nothing newer exists.
            v.nueva = new Version(p.version) > LocalGX ? p.version : null; Dibujar();
            if (!manual) return;
            if (v.nueva == null) { MessageBox.Show(this, "Estás al día · v" + LocalGX, Titulo); return; }
            if (!Confirmar("Actualización disponible · v" + p.version + "\nVersión instalada · v" + LocalGX + "\n\n¿Descargar, guardar tus cambios y reiniciar Paga a Tiempo?")) return;
            // Disabling the form blocks input during the download. Mostrar and the tray Salir and
            // update items also check Enabled.
            Enabled = false;
            try {
                byte[] bytes = await Task.Run(() => LeerGX(p.url, 16777216));
                if (IsDisposed || !listo) return;
                // The staging folder is "<startup>\.gx-paga-" plus a GUID in "N" form (32
                // lowercase hex digits), the exact shape InstalarGX requires of its own folder.
                string dir = Path.Combine(Application.StartupPath, ".gx-paga-" + Guid.NewGuid().ToString("N")), file = Path.Combine(dir, "nuevo.exe"), helper = Path.Combine(dir, "instalar.exe");
                // The package is verified after writing and before anything else is staged.
                // stable.json keeps the exact signed manifest so the installer can verify it again
                // independently.
                Directory.CreateDirectory(dir); File.WriteAllBytes(file, bytes); ComprobarGX(p, file); File.WriteAllText(Path.Combine(dir, "stable.json"), json);
                // The installer is a copy of the running executable, which lets InstalarGX compare
                // the target's hash with its own.
                File.Copy(Application.ExecutablePath, helper);
                // The installer reads the same settings (InicioGX) from a copy of the .config.
                if (File.Exists(Application.ExecutablePath + ".config")) File.Copy(Application.ExecutablePath + ".config", helper + ".config");
                // Data is saved before handing off. If saving fails the update stops and this
                // instance keeps running.
                Posicion(); if (!Guardar()) return;
                using (Process self = Process.GetCurrentProcess()) {
                    // Arguments arrive in InstalarGX as args[1] pid, args[2] start time in UTC
                    // ticks and args[3] the quoted executable file name, e.g. --gx-install 4120
                    // 638… "Paga.exe".
                    Process.Start(new ProcessStartInfo(helper, "--gx-install " + self.Id + " " + self.StartTime.ToUniversalTime().Ticks + " \"" + Path.GetFileName(Application.ExecutablePath) + "\"") { UseShellExecute = false, WorkingDirectory = dir });
                }
                // Clearing listo first makes FormClosing skip its second save and confirmation.
                // Mono ignores Close on a disabled form, so the form is enabled first.
                listo = false; Enabled = true; Close();
            } finally { if (!IsDisposed) Enabled = true; }
        } catch (Exception e) { if (manual && !IsDisposed) MessageBox.Show(this, "No se pudo completar la actualización. Puedes seguir usando tu versión.\n" + e.Message, Titulo); }
        finally { buscandoGX = false; }
    }
    /// <summary>
    /// Runs inside the staged folder as the copied installer. It checks its arguments and folder
    /// name, waits up to 30 s for the old instance, identified by pid plus start time so a reused
    /// pid is not mistaken for it, requires the target to be byte-identical to itself, re-verifies
    /// the manifest and package, then swaps the package in with File.Replace and starts it. Any
    /// failure returns or shows a message and leaves the installed executable in place.
    /// </summary>
    static void InstalarGX(string[] args) {
        try {
            var current = new DirectoryInfo(Application.StartupPath);
            // args[3] must be a bare file name ending in .exe, so the target is always a sibling
            // file in the parent folder.
            if (args.Length != 4 || !Regex.IsMatch(current.Name, @"\A\.gx-paga-[a-f0-9]{32}\z") || Path.GetFileName(args[3]) != args[3] || !args[3].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
            string target = Path.Combine(current.Parent.FullName, args[3]), next = Path.Combine(current.FullName, "nuevo.exe");
            // If the pid belongs to a process with a different start time, or the old instance
            // does not exit within 30 s, nothing is installed. Start times are compared to the second
            // and exit is polled, as Mono reads start times with jitter and cannot wait on a non-child.
            try { using (Process old = Process.GetProcessById(int.Parse(args[1]))) { if (old.StartTime.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond != long.Parse(args[2]) / TimeSpan.TicksPerSecond || !System.Threading.SpinWait.SpinUntil(() => old.HasExited, 30000)) return; } }
            catch (ArgumentException) { }
            // The helper is a copy of the executable that launched it, so equal SHA-256 hashes
            // show the target is still that same executable.
            using (var hash = SHA256.Create()) if (!Convert.ToBase64String(hash.ComputeHash(File.ReadAllBytes(target))).Equals(Convert.ToBase64String(hash.ComputeHash(File.ReadAllBytes(Application.ExecutablePath))))) return;
            Publicacion pub = VerificarGX(File.ReadAllText(Path.Combine(current.FullName, "stable.json")));
            ComprobarGX(pub, next);
            string backup = Path.Combine(current.FullName, "anterior.exe");
            // nuevo.exe replaces the target, and the previous executable is kept as anterior.exe
            // in the staging folder.
            File.Replace(next, target, backup);
            // If the new executable cannot be started, the backup is moved back over the target
            // before the exception is reported below.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = current.Parent.FullName }); }
            catch { File.Replace(backup, target, null); throw; }
        } catch (Exception e) { MessageBox.Show("No se pudo instalar la actualización.\n" + e.Message, Titulo); }
    }
    /// <summary>
    /// These static fields initialize in textual order, so local and portable must stay above
    /// carpeta, which reads both.
    /// </summary>
    static string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PagaATiempo");
    static bool portable = File.Exists(Path.Combine(Application.StartupPath, "portable.txt"));
    /// <summary>
    /// A portable.txt file beside the executable moves data to a Datos subfolder there. ruta is the
    /// current data file, and original is the legacy file Main falls back to in the per-user
    /// folder.
    /// </summary>
    static string carpeta = portable ? Path.Combine(Application.StartupPath, "Datos") : local, ruta = Path.Combine(carpeta, "obvibex-3.json"), original = Path.Combine(local, "recordatorios.json");
    /// <summary>
    /// Runs at most one backup per day. ultimaCopia is set even on failure, so an error is shown
    /// once a day instead of on every Actualizar call.
    /// </summary>
    void Copiar() {
        if (ultimaCopia == DateTime.Today) return;
        try { s.Respaldo(carpeta, DateTime.Today); ultimaCopia = DateTime.Today; } catch (Exception e) { ultimaCopia = DateTime.Today; Error(e); }
    }
    /// <summary>
    /// Handles a balloon click for the reminder chosen in Actualizar. It does nothing if another
    /// action is running, the reminder is already paid, or it is no longer in the list (deleted, or
    /// replaced by an import).
    /// </summary>
    void Aviso() {
        var p = aviso;
        if (ocupado || p == null || p.pagado || !s.recordatorios.Contains(p)) return;
        Mostrar(); DialogResult r;
        using (var d = new Dialogo("Aviso de pago", s, dpi, true)) {
            // With privacy on, the payment name is replaced by a generic label.
            d.Rotulo(s.privado ? "Recordatorio pendiente" : p.nombre, true);
            d.Rotulo(p.Falta(DateTime.Today), false);
            // The dialog result maps to actions: OK pays, Retry postpones by one hour, and any
            // other close leaves the reminder untouched.
            d.aceptar.Text = "Ya pagué"; d.aceptar.Click += delegate { d.DialogResult = DialogResult.OK; };
            d.Accion("Recordar en una hora", () => { d.DialogResult = DialogResult.Retry; });
            r = d.ShowDialog(this);
            if (r == DialogResult.OK) Ejecutar("pagar", p);
            if (r == DialogResult.Retry) Ejecutar("posponer", p);
        }
    }
    /// <summary>
    /// Monthly budget dialog for one month and one currency at a time. cargar reloads the stored
    /// budget and totals, saldo recomputes the balance and conversion, and listar fills the detail
    /// list. Changing period or currency calls cargar, editing income or rate calls saldo, and
    /// picking a detail view calls listar. Saving replaces the budget for that month and currency.
    /// </summary>
    void Resumen(Form parent = null) {
        if (s.privado) { MessageBox.Show(this, "Desactiva la privacidad con Ctrl+P para ver los importes.", Titulo); return; }
        using (var d = new Dialogo("Resumen financiero", s, dpi, true)) {
            // Declared as null first so the Periodo callback can capture it before it is assigned
            // further down.
            Action cargar = null;
            d.Periodo(delegate { cargar(); });
            var total = d.Tarjeta();
            // DOP and USD always come first, followed by every other currency found in reminders,
            // history and budgets. Distinct keeps first-seen order, so index 0 is DOP.
            string[] monedas = new[] { "DOP", "USD" }.Concat(s.recordatorios.Select(x => x.moneda)).Concat(s.historial.Select(x => x.antes.moneda)).Concat(s.presupuestos.Select(x => x.moneda)).Distinct().ToArray();
            var div = d.Eleccion("Moneda del presupuesto", monedas, 0);
            d.Rotulo("Ingresos del mes", false); var ingreso = d.Poner(new NumericUpDown { DecimalPlaces = 2, Maximum = 999999999999, ThousandsSeparator = true });
            d.Rotulo("Tasa de cambio · RD$ por USD", false); var tasa = d.Poner(new NumericUpDown { DecimalPlaces = 4, Maximum = 99999, Increment = .0001M });
            var cambio = d.Poner(new Label { Height = d.Font.Height * 2 });
            var modo = d.Eleccion("Detalle del mes", new[] { "Calendario de vencimientos", "Movimientos", "Tarjetas", "Suscripciones activas" }, 0);
            var detalle = d.Poner(new ListBox { Height = d.Font.Height * 7, HorizontalScrollbar = true });
            string clave = "", m = "";
            decimal pagado = 0, pendiente = 0;
            Func<decimal, string> dinero = v => Datos.Dinero(v, m);
            Action saldo = () => {
                // m stays empty until the first cargar, so value-change events raised while the
                // controls are built do nothing.
                if (m == "") { return; }
                // Available equals income minus paid minus pending. E.g. 50,000 − 18,000 − 12,000
                // = 20,000, and a negative result sets the warning flag passed to total.
                decimal v = ingreso.Value - pagado - pendiente;
                // The last argument counts this month's agenda items in the currency with no
                // amount, which are not reflected in pending.
                total(dinero(v), dinero(pagado), dinero(pendiente), v < 0, s.Agenda(d.Mes).Count(p => p.moneda == m && p.importe == null));
                // A rate of 0 turns conversion off. With DOP and rate 58, 20,000 shows as about
                // 344.83 USD. With USD, the value is multiplied. Other currencies show nothing.
                cambio.Text = tasa.Value == 0 ? "Usa 0 para desactivar la conversión" : m == "DOP" ? "Disponible en USD · " + Datos.Dinero(v / tasa.Value, "USD") : m == "USD" ? "Disponible en DOP · " + Datos.Dinero(v * tasa.Value, "DOP") : "";
            };
            Action listar = () => {
                detalle.Items.Clear();
                DateTime ini = d.Mes, fin = ini.AddMonths(1);
                // Index 1 lists this month's payments and partial payments. Characters 8–9 of
                // momento are taken as the day.
                if (modo.SelectedIndex == 1) foreach (Registro x in s.Movimientos(ini).Where(t => t.antes.moneda == m)) detalle.Items.Add(x.momento.Substring(8, 2) + "  " + (x.parcial ? "Abono · " : "") + x.antes.nombre + " · " + x.Monto());
                else if (modo.SelectedIndex == 3) {
                    decimal mensual = 0;
                    // Active subscriptions are listed and converted to a monthly estimate with a
                    // yearly factor chosen by the position of repeticion in Pago.Frec, divided by
                    // 12. E.g. the factor at position 1 is 365/7, so an amount of 70 adds 70 ×
                    // 365/7 / 12 ≈ 304.17. Position 7 uses 365 divided by intervalo days, and
                    // items without an amount add 0.
                    foreach (Pago x in s.recordatorios.Where(t => t.moneda == m && !t.pagado && t.suscripcion)) { detalle.Items.Add(x.nombre + " · " + x.Monto() + " · " + Pago.Texto[Array.IndexOf(Pago.Frec, x.repeticion)]); mensual += (x.importe ?? 0) * new[] { 0, 365M / 7, 365M / 15, 12, 4, 2, 1, 365M / x.intervalo }[Array.IndexOf(Pago.Frec, x.repeticion)] / 12; }
                    detalle.Items.Insert(0, "Estimación mensual · " + dinero(mensual));
                    detalle.Items.Insert(1, "Anual · " + dinero(mensual * 12));
                } else {
                    // The calendar view (index 0) also shows cycles already fully paid whose due
                    // date falls inside [ini, fin).
                    if (modo.SelectedIndex == 0) foreach (Registro x in s.historial.Where(t => !t.parcial && t.antes.moneda == m && t.antes.Vence() >= ini && t.antes.Vence() < fin)) detalle.Items.Add(x.antes.fecha.Substring(8) + "  " + x.antes.nombre + " · pagado");
                    // Index 0 lists every pending agenda item, and index 2 only card items (corte
                    // > 0). The remaining minimum is floored at 0, so minimo 1,500 with abonos
                    // 2,000 shows 0.
                    foreach (Pago x in s.Agenda(ini).Where(t => t.moneda == m && (modo.SelectedIndex == 0 || t.corte > 0)).OrderBy(t => t.fecha)) detalle.Items.Add(x.fecha.Substring(8) + "  " + x.nombre + " · " + (x.Saldo == null ? "sin importe" : x.Monto()) + (x.corte > 0 ? " · " + x.ultimos + " · corte " + x.Corte().ToString("dd/MM") + " · mínimo " + dinero(Math.Max(0, x.minimo - x.abonos)) : ""));
                }
                // A placeholder line guarantees the list is never empty, which the Max call below
                // needs.
                if (detalle.Items.Count == 0) detalle.Items.Add("Sin registros en " + m);
                // The scroll extent is the widest item's measured width plus 10 pixels, so long
                // lines can be scrolled horizontally.
                detalle.HorizontalExtent = detalle.Items.Cast<string>().Max(t => TextRenderer.MeasureText(t, d.Font).Width) + 10;
            };
            cargar = delegate {
                // The budget key is the first seven characters of Pago.ISO for the selected month,
                // the same key used when saving.
                clave = Pago.ISO(d.Mes).Substring(0, 7); m = monedas[div.SelectedIndex];
                var x = s.presupuestos.Find(q => q.mes == clave && q.moneda == m);
                pagado = s.Pagado(d.Mes, m); pendiente = s.Pendiente(d.Mes, m);
                // Setting these values raises ValueChanged and calls saldo. The rate field is
                // enabled only for DOP and USD.
                ingreso.Value = x == null ? 0 : x.ingreso; tasa.Enabled = m == "DOP" || m == "USD"; tasa.Value = x == null ? 0 : x.tasa;
                saldo(); listar();
            };
            ingreso.ValueChanged += (o, e) => saldo(); tasa.ValueChanged += (o, e) => saldo(); div.SelectedIndexChanged += (o, e) => cargar(); modo.SelectedIndexChanged += (o, e) => listar();
            d.Rotulo("Guarda antes de cambiar de mes o moneda.", false);
            // Writes a semicolon-separated file in UTF-8 with a BOM: first the month's payments
            // and partial payments, then still-pending agenda items, all filtered to the current
            // currency.
            d.Accion("Exportar mes a CSV", delegate {
                using (var f = new SaveFileDialog { FileName = "Pagos-" + clave + "-" + m + ".csv", Filter = "CSV para Excel|*.csv" })
                    if (f.ShowDialog(d) == DialogResult.OK) using (var w = new StreamWriter(f.FileName, false, new System.Text.UTF8Encoding(true))) {
                            w.WriteLine("Fecha;Servicio;Estado;Moneda;Importe");
                            foreach (Registro x in s.Movimientos(d.Mes).Where(t => t.antes.moneda == m)) w.WriteLine(x.momento.Substring(0, 10) + ";" + Csv(x.antes.nombre) + ";" + (x.parcial ? "Abono" : "Pagado") + ";" + m + ";" + x.Valor);
                            foreach (Pago x in s.Agenda(d.Mes).Where(t => t.moneda == m)) w.WriteLine(x.fecha + ";" + Csv(x.nombre) + ";Pendiente;" + m + ";" + x.Saldo);
                        }
            });
            d.aceptar.Text = "Guardar presupuesto"; d.aceptar.Click += delegate { d.Seguro(delegate {
                    // Removing before adding keeps at most one budget per month and currency.
                    s.presupuestos.RemoveAll(x => x.mes == clave && x.moneda == m);
                    s.presupuestos.Add(new Presupuesto { mes = clave, moneda = m, ingreso = ingreso.Value, tasa = tasa.Value });
                    if (Guardar()) d.DialogResult = DialogResult.OK;
                }); };
            cargar(); d.ShowDialog(parent ?? this);
        }
    }
    /// <summary>
    /// Builds one quoted CSV field. Line breaks become spaces, a leading =, +, - or @ gets an
    /// apostrophe so spreadsheets treat it as text, and inner quotes are doubled. E.g. =A1 becomes
    /// "'=A1", and say "hi" becomes "say ""hi""".
    /// </summary>
    static string Csv(string n) {
        string v = n.Replace("\r", " ").Replace("\n", " ").Trim();
        if ((v.Length > 0 && "=+-@".IndexOf(v[0]) >= 0)) v = "'" + v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Records a partial payment capped at the current balance. MenuPago offers this only when
    /// Saldo is above zero, which keeps Saldo.Value here non-null.
    /// </summary>
    void Abono(Pago p) {
        using (var d = new Dialogo("Registrar abono", s, dpi, true)) {
            d.Rotulo(p.nombre, true); d.Rotulo("Saldo · " + p.Monto(), false);
            var monto = d.Poner(new NumericUpDown { DecimalPlaces = 2, Maximum = p.Saldo.Value, ThousandsSeparator = true });
            // Shown only while part of the minimum remains. E.g. minimo 500 with abonos 200 fills
            // in 300.
            if (p.minimo > p.abonos) d.Accion("Usar mínimo pendiente", () => { monto.Value = p.minimo - p.abonos; });
            d.aceptar.Click += delegate { d.Seguro(delegate { s.Abonar(p, monto.Value, DateTime.Now); d.DialogResult = DialogResult.OK; }); };
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// The data lives on the Vista, so replacing s (as an import does) also changes what is
    /// painted.
    /// </summary>
    Datos s { get { return v.s; } set { v.s = value; } }
    /// <summary>
    /// Overall scale factor. E.g. a 144-DPI screen (dpi 1.5) at escala 120 gives 1.8.
    /// </summary>
    float k { get { return dpi * s.escala / 100; } }
    Vista v = new Vista(); Datos muestra = null;
    /// <summary>
    /// proximaGX starts at MaxValue, so the timer never starts a check on its own before the first
    /// check run from Shown sets the next time.
    /// </summary>
    NotifyIcon bandeja = new NotifyIcon(); DateTime proximaGX = DateTime.MaxValue; float dpi = 1;
    Timer reloj = new Timer { Interval = 1000 }, mov = new Timer { Interval = 23 }, pausa = new Timer { Interval = 450 };
    /// <summary>
    /// listo is true only from Shown until closing begins and gates drawing, dialogs and message
    /// handling. ajustando silences Resize/Move while Aplicar resizes. arrastre marks a scrollbar
    /// drag. ocupado blocks re-entry into Ejecutar and the dialogs.
    /// </summary>
    bool listo = false, buscandoGX = false, ajustando = false, arrastre = false, ocupado = false;
    int ultimaHora = -1;
    DateTime dia;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cl, string titulo);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr a, IntPtr b);
    /// <summary>
    /// Must use the same string Main registers, so a second instance can ask this window to show
    /// itself.
    /// </summary>
    int restaurar = Win.RegisterWindowMessage("ObviBex.PagaATiempo.Restaurar.2");
    DateTime ultimaCopia;
    Pago aviso = null;
    /// <summary>
    /// Builds the window and wires the tray menu, timers and form events. Nothing is drawn and no
    /// check runs until Shown sets listo.
    /// </summary>
    public Widget(Datos datos) {
        s = datos; Text = Titulo; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None;
        // Screen DPI relative to 96, e.g. 120 DPI gives 1.25.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX / 96;
        this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // With user painting, an opaque style and empty OnPaint overrides, all drawing is left to
        // Win.Dibujar with the bitmap from Vista.Pintar.
        KeyPreview = true; SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque, true);
        Aplicar(false);
        bandeja.Icon = Icon; bandeja.Text = Titulo;
        bandeja.ContextMenuStrip = MenuGX.Crear(s);
        bandeja.ContextMenuStrip.Items.Add("Mostrar", null, delegate { Mostrar(); });
        bandeja.BalloonTipClicked += delegate { Aviso(); };
        bandeja.ContextMenuStrip.Items.Add("Privacidad · Ctrl+P", null, delegate { if (!ocupado) Ejecutar("privado", null); });
        bandeja.ContextMenuStrip.Items.Add("Resumen mensual", null, delegate { if (!ocupado) { Mostrar(); Ejecutar("resumen", null); } });
        bandeja.ContextMenuStrip.Items.Add("Buscar actualizaciones", null, delegate { if (Enabled && !ocupado) { Mostrar(); BuscarGX(true); } });
        bandeja.ContextMenuStrip.Items.Add("Salir", null, delegate { if (Enabled) Close(); });
        bandeja.MouseClick += delegate (object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Mostrar(); };
        // Ticks every second but only calls Actualizar when the minute, hour or day has changed
        // since the last drawing or notification pass, or when ultimaHora was reset to -1.
        reloj.Tick += delegate {
            var ahora = DateTime.Now;
            if (DateTime.UtcNow >= proximaGX) BuscarGX(false);
            if (ahora.Date != v.ahora.Date || ahora.Hour != v.ahora.Hour || ahora.Minute != v.ahora.Minute || dia != ahora.Date || ultimaHora != ahora.Hour) Actualizar();
        };
        // Runs 450 ms after the last move or resize, because Programar restarts it each time, so
        // dragging saves once rather than on every step.
        pausa.Tick += delegate { pausa.Stop(); Posicion(); Guardar(); };
        // Each 23 ms tick adds 0.14. Starting from 0.15 it reaches 1 on the seventh tick (about
        // 160 ms) and stops.
        mov.Tick += delegate { v.anim = Math.Min(1, v.anim + .14F); if (v.anim >= 1) mov.Stop(); Dibujar(); };
        // listo is set first because Dibujar and Actualizar return early without it.
        Shown += delegate { listo = true; bandeja.Visible = true; Win.Material(Handle, s); Animar(); Actualizar(); reloj.Start(); BuscarGX(false); };
        FormClosing += delegate (object o, FormClosingEventArgs e) {
            // If saving fails the user may still quit. Otherwise closing is cancelled and the
            // widget stays open.
            if (listo) { Posicion(); if (!Guardar() && !Confirmar("No se guardaron los cambios. ¿Salir de todas formas?")) { e.Cancel = true; return; } }
            listo = false; bandeja.Visible = false;
        };
        FormClosed += delegate { bandeja.Dispose(); reloj.Dispose(); mov.Dispose(); pausa.Dispose(); };
        // Minimizing hides the window to the tray. Other size changes redraw and schedule a save.
        this.Resize += delegate { if (listo && !ajustando) { if (WindowState == FormWindowState.Minimized) Hide(); else { Dibujar(); Programar(); } } };
        this.Move += delegate { if (listo && !ajustando && WindowState == FormWindowState.Normal) Programar(); };
    }
    void Programar() { pausa.Stop(); pausa.Start(); }
    /// <summary>
    /// A disabled form (during an update download) is not shown, and showing it runs Actualizar so
    /// pending reminders are checked right away.
    /// </summary>
    void Mostrar() { if (!Enabled) return; this.Show(); WindowState = FormWindowState.Normal; Activate(); Actualizar(); }
    /// <summary>
    /// Stores bounds only in the normal state, so minimized or maximized bounds are never saved.
    /// </summary>
    void Posicion() {
        if (WindowState != FormWindowState.Normal) return;
        s.x = Left; s.y = Top; s.ancho = Width; s.alto = Height; s.posicion = true;
    }
    /// <summary>
    /// Applies the saved or default size and position within the working area of the screen that
    /// holds the saved bounds. redimensionar forces the default size for the current mode, e.g.
    /// compact at k 1 gives 310×412.
    /// </summary>
    void Aplicar(bool redimensionar) {
        ajustando = true;
        // Saved width and height are clamped to 1–6000 only to pick the screen, so corrupt values
        // cannot form an invalid rectangle.
        var r = (s.posicion ? Screen.FromRectangle(new Rectangle(s.x, s.y, Math.Max(1, Math.Min(6000, s.ancho)), Math.Max(1, Math.Min(6000, s.alto)))) : Screen.PrimaryScreen).WorkingArea;
        // Limits are cleared first so the new minimum and maximum do not conflict with the
        // previous ones while they are set.
        MinimumSize = Size.Empty; MaximumSize = Size.Empty;
        MinimumSize = new Size(Math.Min(r.Width, (int)((s.compacto ? 275 : 350) * k)), Math.Min(r.Height, (int)(255 * k)));
        MaximumSize = new Size(Math.Min(r.Width, (int)(690 * k)), r.Height);
        Size = s.posicion && !redimensionar ? new Size(Math.Min(r.Width, Math.Max(1, s.ancho)), Math.Min(r.Height, Math.Max(1, s.alto))) : new Size((int)((s.compacto ? 310 : 392) * k), Math.Min(r.Height - 12, (int)((s.tres ? 342 : s.compacto ? 412 : 760) * k)));
        int x = s.posicion ? s.x : r.Right - Width - 12, y = s.posicion ? s.y : r.Top + 12;
        // esquina 1–4 snaps to a corner 10 px in. Odd values go left and even values right, while
        // 1–2 go to the top and 3–4 to the bottom, matching the Posición choices in Config.
        if (s.esquina > 0) { x = s.esquina % 2 == 1 ? r.Left + 10 : r.Right - Width - 10; y = s.esquina <= 2 ? r.Top + 10 : r.Bottom - Height - 10; }
        // The final location is clamped so the whole window stays inside the working area.
        Location = new Point(Math.Max(r.Left, Math.Min(r.Right - Width, x)), Math.Max(r.Top, Math.Min(r.Bottom - Height, y)));
        TopMost = s.siempre_visible; ajustando = false;
        if (listo) { Win.Material(Handle, s); Posicion(); Dibujar(); }
    }
    /// <summary>
    /// Returns false instead of throwing, so callers can stop an update or a close when the data
    /// could not be written.
    /// </summary>
    bool Guardar() { try { s.Guardar(ruta); return true; } catch (Exception e) { Error(e); return false; } }
    static void Error(Exception e) { MessageBox.Show(e.Message + "\n\nDatos locales en " + carpeta, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    /// <summary>
    /// Adds a fixed extended-style bit to the base parameters each time the window handle is
    /// created.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00080000; return p; } }
    /// <summary>
    /// Draws only when visible, in the normal state and with a positive size. While Config previews
    /// a look, muestra is swapped in, and the finally block always puts the real data back.
    /// </summary>
    void Dibujar() {
        if (!listo || !Visible || WindowState != FormWindowState.Normal || Width < 1 || Height < 1) return;
        v.ahora = DateTime.Now;
        Datos real = s;
        try {
            if (muestra != null) v.s = muestra;
            using (var bmp = v.Pintar(Width, Height, k)) Win.Dibujar(this, bmp);
        } finally { v.s = real; }
    }
    /// <summary>
    /// With animations off, anim starts at 1 and the first frame is final.
    /// </summary>
    void Animar() { mov.Stop(); v.anim = s.animar ? .15F : 1; if (s.animar) mov.Start(); Dibujar(); }
    /// <summary>
    /// Runs the daily backup, then raises at most one balloon per hour per day unless a postponed
    /// reminder has become due. Due reminders are sorted by date, the first three are listed with
    /// names over 27 characters cut to 26 plus "…", and the first becomes the target of a balloon
    /// click. Each one's pospuesto is cleared and avisado set before saving.
    /// </summary>
    void Actualizar() {
        var ahora = DateTime.Now; Copiar();
        if (!ocupado && (dia != ahora.Date || ultimaHora != ahora.Hour || s.recordatorios.Any(t => t.pospuesto != null && t.Clave(ahora) != null))) {
            dia = ahora.Date; ultimaHora = ahora.Hour;
            var vencen = s.recordatorios.Where(p => p.Clave(ahora) != null).OrderBy(p => p.fecha).ToList();
            if (vencen.Count > 0) {
                string detalle = String.Join("\n", vencen.Take(3).Select(p => (p.nombre.Length > 27 ? p.nombre.Substring(0, 26) + "…" : p.nombre) + " · " + p.Falta(dia)));
                if (vencen.Count > 3) detalle += "\nY " + (vencen.Count - 3) + " más";
                aviso = vencen.First(); if (s.privado) detalle = "Tienes pagos pendientes."; detalle += "\nPulsa para pagar o posponer el primero.";
                bandeja.ShowBalloonTip(9000, "Paga a Tiempo · ObviBex", detalle, ToolTipIcon.Info);
                foreach (var p in vencen) { p.pospuesto = null; p.avisado = p.Clave(ahora); }
                Guardar();
            }
        }
        Dibujar();
    }
    protected override void OnPaint(PaintEventArgs e) { }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void WndProc(ref Message m) {
        // Sent by a second instance from Main. It brings this window back.
        if (listo && m.Msg == restaurar) { Mostrar(); return; }
        // Returns a code for the cursor position. c is 1 within e pixels of the left edge, 2 of
        // the right, otherwise 0. The top band gives 12+c, the bottom band 15+c, the side edges
        // 9+c. Inside, the strip above 44·k and left of the last 123·k pixels gives 2, and
        // everything else 1.
        if (listo && m.Msg == 0x84) {
            Point p = PointToClient(Cursor.Position); int e = (int)(6 * dpi), c = p.X < e ? 1 : p.X >= Width - e ? 2 : 0, t;
            t = p.Y < e ? 12 + c : p.Y >= Height - e ? 15 + c : c > 0 ? 9 + c : p.Y < 44 * k && p.X < Width - 123 * k ? 2 : 1;
            m.Result = (IntPtr)t; return;
        }
        // Receiving message 0x0216 resets esquina to 0, the free position.
        if (listo && m.Msg == 0x0216) s.esquina = 0;
        if (listo && m.Msg == 0x0232) {
            // When a corner is still chosen, Aplicar snaps the window back to it. A save is
            // scheduled either way.
            if (s.esquina > 0) { Posicion(); Aplicar(false); }
            Programar();
        }
        if (listo && m.Msg == 0x0231 && Control.MouseButtons == MouseButtons.Left) {
            Point p = PointToClient(Cursor.Position);
            // The same top-strip area used for code 2 above. A left-button message 0x0231 there
            // also clears esquina.
            if (p.Y > 6 * dpi && p.Y < 44 * k && p.X > 6 * dpi && p.X < Width - 123 * k)
                s.esquina = 0;
        }
        base.WndProc(ref m);
    }
    /// <summary>
    /// A standard wheel notch (delta 120) scrolls 60 units. The Vista is left to bound the scroll.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { v.scroll -= e.Delta * .5F; Dibujar(); }
    /// <summary>
    /// Ctrl+P toggles privacy without passing the key on. Arrow keys scroll by 62 units.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.P && !ocupado) { Ejecutar("privado", null); return; } if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) { v.scroll += e.KeyCode == Keys.Down ? 62 : -62; Dibujar(); } base.OnKeyDown(e); }
    /// <summary>
    /// Maps the pointer linearly onto the scrollbar area. With area Y 100 and height 200, y 150
    /// sets scroll to half of v.max.
    /// </summary>
    void Desplazar(Zona z, float y) {
        v.scroll = v.max * (y - z.area.Y) / z.area.Height;
        Dibujar();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        // Mouse coordinates are divided by k because zones are stored in unscaled units.
        Zona z = v.Buscar(e.X / k, e.Y / k);
        Cursor = z == null || z.accion == "scroll" ? Cursors.Default : Cursors.Hand;
        if (arrastre) { var b = v.zonas.Find(q => q.accion == "scroll"); if (b != null) Desplazar(b, e.Y / k); }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        arrastre = false; base.OnMouseUp(e);
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        Zona z = v.Buscar(e.X / k, e.Y / k);
        // Capturing the mouse keeps move events coming while dragging outside the scrollbar.
        if (z != null && z.accion == "scroll") { arrastre = true; Capture = true; Desplazar(z, e.Y / k); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseClick(MouseEventArgs e) {
        Zona z = v.Buscar(e.X / k, e.Y / k);
        if (z == null || ocupado) return;
        // The right button opens a context menu only over a payment or history entry.
        if (e.Button == MouseButtons.Right) { if (z.dato is Pago || z.dato is Registro) Ejecutar("menu", z.dato); return; }
        if (e.Button == MouseButtons.Left) Ejecutar(z.accion, z.dato);
    }
    bool Confirmar(string t) { return MessageBox.Show(this, t, Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes; }
    /// <summary>
    /// Builds the context menu. For a reminder it offers pay, partial payment and postpone while
    /// unpaid, or undo of its latest history entry once paid, plus edit and delete. For a history
    /// entry it offers undo only when s.Reversible allows it. Both get the details item.
    /// </summary>
    void MenuPago(Pago p, Registro r) {
        var m = MenuGX.Crear(s);
        Action<string, string, object> add = (texto, accion, dato) => m.Items.Add(texto, null, delegate { Ejecutar(accion, dato); });
        if (r == null) {
            if (!p.pagado) {
                // A card with no amount is labelled as a balance update, and Ejecutar sends that
                // "pagar" to the editor.
                add(p.corte > 0 && p.importe == null ? "Actualizar saldo" : "Ya pagué", "pagar", p);
                // A null Saldo compares as false, so reminders without an amount get no
                // partial-payment entry.
                if (p.Saldo > 0) add("Registrar abono", "abonar", p);
                add("Recordar en una hora", "posponer", p);
            } else {
                var u = s.historial.LastOrDefault(t => t.antes.id == p.id); if (u != null) add("Deshacer pago", "undo", u);
            }
            add("Editar", "editar", p); add("Eliminar", "eliminar", p);
        }
        else if (s.Reversible(r) != null) add("Deshacer pago", "undo", r);
        add("Consultar detalles", "detalle", r ?? (object)p);
        // Disposal is deferred with BeginInvoke so a clicked item's handler runs before the menu
        // is destroyed.
        m.Closed += delegate { BeginInvoke((Action)m.Dispose); };
        m.Show(Cursor.Position);
    }
    /// <summary>
    /// Central action dispatcher, with ocupado blocking re-entry until the finally block runs.
    /// Cases that return skip saving. Cases that break save, reset ultimaHora so the next
    /// Actualizar reruns the reminder check, and redraw. Any exception is shown through Error.
    /// </summary>
    void Ejecutar(string a, object obj) {
        ocupado = true;
        try {
            // A history entry acts on the payment state stored in its antes, so every case can use
            // p.
            Registro r = obj as Registro; Pago p = r != null ? r.antes : obj as Pago;
            switch (a) {
                case "gxweb": Process.Start(new ProcessStartInfo(InicioGX + "apps/") { UseShellExecute = true }); return;
                case "gxupdate": BuscarGX(true); return;
                case "resumen": Resumen(); return;
                case "privado": s.privado = !s.privado; break;
                case "posponer": p.Aplazar(DateTime.Now); break;
                case "abonar": if (s.privado) { MessageBox.Show(this, "Desactiva la privacidad con Ctrl+P."); return; } Abono(p); break;
                case "cerrar": Close(); return;
                case "min": this.Hide(); return;
                case "pin": TopMost = s.siempre_visible = !s.siempre_visible; break;
                // Page 3 opens Configuración instead of switching pages. Other pages reset
                // scrolling and replay the animation.
                case "nav": if ((int)obj == 3) { Config(); return; } v.pagina = (int)obj; v.scroll = 0; Animar(); return;
                case "menu": MenuPago(p, r); return;
                case "detalle":
                    if (s.privado) { MessageBox.Show(this, p.Falta(DateTime.Today) + " · Importes ocultos", Titulo); return; }
                    MessageBox.Show(this, p.nombre + "\n" + (r == null ? p.Monto() : r.Monto()) + (p.abonos > 0 ? "\nAbonado · " + Datos.Dinero(p.abonos, p.moneda) : "") + (p.corte > 0 ? "\nTarjeta •••• " + p.ultimos + " · Corte " + p.Corte().ToString("dd/MM/yyyy") + "\nMínimo restante · " + Datos.Dinero(Math.Max(0, p.minimo - p.abonos), p.moneda) : "") + "\n" + p.categoria + "\n" + p.descripcion + "\n\nVence el " + p.Vence().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "\n" + Pago.Texto[Array.IndexOf(Pago.Frec, p.repeticion)] + (p.repeticion == "personalizada" ? " · " + p.intervalo + " días" : "") + "\n" + (r == null ? p.Falta(DateTime.Today) + (p.pagado ? " · " + p.fecha_pago : "") : (r.parcial ? "Abono el " : "Pagado el ") + r.momento.Replace("T", " ")), Titulo); return;
                // A card with no amount opens the editor. A card with an amount asks for
                // confirmation because paying settles the whole balance.
                case "pagar": if (p.corte > 0 && p.importe == null) { Ejecutar("editar", p); return; } if (p.corte > 0 && !Confirmar("¿Confirmas el pago completo del saldo pendiente? Para pagar solo una parte usa Registrar abono.")) return; s.Pagar(p, DateTime.Now); break;
                case "undo": if (!Confirmar("¿Deshacer el pago de " + p.nombre + " y restaurar los datos de ese ciclo?")) return; s.Deshacer(r); break;
                case "eliminar": if (!Confirmar("¿Eliminar " + p.nombre + "? Se conserva el historial, pero ya no podrás deshacer sus pagos.")) return; s.recordatorios.Remove(p); break;
                case "nuevo":
                case "editar":
                    if (s.privado) { MessageBox.Show(this, "Desactiva la privacidad con Ctrl+P para editar."); return; }
                    Pago d = Dialogo.Editar(this, s, dpi, p);
                    if (d == null) return;
                    // Replacing at the same index keeps the reminder's place in the list.
                    if (p == null) s.recordatorios.Add(d); else s.recordatorios[s.recordatorios.IndexOf(p)] = d;
                    v.scroll = 0; break;
                default: return;
            }
            Guardar();
            ultimaHora = -1; Dibujar();
        } catch (Exception e) { Error(e); } finally { ocupado = false; }
    }
    /// <summary>
    /// Settings dialog. Look controls preview live through muestra. Backup export and import act at
    /// once, and the remaining options are applied together on accept. The finally block always
    /// drops the preview and reapplies the real material, even when the dialog is cancelled or
    /// closed.
    /// </summary>
    void Config() {
        using (var d = new Dialogo("Configuración", s, dpi, true)) {
            d.Accion(v.nueva == null ? "Buscar actualizaciones · v3.3.2" : "Actualización disponible · v" + v.nueva, delegate { d.DialogResult = DialogResult.Retry; });
            d.Accion("Resumen mensual y presupuesto", delegate { Resumen(d); });
            var privado = d.Opcion("Ocultar importes · Ctrl+P", s.privado);
            string[] temas = { "cristal", "claro", "oscuro", "liquido" };
            var tema = d.Eleccion("Apariencia", new[] { "Cristal", "Claro", "Oscuro", "Liquid Glass" }, Array.IndexOf(temas, s.tema));
            var nivel = d.Poner(new Label { Text = "Transparencia · " + s.transparencia + " %", Height = d.Font.Height + 6 });
            var transparencia = d.Deslizador(s.transparencia);
            var efecto = d.Eleccion("Desenfoque del escritorio", new[] { "Sin desenfoque", "Estándar", "Acrílico" }, s.blur);
            // Transparency and blur apply only to the two glass themes. Win.Material is called
            // again only when theme, blur or a transparency of zero changes, while other slider
            // moves just redraw.
            Action preview = () => {
                bool cristal = tema.SelectedIndex == 0 || tema.SelectedIndex == 3;
                transparencia.Enabled = efecto.Enabled = cristal;
                nivel.Text = cristal ? "Transparencia · " + transparencia.Value + " %" : "Tema opaco";
                Datos mock = s.VistaPrevia(); mock.tema = temas[tema.SelectedIndex]; mock.transparencia = transparencia.Value; mock.blur = efecto.SelectedIndex;
                if (muestra == null || muestra.tema != mock.tema || muestra.blur != mock.blur || mock.transparencia == 0 != (muestra.transparencia == 0)) Win.Material(Handle, mock);
                muestra = mock; Dibujar();
            };
            // Choosing the fourth theme sets transparency to 58 before previewing.
            tema.SelectedIndexChanged += delegate { if (tema.SelectedIndex == 3) transparencia.Value = 58; preview(); };
            efecto.SelectedIndexChanged += delegate { preview(); };
            transparencia.ValueChanged += delegate { preview(); };
            d.Shown += delegate {
                var r = Screen.FromControl(this).WorkingArea;
                // Places the dialog to the left of the widget if it fits, otherwise to the right,
                // and otherwise leaves it where it is.
                if (Left - d.Width - 10 >= r.Left) d.Left = Left - d.Width - 10;
                else if (Right + d.Width + 10 <= r.Right) d.Left = Right + 10;
                preview();
            };
            var escala = d.Numero("Tamaño de la interfaz (%)", s.escala, 85, 130);
            var fuente = d.Numero("Tipografía (%)", s.letra, 90, 120);
            var esquina = d.Eleccion("Posición", new[] { "Libre", "Superior izquierda", "Superior derecha", "Inferior izquierda", "Inferior derecha" }, s.esquina);
            var top = d.Opcion("Siempre visible", s.siempre_visible);
            var mini = d.Eleccion("Tamaño del widget", new[] { "Normal", "Compacto", "Ultracompacto · 3 vencimientos" }, s.tres ? 2 : (s.compacto ? 1 : 0));
            var horas = d.Opcion("Reloj de 24 horas", s.hora24);
            var anim = d.Opcion("Animaciones", s.animar);
            bool arranque = Win.Auto();
            var auto = d.Opcion("Iniciar con Windows", arranque);
            d.Rotulo("Copias de seguridad", false);
            d.Accion("Abrir copias automáticas", delegate { Process.Start("explorer.exe", "\"" + Path.Combine(carpeta, "Copias") + "\""); });
            d.Accion("Exportar copia", delegate {
                using (var f = new SaveFileDialog { Filter = "Copia JSON|*.json", FileName = "ObviBex-" + Pago.ISO(DateTime.Today) + ".json" })
                    if (f.ShowDialog(d) == DialogResult.OK) {
                        // Refuses to export over the live data file, its .bak or the legacy file.
                        // The exception text reaches the user through Seguro's handling.
                        if (Array.Exists(new[] { ruta, original, ruta + ".bak" }, x => String.Equals(x, f.FileName, StringComparison.OrdinalIgnoreCase))) throw new Exception("Selecciona otro destino para proteger los datos locales.");
                        s.Guardar(f.FileName); MessageBox.Show(d, "Copia guardada.", Titulo);
                    }
            });
            d.Accion("Importar copia", delegate {
                using (var o = new OpenFileDialog { Filter = "Copia JSON|*.json;*.bak" }) {
                    if (o.ShowDialog(d) != DialogResult.OK) return;
                    Datos nuevo = Datos.Leer(o.FileName);
                    if (MessageBox.Show(d, "¿Reemplazar los datos por " + nuevo.recordatorios.Count + " recordatorios y " + nuevo.historial.Count + " pagos? Se guardará una copia previa.", Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The current data is written to a time-stamped antes-….json file before the
                    // import replaces it.
                    s.Guardar(Path.Combine(carpeta, "antes-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"));
                    // The imported data becomes the live file, and Aplicar restores its saved size
                    // and position.
                    nuevo.Guardar(ruta); s = nuevo; v.scroll = 0; ultimaHora = -1; Aplicar(false); d.DialogResult = DialogResult.OK;
                }
            });
            d.aceptar.Click += delegate { d.Seguro(delegate {
                    if (auto.Checked != arranque) Win.Auto(auto.Checked);
                    // A change in scale or widget size mode makes Aplicar use the default size
                    // instead of the saved one.
                    bool resize = s.escala != (int)escala.Value || s.compacto != (mini.SelectedIndex != 0) || s.tres != (mini.SelectedIndex == 2);
                    s.tema = temas[tema.SelectedIndex]; s.blur = efecto.SelectedIndex; s.transparencia = transparencia.Value; s.letra = (int)fuente.Value; s.escala = (int)escala.Value; s.esquina = esquina.SelectedIndex; s.compacto = mini.SelectedIndex != 0; s.tres = mini.SelectedIndex == 2; s.privado = privado.Checked; s.siempre_visible = top.Checked; s.animar = anim.Checked; s.hora24 = horas.Checked; Aplicar(resize); if (Guardar()) d.DialogResult = DialogResult.OK;
                }); };
            try {
                // The update check is posted to run after this dialog has closed and been
                // disposed.
                if (d.ShowDialog(this) == DialogResult.Retry) this.BeginInvoke((Action)(() => BuscarGX(true)));
            } finally { muestra = null; Win.Material(Handle, s); Dibujar(); }
        }
    }
    [STAThread]
    static void Main(string[] args) {
        // The installer path runs before the mutex, because the old instance still holds it while
        // the helper starts.
        if (args.Length > 0 && args[0] == "--gx-install") { InstalarGX(args); return; }
        using (var m = new System.Threading.Mutex(false, "Local\\ObviBex.PagaATiempo.2")) {
            bool nuevo;
            // An abandoned mutex means the previous holder ended without releasing it. Ownership
            // still passes to this process, so it starts normally.
            try { nuevo = m.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { nuevo = true; }
            // A second instance finds the running widget by its title, asks it to show itself,
            // then exits.
            if (!nuevo) { IntPtr w = FindWindow(null, Titulo); if (w != IntPtr.Zero) PostMessage(w, Win.RegisterWindowMessage("ObviBex.PagaATiempo.Restaurar.2"), IntPtr.Zero, IntPtr.Zero); return; }
            try {
                Win.SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                Directory.CreateDirectory(carpeta);
                Datos d;
                // On first run, data is migrated from obvibex-2.json in the data folder or,
                // outside portable mode, from the legacy file, or else created empty, and then
                // written to ruta.
                if (File.Exists(ruta)) d = Datos.Leer(ruta);
                else {
                    string anterior = Path.Combine(carpeta, "obvibex-2.json");
                    if (!File.Exists(anterior) && !portable) anterior = original;
                    d = File.Exists(anterior) ? Datos.Leer(anterior) : Datos.Nuevo();
                    d.Guardar(ruta);
                }
                using (var f = new Widget(d)) Application.Run(f);
            } catch (Exception e) { Error(e); } finally { m.ReleaseMutex(); }
        }
    }
}
