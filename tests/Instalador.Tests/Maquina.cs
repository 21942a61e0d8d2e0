/*
 * Builds a fake machine in a fresh temporary folder, plus helpers to fill it: files, folders,
 * symbolic links, and zip packages shaped like the add-in payload. Entorno hands the root to
 * Entorno.DePrueba so the code under test resolves its paths inside it. Dispose deletes the
 * registry subkey named after the root folder and then the folder itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace ZallaNor.Instalador.Tests
{
    /// <summary>Un equipo de mentira en una carpeta temporal nueva, como el de /prueba.</summary>
    sealed class Maquina : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format, 32 hex digits with no dashes, gives each machine its own root,
        /// so tests do not share files.
        /// </summary>
        public readonly string Raiz = Path.Combine(Path.GetTempPath(), "zallanor-prueba-" + Guid.NewGuid().ToString("N"));

        public Maquina() => Directory.CreateDirectory(Raiz);

        public Entorno Entorno(Ficha ficha, bool abierto = false) => Instalador.Entorno.DePrueba(Raiz, abierto, ficha);

        public string Ruta(string relativa) => Path.Combine(Raiz, relativa);

        /// <summary>
        /// Missing parent folders are created first, so a deep relative path needs one call.
        /// Returns the full path.
        /// </summary>
        public string Archivo(string relativa, string texto = "")
        {
            var ruta = Ruta(relativa);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, texto);
            return ruta;
        }

        public string Carpeta(string relativa) => Directory.CreateDirectory(Ruta(relativa)).FullName;

        /// <summary>
        /// Runs the external ln command and waits for it, so the link exists before the next step.
        /// Both paths are quoted because they can contain spaces, as in "Archivos de programa".
        /// </summary>
        public void Enlace(string relativa, string destino) =>
            Process.Start("ln", "-s \"" + destino + "\" \"" + Ruta(relativa) + "\"")!.WaitForExit();

        public void Dispose()
        {
            // With false as the second argument, a key that was never created is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZallaNor\PruebaInstalador\" + Path.GetFileName(Raiz), false);
            Directory.Delete(Raiz, true);
        }

        /// <summary>La carga que lleva el .exe de QGIS, leída por su propio <c>Carga.Leer</c>.</summary>
        public static byte[] CargaQgis() =>
            (byte[])Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZallaNor-QGIS.exe"))
                .GetType("ZallaNor.Instalador.Carga")!.GetMethod("Leer")!.Invoke(null, new object[] { "carga.qgis" })!;

        /// <summary>Un paquete de complemento como el de la carga, con otra versión, id o .dll.</summary>
        public static byte[] Paquete(string version, string id = Instalacion.AddinId, string? dll = null) => Zip(
            ("Config.daml", $"<ArcGIS defaultAssembly=\"{dll ?? $"ZallaNor.ArcGISPro.v{version}.dll"}\">"
                + $"<AddInInfo id=\"{id}\" version=\"{version}\"/></ArcGIS>"),
            ($"Install/ZallaNor.ArcGISPro.v{version}.dll", ""));

        /// <summary>
        /// Each entry is written as UTF-8 without a byte-order mark.
        /// </summary>
        public static byte[] Zip(params (string Nombre, string Texto)[] entradas)
        {
            var memoria = new MemoryStream();
            using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
                foreach (var (nombre, texto) in entradas)
                    using (var escritor = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                        escritor.Write(texto);
            // The bytes are read only after the using block has disposed the archive, because
            // disposing is what writes the zip's central directory into the stream.
            return memoria.ToArray();
        }
    }
}
