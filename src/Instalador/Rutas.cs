/*
 * Collects the folders the installer works in: the user's documents, roaming and local application
 * data, the program files folders and candidate OSGeo4W roots. DelSistema fills them from the
 * running system. The derived properties build the add-in folder, the QGIS settings root, each
 * program's install folder and the QGIS opt-out flag from those stored folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.Instalador
{
    /// <summary>
    /// Every place one of the ZallaNor programs is installed or registered,
    /// on the user's own account.
    /// </summary>
    public sealed class Rutas
    {
        public Rutas(
            string documentos,
            string appData,
            string localAppData,
            IReadOnlyList<string> programFiles,
            IReadOnlyList<string> osgeo4w
        )
        {
            Documentos = documentos;
            AppData = appData;
            LocalAppData = localAppData;
            ProgramFiles = programFiles;
            OsGeo4W = osgeo4w;
        }

        public string Documentos { get; }
        public string AppData { get; }
        public string LocalAppData { get; }
        public IReadOnlyList<string> ProgramFiles { get; }
        public IReadOnlyList<string> OsGeo4W { get; }

        public string CarpetaAddins =>
            Path.Combine(Documentos, "ArcGIS", "AddIns", "ArcGISPro");

        public string RaizQgis => Path.Combine(AppData, "QGIS");

        public string CarpetaPrograma(Ficha ficha) =>
            Path.Combine(LocalAppData, "Programs", ficha.Carpeta);

        /// <summary>
        /// The opt-out flag lives under LocalAppData, so it belongs to this user only.
        /// </summary>
        public string MarcaSinQgis => QgisPluginInstaller.OptOutPath(LocalAppData);

        /// <summary>
        /// Read from the system rather than guessed. Every folder here is the
        /// current user's own, so nothing is written into the common profile.
        /// </summary>
        public static Rutas DelSistema()
        {
            // Either special folder can come back empty, and both can return the same path; the
            // filter and the case-insensitive Distinct leave each real folder once.
            string[] programFiles = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFilesX86
                    ),
                }
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The OSGeo4W candidates are built on the drive that holds the system directory, with
            // C:\ used when no root can be taken from it.
            string drive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

            return new Rutas(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                programFiles,
                new[] { Path.Combine(drive, "OSGeo4W"), Path.Combine(drive, "OSGeo4W64") }
            );
        }
    }
}
