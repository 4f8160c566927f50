using System;

namespace Welrorix.Services
{
    /// <summary>
    /// Clase que representa un control en la API (respuesta)
    /// </summary>
    public sealed record ApiControl(
        int Id,
        double Distancia,
        int EstiloId,
        string Observaciones,
        int CursoId,
        double Tiempo,
        DateTime Fecha,
        int DeportistaGrupoId,
        string Tipo = "Manual"
    );

    /// <summary>
    /// Clase que representa una brazada en la API (respuesta)
    /// </summary>
    public sealed record ApiStroke(
        int Id,
        int Lap,
        int Brazadas,
        int ControlId,
        double Tiempo
    );

    /// <summary>
    /// Clase usada para crear y editar controles (Request)
    /// </summary>
    public sealed record ApiControlRequest(
        double Distancia,
        int EstiloId,
        string Observaciones,
        int CursoId,
        double Tiempo,
        DateTime Fecha,
        int DeportistaGrupoId,
        string Tipo = "Manual"
    );

    /// <summary>
    /// Clase usada para crear brazadas (Request)
    /// </summary>
    public sealed record ApiStrokeRequest(
        int Lap,
        int Brazadas,
        int ControlId,
        double Tiempo
    );
}
