namespace ZallaNor.Instalador;

/// <summary>Los dos programas a los que sirve el instalador.</summary>
public enum Producto { ArcGis, Qgis }

/// <summary>Lo que salió de instalar o quitar. El nombre va tal cual a resultado.txt.</summary>
public enum Resultado { Instalado, Actualizado, AlDia, HayUnaMasNueva, CierraElPrograma, NoEstaba, Quitado }

/// <summary>
/// ArcGIS Pro instalado.
/// </summary>
/// <param name="Carpeta">Carpeta de instalación del Pro.</param>
/// <param name="Version">Versión instalada del Pro. Major menor que 3 = existe
///   pero no es compatible.</param>
public sealed record ArcGisPro(string Carpeta, System.Version Version)
{

    /// <summary>
    /// Pro 3.x o posterior.
    /// </summary>
    public bool Compatible => Version.Major >= 3;

    /// <summary>Nombre legible en las líneas del resultado.</summary>
    public string Nombre => "ArcGIS Pro " + Version.Major + "." + Version.Minor;
}

/// <summary>
/// Lo observado del equipo: instalaciones de ArcGIS Pro, instalaciones de
/// QGIS y los perfiles existentes.
/// </summary>
/// <param name="ArcGis">El Pro del equipo, null si no hay ninguno.</param>
/// <param name="Qgis">Las carpetas de QGIS instaladas.</param>
/// <param name="QgisMayores">Versiones mayores de QGIS instaladas en el
///   equipo.</param>
/// <param name="PerfilesQgis">Perfiles QGIS existentes en el equipo.</param>
public sealed record Equipo(
    ArcGisPro? ArcGis,
    System.Collections.Generic.IReadOnlyList<string> Qgis,
    System.Collections.Generic.IReadOnlyList<int> QgisMayores,
    int PerfilesQgis)
{
    /// <summary>Hay QGIS instalado o perfiles QGIS existentes.</summary>
    public bool HayQgis => Qgis.Count > 0 || PerfilesQgis > 0;
}

/// <summary>Resultado de la parte propia del instalador de QGIS.</summary>
/// <param name="Problemas">Las líneas de problemas encontrados.</param>
public sealed record ResultadoQgis(
    Resultado Resultado,
    int Perfiles,
    System.Collections.Generic.IReadOnlyList<string> Problemas);
