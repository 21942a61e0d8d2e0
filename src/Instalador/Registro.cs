/*
 * Registers the running executable as an installed program for the current user and removes that
 * registration again. Anotar copies the executing assembly into the program folder through a
 * temporary file that is then renamed into place. It then writes the uninstall entry under
 * HKEY_CURRENT_USER pointing at that copy. Borrar deletes the entry, then deletes the folder only
 * if it passes name and link checks, handing the deletion to a delayed cmd process when the
 * running executable lives inside it. Anotado reports whether the entry exists.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.Instalador
{
    // Anota el programa instalado en el listado de aplicaciones instaladas de Windows
    // (Programas y características) bajo HKEY_CURRENT_USER.
    public static class Registro
    {
        public static void Anotar(Entorno entorno)
        {
            Ficha f = entorno.Ficha;
            string carpeta = entorno.CarpetaPrograma;

            // Se comprueban los dos niveles antes de tocar nada: la carpeta padre y la del programa
            // no pueden ser enlaces.
            Instalacion.SinEnlaces(Path.GetDirectoryName(carpeta));
            Directory.CreateDirectory(carpeta);
            Instalacion.SinEnlaces(carpeta);

            string dest = Path.Combine(carpeta, f.NombreExe);

            // No se copia sobre si mismo si se reinstala desde el directorio donde ya vive el programa.
            string origen = Assembly.GetExecutingAssembly().Location;
            // Full paths are compared case-insensitively, so relative or differently cased forms
            // of the same file are treated as equal and the copy is skipped.
            if (!string.Equals(Path.GetFullPath(origen), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                // Sobre el programa que ya esté abierto no se puede escribir, pero sí renombrar:
                // se deja el nuevo archivo al lado y se le da el nombre con Replace.
                string temporal = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.Copy(origen, temporal);
                    // The rename goes through QgisPluginInstaller.Retry with the arguments 6 and
                    // 50, so a transient failure does not end the install at once.
                    QgisPluginInstaller.Retry(delegate
                    {
                        if (File.Exists(dest)) File.Replace(temporal, dest, null);
                        else File.Move(temporal, dest);
                    }, 6, 50);
                }
                finally
                {
                    // On success the temporary file has already become dest, so this only removes
                    // a leftover after a failed copy, replace or move.
                    if (File.Exists(temporal)) File.Delete(temporal);
                }
            }

            using (RegistryKey clave = Registry.CurrentUser.CreateSubKey(entorno.ClaveRegistro))
            {
                clave.SetValue("DisplayName", f.Nombre);
                clave.SetValue("DisplayVersion", Carga.Version);
                clave.SetValue("Publisher", "ZallaNor");
                clave.SetValue("DisplayIcon", dest + ",0");
                // The uninstall command runs the installed copy with /desinstalar, which is the
                // path that leads to Borrar.
                clave.SetValue("UninstallString", "\"" + dest + "\" /desinstalar");
                clave.SetValue("InstallLocation", carpeta);
                clave.SetValue("URLInfoAbout", f.Pagina);
                clave.SetValue("HelpLink", f.Pagina);
                clave.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in KiB, doubled and rounded up: a 300,000-byte file gives 292.97 × 2 =
                // 585.9, stored as 586.
                clave.SetValue("EstimatedSize", (int)Math.Ceiling(new FileInfo(dest).Length / 1024.0 * 2), RegistryValueKind.DWord);
            }
        }

        public static void Borrar(Entorno entorno)
        {
            // Passing false means a missing key is not an error, so uninstalling twice still
            // continues to the folder checks.
            Registry.CurrentUser.DeleteSubKeyTree(entorno.ClaveRegistro, false);

            // La carpeta de aplicación se borra solo si es la carpeta propia del programa
            // dentro de Programs y no es un enlace.
            string carpeta = entorno.CarpetaPrograma;
            if (!Directory.Exists(carpeta) || Instalacion.EsEnlace(carpeta)
                || Path.GetFileName(carpeta) != entorno.Ficha.Carpeta
                || Path.GetFileName(Path.GetDirectoryName(carpeta)) != "Programs")
                return;

            string exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            string dir  = Path.GetFullPath(carpeta);
            // The trailing separator keeps a sibling such as "...\Programs\Tool2" from matching
            // "...\Programs\Tool".
            if (exe.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Borrarse a sí mismo mientras se está ejecutando: se le da un momento y se recoge solo.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/c timeout /t 3 /nobreak > nul & rmdir /s /q \"" + carpeta + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            }
            else
                Directory.Delete(carpeta, true);
        }

        public static bool Anotado(Entorno entorno)
        {
            // OpenSubKey returns null when the key is missing, which is what this test checks.
            using (RegistryKey clave = Registry.CurrentUser.OpenSubKey(entorno.ClaveRegistro))
                return clave != null;
        }
    }
}
