// Sustituto del backend de Welrorix (no es el backend real): sesiones, series, asistencia y controles.
using Welrorix.Services;

namespace Welrorix.Backend;

internal sealed record CopyRequest(DateTime Fecha);

internal static class SessionRoutes
{
    /// <summary>Un nadador ve las sesiones de un equipo con su enlace "ACTIVO" y la membresía del dueño activa.</summary>
    internal static bool SwimmerMayRead(Caller c, int teamId) =>
        c.Store.Links.Values.Any(l => l.UsuarioId == c.Id && l.EquipoId == teamId && l.Estado == "ACTIVO") && c.Store.OwnerPaid(teamId);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("sessions/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.Sessions.Values.Where(s => s.EquipoId == teamId).OrderBy(s => s.Fecha).ToList()));

        api.MapGet("sessions/swimmer/team/{teamId:int}", (int teamId, Caller c) => SwimmerMayRead(c, teamId)
            ? Results.Ok(c.Store.Sessions.Values.Where(s => s.EquipoId == teamId).OrderBy(s => s.Fecha).ToList())
            : Errors.Text(403, "No tienes acceso a los entrenamientos de este equipo."));

        api.MapGet("sessions/{id:int}/detail", (int id, Caller c) =>
        {
            if (!c.Store.Sessions.TryGetValue(id, out var s)) return Errors.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId, write: false) is { } denied && !SwimmerMayRead(c, s.EquipoId)) return denied;
            return Results.Ok(c.Store.Detail(s));
        });

        api.MapPost("sessions", (ApiSession s, Caller c) =>
        {
            if ((c.Team(s.EquipoId) ?? c.Folder(s.FolderId)) is { } denied) return denied;
            return Results.Ok(c.Store.AddSession(s with { UsuarioId = c.Id }, null));
        });

        api.MapPut("sessions/{id:int}", (int id, ApiSession s, Caller c) =>
        {
            if (!c.Store.Sessions.TryGetValue(id, out var old)) return Errors.NotFound("No existe la sesión.");
            if ((c.Team(old.EquipoId) ?? c.Team(s.EquipoId)) is { } denied) return denied;
            if (s.FolderId != old.FolderId && c.Folder(s.FolderId) is { } noFolder) return noFolder;
            var updated = old with { Fecha = s.Fecha, EquipoId = s.EquipoId, CursoId = s.CursoId, FolderId = s.FolderId, Escrito = s.Escrito };
            c.Store.Sessions[id] = updated;
            if (c.Store.Configurations.Values.FirstOrDefault(x => x.SesionId == id) is { } config)
                c.Store.Configurations[config.Id] = config with { CursoId = s.CursoId, FolderId = s.FolderId };
            return Results.Ok(updated);
        });

        api.MapPut("sessions/{id:int}/series", (int id, List<ApiSeries> series, Caller c) =>
        {
            if (!c.Store.Sessions.TryGetValue(id, out var s)) return Errors.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            ReplaceSeries(c.Store, id, series);
            return Results.Ok();
        });

        api.MapPost("sessions/{id:int}/copy", (int id, CopyRequest r, Caller c) =>
        {
            if (!c.Store.Sessions.TryGetValue(id, out var s)) return Errors.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            var config = c.Store.Configurations.Values.FirstOrDefault(x => x.SesionId == id);
            var copy = c.Store.AddSession(s with { Fecha = r.Fecha, UsuarioId = c.Id }, config);
            ReplaceSeries(c.Store, copy.Id, c.Store.SeriesOf(id).ToList());
            return Results.Ok(copy);
        });

        api.MapDelete("sessions/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.Sessions.TryGetValue(id, out var s)) return Errors.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            c.Store.Sessions.Remove(id);
            Remove(c.Store.Series, x => x.SesionId == id);
            Remove(c.Store.Attendance, x => x.SesionId == id);
            Remove(c.Store.Configurations, x => x.SesionId == id);
            return Results.Ok();
        });

        api.MapPut("configurations/{id:int}", (int id, ApiConfiguration cfg, Caller c) =>
        {
            if (!c.Store.Configurations.TryGetValue(id, out var old)) return Errors.NotFound("No existe la configuración.");
            if (c.Team(c.Store.Sessions[old.SesionId].EquipoId) is { } denied) return denied;
            c.Store.Configurations[id] = cfg with { Id = id, SesionId = old.SesionId };
            return Results.Ok();
        });

        MapAttendance(api);
        MapControls(api);
    }

    private static void ReplaceSeries(BackendStore s, int sessionId, IEnumerable<ApiSeries> series)
    {
        Remove(s.Series, x => x.SesionId == sessionId);
        foreach (var x in series)
        {
            var id = s.NextId();
            s.Series[id] = x with { Id = id, SesionId = sessionId };
        }
    }

    private static void Remove<T>(Dictionary<int, T> table, Func<T, bool> match)
    {
        foreach (var key in table.Where(kv => match(kv.Value)).Select(kv => kv.Key).ToList()) table.Remove(key);
    }

    private static void MapAttendance(RouteGroupBuilder api)
    {
        api.MapGet("attendance/session/{sessionId:int}/team/{teamId:int}", (int sessionId, int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.Store.Attendance.Values
                .Where(a => a.SesionId == sessionId && c.Store.TeamOfRelation(a.DeportistaGrupoId) == teamId).OrderBy(a => a.Id).ToList()));

        api.MapPost("attendance", (ApiAttendanceRequest r, Caller c) =>
        {
            if (CheckAttendance(c, r.SesionId, r.DeportistaGrupoId) is { } denied) return denied;
            return Results.Ok(Upsert(c.Store, r));
        });

        api.MapPut("attendance/session/{sessionId:int}/group/{groupId:int}", (int sessionId, int groupId, List<ApiAttendanceRequest> items, Caller c) =>
        {
            if (c.Group(groupId) is { } denied) return denied;
            foreach (var r in items)
                if (CheckAttendance(c, sessionId, r.DeportistaGrupoId) is { } bad) return bad;
            foreach (var r in items) Upsert(c.Store, r with { SesionId = sessionId });
            return Results.Ok();
        });
    }

    private static IResult? CheckAttendance(Caller c, int sessionId, int relationId)
    {
        if (!c.Store.Sessions.TryGetValue(sessionId, out var s)) return Errors.NotFound("No existe la sesión.");
        if (c.Team(s.EquipoId) is { } denied) return denied;
        return c.Store.TeamOfRelation(relationId) == s.EquipoId ? null : Errors.NotFound("El nadador no pertenece al equipo de la sesión.");
    }

    /// <summary>Una sola fila por (DeportistaGrupoId, SesionId), actualizada en su sitio.</summary>
    private static ApiAttendance Upsert(BackendStore s, ApiAttendanceRequest r)
    {
        var old = s.Attendance.Values.FirstOrDefault(a => a.DeportistaGrupoId == r.DeportistaGrupoId && a.SesionId == r.SesionId);
        var row = new ApiAttendance(old?.Id ?? s.NextId(), r.DeportistaGrupoId, r.SesionId, r.Asistio);
        return s.Attendance[row.Id] = row;
    }

    private static void MapControls(RouteGroupBuilder api)
    {
        api.MapGet("controls/team/{teamId:int}", (int teamId, string? athleteGroupId, string? from, string? to, string? distance, string? styleId, Caller c) =>
        {
            var (group, since, until, metres, style) = (Errors.Int(athleteGroupId), Errors.Day(from), Errors.Day(to), Errors.Int(distance), Errors.Int(styleId));
            return c.Team(teamId, write: false) ?? Results.Ok(c.Store.Controls.Values
                .Where(x => c.Store.TeamOfRelation(x.DeportistaGrupoId) == teamId)
                .Where(x => group is null || x.DeportistaGrupoId == group)
                .Where(x => since is null || x.Fecha.Date >= since)
                .Where(x => until is null || x.Fecha.Date <= until)
                .Where(x => metres is null || (int)x.Distancia == metres)
                .Where(x => style is null || x.EstiloId == style)
                .OrderByDescending(x => x.Fecha).ThenByDescending(x => x.Id).ToList());
        });

        api.MapPost("controls", (ApiControlRequest r, Caller c) =>
        {
            var teamId = c.Store.TeamOfRelation(r.DeportistaGrupoId);
            if (teamId == 0) return Errors.NotFound("No existe el nadador del grupo.");
            if (c.Team(teamId) is { } denied) return denied;
            var control = new ApiControl(c.Store.NextId(), r.Distancia, r.EstiloId, r.Observaciones ?? "", r.CursoId, r.Tiempo, r.Fecha, r.DeportistaGrupoId, r.Tipo ?? "Manual");
            return Results.Ok(c.Store.Controls[control.Id] = control);
        });

        api.MapPut("controls/{id:int}/strokes", (int id, List<ApiStrokeRequest> strokes, Caller c) =>
        {
            if (!c.Store.Controls.TryGetValue(id, out var control)) return Errors.NotFound("No existe el control.");
            if (c.Team(c.Store.TeamOfRelation(control.DeportistaGrupoId)) is { } denied) return denied;
            Remove(c.Store.Strokes, x => x.ControlId == id);
            foreach (var r in strokes)
            {
                var stroke = new ApiStroke(c.Store.NextId(), r.Lap, r.Brazadas, id, r.Tiempo);
                c.Store.Strokes[stroke.Id] = stroke;
            }
            return Results.Ok();
        });

        api.MapGet("controls/{id:int}/strokes", (int id, Caller c) =>
        {
            if (!c.Store.Controls.TryGetValue(id, out var control)) return Errors.NotFound("No existe el control.");
            return c.Team(c.Store.TeamOfRelation(control.DeportistaGrupoId), write: false)
                ?? Results.Ok(c.Store.Strokes.Values.Where(x => x.ControlId == id).OrderBy(x => x.Lap).ToList());
        });
    }
}
