/*
 * Starts the installer. It reads the switches, loads the package descriptor from the embedded
 * resources, and builds either the real machine environment or a fake one inside a test folder. It
 * then runs the window or its windowless path. Entorno ties the rest together: Ventana receives
 * it, and it carries the paths, the detected ArcGIS Pro, the registry key and the checks for open
 * programs. Carga reads embedded payloads into memory and reports the installer's own version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ZallaNor.Instalador
{
    /// <summary>
    /// El punto de entrada: lee las opciones, prepara el equipo (de verdad o de prueba) y abre la ventana o trabaja sin ella.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// A missing descriptor ends with exit code 1 before any environment or window is created.
        /// Silent and screenshot runs return 0, and a normal run returns whatever app.Run yields.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var opciones = Opciones.Leer(args);
            var ficha = Ficha.DeLosRecursos(Assembly.GetExecutingAssembly().GetManifestResourceNames());
            if (ficha is null)
            {
                const string incompleto = "Este instalador está incompleto. Descárgalo de nuevo desde descargas.example/arcgis.";
                if (opciones.Silencioso)
                    File.WriteAllText(Path.Combine(opciones.Prueba!, "resultado.txt"), "error=" + incompleto + Environment.NewLine);
                else
                    System.Windows.MessageBox.Show(incompleto, "ZallaNor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return 1;
            }

            // With a test folder, every path and every open-program check comes from the fake
            // machine inside it.
            var entorno = opciones.Prueba != null ? Entorno.DePrueba(opciones.Prueba, opciones.Abierto, ficha) : Entorno.DelSistema(ficha);
            // OnExplicitShutdown keeps the application running until the window's Closed handler
            // calls Shutdown.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            var ventana = new Ventana(entorno, opciones.Desinstalar);

            if (opciones.Silencioso)
            {
                // The windowless run writes its result text into the test folder, and a screenshot
                // may follow.
                var resultado = ventana.HacerSinVentana();
                if (opciones.Prueba != null)
                    File.WriteAllText(Path.Combine(opciones.Prueba, "resultado.txt"), resultado);
                if (opciones.Foto != null)
                    ventana.Fotografiar(opciones.Foto);
                return 0;
            }

            // With /foto alone, the window is captured and the program exits before Show is ever
            // called.
            if (opciones.Foto != null)
            {
                ventana.Fotografiar(opciones.Foto);
                return 0;
            }

            // Shutdown on Closed ends app.Run, whose return value becomes the exit code.
            ventana.Closed += (sender, evento) => app.Shutdown();
            ventana.Show();
            return app.Run();
        }
    }

    /// <summary>
    /// Las opciones con las que se arranca el programa.
    /// </summary>
    public sealed class Opciones
    {
        public bool Desinstalar;
        public bool Silencioso;
        public bool Abierto;
        public string? Prueba;
        public string? Foto;

        /// <summary>
        /// Switches are matched without regard to case. Anything unrecognised is ignored, and a
        /// later repeat overrides an earlier one.
        /// </summary>
        public static Opciones Leer(string[] args)
        {
            var opciones = new Opciones();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "/desinstalar": opciones.Desinstalar = true; break;
                    case "/silencioso": opciones.Silencioso = true; break;
                    case "/abierto": opciones.Abierto = true; break;
                    // /prueba and /foto take the next argument as a path, made absolute against
                    // the current directory. At the end of args there is no next argument, so the
                    // switch is ignored.
                    case "/prueba" when i + 1 < args.Length: opciones.Prueba = Path.GetFullPath(args[++i]); break;
                    case "/foto" when i + 1 < args.Length: opciones.Foto = Path.GetFullPath(args[++i]); break;
                }
            }

            // El modo sin ventana solo vale para las pruebas: sin carpeta de prueba se muestra la ventana.
            if (opciones.Prueba is null)
                opciones.Silencioso = false;

            return opciones;
        }
    }

    /// <summary>
    /// De dónde partir y a dónde va todo, tanto en uso normal como en las pruebas del desarrollador.
    /// </summary>
    public sealed class Entorno
    {
        /// <summary>
        /// These properties are set only by DelSistema or DePrueba, and the null! initialisers rely
        /// on both factories assigning them.
        /// </summary>
        public Rutas Rutas { get; private set; } = null!;
        public Ficha Ficha { get; private set; } = null!;
        public bool EsPrueba { get; private set; }

        /// <summary>
        /// La carpeta del programa según la ficha.
        /// </summary>
        public string CarpetaPrograma => Rutas.CarpetaPrograma(Ficha);

        /// <summary>
        /// Clave de registro para apuntarse y darse de baja (en el modo de prueba, una bajo
        /// <c>Software/ZallaNor/PruebaInstalador</c>).
        /// </summary>
        public string ClaveRegistro { get; private set; } = "";

        public ArcGisPro? ArcGis { get; private set; }
        /// <summary>
        /// These are functions rather than values, so in the real environment each call looks at
        /// the processes running at that moment.
        /// </summary>
        public Func<bool> ArcGisAbierto { get; private set; } = () => false;
        public Func<bool> QgisAbierto { get; private set; } = () => false;

        /// <summary>El equipo de verdad: las rutas del sistema, el ArcGIS Pro registrado y si ArcGIS Pro o QGIS están abiertos.</summary>
        public static Entorno DelSistema(Ficha ficha)
        {
            // Candidates come from the 64-bit and then the 32-bit registry view, machine before
            // user, and BuscarArcGis takes the first one that qualifies in that order.
            var candidatos = new List<KeyValuePair<string, string?>>();
            foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                foreach (var colmena in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    // Keys that cannot be read are skipped. A missing key gives a null clave and
                    // adds nothing.
                    try
                    {
                        using var baseReg = RegistryKey.OpenBaseKey(colmena, vista);
                        using var clave = baseReg.OpenSubKey(@"SOFTWARE\ESRI\ArcGISPro");
                        var carpeta = clave?.GetValue("InstallDir") as string;
                        if (!string.IsNullOrWhiteSpace(carpeta))
                        {
                            // RealVersion is preferred over Version. If neither is a string, the
                            // version stays null and BuscarArcGis reads it from the executable
                            // instead.
                            var version = (clave!.GetValue("RealVersion") ?? clave.GetValue("Version")) as string;
                            candidatos.Add(new KeyValuePair<string, string?>(carpeta, version));
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
                    {
                    }
                }
            }

            // The default Program Files location is tried last with no version, so it only counts
            // when the executable's file version parses.
            candidatos.Add(new KeyValuePair<string, string?>(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ArcGIS", "Pro"), null));

            return new Entorno
            {
                Rutas = Rutas.DelSistema(),
                Ficha = ficha,
                ClaveRegistro = ficha.ClaveDesinstalar,
                ArcGis = Instalacion.BuscarArcGis(
                    candidatos,
                    exe => System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion),
                ArcGisAbierto = () => System.Diagnostics.Process.GetProcessesByName("ArcGISPro").Length > 0,
                QgisAbierto = () => new[] { "qgis-bin", "qgis-ltr-bin", "qgis-qt6-bin", "qgis" }
                    .Any(n => System.Diagnostics.Process.GetProcessesByName(n).Length > 0)
            };
        }

        /// <summary>
        /// Un equipo de mentira dentro de una carpeta, para las pruebas.
        /// </summary>
        public static Entorno DePrueba(string carpeta, bool abierto, Ficha ficha)
        {
            // The fake machine mirrors the real layout under the test folder, and a version.txt
            // inside the Pro folder supplies its version.
            var programas = Path.Combine(carpeta, "Archivos de programa");
            var arcgis = Path.Combine(programas, "ArcGIS", "Pro");
            var version = Path.Combine(arcgis, "version.txt");

            // Without version.txt no version is known and no callback is passed, so ArcGis stays
            // null. The /abierto switch makes both programs look open. The registry key includes
            // the test folder's name and the descriptor's folder, so separate test runs do not
            // share one.
            return new Entorno
            {
                Rutas = new Rutas(
                    documentos: Path.Combine(carpeta, "Documentos"),
                    appData: Path.Combine(carpeta, "AppData"),
                    localAppData: Path.Combine(carpeta, "Local"),
                    programFiles: new[] { programas },
                    osgeo4w: new[] { Path.Combine(carpeta, "OSGeo4W") }),
                Ficha = ficha,
                ArcGis = Instalacion.BuscarArcGis(
                    new[] { new KeyValuePair<string, string?>(arcgis, File.Exists(version) ? File.ReadAllText(version).Trim() : null) }),
                ArcGisAbierto = () => abierto,
                QgisAbierto = () => abierto,
                ClaveRegistro = "Software\\ZallaNor\\PruebaInstalador\\" + Path.GetFileName(carpeta.TrimEnd('\\')) + "\\" + ficha.Carpeta,
                EsPrueba = true
            };
        }
    }

    /// <summary>
    /// Lo que el instalador lleva dentro como recurso, y su propia versión.
    /// </summary>
    public static class Carga
    {
        /// <summary>
        /// A missing resource throws InvalidDataException naming it. Otherwise the whole payload is
        /// copied into a byte array.
        /// </summary>
        public static byte[] Leer(string nombre)
        {
            using var origen = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre)
                ?? throw new InvalidDataException("Al instalador le falta " + nombre + ". Descárgalo de nuevo desde descargas.example/arcgis.");
            using var destino = new MemoryStream();
            origen.CopyTo(destino);
            return destino.ToArray();
        }

        /// <summary>
        /// Takes the informational version without its build metadata, so "1.4.2+abc" becomes
        /// "1.4.2". Without that attribute it uses the first three parts of the assembly version.
        /// </summary>
        public static string Version => Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    }
}
