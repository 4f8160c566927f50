/*
 * Immutable positional records carrying swimmer training report data and session entries; they
 * hold values only, with no validation or behavior.
 */
namespace Welrorix.Services;

/// <summary>
/// Nests read-only lists of the records below; record equality compares those list references, not
/// their contents.
/// </summary>
public sealed record ApiSwimmerMacrocycleReport(
    string AthleteName,
    string Team,
    string Category,
    int Age,
    string MainTest,
    string Objective,
    double TotalMeters,
    IReadOnlyList<ApiReportMetric> IntensityDistribution,
    IReadOnlyList<ApiSwimmerWeeklyVolume> WeeklyVolumes,
    IReadOnlyList<ApiSwimmerControl> Controls,
    IReadOnlyList<ApiSwimmerObjective> Objectives);

public sealed record ApiSwimmerWeeklyVolume(
    DateTime Week,
    double Meters,
    string DominantIntensity);

public sealed record ApiSwimmerControl(
    DateTime Date,
    int Distance,
    string Style,
    string Pool,
    double Seconds,
    string Type);

public sealed record ApiSwimmerObjective(
    DateTime Date,
    int Distance,
    string Style,
    double Seconds);


/// <summary>
/// Stands apart from the report records; none of them reference it.
/// </summary>
public sealed record ApiSession(
    int Id,
    DateTime Fecha,
    int EquipoId,
    int CursoId,
    int FolderId,
    string Escrito,
    string UsuarioId);
