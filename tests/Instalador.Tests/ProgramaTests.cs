/*
 * Covers the installer's program-level pieces. These are registering and unregistering the
 * installed executable in the current user's registry, parsing command-line options, and choosing
 * the product from embedded resource names. They also include rejecting add-in packages and QGIS
 * archives that do not match. The tests are independent, and the ones that touch disk each use
 * their own Maquina.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ZallaNor.Instalador.Tests
{
    public class ProgramaTests
    {
        [Fact]
        public void AnotaYBorraElPrograma()
        {
            using var m = new Maquina();
            var entorno = m.Entorno(Ficha.ArcGis);
            var exe = m.Ruta("Local/Programs/ZallaNor-ArcGISPro/ZallaNor-ArcGISPro.exe");

            // Called twice to show that registering can be repeated. Afterwards the copied exe
            // matches the assembly under test byte for byte.
            Registro.Anotar(entorno);
            Registro.Anotar(entorno);
            Assert.Equal(File.ReadAllBytes(typeof(Registro).Assembly.Location), File.ReadAllBytes(exe));
            using (var clave = Registry.CurrentUser.OpenSubKey(entorno.ClaveRegistro)!)
            {
                Assert.Equal("ZallaNor para ArcGIS Pro", clave.GetValue("DisplayName"));
                Assert.Equal("1.0.0", clave.GetValue("DisplayVersion"));
                // The uninstall command quotes the exe path and adds /desinstalar.
                Assert.Equal("\"" + exe + "\" /desinstalar", clave.GetValue("UninstallString"));
            }
            Assert.True(Registro.Anotado(entorno));

            Registro.Borrar(entorno);
            Assert.False(Registro.Anotado(entorno));
            // Borrar removes the registry entry and the whole program folder.
            Assert.False(Directory.Exists(Path.GetDirectoryName(exe)));
        }

        [Fact]
        public void LeeLasOpciones()
        {
            // Switches match regardless of case. /prueba and /foto take the next argument as a
            // path, expanded with GetFullPath, and an unknown switch such as /otra does not stop
            // parsing.
            var o = Opciones.Leer(new[] { "/PRUEBA", "equipo", "/Silencioso", "/abierto", "/desinstalar", "/foto", "f.png", "/otra" });
            Assert.Equal((Path.GetFullPath("equipo"), Path.GetFullPath("f.png")), (o.Prueba, o.Foto));
            Assert.True(o.Silencioso && o.Abierto && o.Desinstalar);

            // Without /prueba, /silencioso is not honoured. A trailing /foto with no value leaves
            // Foto null.
            var sinPrueba = Opciones.Leer(new[] { "/silencioso", "/foto" });
            Assert.False(sinPrueba.Silencioso);
            Assert.Null(sinPrueba.Foto);
            Assert.Null(Opciones.Leer(new[] { "/prueba" }).Prueba);
        }

        [Fact]
        public void EligeElProgramaPorSuCarga()
        {
            // This assembly's own resources select ArcGis. Exactly one product payload is needed:
            // two payloads, or only the icon, give null.
            Assert.Same(Ficha.ArcGis, Ficha.DeLosRecursos(typeof(Ficha).Assembly.GetManifestResourceNames()));
            Assert.Same(Ficha.Qgis, Ficha.DeLosRecursos(new[] { "carga.icono", "carga.qgis" }));
            Assert.Null(Ficha.DeLosRecursos(new[] { "carga.arcgis", "carga.qgis" }));
            Assert.Null(Ficha.DeLosRecursos(new[] { "carga.icono" }));
            // Reading a payload this assembly does not carry throws InvalidDataException, and the
            // message names the resource.
            Assert.Contains("carga.qgis", Assert.Throws<InvalidDataException>(() => Carga.Leer("carga.qgis")).Message);
        }

        [Fact]
        public void RechazaUnPaqueteAjeno()
        {
            // For "1.1" the package passes only with id AddinId and defaultAssembly
            // ZallaNor.ArcGISPro.v1.1.dll. A foreign id, a dll named for another version, or bytes
            // that are not a zip give null.
            System.Version? Version(byte[] paquete) => Instalacion.VersionDelPaquete(new MemoryStream(paquete));
            Assert.Equal(new System.Version(1, 0, 0), Version(Carga.Leer(Ficha.ArcGis.Recurso)));
            Assert.Equal(new System.Version(1, 1), Version(Maquina.Paquete("1.1")));
            Assert.Null(Version(Maquina.Paquete("1.1", id: "{00000000-0000-0000-0000-000000000000}")));
            Assert.Null(Version(Maquina.Paquete("1.1", dll: "ZallaNor.ArcGISPro.v1.0.dll")));
            Assert.Null(Version(Encoding.UTF8.GetBytes("no es un zip")));

            using var m = new Maquina();
            // A mismatched package makes the install throw before the add-ins folder is created.
            Assert.Throws<InvalidDataException>(() => Instalacion.InstalarArcGis(m.Ruta("addins"), Maquina.Paquete("1.1", dll: "otro.dll"), false));
            Assert.False(Directory.Exists(m.Ruta("addins")));
        }

        [Fact]
        public void NoSacaNadaFueraDeSuCarpeta()
        {
            using var m = new Maquina();
            // The second entry climbs two levels out of the destination. Extraction must throw and
            // leave nothing outside it.
            var zip = Maquina.Zip(("zallanor/metadata.txt", "name=ZallaNor\nversion=1.0\n"), ("zallanor/../../fuera.txt", "x"));
            Assert.Throws<InvalidDataException>(() => Instalacion.ExtraerComplementoQgis(zip, m.Ruta("a/destino")));
            Assert.False(File.Exists(m.Ruta("a/fuera.txt")));
            // An archive without metadata.txt is rejected as well.
            Assert.Throws<InvalidDataException>(() =>
                Instalacion.ExtraerComplementoQgis(Maquina.Zip(("zallanor/__init__.py", "")), m.Ruta("b")));
        }
    }
}
