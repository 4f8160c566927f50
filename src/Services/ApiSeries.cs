/*
 * Immutable record for one series entry; the extra seconds and id lists are optional, defaulting
 * to zero and null.
 */
using System.Collections.Generic;

namespace Welrorix.Services;

/// <summary>
/// Generated equality compares the id lists by reference, not by contents, when they are arrays or
/// List&lt;int&gt;.
/// </summary>
public sealed record ApiSeries(
    int Id,
    int Cantidad,
    int IntensidadId,
    int TipoSerieId,
    double Paso,
    int SesionId,
    string LoQueEscribio,
    int TrabajoId,
    double TiempoExtraSegundos = 0,
    IReadOnlyList<int>? EstiloIds = null,
    IReadOnlyList<int>? EquipamientoIds = null,
    IReadOnlyList<int>? GrupoIds = null
);
