/*
 * Stand-in for the update server, for runs on this machine. It serves one package, a build of
 * Paga.exe given on the command line, at paga/paga-<version>.exe, and the manifest for it at
 * api/paga/updates: the version read from the package's assembly, the package's url under this
 * server's address, its SHA-256, and an RSA PKCS#1 v1.5 SHA-256 signature over the message that
 * Widget.VerificarGX rebuilds, made with the private half of the project's key pair
 * (stubs/gx-private.xml). Everything is computed from the files at start.
 *
 * mono ServidorGX.exe http://127.0.0.1:8765/ path/to/Paga.exe [stubs/gx-private.xml]
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

class ServidorGX
{
    static void Main(string[] args)
    {
        string inicio = args[0], paquete = args[1], clave = args.Length > 2 ? args[2] : Path.Combine("stubs", "gx-private.xml");
        byte[] exe = File.ReadAllBytes(paquete);
        string version = AssemblyName.GetAssemblyName(paquete).Version.ToString(3), ruta = "paga/paga-" + version + ".exe", url = inicio + ruta;
        string sha;
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
        string firma;
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(clave));
            firma = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("OBVIBEX-PAGA-V1\n" + version + "\n" + url + "\n" + sha + "\n"), CryptoConfig.MapNameToOID("SHA256")));
        }
        byte[] manifiesto = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"signature\":\"" + firma + "\"}");
        var http = new HttpListener();
        http.Prefixes.Add(inicio);
        http.Start();
        Console.WriteLine("Sirviendo v" + version + " en " + inicio);
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            string pedido = c.Request.Url.AbsolutePath.TrimStart('/');
            byte[] cuerpo = pedido == "api/paga/updates" ? manifiesto : pedido == ruta ? exe : null;
            Console.WriteLine(c.Request.HttpMethod + " /" + pedido + " " + (cuerpo == null ? 404 : 200));
            c.Response.StatusCode = cuerpo == null ? 404 : 200;
            if (cuerpo != null)
            {
                c.Response.ContentType = pedido == ruta ? "application/octet-stream" : "application/json";
                c.Response.ContentLength64 = cuerpo.Length;
                c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
            }
            c.Response.Close();
        }
    }
}
