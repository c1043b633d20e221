/*
 * The catalogue of known services that the icon chooser lists after the generic icons, and that a
 * card finds by the key stored in Pago.servicio. No logo art ships with the program, so each logo
 * is a blank placeholder image of the size cards draw it at.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

public class Servicio
{
    /// <summary>
    /// Indexes 0–7 are the glyphs Vista.Icon draws for Pago.icono; index 8 is an imported picture.
    /// </summary>
    public static readonly string[] Genericos = { "General", "Internet", "Electricidad", "Tarjeta", "Vivienda", "Entretenimiento", "Teléfono", "Agua", "Imagen importada" };

    public string nombre, clave;
    public Image logo = new Bitmap(36, 36);

    public static readonly List<Servicio> Todos = new[] {
        "Netflix", "Spotify", "YouTube Premium", "Disney+", "Amazon Prime", "Claro", "Altice", "Edesur", "Edenorte", "Edeeste", "CAASD"
    }.Select(n => new Servicio { nombre = n, clave = n.ToLowerInvariant().Replace(" ", "").Replace("+", "plus") }).ToList();

    public static Servicio Buscar(string clave) { return clave == null ? null : Todos.Find(s => s.clave == clave); }

    /// <summary>
    /// The service whose name appears in what the user typed, ignoring case, or null.
    /// </summary>
    public static Servicio Detectar(string nombre)
    {
        string t = (nombre ?? "").Trim().ToLowerInvariant();
        return t == "" ? null : Todos.Find(s => t.Contains(s.nombre.ToLowerInvariant()));
    }
}
