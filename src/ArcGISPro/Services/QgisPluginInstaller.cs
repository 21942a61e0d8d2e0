/*
 * Installs a plugin folder into each QGIS profile of the current user and turns it on in that
 * profile's settings. Run reads the source's metadata, lists its files and hashes them once. It
 * then walks each QGIS root from Roots and each profile under it, calling InstallInto and, unless
 * the installed copy was newer, Enable. InstallInto copies into a temporary sibling folder, checks
 * the copy against the source hash and only then swaps it in, moving the previous copy aside so it
 * can be restored. Settings files and folder moves go through WriteAtomic and Retry, and paths
 * found to be reparse points, or whose attributes cannot be read, are left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZallaNor.ArcGISPro.Services
{
    /// <summary>
    /// Installs what is in this folder into the QGIS copies that exist on this
    /// machine, and turns the plugin on so the user never opens QGIS's
    /// plugin manager. It runs from the installer, so the files land with the
    /// person's own rights and the UAC prompt never appears.
    ///
    /// One copy per person: the copy has to be in the profile of the person
    /// who opens QGIS, and QGIS reads its settings from there too.
    /// </summary>
    public static class QgisPluginInstaller
    {
        /// <summary>Folder name under plugins/: the plugin's own package name.</summary>
        public const string PluginFolder = "zallanor";

        /// <summary>Flag file: a person who uninstalled does not get it back.</summary>
        public static string OptOutPath(string localAppData) =>
            Path.Combine(localAppData, "ZallaNorArcGISPro", "no-instalar-en-qgis.txt");

        /// <summary>
        /// Returns a count per outcome plus one message per root or profile left out. An I/O,
        /// access or invalid-operation failure in one profile is recorded and the loop moves on to
        /// the next, while any other exception ends the whole run. installedMajors names the QGIS
        /// versions that get a profile created when none exists yet.
        /// </summary>
        public static Result Run(
            string source,
            string qgisRoot,
            IEnumerable<int> installedMajors
        )
        {
            var messages = new List<string>();
            int installed = 0;
            int updated = 0;
            int current = 0;
            int enabled = 0;

            // The source must carry a parsable version and the name ZallaNor; otherwise no profile
            // is touched.
            Version version = ReadVersion(Path.Combine(source, "metadata.txt"), out string? name);
            if (version is null || name != "ZallaNor")
            {
                throw new InvalidOperationException(
                    "El complemento de QGIS del paquete no tiene un metadata.txt válido."
                );
            }
            // The file list and hash are computed once and reused for every profile, both to copy
            // and to compare against copies already installed.
            IReadOnlyList<string> files = PluginFiles(source);
            string hash = ContentHash(source, files);

            foreach (Root root in Roots(qgisRoot, installedMajors))
            {
                string profiles = Path.Combine(root.Path, "profiles");
                if (!Directory.Exists(profiles))
                {
                    if (!root.CreateProfile)
                    {
                        // Instalado pero sin ningún perfil: QGIS lo crea al abrirlo.
                        // El complemento y la activación quedan esperando ese
                        // primer perfil, porque no se adivina dónde va.
                        continue;
                    }
                    // A requested version with no profiles yet gets a profile folder named
                    // default, so the plugin and its setting are in place before QGIS first opens
                    // it.
                    Directory.CreateDirectory(Path.Combine(profiles, "default"));
                }
                // IsLink also answers true when the attributes cannot be read, so an unreadable
                // profiles folder ends up here too.
                if (IsLink(profiles))
                {
                    messages.Add(profiles + ": es un enlace; no se toca.");
                    continue;
                }
                foreach (string profile in Directory.GetDirectories(profiles))
                {
                    try
                    {
                        if (IsLink(profile)) continue;
                        // Skipped means the profile holds a newer version; such a profile is
                        // neither counted nor passed to Enable.
                        Outcome outcome = InstallInto(source, files, version, hash, profile);
                        if (outcome == Outcome.Installed) installed++;
                        else if (outcome == Outcome.Updated) updated++;
                        else if (outcome == Outcome.Current) current++;
                        else continue;

                        // Enable is also called for copies that were already current. It only
                        // counts when an ini file was actually written, and a key that already
                        // exists, even one set to false, is left unchanged.
                        if (Enable(profile, root.Major)) enabled++;
                    }
                    catch (Exception ex)
                        when (
                            ex is IOException
                            || ex is UnauthorizedAccessException
                            || ex is InvalidOperationException
                        )
                    {
                        // The message names the profile by its folder name only.
                        messages.Add(Path.GetFileName(profile) + ": " + ex.Message);
                    }
                }
            }

            return new Result(installed, updated, current, enabled, messages);
        }

        /// <summary>
        /// Every QGIS the installer knows about: the ones found on this
        /// machine, plus the ones it was asked to serve. The asked ones get a
        /// configuration even when no profile exists yet, so the first open
        /// finds everything ready.
        /// </summary>
        private static IEnumerable<Root> Roots(string qgisRoot, IEnumerable<int> installedMajors)
        {
            // Requested versions below 3 are dropped, and duplicates collapse in the set.
            HashSet<int> majors = installedMajors.Where(major => major >= 3).ToHashSet();
            HashSet<int> seen = new HashSet<int>();

            // Folders found on disk come first, in the order the file system returns them;
            // requested versions not seen on disk follow in ascending order.
            if (Directory.Exists(qgisRoot))
            {
                // A linked root yields nothing, requested versions included.
                if (IsLink(qgisRoot)) yield break;
                foreach (string folder in Directory.GetDirectories(qgisRoot, "QGIS*"))
                {
                    string name = Path.GetFileName(folder);
                    // The parse runs on everything after the QGIS prefix, and the length cap
                    // allows at most three characters there. QGIS3 gives 3 and QGIS10 gives 10,
                    // while QGIS3-old fails to parse and a bare QGIS is skipped because its empty
                    // remainder does not parse.
                    if (
                        int.TryParse(name.Substring(4), out int major)
                        && major >= 3
                        && name.Length <= 7
                    )
                    {
                        // A linked version folder counts as seen, so it is not yielded again below.
                        seen.Add(major);
                        if (IsLink(folder)) continue;
                        // CreateProfile is true only for folders whose version was also requested.
                        yield return new Root(folder, major, majors.Contains(major));
                    }
                }
            }
            foreach (int major in majors.Where(major => !seen.Contains(major)).OrderBy(major => major))
            {
                // The path is built under qgisRoot even though the folder does not exist yet; Run
                // then creates profiles/default inside it.
                yield return new Root(Path.Combine(qgisRoot, "QGIS" + major), major, true);
            }
        }

        /// <summary>
        /// Path is the version folder that holds profiles; CreateProfile decides whether a missing
        /// profiles folder is created.
        /// </summary>
        private sealed record Root(string Path, int Major, bool CreateProfile);

        /// <summary>
        /// Installed and Updated mean files were written, Current means the copy matched both
        /// version and hash, and Skipped means a newer version was present and nothing was done.
        /// </summary>
        private enum Outcome
        {
            Installed,
            Updated,
            Current,
            Skipped,
        }

        private static Outcome InstallInto(
            string source,
            IReadOnlyList<string> files,
            Version version,
            string hash,
            string profile
        )
        {
            string python = Path.Combine(profile, "python");
            string plugins = Path.Combine(python, "plugins");
            // Both folders are checked before anything is created, so a linked folder stops this
            // profile instead of being written through.
            foreach (string link in new[] { python, plugins })
            {
                if (Directory.Exists(link) && IsLink(link))
                    throw new InvalidOperationException(
                        "la carpeta de complementos es un enlace; no se toca."
                    );
            }
            string target = Path.Combine(plugins, PluginFolder);
            bool existed = Directory.Exists(target);
            if (existed)
            {
                if (IsLink(target))
                    throw new InvalidOperationException(
                        "la carpeta zallanor es un enlace; no se toca."
                    );
                // A folder without metadata.txt, or one naming another plugin, reads as a foreign
                // folder and is refused.
                Version? installed = ReadVersion(Path.Combine(target, "metadata.txt"), out string? name);
                if (name != "ZallaNor")
                    throw new InvalidOperationException(
                        "ya hay una carpeta zallanor que no es de ZallaNor; no se toca."
                    );
                // Downgrades are refused: with source 1.4.0 and installed 1.5.0 the profile is
                // skipped. An installed folder with no readable version falls through and is
                // replaced.
                if (installed is not null && installed > version)
                    return Outcome.Skipped;
                // The same version with different content, such as an edited file, falls through
                // and is replaced, counting as Updated.
                if (
                    installed == version
                    && ContentHash(target, PluginFiles(target)) == hash
                )
                {
                    return Outcome.Current;
                }
            }

            Directory.CreateDirectory(plugins);
            // Both temporary names sit beside the target in the same plugins folder, so the later
            // moves are renames within one folder; the random suffix keeps them from colliding
            // with other names there.
            string fresh = Path.Combine(plugins, ".zallanor-nuevo-" + Guid.NewGuid().ToString("N"));
            string old = Path.Combine(plugins, ".zallanor-viejo-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (string relative in files)
                {
                    string destination = Path.Combine(fresh, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(Path.Combine(source, relative), destination);
                }
                // The copy is hashed from its own listing, so a file that is missing, extra or
                // altered in transit changes the hash, and the live folder is never touched.
                if (ContentHash(fresh, PluginFiles(fresh)) != hash)
                    throw new IOException("la copia no coincide con el original.");

                // The old copy is moved aside rather than deleted so that it can be put back if
                // the new one cannot be moved in.
                if (existed)
                    Retry(() => Directory.Move(target, old));
                try
                {
                    Retry(() => Directory.Move(fresh, target));
                }
                catch when (existed)
                {
                    // The old folder is restored only when one existed, and the original exception
                    // is then rethrown; if the restore itself fails, its exception propagates
                    // instead and the old folder is kept aside.
                    Retry(() => Directory.Move(old, target));
                    throw;
                }
            }
            finally
            {
                // The new copy's temporary folder is removed whatever happened. TryDelete swallows
                // any failure here.
                TryDelete(fresh);
            }
            // After a successful swap old holds the previous version, which is no longer needed.
            TryDelete(old);
            return existed ? Outcome.Updated : Outcome.Installed;
        }

        /// <summary>
        /// Turns the plugin on in that person's QGIS settings: the same result
        /// as opening the plugin manager and ticking the box. Returns false
        /// when no settings file had to be changed.
        /// </summary>
        public static bool Enable(string profile, int major)
        {
            // The settings folder is the profile's QGIS folder. Each QGIS*.ini there that is not a
            // link is edited, and when there are none a file named after the major is created,
            // such as QGIS3.ini for major 3.
            string settings = Path.Combine(profile, "QGIS");
            if (Directory.Exists(settings) && IsLink(settings))
                return false;
            string[] inis = Directory.Exists(settings)
                ? Directory
                    .GetFiles(settings, "QGIS*.ini")
                    .Where(path => !IsLink(path))
                    .ToArray()
                : Array.Empty<string>();
            if (inis.Length == 0)
            {
                Directory.CreateDirectory(settings);
                inis = new[] { Path.Combine(settings, "QGIS" + major + ".ini") };
            }

            bool any = false;
            foreach (string ini in inis)
            {
                // Files are read as UTF-8 and written back without a byte order mark; a missing
                // file reads as empty text, which EnableInIni turns into a new section.
                string text = File.Exists(ini)
                    ? File.ReadAllText(ini, new UTF8Encoding(false))
                    : "";
                string? next = EnableInIni(text);
                if (next is null) continue;
                WriteAtomic(ini, next);
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Adds the plugin under [PythonPlugins]. Creates the section at the
        /// end when there is none. Null when the plugin's key is already
        /// there, so a running QGIS is never made to rewrite its settings for
        /// nothing.
        /// </summary>
        public static string? EnableInIni(string text)
        {
            // The line ending follows the file: a single CRLF anywhere makes the whole output
            // CRLF, otherwise it is LF.
            string newline = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            List<string> lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            // A trailing newline leaves one empty last element after the split; dropping it keeps
            // the join below from adding a blank line on every run.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);

            // Only the first [PythonPlugins] header counts, and the key search stops at the next
            // line that starts with a bracket.
            int section = lines.FindIndex(line => line.Trim() == "[PythonPlugins]");
            if (section >= 0)
            {
                // A key already present is left as it is, whatever its value.
                for (int i = section + 1; i < lines.Count; i++)
                {
                    if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal)) break;
                    int equal = lines[i].IndexOf('=');
                    if (equal <= 0) continue;
                    if (lines[i].Substring(0, equal).Trim() == PluginFolder) return null;
                }
                // The key goes right after the header, so the keys already in the section keep
                // their order.
                lines.Insert(section + 1, PluginFolder + "=true");
            }
            else
            {
                // For example, "[General]\r\nx=1\r\n" becomes the lines [General] and x=1, then a
                // blank separator, [PythonPlugins] and zallanor=true, joined and ended with CRLF.
                // Empty text gets no blank line and starts directly with the header.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[PythonPlugins]");
                lines.Add(PluginFolder + "=true");
            }
            return string.Join(newline, lines) + newline;
        }

        /// <summary>
        /// The QGIS versions that have an executable behind them. A folder
        /// name alone proves nothing: an uninstalled QGIS can leave its
        /// folder behind.
        /// </summary>
        public static IReadOnlyList<int> InstalledMajors(
            IEnumerable<string> programFilesFolders
        )
        {
            var majors = new SortedSet<int>();
            foreach (string program in programFilesFolders.Where(Directory.Exists))
            {
                foreach (string folder in Directory.GetDirectories(program, "QGIS *"))
                {
                    string name = Path.GetFileName(folder);
                    // A name such as QGIS 3.34.1 is read as the digits between position 5 and the
                    // first dot after it, giving 3; a name with no dot there is skipped.
                    int dot = name.IndexOf('.', 5);
                    if (
                        dot >= 0
                        && int.TryParse(name.Substring(5, dot - 5), out int major)
                        && major >= 3
                    )
                    {
                        string bin = Path.Combine(folder, "bin");
                        // A version counts only when its bin folder holds a file matching
                        // qgis*-bin.exe. The SortedSet removes versions found in both program
                        // folders and returns them in ascending order.
                        if (
                            Directory.Exists(bin)
                            && Directory.GetFiles(bin, "qgis*-bin.exe").Length > 0
                        )
                        {
                            majors.Add(major);
                        }
                    }
                }
            }
            return majors.ToList();
        }

        public static Version? ReadVersion(string metadata, out string? name)
        {
            name = null;
            // A missing file or one larger than 64 KiB gives null and leaves name null.
            if (!File.Exists(metadata) || new FileInfo(metadata).Length > 64 * 1024) return null;
            Version? version = null;
            foreach (string raw in File.ReadAllLines(metadata, Encoding.UTF8))
            {
                string line = raw.Trim();
                // Lines are trimmed first, so indented keys still count, and when a key appears
                // more than once the last occurrence wins.
                if (line.StartsWith("name=", StringComparison.Ordinal))
                {
                    name = line.Substring(5).Trim();
                }
                else if (
                    line.StartsWith("version=", StringComparison.Ordinal)
                    && Version.TryParse(line.Substring(8).Trim(), out Version? parsed)
                )
                {
                    version = new Version(
                        parsed.Major,
                        parsed.Minor,
                        Math.Max(0, parsed.Build)
                    );
                }
            }
            return version;
        }

        public static IReadOnlyList<string> PluginFiles(string folder)
        {
            var relatives = new List<string>();
            var pending = new Stack<string>();
            pending.Push(folder);
            // Depth-first walk with an explicit stack. Directory links are neither entered nor
            // listed, and __pycache__ folders and .pyc files are left out, so compiled caches
            // never change the hash.
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                foreach (string child in Directory.GetDirectories(current))
                {
                    if (IsLink(child) || Path.GetFileName(child) == "__pycache__") continue;
                    pending.Push(child);
                }
                foreach (string child in Directory.GetFiles(current))
                {
                    if (
                        IsLink(child)
                        || child.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase)
                    )
                        continue;
                    relatives.Add(Relative(folder, child));
                }
            }
            // The ordinal sort makes the order independent of file system enumeration, and the
            // hash depends on that order.
            relatives.Sort(StringComparer.Ordinal);
            return relatives;
        }

        private static string ContentHash(string folder, IReadOnlyList<string> files)
        {
            using SHA256 algorithm = SHA256.Create();
            foreach (string relative in files)
            {
                // Each file contributes its relative path with forward slashes, then its byte
                // length in decimal, each ended by a newline, then its bytes; the length prefix
                // keeps bytes from shifting between adjacent files without changing the hash.
                byte[] name = Encoding.UTF8.GetBytes(relative.Replace('\\', '/') + "\n");
                algorithm.TransformBlock(name, 0, name.Length, null, 0);
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, relative));
                byte[] length = Encoding.UTF8.GetBytes(bytes.Length + "\n");
                algorithm.TransformBlock(length, 0, length.Length, null, 0);
                algorithm.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }
            algorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // The result is the 32-byte digest as 64 uppercase hex characters.
            return BitConverter.ToString(algorithm.Hash!).Replace("-", "");
        }

        private static string Relative(string folder, string file)
        {
            // The base is normalised to end in exactly one separator, so a sibling such as
            // zallanor2 does not pass as being inside zallanor.
            string basePath =
                Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            // The comparison ignores case, as Windows paths do, and a file that resolves outside
            // the folder stops the whole listing.
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("un archivo quedó fuera de la carpeta del complemento.");
            return full.Substring(basePath.Length);
        }

        private static void WriteAtomic(string path, string text)
        {
            // The temporary file sits beside the target, so Replace or Move stay within one
            // folder.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                Retry(
                    () =>
                    {
                        // File.Replace swaps the content in one step and keeps no backup; when the
                        // file does not exist yet a plain move is used instead, since Replace
                        // needs an existing destination.
                        if (File.Exists(path)) File.Replace(temporary, path, null);
                        else File.Move(temporary, path);
                    }
                );
            }
            finally
            {
                // A temporary file left after a failure is deleted here, and a failure of that
                // delete propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        public static void Retry(Action action, int attempts = 6, int waitMilliseconds = 50)
        {
            // With the defaults an action is tried up to six times, waiting 50, 100, 150, 200 and
            // 250 ms between tries, 750 ms in all. The sixth failure, or any failure that is not
            // transient, propagates unchanged.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < attempts && IsTransient(ex))
                {
                    Thread.Sleep(waitMilliseconds * attempt);
                }
            }
        }

        public static bool IsTransient(Exception ex) =>
            ex is UnauthorizedAccessException
            || (
                ex is IOException
                && !(ex is FileNotFoundException)
                && !(ex is DirectoryNotFoundException)
            );

        private static void TryDelete(string folder)
        {
            try
            {
                // Recursive delete whose errors are ignored, so cleanup never replaces the outcome
                // of the install.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private static bool IsLink(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // When the attributes cannot be read the path is treated as a link, so callers
                // skip it instead of writing to it.
                return true;
            }
        }

        /// <summary>
        /// Problems holds the messages collected by Run, one per skipped root or failed profile.
        /// </summary>
        public sealed record Result(
            int Installed,
            int Updated,
            int Current,
            int Enabled,
            IReadOnlyList<string> Problems
        );
    }
}
