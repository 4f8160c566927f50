// Sustituto del backend de Welrorix (no es el backend real): sesiones, series, asistencia y controles.
using Welrorix.Services;

namespace Welrorix.Backend;

internal sealed record CopyRequest(DateTime Fecha);

internal static class SessionRoutes
{
    /// <summary>Un nadador ve las sesiones de un equipo con su enlace "ACTIVO" y la membresía del dueño activa.</summary>
    internal static bool SwimmerMayRead(Caller c, int teamId) =>
        c.S.Links.Values.Any(l => l.UsuarioId == c.Id && l.EquipoId == teamId && l.Estado == "ACTIVO") && c.S.OwnerPaid(teamId);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("sessions/team/{teamId:int}", (int teamId, Caller c) =>
            c.Team(teamId, write: false) ?? Results.Ok(c.S.Sessions.Values.Where(s => s.EquipoId == teamId).OrderBy(s => s.Fecha).ToList()));

        api.MapGet("sessions/swimmer/team/{teamId:int}", (int teamId, Caller c) => SwimmerMayRead(c, teamId)
            ? Results.Ok(c.S.Sessions.Values.Where(s => s.EquipoId == teamId).OrderBy(s => s.Fecha).ToList())
            : E.Text(403, "No tienes acceso a los entrenamientos de este equipo."));

