/*
 * Finds the installed ArcGIS Pro and QGIS copies, checks the add-in package and the QGIS ZIP held
 * in memory, and installs or removes them. The ArcGIS path works in three steps. VersionDelPaquete
 * rejects packages that are not ours. Instalados lists the recognised copies in the braced and
 * unbraced add-in folders. InstalarArcGis or QuitarArcGis then acts on that list. The QGIS path
 * extracts zallanor/ into a temporary folder and hands it to QgisPluginInstaller.Run, or deletes
 * the plugin folder from each profile. The only state shared between calls is on disk: the add-in
 * folders, the QGIS profiles and the marker file, which InstalarQgis clears and QuitarQgis writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.Instalador
{
    /// <summary>Instalar, actualizar, reparar y quitar ZallaNor sin dejar nada a medias, y revisar qué programas hay en el equipo.</summary>
    public static class Instalacion
    {
        /// <summary>
        /// La identidad del complemento para ArcGIS Pro, que da nombre a su carpeta de complementos. Con este identificador
        /// un segundo complemento instalado cae en la misma carpeta y el antiguo se sustituye.
        /// </summary>
        public const string AddinId = "{7ece7452-11ee-4dc9-96e7-bdacdfdebdce}";

        /// <summary>El ArcGIS Pro que haya en el equipo, entre los candidatos que se le pasen.</summary>
        /// <remarks>
        /// <paramref name="candidatos"/> lleva la carpeta de instalación y la versión ya conocida si la hay; sin ella, la del
        /// propio <c>ArcGISPro.exe</c>, que se lee con <paramref name="versionDelExe"/>. Sin carpeta y sin versión la copia
        /// se descarta: un complemento para una versión que no sabemos cuál es no se instala.
        /// </remarks>
        public static ArcGisPro? BuscarArcGis(IEnumerable<KeyValuePair<string, string?>> candidatos,
            Func<string, string?>? versionDelExe = null)
        {
            // Candidates are tried in the given order. The first one with an existing
            // bin\ArcGISPro.exe and a version that parses wins, and later candidates are never
            // looked at.
            foreach (var candidato in candidatos)
            {
                var carpeta = candidato.Key;
                var version = candidato.Value;
                if (string.IsNullOrWhiteSpace(carpeta))
                    continue;

                var exe = Path.Combine(carpeta, "bin", "ArcGISPro.exe");
                if (!File.Exists(exe))
                    continue;

                // A version given with the candidate is preferred over the executable's. With
                // neither (a blank value and no callback), texto is null, parses as empty and
                // fails, so the candidate is skipped. Version.TryParse needs at least two parts:
                // "3.1.2" and "3.1" pass, "3" does not.
                var texto = string.IsNullOrWhiteSpace(version) ? versionDelExe?.Invoke(exe) : version;
                if (Version.TryParse((texto ?? "").Trim(), out var v))
                    return new ArcGisPro(Path.GetFullPath(carpeta), v);
            }

            // Null when no candidate qualified, including when the sequence is empty.
            return null;
        }

        /// <summary>Los QGIS «de verdad» (la versión 3 o posterior) que haya en el equipo.</summary>
        public static IReadOnlyList<string> BuscarQgis(Rutas rutas)
        {
            var encontrados = new List<string>();
            // Each Program Files root that exists is scanned for folders named like "QGIS 3.34".
            // Sorting makes the names come out in a stable, case-insensitive order within each
            // root.
            foreach (var raiz in rutas.ProgramFiles.Where(Directory.Exists))
            {
                foreach (var carpeta in Directory.GetDirectories(raiz, "QGIS *").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var bin = Path.Combine(carpeta, "bin");
                    var nombre = Path.GetFileName(carpeta);
                    // A folder counts only if its name carries a major version of 3 or more and
                    // its bin folder holds a qgis*-bin.exe. A leftover folder without the
                    // executable is ignored.
                    if (EsQgisDeVerdad(nombre) && Directory.Exists(bin) && Directory.GetFiles(bin, "qgis*-bin.exe").Length > 0)
                        encontrados.Add(nombre);
                }
            }

            // OSGeo4W installs have no version in the folder name, so each qualifying root adds
            // the same fixed label. Two such roots give the label twice.
            foreach (var raiz in rutas.OsGeo4W.Where(Directory.Exists))
            {
                var bin = Path.Combine(raiz, "bin");
                if (Directory.Exists(bin) && Directory.GetFiles(bin, "qgis*-bin.exe").Length > 0)
                    encontrados.Add("QGIS (OSGeo4W)");
            }

            return encontrados;
        }

        /// <summary>Del «QGIS 3.x» para arriba; los que no tienen número no cuentan.</summary>
        private static bool EsQgisDeVerdad(string nombre)
        {
            // The major version is the text between position 5 (after "QGIS ") and the first dot.
            // For "QGIS 3.34.1" the dot is at 6, Substring(5, 1) is "3", so the result is true.
            // "QGIS 2.18" gives 2, which is false. A name with no dot gives -1, which is also
            // false.
            var punto = nombre.IndexOf('.', 5);
            return punto > 5 && int.TryParse(nombre.Substring(5, punto - 5), out var mayor) && mayor >= 3;
        }

        /// <summary>
        /// Las versiones mayores de QGIS (3, 4…) instaladas en el equipo. Las de Program Files las da
        /// <see cref="QgisPluginInstaller"/>; un QGIS de OSGeo4W cuenta como versión 3.
        /// </summary>
        public static IReadOnlyList<int> MayoresQgis(Rutas rutas)
        {
            // The SortedSet drops duplicates and keeps the majors in ascending order. Adding 3 for
            // OSGeo4W when a Program Files QGIS 3 was already counted changes nothing.
            var mayores = new SortedSet<int>(QgisPluginInstaller.InstalledMajors(rutas.ProgramFiles));
            foreach (var raiz in rutas.OsGeo4W.Where(Directory.Exists))
            {
                var bin = Path.Combine(raiz, "bin");
                if (Directory.Exists(bin) && Directory.GetFiles(bin, "qgis*-bin.exe").Length > 0)
                    mayores.Add(3);
            }

            return mayores.ToList();
        }

        /// <summary>Cuántos perfiles de QGIS 3 o posterior hay.</summary>
        public static int ContarPerfiles(string raizQgis)
        {
            // A missing profile root means zero profiles, not an error.
            if (!Directory.Exists(raizQgis))
                return 0;

            var perfiles = 0;
            foreach (var carpeta in Directory.GetDirectories(raizQgis, "QGIS*"))
            {
                var nombre = Path.GetFileName(carpeta);
                // These folders have the major version right after QGIS, as in "QGIS3", where
                // Substring(4) gives "3". Plain "QGIS" gives "" and fails to parse. Names longer
                // than seven characters and majors below 3 are skipped.
                if (nombre.Length > 7 || !int.TryParse(nombre.Substring(4), out var mayor) || mayor < 3)
                    continue;

                var perfilesQgis = Path.Combine(carpeta, "profiles");
                // Every subfolder of profiles counts as one profile, whatever it contains.
                if (Directory.Exists(perfilesQgis))
                    perfiles += Directory.GetDirectories(perfilesQgis).Length;
            }

            return perfiles;
        }

        /// <summary>Lo que hay ahora en el equipo, para decidir qué hacer.</summary>
        public static Equipo Revisar(Rutas rutas, ArcGisPro? arcgis) =>
            new Equipo(arcgis, BuscarQgis(rutas), MayoresQgis(rutas), ContarPerfiles(rutas.RaizQgis));

        /// <summary>
        /// La versión del paquete, o <c>null</c> si no es un complemento de ZallaNor para ArcGIS Pro completo.
        /// </summary>
        /// <remarks>
        /// Comprueba los archivos, no solo el manifiesto: el nombre y el manifiesto pueden decir cualquier cosa, y un
        /// paquete sin su <c>.dll</c> no funcionaría.
        /// </remarks>
        public static Version? VersionDelPaquete(Stream paquete)
        {
            try
            {
                // leaveOpen keeps the caller's stream open, so disposing it stays the caller's
                // job.
                using var zip = new ZipArchive(paquete, ZipArchiveMode.Read, leaveOpen: true);
                // Exactly one Config.daml must sit at the archive root, since none or several
                // would leave the manifest ambiguous. Its uncompressed length is capped at 512 KiB
                // before any XML is read.
                var daml = zip.Entries.Where(e => e.FullName == "Config.daml").ToArray();
                if (daml.Length != 1 || daml[0].Length > 512 * 1024)
                    return null;

                System.Xml.Linq.XDocument manifiesto;
                // DTD processing is prohibited and no resolver is set, so the manifest cannot pull
                // in external resources or expand entity definitions.
                using (var leido = daml[0].Open())
                using (var reader = System.Xml.XmlReader.Create(leido, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
                    manifiesto = System.Xml.Linq.XDocument.Load(reader);

                var raiz = manifiesto.Root;
                // AddInInfo is matched by local name among the root's direct children, so the
                // manifest's XML namespace does not matter.
                var addin = raiz?.Elements().FirstOrDefault(x => x.Name.LocalName == "AddInInfo");
                if (raiz == null || addin == null)
                    return null;

                var id = (string?)addin.Attribute("id") ?? "";
                var texto = (string?)addin.Attribute("version") ?? "";
                // The id is compared to AddinId without regard to case, so any other add-in is
                // rejected even if it is a valid one.
                if (!id.Equals(AddinId, StringComparison.OrdinalIgnoreCase) || !Version.TryParse(texto, out var version))
                    return null;

                // El manifiesto tiene que nombrar el .dll que va en el paquete, y el .dll tiene que estar. Si no, ArcGIS Pro no lo
                // puede cargar.
                if ((string?)raiz.Attribute("defaultAssembly") != $"ZallaNor.ArcGISPro.v{texto}.dll")
                    return null;
                // The version text is used exactly as written. For version "1.2.0", the root must name
                // ZallaNor.ArcGISPro.v1.2.0.dll and the entry Install/ZallaNor.ArcGISPro.v1.2.0.dll
                // must exist.
                return zip.Entries.Any(e => e.FullName == $"Install/ZallaNor.ArcGISPro.v{texto}.dll") ? version : null;
            }
            catch (System.Xml.XmlException)
            {
                // Malformed XML, read failures and a stream that is not a valid ZIP all give null
                // as well, so callers only ever see "not ours".
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        private static Version? VersionDelArchivo(string ruta)
        {
            // A package file that is a link is never opened and counts as unrecognised.
            if (EsEnlace(ruta))
                return null;

            // Errors from opening the file propagate to the caller.
            using var archivo = File.OpenRead(ruta);
            return VersionDelPaquete(archivo);
        }

        /// <summary>
        /// The add-in folder may carry the id with or without braces. Both forms are searched and
        /// cleaned, and index 0, the braced form, is where InstalarArcGis writes.
        /// </summary>
        private static string[] CarpetasDelAddin(string carpetaAddins) => new[]
        {
            Path.Combine(carpetaAddins, AddinId),
            Path.Combine(carpetaAddins, AddinId.Trim('{', '}'))
        };

        /// <summary>Las versiones del complemento que ya hay en ArcGIS Pro, con la ruta de cada una.</summary>
        public static IReadOnlyList<KeyValuePair<string, Version>> Instalados(string carpetaAddins)
        {
            var encontrados = new List<KeyValuePair<string, Version>>();
            // Folders that are links are skipped, so nothing reached through them is listed, and
            // later nothing there is replaced or deleted.
            foreach (var carpeta in CarpetasDelAddin(carpetaAddins).Where(d => Directory.Exists(d) && !EsEnlace(d)))
            {
                foreach (var archivo in Directory.GetFiles(carpeta, "*.esriAddInX"))
                {
                    // Files that fail the package check are left out, which keeps foreign
                    // .esriAddInX files out of every later delete.
                    var v = VersionDelArchivo(archivo);
                    if (v is not null) encontrados.Add(new(archivo, v));
                }
            }
            return encontrados;
        }

        /// <summary>Instala el complemento de ArcGIS Pro, y deja solo esa versión suelta en su carpeta.</summary>
        /// <remarks>
        /// Copia a un archivo que solo escribe este proceso y lo mueve encima del anterior de golpe (<c>File.Replace</c>),
        /// así que en ningún momento el complemento falta del todo pero ArcGIS tampoco puede abrir uno a medias; después
        /// retira los que hubiera de otras versiones. Vuelve a mirar, antes de mover nada, que no haya enlaces.
        /// </remarks>
        public static Resultado InstalarArcGis(string carpetaAddins, byte[] paquete, bool arcGisAbierto)
        {
            // The embedded package is checked before anything touches the disk. A package that is
            // not ours throws instead of returning a Resultado.
            Version? v;
            using (var m = new MemoryStream(paquete))
                v = VersionDelPaquete(m) ?? throw new InvalidDataException("El paquete de ArcGIS Pro que trae el instalador no es de ZallaNor.");

            // The hash is taken once from the in-memory bytes. It is used both to spot an
            // identical install and to verify the written copy.
            var sha = Sha256(paquete);
            SinEnlaces(carpetaAddins);
            var instalados = Instalados(carpetaAddins);

            // Downgrade guard: if any recognised copy is newer, for example 1.3.0 installed and
            // 1.2.0 packaged, nothing is written or removed.
            if (instalados.Any(i => i.Value > v))
                return Resultado.HayUnaMasNueva;

            var destino = Path.Combine(CarpetasDelAddin(carpetaAddins)[0], $"ZallaNor-ArcGISPro-{v}.esriAddInX");
            // The install counts as current only when the single recognised copy is the target
            // file with identical bytes. With 1.2.0 plus a stray 1.1.0 it is not current, and the
            // install continues so that 1.1.0 gets removed. The file is hashed only when the first
            // two conditions hold.
            var yaEsta = instalados.Count == 1 && instalados[0].Key.Equals(destino, StringComparison.OrdinalIgnoreCase) &&
                         Sha256(File.ReadAllBytes(destino)) == sha;
            if (yaEsta)
                return Resultado.AlDia;

            // With the program open, an existing copy is never replaced, but a first install still
            // goes ahead.
            if (arcGisAbierto && instalados.Count > 0)
                return Resultado.CierraElPrograma;

            var carpeta = Path.GetDirectoryName(destino) ?? throw new InvalidOperationException();
            // The folder is created first and then checked again for links along its whole chain.
            Directory.CreateDirectory(carpeta);
            SinEnlaces(carpeta);

            // Nunca se instala el archivo del paquete en el sitio: se copia a uno propio y se comprueba que
            // llega sano antes de mover nada.
            var temporal = Path.Combine(carpeta, $".zallanor-instalador-{Guid.NewGuid():N}.tmp");
            // The temporary file sits in the target folder, so the final Replace or Move stays
            // within one volume. Its random name keeps it apart from other runs.
            try
            {
                // CreateNew fails if the name already exists, and FileShare.None keeps others out
                // while the file is written. Flush(true) pushes the bytes to disk before they are
                // read back.
                using (var salida = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    salida.Write(paquete, 0, paquete.Length);
                    salida.Flush(true);
                }
                // Rereading the file from disk and comparing hashes catches a copy that did not
                // land intact, before it replaces anything.
                if (Sha256(File.ReadAllBytes(temporal)) != sha)
                    throw new IOException("La copia del complemento no coincide con el original.");

                // File.Replace swaps an existing target in one step with no backup file, while a
                // first install uses Move. Either goes through QgisPluginInstaller.Retry.
                QgisPluginInstaller.Retry(
                    () =>
                    {
                        if (File.Exists(destino))
                            File.Replace(temporal, destino, null);
                        else
                            File.Move(temporal, destino);
                    }, 6, 50);
            }
            finally
            {
                // After a successful move the temporary file is already gone. This line only
                // removes it when writing, checking or moving failed.
                if (File.Exists(temporal)) File.Delete(temporal);
            }

            // Other recognised versions are deleted only after the new file is in place, so a
            // failure before this point leaves the old add-in working.
            foreach (var viejo in instalados)
            {
                if (viejo.Key.Equals(destino, StringComparison.OrdinalIgnoreCase)) continue;
                QgisPluginInstaller.Retry(() => File.Delete(viejo.Key), 6, 50);
            }

            // The result is Actualizado whenever a recognised copy existed before, even the same
            // version with different bytes.
            return instalados.Count > 0 ? Resultado.Actualizado : Resultado.Instalado;
        }

        /// <summary>Quita el complemento de ArcGIS Pro.</summary>
        /// <remarks>Solo borra lo que reconoce como suyo, y sus carpetas solo si quedan vacías.</remarks>
        public static Resultado QuitarArcGis(string carpetaAddins, bool arcGisAbierto)
        {
            // A missing add-ins folder means there is nothing to remove.
            if (!Directory.Exists(carpetaAddins))
                return Resultado.NoEstaba;

            // Un enlace en la carpeta convierte el borrado en uno fuera de ella: no se toca nada.
            SinEnlaces(carpetaAddins);

            var instalados = Instalados(carpetaAddins);
            if (instalados.Count == 0)
                return Resultado.NoEstaba;

            // Con ArcGIS abierto el complemento sigue cargado: borrarlo solo dejaría un programa a medias hasta
            // reiniciar.
            if (arcGisAbierto)
                return Resultado.CierraElPrograma;

            // Only recognised package files are deleted, each one through Retry.
            foreach (var instalado in instalados)
                QgisPluginInstaller.Retry(() => File.Delete(instalado.Key), 6, 50);

            foreach (var carpeta in CarpetasDelAddin(carpetaAddins).Where(d => Directory.Exists(d) && !EsEnlace(d)))
            {
                // A folder is removed only when it is empty, so any other file left in it keeps
                // the folder.
                if (!Directory.EnumerateFileSystemEntries(carpeta).Any())
                    Directory.Delete(carpeta);
            }

            return Resultado.Quitado;
        }

        /// <summary>
        /// Instala el complemento de ZallaNor para QGIS por el camino del propio complemento
        /// (<see cref="QgisPluginInstaller"/>): extrae la carpeta <c>zallanor/</c> en una carpeta temporal y la
        /// reparte a los perfiles.
        /// </summary>
        /// <remarks>
        /// <paramref name="mayores"/> son las versiones mayores de QGIS (3, 4…) a las que se lleva el complemento. Si QGIS
        /// queda con el complemento, se borra la marca «no quiero que vuelva».
        /// </remarks>
        public static ResultadoQgis InstalarQgis(Rutas rutas, byte[] zipQgis, IReadOnlyList<int> mayores)
        {
            // Each run extracts into its own GUID-named folder under the temp path, so two runs
            // cannot mix their files.
            var carpeta = Path.Combine(Path.GetTempPath(), "zallanor-instalador-" + Guid.NewGuid().ToString("N"));
            try
            {
                var complemento = ExtraerComplementoQgis(zipQgis, carpeta);
                var r = QgisPluginInstaller.Run(complemento, rutas.RaizQgis, mayores);
                var anadidos = r.Installed + r.Updated;
                // Examples: 0 installed and 2 updated gives Actualizado. 1 installed and 1 updated
                // gives Instalado. Nothing added but 3 current gives AlDia. All zero gives
                // NoEstaba, which leaves the marker in place.
                var resultado = r.Updated > 0 && r.Installed == 0 ? Resultado.Actualizado :
                                anadidos > 0 ? Resultado.Instalado :
                                r.Current > 0 ? Resultado.AlDia : Resultado.NoEstaba;

                // La marca de «no quiero que vuelva» se borra en cuanto QGIS lleva el complemento.
                if (resultado != Resultado.NoEstaba)
                    QuitarMarcaSinQgis(rutas);
                // The count covers every copy that was added or was already current.
                return new ResultadoQgis(resultado, anadidos + r.Current, r.Problems);
            }
            finally
            {
                // La carpeta temporal se borra siempre; si no se puede, se deja.
                try
                {
                    // Only IO and access errors are swallowed, so a cleanup failure never hides
                    // the install result or an exception already on its way out.
                    if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Extrae <c>zallanor/</c> del ZIP de QGIS a <paramref name="destino"/> y devuelve la carpeta del complemento,
        /// que es la que lee <see cref="QgisPluginInstaller"/>.
        /// </summary>
        public static string ExtraerComplementoQgis(byte[] zipQgis, string destino)
        {
            // The prefix ends with a separator, so a sibling folder whose name merely starts with
            // the destination name cannot pass the containment check.
            var raizDestino = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar);
            var prefijo = raizDestino + Path.DirectorySeparatorChar;
            using var zip = new ZipArchive(
                new MemoryStream(zipQgis, writable: false), ZipArchiveMode.Read);
            const string carpeta = "zallanor/";
            var extraidos = 0;
            foreach (var entrada in zip.Entries)
            {
                // Backslashes are normalised, so entries written with either separator are
                // matched. Entries outside zallanor/ and directory entries are skipped.
                var ruta = entrada.FullName.Replace('\\', '/');
                if (!ruta.StartsWith(carpeta, StringComparison.Ordinal) || ruta.EndsWith("/", StringComparison.Ordinal))
                    continue;

                // Resolving the full path collapses any .. segments. An entry that lands outside
                // the destination, or whose uncompressed length exceeds 20 MiB, aborts the whole
                // extraction.
                var objetivo = Path.GetFullPath(Path.Combine(prefijo, ruta.Replace('/', Path.DirectorySeparatorChar)));
                if (!objetivo.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase) || entrada.Length > 20 * 1024 * 1024)
                    throw new InvalidDataException("El ZIP de QGIS trae una ruta o un archivo no válido.");

                Directory.CreateDirectory(Path.GetDirectoryName(objetivo)!);
                // ExtractToFile does not overwrite, so two entries with the same path make it
                // throw.
                entrada.ExtractToFile(objetivo);
                extraidos++;
            }

            var carpetaComplemento = Path.Combine(prefijo, "zallanor");
            // At least one file and zallanor/metadata.txt are required, or the ZIP is not treated
            // as the plugin.
            if (extraidos == 0 || !File.Exists(Path.Combine(carpetaComplemento, "metadata.txt")))
                throw new InvalidDataException("El ZIP de QGIS no trae el complemento.");
            return carpetaComplemento;
        }

        /// <summary>
        /// Quita la carpeta <c>zallanor</c> de cada perfil de QGIS, si es de ZallaNor, y escribe la marca de
        /// «no quiero que vuelva».
        /// </summary>
        public static ResultadoQgis QuitarQgis(Rutas rutas)
        {
            // The marker is written even when no profile held the plugin.
            var resultado = QuitarDePerfiles(rutas.RaizQgis);
            MarcarSinQgis(rutas);
            return resultado;
        }

        /// <summary>
        /// Escribe el archivo de «no ofrecerme mas»: mientras esté, ArcGIS Pro no vuelve a poner el complemento en QGIS.
        /// No escribe nada si la carpeta de la marca no existe y no hay complemento de ArcGIS Pro instalado.
        /// </summary>
        public static bool MarcarSinQgis(Rutas rutas)
        {
            var marca = rutas.MarcaSinQgis;
            var carpeta = Path.GetDirectoryName(marca)!;
            // This is the only case that returns false without writing. Otherwise the folder chain
            // is checked for links and the folder is created if needed, and an existing marker is
            // left untouched.
            if (!Directory.Exists(carpeta) && Instalados(rutas.CarpetaAddins).Count == 0)
                return false;

            SinEnlaces(carpeta);
            Directory.CreateDirectory(carpeta);
            if (File.Exists(marca))
                return true;

            // Only the file's existence is ever checked in this class; its text is not read back.
            File.WriteAllText(marca,
                "ZallaNor para QGIS se desinstaló el " + DateTime.Now.ToString("yyyy-MM-dd") + ". Mientras este archivo exista, " +
                "ArcGIS Pro no vuelve a ponerlo en QGIS. Al instalar ZallaNor para QGIS otra vez, este archivo se borra solo." + Environment.NewLine);
            return true;
        }

        /// <summary>Borra la marca de «no quiero que vuelva ZallaNor para QGIS». Devuelve si había alguna.</summary>
        public static bool QuitarMarcaSinQgis(Rutas rutas)
        {
            var marca = rutas.MarcaSinQgis;
            // A marker that is a link is not deleted, and the method reports false as if there
            // were no marker.
            if (!File.Exists(marca) || EsEnlace(marca))
                return false;

            File.Delete(marca);
            return true;
        }

        private static ResultadoQgis QuitarDePerfiles(string raizQgis)
        {
            var problemas = new List<string>();
            var quitadas = 0;
            // A missing or linked QGIS root gives NoEstaba with an empty problem list.
            if (!Directory.Exists(raizQgis) || EsEnlace(raizQgis))
                return new ResultadoQgis(Resultado.NoEstaba, 0, problemas);

            foreach (var carpetaQgis in Directory.GetDirectories(raizQgis, "QGIS*"))
            {
                var perfiles = Path.Combine(carpetaQgis, "profiles");
                // Version folders and profiles folders that are links are skipped without a
                // problem entry.
                if (EsEnlace(carpetaQgis) || !Directory.Exists(perfiles) || EsEnlace(perfiles))
                    continue;

                foreach (var perfil in Directory.GetDirectories(perfiles))
                {
                    var carpeta = Path.Combine(perfil, "python", "plugins", "zallanor");
                    if (!Directory.Exists(carpeta))
                        continue;

                    try
                    {
                        // A link in the plugin folder or any of its parents throws IOException,
                        // which the catch below turns into a problem for this profile.
                        SinEnlaces(carpeta);
                        // Only the name read from metadata.txt matters here, and the version is
                        // discarded. A zallanor folder belonging to some other plugin is reported
                        // and kept.
                        QgisPluginInstaller.ReadVersion(Path.Combine(carpeta, "metadata.txt"), out var nombre);
                        if (nombre != "ZallaNor")
                        {
                            problemas.Add(Path.GetFileName(perfil) + ": la carpeta zallanor no es de ZallaNor; no se toca.");
                            continue;
                        }

                        // A link anywhere inside the folder also blocks the recursive delete,
                        // since deleting through it could reach beyond the folder.
                        if (TieneEnlaces(carpeta))
                        {
                            problemas.Add(Path.GetFileName(perfil) + ": la carpeta tiene enlaces; no se toca.");
                            continue;
                        }
                        QgisPluginInstaller.Retry(() => Directory.Delete(carpeta, true), 6, 50);
                        quitadas++;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                    {
                        // A failure in one profile is recorded with that profile's folder name,
                        // and the loop moves on to the next profile.
                        problemas.Add(Path.GetFileName(perfil) + ": " + ex.Message);
                    }
                }
            }

            // The result is Quitado as soon as one profile lost its copy, even if others reported
            // problems.
            return new ResultadoQgis(quitadas > 0 ? Resultado.Quitado : Resultado.NoEstaba, quitadas, problemas);
        }

        public static string Sha256(byte[] datos)
        {
            using var sha = SHA256.Create();
            // Produces 64 upper-case hex characters. Both sides of every comparison in this class
            // come from this method, so the case always matches.
            return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "");
        }

        /// <summary>Si <paramref name="ruta"/> es un enlace simbólico, un punto de acoplamiento o algo parecido, que apunta a otro sitio.</summary>
        public static bool EsEnlace(string ruta)
        {
            try
            {
                // Reparse points cover symbolic links, junctions and similar redirections.
                return (File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0;
            }
            catch (FileNotFoundException)
            {
                // A missing path is not a link. Other errors, such as denied access, propagate to
                // the caller.
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>Vuelve a mirar, justo antes de escribir, que la carpeta y toda la cadena de arriba son de verdad y no enlaces.</summary>
        public static void SinEnlaces(string ruta)
        {
            var actual = Path.GetFullPath(ruta);
            // Walks from the full path up to the drive root. Parts that do not exist yet are
            // skipped, so the check can run before the folder is created. For C:\A\B\C with only
            // C:\A present, C:\A and C:\ are checked.
            while (!String.IsNullOrEmpty(actual))
            {
                if ((Directory.Exists(actual) || File.Exists(actual)) && EsEnlace(actual))
                    throw new IOException("La carpeta " + actual + " es un enlace; no se instala a través de ella.");

                var padre = Path.GetDirectoryName(actual);
                // The root's parent is null, which ends the walk.
                if (padre is null || padre == actual)
                    break;
                actual = padre;
            }
        }

        private static bool TieneEnlaces(string carpeta)
        {
            // Any stops at the first link it finds.
            return Directory.EnumerateFileSystemEntries(carpeta, "*", SearchOption.AllDirectories).Any(EsEnlace);
        }
    }
}
