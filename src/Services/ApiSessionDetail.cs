/*
 * Immutable records that hold folder, saved-work, configuration and session data, where a session
 * points to its folder, course and equipment by integer ids alongside their display names.
 */
using System;
using System.Collections.Generic;

namespace Welrorix.Services;

public sealed record ApiFolder(int Id, string Nombre, string UsuarioId, bool Visible);
public sealed record ApiSavedWork(int Id, string Nombre, string Texto, int FolderId, string Folder, DateTime FechaActualizacion);
public sealed record ApiConfiguration(int Id, int IntensidadId, int TipoSerieId, double Paso, int EstiloId, int TipoTrabajoId, int CursoId, int SesionId, int FolderId);
/// <summary>
/// Configuracion defaults to null, so a session can be built without a configuration, and readers
/// must check for null before they use it.
/// </summary>
public sealed record ApiSessionDetail(int Id, DateTime Fecha, int EquipoId, string Equipo, int CursoId, string Curso, int FolderId, string Folder, string Escrito, string UsuarioId, IReadOnlyList<ApiSeriesDetail> Series, int DistanciaTotal, double TiempoTotalSegundos, ApiConfiguration Configuracion = null);
