/*
 * Exercises installing, updating and removing the ArcGIS Pro add-in in a throwaway Maquina folder
 * tree, and locating an ArcGIS Pro install among candidate folders. Each test fakes an ArcGIS Pro
 * install with an executable and a version.txt, takes the add-ins folder from the Entorno, and
 * then calls Instalacion methods in sequence. After each call it checks the Resultado and the
 * files left on disk. The order of calls matters, because later assertions depend on the files
 * that earlier installs wrote.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZallaNor.Instalador.Tests
{
    public class ArcGisTests
    {
        /// <summary>
        /// The add-in folder name without braces. The tests put packages here as well as in the
        /// braced AddinId folder, so both spellings are covered.
        /// </summary>
        static readonly string SinLlaves = Instalacion.AddinId.Trim('{', '}');

        /// <summary>
        /// Writes the executable and version.txt under the fake program folder and returns the
        /// add-ins folder that Entorno derives for this machine. The trailing newline on
        /// version.txt still yields a compatible install, as the next test asserts.
        /// </summary>
        static string PonerArcGis(Maquina m, string version)
        {
            m.Archivo("Archivos de programa/ArcGIS/Pro/bin/ArcGISPro.exe");
            m.Archivo("Archivos de programa/ArcGIS/Pro/version.txt", version + "\n");
            return m.Entorno(Ficha.ArcGis).Rutas.CarpetaAddins;
        }

        [Fact]
        public void InstalaActualizaYConservaLaMasNueva()
        {
            using var m = new Maquina();
            PonerArcGis(m, "3.2");
            var entorno = m.Entorno(Ficha.ArcGis);
            Assert.True(entorno.ArcGis!.Compatible);
            var addins = entorno.Rutas.CarpetaAddins;
            var paquete = Carga.Leer(Ficha.ArcGis.Recurso);

            // La primera instalación sigue adelante aunque ArcGIS Pro esté abierto.
            Assert.Equal(Resultado.Instalado, Instalacion.InstalarArcGis(addins, paquete, true));
            var instalado = Path.Combine(addins, Instalacion.AddinId, "ZallaNor-ArcGISPro-1.0.0.esriAddInX");
            Assert.Equal(paquete, File.ReadAllBytes(instalado));
            // Installing the same bytes again reports AlDia. The third argument says whether
            // ArcGIS Pro is open.
            Assert.Equal(Resultado.AlDia, Instalacion.InstalarArcGis(addins, paquete, false));

            var viejo = Path.Combine(addins, SinLlaves, "viejo.esriAddInX");
            Directory.CreateDirectory(Path.GetDirectoryName(viejo)!);
            File.WriteAllBytes(viejo, Maquina.Paquete("0.9.0"));
            var ajeno = m.Archivo(Path.Combine(addins, SinLlaves, "ajeno.esriAddInX"), "de otro");
            // An older 0.9.0 package in the braceless folder means an update is pending, so an
            // open program gives CierraElPrograma and nothing is deleted yet.
            Assert.Equal(Resultado.CierraElPrograma, Instalacion.InstalarArcGis(addins, paquete, true));
            Assert.True(File.Exists(viejo));
            // Once the program is closed, the update removes the 0.9.0 package but keeps ajeno,
            // whose contents are not an add-in package.
            Assert.Equal(Resultado.Actualizado, Instalacion.InstalarArcGis(addins, paquete, false));
            Assert.False(File.Exists(viejo));
            Assert.True(File.Exists(ajeno));

            var nuevo = Path.Combine(addins, Instalacion.AddinId, "nuevo.esriAddInX");
            File.WriteAllBytes(nuevo, Maquina.Paquete("2.0"));
            // A 2.0 package next to the installed 1.0.0 one gives HayUnaMasNueva, and both files
            // are left in place.
            Assert.Equal(Resultado.HayUnaMasNueva, Instalacion.InstalarArcGis(addins, paquete, false));
            Assert.True(File.Exists(nuevo) && File.Exists(instalado));
        }

        [Fact]
        public void QuitaSoloLoSuyo()
        {
            using var m = new Maquina();
            var addins = PonerArcGis(m, "3.2");
            // Before anything is installed, removal reports NoEstaba.
            Assert.Equal(Resultado.NoEstaba, Instalacion.QuitarArcGis(addins, false));
            Instalacion.InstalarArcGis(addins, Carga.Leer(Ficha.ArcGis.Recurso), false);
            var ajeno = m.Archivo(Path.Combine(addins, SinLlaves, "ajeno.esriAddInX"), "de otro");

            // Removal also waits while the program is open. It then deletes only the braced
            // AddinId folder, so ajeno stays, and a second removal is NoEstaba again.
            Assert.Equal(Resultado.CierraElPrograma, Instalacion.QuitarArcGis(addins, true));
            Assert.Equal(Resultado.Quitado, Instalacion.QuitarArcGis(addins, false));
            Assert.False(Directory.Exists(Path.Combine(addins, Instalacion.AddinId)));
            Assert.True(File.Exists(ajeno));
            Assert.Equal(Resultado.NoEstaba, Instalacion.QuitarArcGis(addins, false));
        }

        [Fact]
        public void BuscaElArcGisQueTieneVersion()
        {
            using var m = new Maquina();
            m.Archivo("Archivos de programa/ArcGIS/Pro/bin/ArcGISPro.exe");
            // The executable alone, without version.txt, gives no ArcGis.
            Assert.Null(m.Entorno(Ficha.ArcGis).ArcGis);

            var a = m.Carpeta("a");
            m.Archivo("a/bin/ArcGISPro.exe");
            m.Archivo("b/bin/ArcGISPro.exe");
            // Candidates pair a folder with a version. The missing folder is skipped, b carries
            // 3.0, and a carries null. The expected winner is a, with 3.3.1, the version the
            // callback returns for its executable.
            var pro = Instalacion.BuscarArcGis(new[]
            {
                new KeyValuePair<string, string?>(m.Ruta("falta"), "3.1"),
                new KeyValuePair<string, string?>(a, null),
                new KeyValuePair<string, string?>(m.Ruta("b"), "3.0"),
            }, exe => "3.3.1");
            Assert.Equal(new ArcGisPro(a, new System.Version(3, 3, 1)), pro);
            // A single candidate whose version string has one component, with no callback, gives
            // null.
            Assert.Null(Instalacion.BuscarArcGis(new[] { new KeyValuePair<string, string?>(a, "3") }));
        }
    }
}
