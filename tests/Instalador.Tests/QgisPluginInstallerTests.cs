/*
 * Tests QgisPluginInstaller directly: enabling the plugin in QGIS ini text, a full Run across QGIS
 * profiles, reading metadata.txt, listing plugin files, and retrying IO failures. Run takes a
 * source plugin folder, a QGIS root and the major versions to cover. It returns counts plus a list
 * of problems, each prefixed with the profile name.
 */
using System;
using System.IO;
using ZallaNor.ArcGISPro.Services;
using Xunit;

namespace ZallaNor.Instalador.Tests
{
    public class QgisPluginInstallerTests
    {
        [Fact]
        public void ActivaEnElIniSinTocarLoDemas()
        {
            // Empty text gets a new section ending in \n. Text using \r\n keeps that style, and
            // the section is appended after a blank line. In an existing [PythonPlugins] the key
            // goes first, and a zallanor key in another section is left alone.
            Assert.Equal("[PythonPlugins]\nzallanor=true\n", QgisPluginInstaller.EnableInIni(""));
            Assert.Equal("[General]\r\nx=1\r\n\r\n[PythonPlugins]\r\nzallanor=true\r\n",
                QgisPluginInstaller.EnableInIni("[General]\r\nx=1\r\n"));
            Assert.Equal("[PythonPlugins]\nzallanor=true\notro=true\n[Otra]\nzallanor=false\n",
                QgisPluginInstaller.EnableInIni("[PythonPlugins]\notro=true\n[Otra]\nzallanor=false\n"));
            // A user's explicit false, even with spaces around the equals sign, gives null instead
            // of being overwritten.
            Assert.Null(QgisPluginInstaller.EnableInIni("[PythonPlugins]\n zallanor = false\n"));
        }

        [Fact]
        public void RunRespetaLoAjenoYLoMasNuevo()
        {
            using var m = new Maquina();
            var fuente = m.Carpeta("fuente/zallanor");
            m.Archivo("fuente/zallanor/metadata.txt", "name=ZallaNor\nversion=1.0\n");
            m.Archivo("fuente/zallanor/__init__.py", "");
            const string perfiles = "QGIS/QGIS3/profiles/";
            var nuevo = m.Archivo(perfiles + "nuevo/python/plugins/zallanor/metadata.txt", "name=ZallaNor\nversion=2.0\n");
            var viejo = m.Archivo(perfiles + "viejo/python/plugins/zallanor/metadata.txt", "name=ZallaNor\nversion=0.5\n");
            m.Archivo(perfiles + "ajeno/python/plugins/zallanor/metadata.txt", "name=Otro\n");

            // Traced for majors 3 and 4. QGIS4 has no profiles, so a default one is written
            // (Installed 1). viejo at 0.5 is updated (Updated 1), nuevo at 2.0 is left out of
            // every count, ajeno becomes the only problem, and the two written profiles are
            // enabled.
            var r = QgisPluginInstaller.Run(fuente, m.Ruta("QGIS"), new[] { 3, 4 });
            Assert.Equal((1, 1, 0, 2), (r.Installed, r.Updated, r.Current, r.Enabled));
            Assert.StartsWith("ajeno: ", Assert.Single(r.Problems));
            Assert.True(File.Exists(m.Ruta("QGIS/QGIS4/profiles/default/python/plugins/zallanor/__init__.py")));
            // The version read back has three components, 1.0 becoming 1.0.0.
            Assert.Equal(new Version(1, 0, 0), QgisPluginInstaller.ReadVersion(viejo, out _));
            Assert.Equal(new Version(2, 0, 0), QgisPluginInstaller.ReadVersion(nuevo, out _));
            // Nothing is written into the profile that has the newer version, not even its ini
            // folder.
            Assert.False(Directory.Exists(m.Ruta(perfiles + "nuevo/QGIS")));

            m.Archivo("fuente/zallanor/metadata.txt", "name=Otro\nversion=1.0\n");
            // Once the source metadata names another plugin, Run throws even with no majors to
            // cover.
            Assert.Throws<InvalidOperationException>(() => QgisPluginInstaller.Run(fuente, m.Ruta("QGIS"), new int[0]));
        }

        [Fact]
        public void LeeMetadataYListaLosArchivos()
        {
            using var m = new Maquina();
            // Leading spaces before a key are tolerated, and the last version line wins.
            var metadata = m.Archivo("p/metadata.txt", "  name=ZallaNor\nversion=0.1\nversion=1.2\n");
            Assert.Equal(new Version(1, 2, 0), QgisPluginInstaller.ReadVersion(metadata, out var nombre));
            Assert.Equal("ZallaNor", nombre);
            // A missing file gives null and also sets the name to null.
            Assert.Null(QgisPluginInstaller.ReadVersion(m.Ruta("falta.txt"), out nombre));
            Assert.Null(nombre);

            m.Archivo("p/sub/a.py");
            m.Archivo("p/sub/a.PYC");
            m.Archivo("p/__pycache__/b.py");
            // .pyc files, in any letter case, and everything under __pycache__ are left out. Paths
            // are relative to the plugin folder.
            Assert.Equal(new[] { "metadata.txt", Path.Combine("sub", "a.py") }, QgisPluginInstaller.PluginFiles(m.Ruta("p")));
        }

        [Fact]
        public void ReintentaSoloLoPasajero()
        {
            var veces = 0;
            // IOException counts as transient, so the first two calls are retried and the third
            // succeeds within the limit of 6.
            QgisPluginInstaller.Retry(() => { if (++veces < 3) throw new IOException("ocupado"); }, 6, 1);
            Assert.Equal(3, veces);

            veces = 0;
            // UnauthorizedAccessException is retried until all 3 attempts are used, then rethrown.
            Assert.Throws<UnauthorizedAccessException>(() =>
                QgisPluginInstaller.Retry(() => { veces++; throw new UnauthorizedAccessException(); }, 3, 1));
            Assert.Equal(3, veces);

            veces = 0;
            // FileNotFoundException and DirectoryNotFoundException are not transient even though
            // both derive from IOException, so they are thrown after one call.
            Assert.Throws<FileNotFoundException>(() =>
                QgisPluginInstaller.Retry(() => { veces++; throw new FileNotFoundException(); }, 6, 1));
            Assert.Equal(1, veces);
            Assert.False(QgisPluginInstaller.IsTransient(new DirectoryNotFoundException()));
            Assert.False(QgisPluginInstaller.IsTransient(new InvalidOperationException()));
        }
    }
}