        api.MapGet("sessions/{id:int}/detail", (int id, Caller c) =>
        {
            if (!c.S.Sessions.TryGetValue(id, out var s)) return E.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId, write: false) is { } denied && !SwimmerMayRead(c, s.EquipoId)) return denied;
            return Results.Ok(c.S.Detail(s));
        });

        api.MapPost("sessions", (ApiSession s, Caller c) =>
        {
            if ((c.Team(s.EquipoId) ?? c.Folder(s.FolderId)) is { } denied) return denied;
            return Results.Ok(c.S.AddSession(s with { UsuarioId = c.Id }, null));
        });

        api.MapPut("sessions/{id:int}", (int id, ApiSession s, Caller c) =>
        {
            if (!c.S.Sessions.TryGetValue(id, out var old)) return E.NotFound("No existe la sesión.");
            if ((c.Team(old.EquipoId) ?? c.Team(s.EquipoId)) is { } denied) return denied;
            if (s.FolderId != old.FolderId && c.Folder(s.FolderId) is { } noFolder) return noFolder;
            var updated = old with { Fecha = s.Fecha, EquipoId = s.EquipoId, CursoId = s.CursoId, FolderId = s.FolderId, Escrito = s.Escrito };
            c.S.Sessions[id] = updated;
            if (c.S.Configurations.Values.FirstOrDefault(x => x.SesionId == id) is { } config)
                c.S.Configurations[config.Id] = config with { CursoId = s.CursoId, FolderId = s.FolderId };
            return Results.Ok(updated);
        });

        api.MapPut("sessions/{id:int}/series", (int id, List<ApiSeries> series, Caller c) =>
        {
            if (!c.S.Sessions.TryGetValue(id, out var s)) return E.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            ReplaceSeries(c.S, id, series);
            return Results.Ok();
        });

        api.MapPost("sessions/{id:int}/copy", (int id, CopyRequest r, Caller c) =>
        {
            if (!c.S.Sessions.TryGetValue(id, out var s)) return E.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            var config = c.S.Configurations.Values.FirstOrDefault(x => x.SesionId == id);
            var copy = c.S.AddSession(s with { Fecha = r.Fecha, UsuarioId = c.Id }, config);
            ReplaceSeries(c.S, copy.Id, c.S.SeriesOf(id).ToList());
            return Results.Ok(copy);
        });

        api.MapDelete("sessions/{id:int}", (int id, Caller c) =>
        {
            if (!c.S.Sessions.TryGetValue(id, out var s)) return E.NotFound("No existe la sesión.");
            if (c.Team(s.EquipoId) is { } denied) return denied;
            c.S.Sessions.Remove(id);
            Remove(c.S.Series, x => x.SesionId == id);
            Remove(c.S.Attendance, x => x.SesionId == id);
            Remove(c.S.Configurations, x => x.SesionId == id);
            return Results.Ok();
        });

        api.MapPut("configurations/{id:int}", (int id, ApiConfiguration cfg, Caller c) =>
        {
            if (!c.S.Configurations.TryGetValue(id, out var old)) return E.NotFound("No existe la configuración.");
            if (c.Team(c.S.Sessions[old.SesionId].EquipoId) is { } denied) return denied;
            c.S.Configurations[id] = cfg with { Id = id, SesionId = old.SesionId };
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
            c.Team(teamId, write: false) ?? Results.Ok(c.S.Attendance.Values
                .Where(a => a.SesionId == sessionId && c.S.TeamOfRelation(a.DeportistaGrupoId) == teamId).OrderBy(a => a.Id).ToList()));

        api.MapPost("attendance", (ApiAttendanceRequest r, Caller c) =>
        {
            if (CheckAttendance(c, r.SesionId, r.DeportistaGrupoId) is { } denied) return denied;
            return Results.Ok(Upsert(c.S, r));
        });

        api.MapPut("attendance/session/{sessionId:int}/group/{groupId:int}", (int sessionId, int groupId, List<ApiAttendanceRequest> items, Caller c) =>
        {
            if (c.Group(groupId) is { } denied) return denied;
            foreach (var r in items)
                if (CheckAttendance(c, sessionId, r.DeportistaGrupoId) is { } bad) return bad;
            foreach (var r in items) Upsert(c.S, r with { SesionId = sessionId });
            return Results.Ok();
        });
    }

    private static IResult? CheckAttendance(Caller c, int sessionId, int relationId)
    {
        if (!c.S.Sessions.TryGetValue(sessionId, out var s)) return E.NotFound("No existe la sesión.");
        if (c.Team(s.EquipoId) is { } denied) return denied;
        return c.S.TeamOfRelation(relationId) == s.EquipoId ? null : E.NotFound("El nadador no pertenece al equipo de la sesión.");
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
            var (group, since, until, metres, style) = (E.Int(athleteGroupId), E.Day(from), E.Day(to), E.Int(distance), E.Int(styleId));
            return c.Team(teamId, write: false) ?? Results.Ok(c.S.Controls.Values
                .Where(x => c.S.TeamOfRelation(x.DeportistaGrupoId) == teamId)
                .Where(x => group is null || x.DeportistaGrupoId == group)
                .Where(x => since is null || x.Fecha.Date >= since)
                .Where(x => until is null || x.Fecha.Date <= until)
                .Where(x => metres is null || (int)x.Distancia == metres)
                .Where(x => style is null || x.EstiloId == style)
                .OrderByDescending(x => x.Fecha).ThenByDescending(x => x.Id).ToList());
        });

        api.MapPost("controls", (ApiControlRequest r, Caller c) =>
        {
            var teamId = c.S.TeamOfRelation(r.DeportistaGrupoId);
            if (teamId == 0) return E.NotFound("No existe el nadador del grupo.");
            if (c.Team(teamId) is { } denied) return denied;
            var control = new ApiControl(c.S.NextId(), r.Distancia, r.EstiloId, r.Observaciones ?? "", r.CursoId, r.Tiempo, r.Fecha, r.DeportistaGrupoId, r.Tipo ?? "Manual");
            return Results.Ok(c.S.Controls[control.Id] = control);
        });

        api.MapPut("controls/{id:int}/strokes", (int id, List<ApiStrokeRequest> strokes, Caller c) =>
        {
            if (!c.S.Controls.TryGetValue(id, out var control)) return E.NotFound("No existe el control.");
            if (c.Team(c.S.TeamOfRelation(control.DeportistaGrupoId)) is { } denied) return denied;
            Remove(c.S.Strokes, x => x.ControlId == id);
            foreach (var r in strokes)
            {
                var stroke = new ApiStroke(c.S.NextId(), r.Lap, r.Brazadas, id, r.Tiempo);
                c.S.Strokes[stroke.Id] = stroke;
            }
            return Results.Ok();
        });

        api.MapGet("controls/{id:int}/strokes", (int id, Caller c) =>
        {
            if (!c.S.Controls.TryGetValue(id, out var control)) return E.NotFound("No existe el control.");
            return c.Team(c.S.TeamOfRelation(control.DeportistaGrupoId), write: false)
                ?? Results.Ok(c.S.Strokes.Values.Where(x => x.ControlId == id).OrderBy(x => x.Lap).ToList());
        });
    }
}
