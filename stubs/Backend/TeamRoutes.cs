// Sustituto del backend de Welrorix (no es el backend real): equipos, grupos, nadadores, enlaces y staff.
using Welrorix.Services;

namespace Welrorix.Backend;

internal sealed record AthleteGroupRequest(int DeportistaId, int GrupoId);
internal sealed record InvitationRequest(int EquipoId, string Email);

internal static class TeamRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        // Equipos propios y luego aquellos donde el usuario es staff aceptado.
        api.MapGet("teams/All/user/{userId}", (string userId, Caller c) =>
        {
            if (c.Self(userId) is { } denied) return denied;
            var visible = c.Store.Teams.Values.Where(t => t.Visible).OrderBy(t => t.Id).ToList();
            return Results.Ok(visible.Where(t => t.UsuarioId == userId)
                .Concat(visible.Where(t => t.UsuarioId != userId && c.Store.IsStaff(t.Id, c.User))).ToList());
        });

        api.MapPost("teams", (ApiTeam t, Caller c) =>
        {
            var team = new ApiTeam(c.Store.NextId(), t.Nombre, c.Id, true);
            c.Store.Teams[team.Id] = team;
            var todos = new ApiGroup(c.Store.NextId(), "Todos", team.Id, true, true);
            c.Store.Groups[todos.Id] = todos;
            return Results.Ok(team);
        });

        api.MapPut("teams/{id:int}", (int id, ApiTeam t, Caller c) =>
        {
            if (c.Team(id) is { } denied) return denied;
            return Results.Ok(c.Store.Teams[id] = c.Store.Teams[id] with { Nombre = t.Nombre });
        });

        api.MapDelete("teams/{id:int}", (int id, Caller c) =>
        {
            if (c.Team(id) is { } denied) return denied;
            c.Store.Teams[id] = c.Store.Teams[id] with { Visible = false };
            return Results.Ok();
        });

        api.MapGet("groups/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.Groups.Values.Where(g => g.EquipoId == teamId && g.Visible).OrderBy(g => g.Id).ToList()));

        api.MapPost("groups", (ApiGroup g, Caller c) =>
        {
            if (c.Team(g.EquipoId) is { } denied) return denied;
            var group = new ApiGroup(c.Store.NextId(), g.Nombre, g.EquipoId, true, false);
            return Results.Ok(c.Store.Groups[group.Id] = group);
        });

        api.MapPut("groups/{id:int}", (int id, ApiGroup g, Caller c) =>
            c.Group(id) ?? Results.Ok(c.Store.Groups[id] = c.Store.Groups[id] with { Nombre = g.Nombre }));

        api.MapDelete("groups/{id:int}", (int id, Caller c) =>
        {
            if (c.Group(id) is { } denied) return denied;
            if (c.Store.Groups[id].Todos) return Errors.Bad("El grupo Todos no se puede borrar.");
            c.Store.Groups[id] = c.Store.Groups[id] with { Visible = false };
            return Results.Ok();
        });

        api.MapGet("athletegroups/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.TeamRelations(teamId).OrderBy(r => r.Id).ToList()));

        // Una sola relación por pareja deportista-grupo (se reactiva si se había quitado).
        api.MapPost("athletegroups", (AthleteGroupRequest r, Caller c) =>
        {
            if (c.Group(r.GrupoId) is { } denied) return denied;
            if (!c.Store.Athletes.TryGetValue(r.DeportistaId, out var a) || a.EquipoId != c.Store.Groups[r.GrupoId].EquipoId)
                return Errors.NotFound("El nadador no pertenece al equipo del grupo.");
            return Results.Ok(Join(c.Store, r.DeportistaId, r.GrupoId));
        });

        api.MapDelete("athletegroups/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.AthleteGroups.TryGetValue(id, out var r)) return Errors.NotFound("No existe la relación.");
            if (c.Team(c.Store.TeamOfRelation(id)) is { } denied) return denied;
            c.Store.AthleteGroups[id] = r with { Visible = false };
            return Results.Ok();
        });

        MapPechistas(api);
        MapAthletes(api);
        MapLinks(api);
        MapStaff(api);
    }

    internal static ApiAthleteGroup Join(BackendStore s, int athleteId, int groupId)
    {
        var existing = s.AthleteGroups.Values.FirstOrDefault(x => x.DeportistaId == athleteId && x.GrupoId == groupId);
        var relation = existing is null ? new ApiAthleteGroup(s.NextId(), athleteId, groupId, true) : existing with { Visible = true };
        return s.AthleteGroups[relation.Id] = relation;
    }

    private static void MapPechistas(RouteGroupBuilder api)
    {
        api.MapGet("pechistas/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.Pechistas.Values
                .Where(p => c.Store.Groups[p.GrupoId].EquipoId == teamId && c.Store.Groups[p.GrupoId].Visible).OrderBy(p => p.Id).ToList()));

        api.MapGet("pechistas/group/{groupId:int}", (int groupId, Caller c) =>
            c.Group(groupId, write: false) ?? (c.Store.Pechistas.Values.FirstOrDefault(p => p.GrupoId == groupId) is { } p
                ? Results.Ok(p) : Errors.NotFound("El grupo no tiene subgrupo Pechistas.")));

        api.MapPost("pechistas/group/{groupId:int}", (int groupId, Caller c) =>
        {
            if (c.Group(groupId) is { } denied) return denied;
            var p = c.Store.Pechistas.Values.FirstOrDefault(x => x.GrupoId == groupId) ?? new ApiPechista(c.Store.NextId(), groupId, true);
            return Results.Ok(c.Store.Pechistas[p.Id] = p);
        });

        api.MapDelete("pechistas/group/{groupId:int}", (int groupId, Caller c) =>
        {
            if (c.Group(groupId) is { } denied) return denied;
            if (c.Store.Pechistas.Values.FirstOrDefault(x => x.GrupoId == groupId) is not { } p) return Errors.NotFound("El grupo no tiene subgrupo Pechistas.");
            c.Store.Pechistas.Remove(p.Id);
            foreach (var pa in c.Store.PechistaAthletes.Values.Where(x => x.PechistasId == p.Id).ToList()) c.Store.PechistaAthletes.Remove(pa.Id);
            return Results.Ok();
        });

        api.MapGet("pechistas/group/{groupId:int}/athletes", (int groupId, Caller c) =>
        {
            if (c.Group(groupId, write: false) is { } denied) return denied;
            var p = c.Store.Pechistas.Values.FirstOrDefault(x => x.GrupoId == groupId);
            return Results.Ok(c.Store.PechistaAthletes.Values.Where(x => x.PechistasId == p?.Id).OrderBy(x => x.Id).ToList());
        });

        api.MapPost("pechistas/{pechistaId:int}/athletes/{athleteId:int}", (int pechistaId, int athleteId, Caller c) =>
        {
            if (!c.Store.Pechistas.TryGetValue(pechistaId, out var p)) return Errors.NotFound("No existe el subgrupo Pechistas.");
            if (c.Group(p.GrupoId) is { } denied) return denied;
            if (!c.Store.Athletes.TryGetValue(athleteId, out var a) || a.EquipoId != c.Store.Groups[p.GrupoId].EquipoId)
                return Errors.NotFound("El nadador no pertenece al equipo.");
            if (!c.Store.PechistaAthletes.Values.Any(x => x.PechistasId == pechistaId && x.DeportistaId == athleteId))
            {
                var id = c.Store.NextId();
                c.Store.PechistaAthletes[id] = new ApiPechistaAthlete(id, athleteId, pechistaId, true);
            }
            return Results.Ok();
        });

        api.MapDelete("pechistas/{pechistaId:int}/athletes/{athleteId:int}", (int pechistaId, int athleteId, Caller c) =>
        {
            if (!c.Store.Pechistas.TryGetValue(pechistaId, out var p)) return Errors.NotFound("No existe el subgrupo Pechistas.");
            if (c.Group(p.GrupoId) is { } denied) return denied;
            foreach (var x in c.Store.PechistaAthletes.Values.Where(x => x.PechistasId == pechistaId && x.DeportistaId == athleteId).ToList())
                c.Store.PechistaAthletes.Remove(x.Id);
            return Results.Ok();
        });
    }

    private static void MapAthletes(RouteGroupBuilder api)
    {
        // Nadadores visibles del equipo (o del grupo), por apellidos.
        api.MapGet("athletes/team/{teamId:int}", (int teamId, string? groupId, Caller c) =>
        {
            if (c.Team(teamId, write: false) is { } denied) return denied;
            var members = Errors.Int(groupId) is { } g
                ? c.Store.TeamRelations(teamId).Where(r => r.GrupoId == g).Select(r => r.DeportistaId).ToHashSet()
                : null;
            return Results.Ok(c.Store.Athletes.Values.Where(a => a.EquipoId == teamId && a.Visible && (members?.Contains(a.Id) ?? true))
                .OrderBy(a => a.Apellido).ThenBy(a => a.Materno).ThenBy(a => a.Nombre).ToList());
        });

        api.MapPost("athletes", (ApiAthlete a, Caller c) =>
        {
            if (c.Team(a.EquipoId) is { } denied) return denied;
            if (DniTaken(c.Store, a, 0)) return DniConflict();
            return Results.Ok(AddAthlete(c.Store, a));
        });

        api.MapPut("athletes/{id:int}", (int id, ApiAthlete a, Caller c) =>
        {
            if (!c.Store.Athletes.TryGetValue(id, out var old)) return Errors.NotFound("No existe el nadador.");
            if (c.Team(old.EquipoId) is { } denied) return denied;
            if (DniTaken(c.Store, a with { EquipoId = old.EquipoId }, id)) return DniConflict();
            return Results.Ok(c.Store.Athletes[id] = a with { Id = id, PersonaId = old.PersonaId, EquipoId = old.EquipoId, Visible = old.Visible });
        });

        // Retirar: deja de ser visible.
        api.MapDelete("athletes/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.Athletes.TryGetValue(id, out var a)) return Errors.NotFound("No existe el nadador.");
            if (c.Team(a.EquipoId) is { } denied) return denied;
            c.Store.Athletes[id] = a with { Visible = false };
            return Results.Ok();
        });
    }

    internal static bool DniTaken(BackendStore s, ApiAthlete a, int exceptId) =>
        s.Athletes.Values.Any(x => x.Id != exceptId && x.EquipoId == a.EquipoId && BackendStore.Same(x.Dni, a.Dni));

    private static IResult DniConflict() => Errors.Text(409, "Ya existe un nadador con ese documento en el equipo.");

    /// <summary>Crea el nadador y lo pone en el grupo "Todos" de su equipo.</summary>
    internal static ApiAthlete AddAthlete(BackendStore s, ApiAthlete a)
    {
        var id = s.NextId();
        var athlete = a with { Id = id, PersonaId = id, Visible = true, Dni = a.Dni?.Trim() };
        s.Athletes[id] = athlete;
        if (s.TodosGroup(a.EquipoId) is { } todos) Join(s, id, todos.Id);
        return athlete;
    }

    private static void MapLinks(RouteGroupBuilder api)
    {
        api.MapGet("swimmerlinks/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.Links.Values.Where(l => l.EquipoId == teamId).OrderBy(l => l.Id).Select(c.Store.ToAccess).ToList()));

        api.MapGet("swimmerlinks/pending", (Caller c) => Results.Ok(c.Store.Links.Values
            .Where(l => l.Estado == "PENDIENTE" && c.Store.Teams.TryGetValue(l.EquipoId, out var t) && t.Visible && t.UsuarioId == c.Id)
            .OrderBy(l => l.Id).Select(c.Store.ToAccess).ToList()));

        api.MapGet("swimmerlinks/mine", (Caller c) =>
            Results.Ok(c.Store.Links.Values.Where(l => l.UsuarioId == c.Id).OrderBy(l => l.Id).Select(c.Store.ToAccess).ToList()));

        api.MapPost("swimmerlinks/{id:int}/approve", (int id, Caller c) => Decide(c, id, "ACTIVO"));
        api.MapPost("swimmerlinks/{id:int}/reject", (int id, Caller c) => Decide(c, id, "RECHAZADO"));

        api.MapDelete("swimmerlinks/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.Links.TryGetValue(id, out var l)) return Errors.NotFound("No existe la solicitud.");
            if (c.Team(l.EquipoId) is { } denied) return denied;
            c.Store.Links.Remove(id);
            return Results.Ok();
        });
    }

    private static IResult Decide(Caller c, int id, string state)
    {
        if (!c.Store.Links.TryGetValue(id, out var l)) return Errors.NotFound("No existe la solicitud.");
        if (c.Team(l.EquipoId) is { } denied) return denied;
        c.Store.Links[id] = l with { Estado = state };
        return Results.Ok();
    }

    private static void MapStaff(RouteGroupBuilder api)
    {
        api.MapGet("staff/coaches", (string? search, Caller c) =>
        {
            var text = (search ?? "").Trim();
            bool Has(string? value) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
            return Results.Ok(c.Store.Users.Where(u => u.Id != c.Id && u.Role == "Entrenador" && (Has(u.Email) || Has(u.UserName) || Has(u.FullName)))
                .Select(u => new ApiStaffCoach(u.Id, u.UserName, u.Email, u.FullName!)).ToList());
        });

        // Invitar es una función de la membresía Entrenador VIP: el sustituto nunca la concede por sí mismo.
        api.MapPost("staff/invitations", (InvitationRequest r, Caller c) =>
        {
            if (c.Team(r.EquipoId) is { } denied) return denied;
            if (!c.User.Paid) return Errors.Text(403, "Solo las cuentas con membresía Entrenador VIP pueden enviar invitaciones.");
            var email = (r.Email ?? "").Trim();
            var invitation = c.Store.Invitations.Values.FirstOrDefault(i => i.EquipoId == r.EquipoId && BackendStore.Same(i.Email, email))
                ?? new Invitation(c.Store.NextId(), r.EquipoId, email, DateOnly.FromDateTime(DateTime.Today), false);
            c.Store.Invitations[invitation.Id] = invitation;
            return Results.Ok(c.Store.ToInvitation(invitation));
        });

        api.MapGet("staff/invitations/sent", (Caller c) => Results.Ok(c.Store.Invitations.Values
            .Where(i => c.Store.Teams.TryGetValue(i.EquipoId, out var t) && t.Visible && t.UsuarioId == c.Id)
            .OrderBy(i => i.Id).Select(c.Store.ToInvitation).ToList()));

        api.MapGet("staff/invitations/received", (Caller c) => Results.Ok(c.Store.Invitations.Values
            .Where(i => BackendStore.Same(i.Email, c.User.Email) && c.Store.Teams.TryGetValue(i.EquipoId, out var t) && t.Visible)
            .OrderBy(i => i.Id).Select(c.Store.ToInvitation).ToList()));

        api.MapPost("staff/invitations/{id:int}/accept", (int id, Caller c) =>
        {
            if (!c.Store.Invitations.TryGetValue(id, out var i)) return Errors.NotFound("No existe la invitación.");
            if (!BackendStore.Same(i.Email, c.User.Email)) return Errors.Forbidden;
            c.Store.Invitations[id] = i with { Aceptada = true };
            return Results.Ok();
        });

        api.MapDelete("staff/invitations/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.Invitations.TryGetValue(id, out var i)) return Errors.NotFound("No existe la invitación.");
            if (c.Team(i.EquipoId) is { } denied) return denied;
            c.Store.Invitations.Remove(id);
            return Results.Ok();
        });
    }
}
