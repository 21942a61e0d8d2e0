/*
 * Drives the QGIS side of the installer through Instalacion on a Maquina. It covers installing
 * into every profile and enabling the plugin, and removing it while keeping other plugins. It also
 * covers surveying the machine for QGIS and ArcGIS Pro, and refusing to write through symbolic
 * links. Revisar supplies the QGIS major versions that InstalarQgis then takes. Results carry a
 * Resultado, a profile count and problems prefixed with the profile name.
 */
using System.IO;
using Xunit;

namespace ZallaNor.Instalador.Tests
{
    public class QgisTests
    {
        const string Perfiles = "AppData/QGIS/QGIS3/profiles/";

        /// <summary>
        /// The plugin's folder inside a given profile.
        /// </summary>
        static string Complemento(string perfil) => Path.Combine(perfil, "python", "plugins", "zallanor");

        [Fact]
        public void InstalaEnCadaPerfilYLoActiva()
        {
            using var m = new Maquina();
            var perfiles = new[] { m.Carpeta(Perfiles + "default"), m.Carpeta(Perfiles + "trabajo") };
            var entorno = m.Entorno(Ficha.Qgis);
            // The MarcaSinQgis marker exists before the install, and the install deletes it.
            var marca = m.Archivo(entorno.Rutas.MarcaSinQgis);
            var equipo = Instalacion.Revisar(entorno.Rutas, entorno.ArcGis);

            // Both profiles get the plugin, and each profile's QGIS/QGIS3.ini gains an enabled
            // [PythonPlugins] entry.
            var r = Instalacion.InstalarQgis(entorno.Rutas, Maquina.CargaQgis(), equipo.QgisMayores);
            Assert.Equal((Resultado.Instalado, 2), (r.Resultado, r.Perfiles));
            Assert.Empty(r.Problemas);
            foreach (var perfil in perfiles)
            {
                Assert.True(File.Exists(Path.Combine(Complemento(perfil), "metadata.txt")));
                Assert.Contains("[PythonPlugins]\nzallanor=true", File.ReadAllText(Path.Combine(perfil, "QGIS", "QGIS3.ini")));
            }
            Assert.False(File.Exists(marca));
            // Installing the same payload again reports AlDia.
            Assert.Equal(Resultado.AlDia, Instalacion.InstalarQgis(entorno.Rutas, Maquina.CargaQgis(), equipo.QgisMayores).Resultado);
        }

        [Fact]
        public void QuitaLoSuyoYMarcaQueNoVuelva()
        {
            using var m = new Maquina();
            var perfil = m.Carpeta(Perfiles + "default");
            var entorno = m.Entorno(Ficha.Qgis);
            Instalacion.InstalarQgis(entorno.Rutas, Maquina.CargaQgis(), new int[0]);
            var ajeno = m.Archivo(Perfiles + "ajeno/python/plugins/zallanor/metadata.txt", "name=Otro\nversion=1.0\n");

            // Only the plugin named ZallaNor is removed. ajeno's plugin, named Otro, is reported
            // as a problem and kept.
            var r = Instalacion.QuitarQgis(entorno.Rutas);
            Assert.Equal((Resultado.Quitado, 1), (r.Resultado, r.Perfiles));
            Assert.StartsWith("ajeno: ", Assert.Single(r.Problemas));
            Assert.False(Directory.Exists(Complemento(perfil)));
            Assert.True(File.Exists(ajeno));
            // Sin la carpeta de la marca ni complemento de ArcGIS Pro no se escribe nada.
            Assert.False(File.Exists(entorno.Rutas.MarcaSinQgis));

            // With the ArcGIS Pro add-in now installed, a removal that finds nothing gives
            // NoEstaba but writes the marker.
            Instalacion.InstalarArcGis(entorno.Rutas.CarpetaAddins, Carga.Leer(Ficha.ArcGis.Recurso), false);
            Assert.Equal(Resultado.NoEstaba, Instalacion.QuitarQgis(entorno.Rutas).Resultado);
            Assert.True(File.Exists(entorno.Rutas.MarcaSinQgis));
        }

