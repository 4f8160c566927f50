/*
 * Immutable positional records holding athlete, access, membership and payment data with no
 * behavior; instances with equal fields compare equal.
 */
using System.Net.Http.Json;

namespace Welrorix.Services;

public sealed record ApiAthlete(
    int Id,
    int PersonaId,
    int EquipoId,
    bool Visible,
    string? Nombre,
    string? Apellido,
    string? Materno,
    DateOnly Nacimiento,
    string? Dni,
    string? Sexo);

public sealed record ApiAthleteImportResult(
    IReadOnlyList<ApiAthlete> Nadadores,
    IReadOnlyList<ApiAthlete> YaEstabanEnEquipo);

public sealed record ApiSwimmerAccess(
    int Id,
    int EquipoId,
    int DeportistaId,
    string Estado,
    string? UsuarioId,
    string? Equipo,
    string? Nombre,
    string? Apellido,
    string? Materno,
    string? Dni,
    bool EntrenadorMembresiaActiva = true);

public sealed record ApiMembershipStatus(
    bool Activa,
    string Rol,
    DateOnly? FechaFin,
    string? Mensaje);

public sealed record ApiPayment(
    int Id,
    DateTime Fecha,
    decimal Monto,
    int? CuponId);
