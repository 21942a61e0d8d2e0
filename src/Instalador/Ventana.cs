/*
 * A WPF window built entirely in code shows what this computer holds for one product, either
 * ArcGIS Pro or QGIS depending on the product sheet, and whether an install or a removal can go
 * ahead. The constructor takes one survey of the machine and fills a status card, a note and the
 * main button. A click on that button runs the install or removal on a pool thread, which returns
 * a report object. Mostrar then turns the report into card text, a note and new button states.
 * HacerSinVentana and Fotografiar let tests run the same action and capture the window without any
 * user input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace ZallaNor.Instalador {
    /// <summary>Ventana de instalación, desinstalación o reinstalación.</summary>
    public sealed class Ventana : Window {
        /// <summary>
        /// Supplies the paths, the product sheet, the running-program checks and the registry entry
        /// handling used throughout the window.
        /// </summary>
        private readonly Entorno _entorno;
        private readonly Ficha _ficha;
        private readonly bool _desinstalar;
        /// <summary>
        /// Taken once in the constructor. The install decision and the install branch of
        /// MostrarEquipo read it, while the uninstall branch checks the disk again instead.
        /// </summary>
        private readonly Equipo _equipo;
        /// <summary>
        /// Status card. Mostrar reuses its current title as the program name, so the title
        /// MostrarEquipo sets must still be there when Mostrar runs.
        /// </summary>
        private readonly Tarjeta _tarjeta;
        private readonly Button _principal = new Button();
        private readonly Button _cerrar = new Button();
        /// <summary>
        /// Holds either plain Text or a sequence of runs and links. Both MostrarEquipo and Mostrar
        /// clear its Inlines before they add runs.
        /// </summary>
        private readonly TextBlock _nota =
            new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = GrisClaro, FontSize = 12 };
        /// <summary>
        /// Set by Mostrar once an action ends without asking for the program to be closed. From
        /// then on, a click on the main button closes the window instead of running the action
        /// again.
        /// </summary>
        private bool _terminado;

        /// <summary>
        /// The survey happens before any control is built, because both the card and the enabled
        /// state of the main button depend on it. MostrarEquipo runs last, after the card, note and
        /// buttons are placed, and it overwrites the card title that the Tarjeta constructor set to
        /// _ficha.Programa.
        /// </summary>
        public Ventana(Entorno entorno, bool desinstalar) {
            _entorno = entorno;
            _ficha = entorno.Ficha;
            _desinstalar = desinstalar;
            _equipo = Instalacion.Revisar(entorno.Rutas, entorno.ArcGis);
            _tarjeta = new Tarjeta(_ficha.Programa);

            Title = (desinstalar ? "Desinstalar " : "Instalar ") + _ficha.Nombre;
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Fondo;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 14;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // Icono returns null when the executable carries no icon resource. The window then
            // keeps its default icon and the header leaves out its image box.
            ImageSource icono = Icono();
            if (icono != null) Icon = icono;

            var raiz = new StackPanel();
            raiz.Children.Add(Cabecera(icono));
            raiz.Children.Add(new Border { Height = 3, Background = Oro });

            var cuerpo = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
            cuerpo.Children.Add(new TextBlock {
                Text = desinstalar ? "SE QUITARÁ DE" : "EN ESTA COMPUTADORA",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Gris,
                Margin = new Thickness(2, 0, 0, 2)
            });
            cuerpo.Children.Add(_tarjeta.Caja);

            _nota.Margin = new Thickness(2, 16, 0, 0);
            cuerpo.Children.Add(_nota);

            var botones = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            // Cancel closes the window without doing anything. It is disabled while Hacer runs and
            // collapsed once an action has finished.
            Estilo(_cerrar, false);
            _cerrar.Content = "Cancelar";
            _cerrar.Click += delegate { Close(); };
            Estilo(_principal, true);
            _principal.Margin = new Thickness(10, 0, 0, 0);
            // Every click lands here, both the one that starts the action and, after _terminado is
            // set, the one that closes the window.
            _principal.Click += async delegate { await Hacer(); };
            botones.Children.Add(_cerrar);
            botones.Children.Add(_principal);
            cuerpo.Children.Add(botones);

            raiz.Children.Add(cuerpo);
            Content = raiz;
            MostrarEquipo();
        }

        private bool EsArcGis { get { return _ficha.Producto == Producto.ArcGis; } }

        /// <summary>
        /// Builds the green header. The rounded icon box is only added when an icon exists, so
        /// without one the text column starts at the left padding.
        /// </summary>
        private UIElement Cabecera(ImageSource icono) {
            var fila = new StackPanel { Orientation = Orientation.Horizontal };
            if (icono != null) {
                fila.Children.Add(new Border {
                    Width = 60, Height = 60, CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 16, 0),
                    ClipToBounds = true,
                    Child = Suavizada(new Image {
                        Source = icono, Width = 60, Height = 60
                    })
                });
            }
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock {
                Text = "ZallaNor", FontSize = 26, FontWeight = FontWeights.SemiBold,
                Foreground = Blanco
            });
            textos.Children.Add(new TextBlock {
                Text = "Complemento para " + _ficha.Programa, FontSize = 15, Foreground = Blanco,
                Margin = new Thickness(0, 1, 0, 0)
            });
            // The version text comes from Carga, the same value quoted after an ArcGIS update in
            // Mostrar.
            textos.Children.Add(new TextBlock {
                Text = "Versión " + Carga.Version + " · gratis con cualquier cuenta ZallaNor",
                FontSize = 12, Foreground = Pincel("#CFE6DA"),
                Margin = new Thickness(0, 3, 0, 0)
            });
            fila.Children.Add(textos);
            return new Border {
                Background = Verde,
                Padding = new Thickness(24, 20, 24, 20),
                Child = fila
            };
        }

        /// <summary>Rellena la tarjeta con lo que hay en esta computadora y activa el botón
        /// cuando la acción tiene sentido.</summary>
        private void MostrarEquipo() {
            // True only when an install can proceed: an ArcGIS Pro that the survey marks
            // compatible, or any QGIS the survey found.
            bool algo;
            if (_desinstalar) {
                bool instalado;
                // For ArcGIS, "installed" means Instalacion.Instalados lists at least one entry in
                // the add-ins folder. For QGIS it means at least one profile has the plugin folder
                // right now.
                if (EsArcGis) {
                    instalado = Instalacion.Instalados(_entorno.Rutas.CarpetaAddins).Count > 0;
                    _tarjeta.Poner(instalado ? Estado.Listo : Estado.Nada,
                        _equipo.ArcGis?.Nombre ?? "ArcGIS Pro",
                        instalado ? "Se quitará la pestaña ZallaNor." : "ZallaNor no está instalado aquí.");
                } else {
                    int perfiles = PerfilesConZallaNor();
                    instalado = perfiles > 0;
                    _tarjeta.Poner(instalado ? Estado.Listo : Estado.Nada, NombreQgis(),
                        instalado ? "Se quitará el panel ZallaNor (" + Perfiles(perfiles) + ")."
                                  : "ZallaNor no está instalado aquí.");
                }
                _nota.Text = "Tu cuenta, tus proyectos y tus datos en la nube no se tocan.";
                _principal.Content = "Desinstalar";
                // The button also stays enabled with nothing on disk while Registro still reports
                // the entry. Quitar can then clear that leftover entry.
                _principal.IsEnabled = instalado || Registro.Anotado(_entorno);
                return;
            }
            // Instalar o reinstalar: solo hace falta el programa.
            if (EsArcGis) {
                var arcgis = _equipo.ArcGis;
                if (arcgis == null) _tarjeta.Poner(Estado.Nada, "ArcGIS Pro", "No está instalado en esta computadora.");
                else if (!arcgis.Compatible) _tarjeta.Poner(Estado.Aviso, arcgis.Nombre,
                    "No es compatible: hace falta ArcGIS Pro 3.0 o posterior.");
                else _tarjeta.Poner(Estado.Listo, arcgis.Nombre, "Se añadirá la pestaña ZallaNor.");
                // A missing ArcGIS Pro gives false here, the same as an incompatible one.
                algo = arcgis?.Compatible ?? false;
            } else {
                if (_equipo.HayQgis) {
                    // The plural text is used only with more than one profile. A count of 0 or 1
                    // gives the short message.
                    _tarjeta.Poner(Estado.Listo, NombreQgis(), _equipo.PerfilesQgis > 1
                        ? "Se añadirá el panel ZallaNor en tus " + _equipo.PerfilesQgis + " perfiles de QGIS."
                        : "Se añadirá el panel ZallaNor.");
                } else {
                    _tarjeta.Poner(Estado.Nada, "QGIS", "No está instalado en esta computadora.");
                }
                algo = _equipo.HayQgis;
            }
            _principal.Content = "Instalar";
            _principal.IsEnabled = algo;
            // In the else branch below, three inlines make up the note: an explanation, a link
            // named after _ficha.Otra, and a closing period.
            _nota.Inlines.Clear();
            if (algo) {
                _nota.Text = "No necesita administrador ni cambia tus proyectos. "
                    + "Se quita desde Configuración → Aplicaciones.";
            } else {
                _nota.Inlines.Add(new Run(EsArcGis
                    ? "Hace falta ArcGIS Pro 3.0 o posterior: instálalo y vuelve a abrir este instalador. "
                      + "¿Trabajas con QGIS? Descarga "
                    : "Hace falta QGIS 3.4 o posterior: instálalo y vuelve a abrir este instalador. "
                      + "¿Trabajas con ArcGIS Pro? Descarga "));
                _nota.Inlines.Add(Enlace(_ficha.Otra.Nombre, _ficha.Otra.Pagina));
                _nota.Inlines.Add(new Run("."));
            }
        }

        /// <summary>
        /// Card title for QGIS. No versions found gives plain "QGIS" and one gives its name. Any
        /// more are joined with " y ", so two entries A and B give "A y B".
        /// </summary>
        private string NombreQgis() {
            return _equipo.Qgis.Count == 0 ? "QGIS"
                : _equipo.Qgis.Count == 1 ? _equipo.Qgis[0]
                : string.Join(" y ", _equipo.Qgis);
        }

        /// <summary>
        /// n = 1 gives "1 perfil" and n = 3 gives "3 perfiles". Zero also takes the plural form.
        /// </summary>
        private static string Perfiles(int n) { return n == 1 ? "1 perfil" : n + " perfiles"; }

        /// <summary>Perfiles que tienen el plugin en este momento, no los que tenía al abrir la
        /// ventana, que pudieron cambiar mientras tanto.</summary>
        private int PerfilesConZallaNor() {
            string raiz = _entorno.Rutas.RaizQgis;
            if (!Directory.Exists(raiz)) return 0;
            return Directory.GetDirectories(raiz, "QGIS*")
                .Select(d => Path.Combine(d, "profiles"))
                .Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories)
                .Count(p => Directory.Exists(Path.Combine(p, "python", "plugins", "zallanor")));
        }

        /// <summary>
        /// Checks only the program of the current product. Hacer and HacerSinVentana take the
        /// answer before the work starts and carry it in the report. It feeds the restart wording
        /// in Mostrar and, for ArcGIS, the install and removal calls.
        /// </summary>
        private bool ProgramaAbierto() {
            return EsArcGis ? _entorno.ArcGisAbierto() : _entorno.QgisAbierto();
        }

        /// <summary>El botón principal hace la acción; cuando termina, ese mismo botón cierra la
        /// ventana.</summary>
        private async Task Hacer() {
            // A click after a finished action only closes the window.
            if (_terminado) { Close(); return; }
            // Both buttons are disabled during the work, so the action cannot start twice and the
            // window cannot be closed halfway through. Mostrar turns them back on.
            _principal.IsEnabled = false;
            _cerrar.IsEnabled = false;
            _principal.Content = _desinstalar ? "Quitando…" : "Instalando…";
            // This check runs on the UI thread before the pool thread starts, so the background
            // work gets a fixed value.
            bool abierto = ProgramaAbierto();
            Informe informe;
            try {
                // Instalar and Quitar touch no controls and read only fields set in the
                // constructor, so they can run off the UI thread. After the await, execution
                // returns to the UI thread for Mostrar.
                informe = await Task.Run(() => _desinstalar ? Quitar(abierto) : Instalar(abierto));
            } catch (Exception e) {
                // Instalar and Quitar already catch failures of the main step. This catch turns
                // anything else into Error, which Mostrar shows in red in the note.
                informe = new Informe { Error = e.Message };
            }
            Mostrar(informe);
        }

        /// <summary>Para las pruebas: hace la acción sin abrir la ventana y devuelve un informe en
        /// texto plano.</summary>
        public string HacerSinVentana() {
            // Runs the same steps as Hacer but synchronously on the calling thread, which must be
            // the one that created the window because Mostrar writes to its controls. It then
            // prints key=value lines, using "-" for missing text and 0 for a missing profile
            // count, read back from the controls after Mostrar.
            bool abierto = ProgramaAbierto();
            Informe informe = _desinstalar ? Quitar(abierto) : Instalar(abierto);
            Mostrar(informe);
            var s = new StringBuilder();
            s.AppendLine("producto=" + _ficha.Carpeta);
            s.AppendLine("resultado=" + (informe.Resultado?.ToString() ?? "-")
                + " perfiles=" + (informe.Qgis?.Perfiles ?? 0));
            // One "problema" line for each QGIS problem. ArcGIS reports have none.
            foreach (string p in informe.Qgis?.Problemas ?? Array.Empty<string>())
                s.AppendLine("problema=" + p);
            s.AppendLine("error.programa=" + (informe.ErrorPrograma ?? "-"));
            s.AppendLine("error=" + (informe.Error ?? "-"));
            s.AppendLine("titulo=" + Title);
            s.AppendLine("tarjeta=" + _tarjeta.Titulo.Text + " | " + _tarjeta.Detalle.Text);
            s.AppendLine("nota=" + _nota.Text);
            s.AppendLine("boton=" + _principal.Content);
            s.AppendLine("registro=" + Registro.Anotado(_entorno));
            s.AppendLine("marca.qgis=" + File.Exists(_entorno.Rutas.MarcaSinQgis));
            return s.ToString();
        }

        /// <summary>La acción, sin tocar la interfaz: toma los datos que necesita.</summary>
        private Informe Instalar(bool abierto) {
            // For ArcGIS, the install runs only with a compatible ArcGIS Pro, otherwise Resultado
            // stays null. For QGIS, the whole ResultadoQgis is kept so its profile count and
            // problems reach Mostrar and the text report.
            var informe = new Informe { Abierto = abierto };
            try {
                if (EsArcGis) {
                    var arcgis = _equipo.ArcGis;
                    if (arcgis != null && arcgis.Compatible) {
                        informe.Resultado = Instalacion.InstalarArcGis(_entorno.Rutas.CarpetaAddins,
                            Carga.Leer(_ficha.Recurso), abierto);
                    }
                } else if (_equipo.HayQgis) {
                    informe.Qgis = Instalacion.InstalarQgis(_entorno.Rutas,
                        Carga.Leer(_ficha.Recurso), _equipo.QgisMayores);
                    informe.Resultado = informe.Qgis.Resultado;
                }
            } catch (Exception e) {
                // A failure while reading the payload or installing goes to ErrorPrograma. When it
                // happens before a result is set, Resultado stays null and the registration below
                // is skipped.
                informe.ErrorPrograma = e.Message;
            }
            // Only these three outcomes record the product among installed applications.
            // HayUnaMasNueva, CierraElPrograma, NoEstaba or a null result leave the entry as it
            // was. For example, a newer version already present gives HayUnaMasNueva and no call
            // to Registro.Anotar.
            if (informe.Resultado is Resultado.Instalado or Resultado.Actualizado or Resultado.AlDia) {
                try {
                    Registro.Anotar(_entorno);
                } catch (Exception e) {
                    // A registration failure does not undo the install. Resultado is kept, so the
                    // card still reports success while the note shows this message in red.
                    informe.Error = "Quedó instalado, pero no se pudo anotar en Aplicaciones instaladas: " + e.Message;
                }
            }
            return informe;
        }

        private Informe Quitar(bool abierto) {
            // Removal does not consult the survey. It works from the paths alone, so it runs even
            // when the program itself is no longer detected.
            var informe = new Informe { Abierto = abierto };
            try {
                if (EsArcGis) {
                    informe.Resultado = Instalacion.QuitarArcGis(_entorno.Rutas.CarpetaAddins, abierto);
                } else {
                    informe.Qgis = Instalacion.QuitarQgis(_entorno.Rutas);
                    informe.Resultado = informe.Qgis.Resultado;
                }
            } catch (Exception e) {
                informe.ErrorPrograma = e.Message;
            }
            // The entry is deleted only after a removal that raised no error, did not ask for the
            // program to be closed and left no QGIS problems. Any other result, null included,
            // lets the deletion run. For example, one profile that could not be cleaned gives one
            // problem, and the entry stays.
            if (informe.Resultado != Resultado.CierraElPrograma && informe.ErrorPrograma == null
                    && (informe.Qgis?.Problemas.Count ?? 0) == 0) {
                try {
                    Registro.Borrar(_entorno);
                } catch (Exception e) {
                    informe.Error = "No se pudo borrar la entrada de Aplicaciones instaladas: " + e.Message;
                }
            }
            return informe;
        }

        /// <summary>
        /// ErrorPrograma takes priority over any result, then come the uninstall messages, then the
        /// install messages for each product. Problems are appended afterwards, so they follow an
        /// error text too.
        /// </summary>
        private void Mostrar(Informe i) {
            bool avisa = false;
            // Relies on the title MostrarEquipo set, so error and result messages keep naming the
            // same program.
            string titulo = _tarjeta.Titulo.Text;   // el nombre del programa, ya rellenado arriba
            if (i.ErrorPrograma != null) {
                _tarjeta.Poner(Estado.Error, titulo,
                    (_desinstalar ? "No se pudo quitar: " : "No se pudo instalar: ") + i.ErrorPrograma);
            } else if (_desinstalar) {
                if (i.Resultado == Resultado.Quitado)
                    _tarjeta.Poner(Estado.Listo, titulo, EsArcGis
                        ? "Quitado. Al abrir ArcGIS Pro ya no aparece la pestaña ZallaNor."
                        : "Quitado (" + Perfiles(i.Qgis.Perfiles) + "). Si QGIS está abierto, ciérralo.");
                else if (i.Resultado == Resultado.CierraElPrograma) {
                    _tarjeta.Poner(Estado.Aviso, titulo, "Guarda tu trabajo, cierra ArcGIS Pro y pulsa Desinstalar otra vez.");
                    avisa = true;
                } else _tarjeta.Poner(Estado.Nada, titulo, "No estaba instalado.");
            } else if (EsArcGis) {
                string pasos = i.Abierto
                    ? "Cierra y vuelve a abrir ArcGIS Pro; luego pestaña ZallaNor → Abrir ZallaNor."
                    : "Abre ArcGIS Pro: pestaña ZallaNor → Abrir ZallaNor.";
                // A result with no case here leaves the card as MostrarEquipo set it, while the
                // main button still turns into Terminar below.
                switch (i.Resultado) {
                    case Resultado.Instalado: _tarjeta.Poner(Estado.Listo, titulo, "Listo. " + pasos); break;
                    case Resultado.Actualizado: _tarjeta.Poner(Estado.Listo, titulo, "Actualizado a la " + Carga.Version + ". " + pasos); break;
                    case Resultado.AlDia: _tarjeta.Poner(Estado.Listo, titulo, "Ya lo tenías instalado. Pestaña ZallaNor → Abrir ZallaNor."); break;
                    case Resultado.HayUnaMasNueva: _tarjeta.Poner(Estado.Listo, titulo, "Ya tienes una versión más nueva de ZallaNor; se conserva."); break;
                    case Resultado.CierraElPrograma:
                        _tarjeta.Poner(Estado.Aviso, titulo, "Guarda tu trabajo, cierra ArcGIS Pro y pulsa Instalar otra vez.");
                        avisa = true;
                        break;
                }
            } else {
                string pasos = i.Abierto
                    ? "Cierra y vuelve a abrir QGIS; luego el icono ZallaNor o el menú Web → ZallaNor."
                    : "Abre QGIS: icono ZallaNor o menú Web → ZallaNor.";
                // Instalado and Actualizado share one message. No case here sets avisa, so among
                // installs only ArcGIS can ask for a retry.
                switch (i.Resultado) {
                    case Resultado.Instalado:
                    case Resultado.Actualizado: _tarjeta.Poner(Estado.Listo, titulo, "Listo. " + pasos); break;
                    case Resultado.AlDia: _tarjeta.Poner(Estado.Listo, titulo, "Ya lo tenías instalado. Icono ZallaNor o menú Web → ZallaNor."); break;
                    case Resultado.NoEstaba: _tarjeta.Poner(Estado.Aviso, titulo, "No se instaló en ningún perfil."); break;
                }
            }
            // Appends to whichever detail text was just set. ArcGIS reports carry no Qgis and add
            // nothing.
            AnadirProblemas(_tarjeta, i.Qgis);

            _nota.Inlines.Clear();
            // An Error replaces the normal note and turns it red. The install branch sets the
            // color back to GrisClaro, so a red note from an earlier attempt does not carry over
            // to a clean retry.
            if (i.Error != null) {
                _nota.Foreground = Rojo;
                _nota.Text = i.Error;
            } else if (!_desinstalar) {
                _nota.Foreground = GrisClaro;
                _nota.Inlines.Add(new Run("Entra con tu cuenta ZallaNor, gratuita o Premium, o créala gratis en el mismo panel. "));
                _nota.Inlines.Add(Enlace("Guía de uso", _ficha.Pagina));
            } else {
                _nota.Text = "Tu cuenta, tus proyectos y tus datos en la nube no se tocan.";
            }

            _cerrar.IsEnabled = true;
            _cerrar.Content = "Cerrar";
            if (avisa) {
                // Cuando el instalador necesita que se cierre el programa, el botón principal
                // vuelve a ser para intentarlo y el de cerrar queda visible.
                _principal.Content = _desinstalar ? "Desinstalar otra vez" : "Instalar otra vez";
                _principal.IsEnabled = true;
                _cerrar.Visibility = Visibility.Visible;
            } else {
                // From here on, Hacer only closes the window.
                _terminado = true;
                _principal.Content = "Terminar";
                _principal.IsEnabled = true;
                _cerrar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Añade a la tarjeta los avisos de lo que no se pudo hacer.</summary>
        private static void AnadirProblemas(Tarjeta t, ResultadoQgis r) {
            // For example, problems "a" and "b" turn a detail of "X" into "X Avisos: a b".
            if (r == null || r.Problemas.Count == 0) return;
            t.Detalle.Text += " Avisos: " + string.Join(" ", r.Problemas);
        }

        /// <summary>
        /// Botón con los extremos redondeados.
        /// </summary>
        private static void Estilo(Button b, bool principal) {
            // Builds the template in code: a Border with corner radius 6, bound to the button's
            // Background, BorderBrush and Padding, around a centered ContentPresenter. The
            // disabled trigger lowers opacity to 0.55, which is how the buttons look dimmed while
            // Hacer runs.
            Brush fondo = principal ? Verde : Blanco;
            var plantilla = new ControlTemplate(typeof(Button));
            var borde = new FrameworkElementFactory(typeof(Border), "B");
            borde.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borde.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borde.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borde.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borde.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var contenido = new FrameworkElementFactory(typeof(ContentPresenter));
            contenido.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenido.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borde.AppendChild(contenido);
            plantilla.VisualTree = borde;
            var raton = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            raton.Setters.Add(new Setter(Control.BackgroundProperty,
                principal ? VerdeOscuro : Pincel("#EEF5F1")));
            var inactivo = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            inactivo.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
            plantilla.Triggers.Add(raton);
            plantilla.Triggers.Add(inactivo);
            b.Template = plantilla;
            b.Background = fondo;
            b.BorderBrush = principal ? Verde : Borde;
            b.Foreground = principal ? Blanco : Tinta;
            b.FontWeight = principal ? FontWeights.SemiBold : FontWeights.Normal;
            // The main button gets wider side padding (24 against 18) and a larger minimum width
            // (130 against 100).
            b.Padding = new Thickness(principal ? 24 : 18, 9, principal ? 24 : 18, 9);
            b.MinWidth = principal ? 130 : 100;
            b.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private static Hyperlink Enlace(string texto, string url) {
            // new Uri throws when the address is not absolute, so every page passed in must be a
            // full address.
            var enlace = new Hyperlink(new Run(texto)) {
                NavigateUri = new Uri(url),
                Foreground = Verde
            };
            // A Hyperlink outside a navigation host does not open anything by itself. The handler
            // passes the address to the shell's default handler and marks the event handled.
            enlace.RequestNavigate += delegate(object _, RequestNavigateEventArgs e) {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            };
            return enlace;
        }

        /// <summary>Escala la imagen con alta calidad.</summary>
        private static Image Suavizada(Image imagen) {
            RenderOptions.SetBitmapScalingMode(imagen, BitmapScalingMode.HighQuality);
            return imagen;
        }

        /// <summary>El .exe trae su icono dentro; la ventana lo usa. Se toma el marco más
        /// grande.</summary>
        private static ImageSource Icono() {
            // A missing resource gives a null stream and a null icon. OnLoad copies the pixels
            // during decoding, so the chosen frame stays usable after the using block closes the
            // stream.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("carga.icono")) {
                if (s == null) return null;
                // Frames are ordered by pixel width, largest first. An icon with 16, 32 and 256
                // pixel frames yields the 256 one.
                return new IconBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames.OrderByDescending(f => f.PixelWidth).First();
            }
        }

        /// <summary>
        /// The Pincel brushes are frozen, so the static fields can be shared by every window and
        /// read from any thread.
        /// </summary>
        private static readonly Brush Blanco = Brushes.White;
        private static readonly Brush Verde = Pincel("#176B52");
        private static readonly Brush VerdeOscuro = Pincel("#0F4F3C");
        private static readonly Brush Tinta = Pincel("#223C34");
        private static readonly Brush Gris = Pincel("#5F786A");
        private static readonly Brush GrisClaro = Pincel("#7B8A81");
        private static readonly Brush Borde = Pincel("#DFE9E3");
        private static readonly Brush Fondo = Pincel("#F4F8F6");
        private static readonly Brush Oro = Pincel("#C49628");
        private static readonly Brush Rojo = Pincel("#9A4A2E");

        /// <summary>
        /// ConvertFromString parses the "#RRGGBB" text. Freeze then makes the brush read-only.
        /// </summary>
        private static SolidColorBrush Pincel(string hex) {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>Guarda una captura de la ventana en PNG, a doble resolución.</summary>
        public void Fotografiar(string png) {
            // Lays out the content by hand at the window width with unbounded height, so the
            // capture works without the window being shown.
            var fe = (FrameworkElement)Content;
            fe.Measure(new Size(Width, double.PositiveInfinity));
            fe.Arrange(new Rect(0, 0, Width, fe.DesiredSize.Height));
            fe.UpdateLayout();
            // The bitmap doubles both sides at 192 dpi, so drawing in logical units fills it
            // exactly. A 560-wide window with 400-high content gives 1120 by 800 pixels.
            var imagen = new RenderTargetBitmap((int)Math.Ceiling(Width * 2),
                (int)Math.Ceiling(fe.ActualHeight * 2), 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            // The window's own Background is not part of the content, and the bitmap starts
            // transparent. This rectangle is painted first so the capture has the page color.
            var marco = new DrawingVisual();
            using (DrawingContext dc = marco.RenderOpen()) {
                dc.DrawRectangle(Fondo, null, new Rect(0, 0, Width, fe.ActualHeight));
            }
            imagen.Render(marco);
            imagen.Render(fe);
            var codificado = new PngBitmapEncoder();
            codificado.Frames.Add(BitmapFrame.Create(imagen));
            // File.Create needs the folder to exist, so the folder is created first; a plain file
            // name means the current folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png)));
            using (Stream s = File.Create(png)) codificado.Save(s);
        }

        /// <summary>
        /// Resultado is null when the action produced no result. Qgis is set only for QGIS.
        /// ErrorPrograma holds a failure of the main step, and Error holds a later failure or one
        /// caught in Hacer. Abierto records whether the program was running when the action
        /// started.
        /// </summary>
        private sealed class Informe {
            public Resultado? Resultado;
            public ResultadoQgis Qgis;
            public string ErrorPrograma;
            public string Error;
            public bool Abierto;
        }

        /// <summary>
        /// Listo gives a green mark, Nada a grey mark and a dimmed title, Aviso a gold mark and
        /// border, Error a red mark and border.
        /// </summary>
        private enum Estado { Listo, Nada, Aviso, Error }

        /// <summary>La tarjeta "¿está instalado QGIS?" con su marca redonda a la izquierda.</summary>
        private sealed class Tarjeta {
            /// <summary>
            /// Titulo and Detalle are public so that Mostrar, AnadirProblemas and the text report
            /// can read and extend them.
            /// </summary>
            public readonly Border Caja;
            public readonly TextBlock Titulo;
            public readonly TextBlock Detalle;
            private readonly Border _marca;
            private readonly TextBlock _simbolo;

            public Tarjeta(string titulo) {
                Titulo = new TextBlock { Text = titulo, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Tinta };
                Detalle = new TextBlock { FontSize = 13, Foreground = Gris, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0) };
                _simbolo = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14, Foreground = Blanco, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                _marca = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(0, 1, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                    Child = _simbolo };
                var textos = new StackPanel();
                textos.Children.Add(Titulo);
                textos.Children.Add(Detalle);
                var fila = new DockPanel();
                // The mark docks at the left and the text column fills the rest of the row, with
                // its detail wrapping inside.
                DockPanel.SetDock(_marca, Dock.Left);
                fila.Children.Add(_marca);
                fila.Children.Add(textos);
                Caja = new Border {
                    Background = Blanco, BorderBrush = Borde, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 8, 0, 0),
                    Child = fila
                };
            }

            /// <summary>
            /// Replaces both the title and the detail, so anything appended before a later call is
            /// lost. AnadirProblemas therefore runs after the last call.
            /// </summary>
            public void Poner(Estado estado, string titulo, string detalle) {
                Titulo.Text = titulo;
                Detalle.Text = detalle;
                Titulo.Foreground = estado == Estado.Nada ? GrisClaro : Tinta;
                switch (estado) {
                    case Estado.Listo:
                        _marca.Background = Verde;
                        _simbolo.Text = "\uE73E";
                        break;          // ✓
                    case Estado.Nada:
                        // This grey is built on each call rather than kept in a static field.
                        _marca.Background = Pincel("#C9D3CD");
                        _simbolo.Text = "\uE738";
                        break;          // –
                    case Estado.Aviso:
                        _marca.Background = Oro;
                        _simbolo.Text = "\uE7BA";
                        break;          // !
                    case Estado.Error:
                        _marca.Background = Rojo;
                        _simbolo.Text = "\uE711";
                        break;          // ×
                }
                // The border follows the state: red for Error, gold for Aviso, and the plain
                // border color for Listo and Nada.
                Caja.BorderBrush = estado == Estado.Error ? Rojo : estado == Estado.Aviso ? Oro : Borde;
            }
        }
    }
}
