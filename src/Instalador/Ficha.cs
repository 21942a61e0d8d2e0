/*
 * Describes the two products as two fixed instances, built only in the static fields through a
 * private constructor. Each carries the names, folder and resource that differ between the
 * products. Derived properties build the display name, executable name, uninstall key path and
 * product page from those. DeLosRecursos picks the product from the payload resources present, and
 * Otra gives the other one.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNor.Instalador
{
    /// <summary>
    /// The two programs the installer serves. Everything that differs between
    /// them — folder names, the program's own name, the page behind it — lives
    /// here and nowhere else.
    /// </summary>
    public sealed class Ficha
    {
        private Ficha(Producto producto, string programa, string carpeta, string recurso)
        {
            Producto = producto;
            Programa = programa;
            Carpeta = carpeta;
            Recurso = recurso;
        }

        public Producto Producto { get; }

        /// <summary>The host program's own name: what a person looks for.</summary>
        public string Programa { get; }

        /// <summary>
        /// Folder under LocalAppData\Programs, and the name the executable
        /// keeps.
        /// </summary>
        public string Carpeta { get; }

        /// <summary>The payload resource holding this version of the program.</summary>
        public string Recurso { get; }

        public string Nombre => "ZallaNor para " + Programa;

        public string NombreExe => Carpeta + ".exe";

        /// <summary>
        /// Carpeta doubles as the name of the uninstall key, so the QGIS product uses
        /// ZallaNor-QGIS.
        /// </summary>
        public string ClaveDesinstalar =>
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Carpeta;

        public string Pagina =>
            Producto == Producto.Qgis
                ? "https://producto.example/arcgis/#qgis"
                : "https://producto.example/arcgis/";

        /// <summary>
        /// Qgis gives ArcGis, and any other product value gives Qgis.
        /// </summary>
        public Ficha Otra => Producto == Producto.Qgis ? ArcGis : Qgis;

        /// <summary>
        /// The program whose payload resource is present. Exactly one or none:
        /// when both or neither are there, no guess is made about which
        /// program the person wanted.
        /// </summary>
        public static Ficha DeLosRecursos(IEnumerable<string> recursos)
        {
            // The list is built once so that both lookups read the same sequence; matching is
            // exact and case-sensitive.
            var lista = recursos.ToList();
            bool arcgis = lista.Contains(ArcGis.Recurso);
            bool qgis = lista.Contains(Qgis.Recurso);
            // Both present or both absent returns null, so callers must handle the null case.
            if (arcgis == qgis) return null;
            return qgis ? Qgis : ArcGis;
        }

        public static readonly Ficha ArcGis = new Ficha(
            Producto.ArcGis,
            "ArcGIS Pro",
            "ZallaNor-ArcGISPro",
            "carga.arcgis"
        );

        public static readonly Ficha Qgis = new Ficha(
            Producto.Qgis,
            "QGIS",
            "ZallaNor-QGIS",
            "carga.qgis"
        );
    }
}