        [Fact]
        public void RevisaElEquipo()
        {
            using var m = new Maquina();
            // Only QGIS 3.34.1 counts. The 2.18 install is left out, as is the 3.40 folder that
            // has no qgis-bin.exe.
            m.Archivo("Archivos de programa/QGIS 3.34.1/bin/qgis-bin.exe");
            m.Archivo("Archivos de programa/QGIS 2.18/bin/qgis-bin.exe");
            m.Carpeta("Archivos de programa/QGIS 3.40/bin");
            m.Carpeta(Perfiles + "default");
            m.Carpeta(Perfiles + "trabajo");
            m.Carpeta("AppData/QGIS/QGIS2/profiles/default");
            m.Archivo("Archivos de programa/ArcGIS/Pro/bin/ArcGISPro.exe");
            m.Archivo("Archivos de programa/ArcGIS/Pro/version.txt", "2.9");
            var entorno = m.Entorno(Ficha.Qgis);

            var equipo = Instalacion.Revisar(entorno.Rutas, entorno.ArcGis);
            Assert.Equal(new[] { "QGIS 3.34.1" }, equipo.Qgis);
            Assert.Equal(new[] { 3 }, equipo.QgisMayores);
            // Only the two QGIS3 profiles are counted, not the QGIS2 one.
            Assert.Equal(2, equipo.PerfilesQgis);
            Assert.Equal("ArcGIS Pro 2.9", equipo.ArcGis!.Nombre);
            // ArcGIS Pro 2.9 is found but reported as not compatible.
            Assert.False(equipo.ArcGis.Compatible);
        }

        [Fact]
        public void NoEscribeATravesDeEnlaces()
        {
            using var m = new Maquina();
            var fuera = m.Carpeta("fuera");
            m.Carpeta("Documentos/ArcGIS/AddIns");
            // Both the ArcGIS add-ins folder and the QGIS plugins folder are links to fuera.
            m.Enlace("Documentos/ArcGIS/AddIns/ArcGISPro", fuera);
            m.Carpeta(Perfiles + "default/python");
            m.Enlace(Perfiles + "default/python/plugins", fuera);
            var entorno = m.Entorno(Ficha.Qgis);

            // The ArcGIS install throws IOException instead of following the link.
            Assert.Throws<IOException>(() =>
                Instalacion.InstalarArcGis(entorno.Rutas.CarpetaAddins, Carga.Leer(Ficha.ArcGis.Recurso), false));
            // The QGIS install reports the default profile as a problem and installs nothing.
            var r = Instalacion.InstalarQgis(entorno.Rutas, Maquina.CargaQgis(), new int[0]);
            Assert.Equal(Resultado.NoEstaba, r.Resultado);
            Assert.StartsWith("default: ", Assert.Single(r.Problemas));
            Assert.Empty(Directory.GetFileSystemEntries(fuera));

            // Ni una versión pedida cuya carpeta es un enlace, ni una raíz de QGIS enlazada.
            m.Enlace("AppData/QGIS/QGIS4", fuera);
            Assert.Equal(Resultado.NoEstaba, Instalacion.InstalarQgis(entorno.Rutas, Maquina.CargaQgis(), new[] { 4 }).Resultado);
            using var otra = new Maquina();
            otra.Carpeta("AppData");
            otra.Enlace("AppData/QGIS", fuera);
            Assert.Equal(Resultado.NoEstaba, Instalacion.InstalarQgis(otra.Entorno(Ficha.Qgis).Rutas, Maquina.CargaQgis(), new[] { 3 }).Resultado);
            // fuera is still empty after all four attempts to write through links.
            Assert.Empty(Directory.GetFileSystemEntries(fuera));
        }
    }
}
