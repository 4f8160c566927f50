/*
 * Immutable positional records describing staff invitations, coaches, groups and athlete
 * memberships, linked to each other only through integer fields such as EquipoId, GrupoId and
 * DeportistaId.
 */
using System.Net.Http.Json;

namespace Welrorix.Services;

public sealed record ApiStaffInvitation(
    int Id,
    int EquipoId,
    string Equipo,
    string Email,
    string Nombre,
    DateOnly Fecha,
    bool Aceptada,
    bool Visible
);

public sealed record ApiStaffCoach(
    string UserId,
    string UserName,
    string Email,
    string Nombre
);

/// <summary>
/// Record equality compares every positional value, so two groups with the same Id but a different
/// Visible flag are not equal.
/// </summary>
public sealed record ApiGroup(
    int Id,
    string Nombre,
    int EquipoId,
    bool Visible,
    bool Todos
);

public sealed record ApiAthleteGroup(
    int Id,
    int DeportistaId,
    int GrupoId,
    bool Visible
);

public sealed record ApiPechista(
    int Id,
    int GrupoId,
    bool Visible
);

public sealed record ApiPechistaAthlete(
    int Id,
    int DeportistaId,
    int PechistasId,
    bool Visible
);
