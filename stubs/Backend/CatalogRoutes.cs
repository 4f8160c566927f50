// Sustituto del backend de Welrorix (no es el backend real): catálogos, carpetas y series modelo.
using Welrorix.Services;

namespace Welrorix.Backend;

internal sealed record CatalogRequest(string Nombre, string? Abreviatura, string? UsuarioId);
internal sealed record FolderRequest(string Nombre);
internal sealed record SavedWorkRequest(string Nombre, string Texto, int FolderId);

internal static class CatalogRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        foreach (var kind in BackendStore.Kinds)
        {
            // Predeterminados (UsuarioId null) más los propios del usuario.
            api.MapGet($"{kind}/All/user/{{userId}}", (string userId, Caller c) =>
            {
                if (c.Self(userId) is { } denied) return denied;
                var items = c.Store.VisibleCatalog(kind, userId).ToList();
                return kind switch
                {
                    "works" => Results.Ok(items.Select(x => new ApiWorkCatalogItem(x.Id, x.Nombre, x.UsuarioId, x.UsuarioId != null, x.Visible)).ToList()),
                    "courses" => Results.Ok(items.Select(x => new ApiCourse(x.Id, x.Nombre, x.UsuarioId!, x.UsuarioId != null, x.Visible)).ToList()),
                    _ => Results.Ok(items.Select(ToItem).ToList())
                };
            });

            api.MapPost(kind, (CatalogRequest r, Caller c) =>
            {
                if (!string.IsNullOrWhiteSpace(r.UsuarioId) && c.Self(r.UsuarioId) is { } denied) return denied;
                var code = (r.Abreviatura ?? "").Trim();
                if (code.Length > 0 && c.Store.VisibleCatalog(kind, c.Id).Any(x => BackendStore.Same(x.Abreviatura, code)))
                    return Errors.Text(409, $"La abreviatura “{code}” ya está registrada.");
                var item = new Catalog(c.Store.NextId(), kind, (r.Nombre ?? "").Trim(), code, c.Id, true);
                c.Store.Catalogs[item.Id] = item;
                return Results.Ok(ToItem(item));
            });

            // Solo los registros propios; se ocultan para que las sesiones sigan nombrándolos.
            api.MapDelete($"{kind}/{{id:int}}", (int id, Caller c) =>
            {
                if (!c.Store.Catalogs.TryGetValue(id, out var x) || x.Kind != kind || !x.Visible) return Errors.NotFound("No existe el registro.");
                if (x.UsuarioId != c.Id) return Errors.Forbidden;
                c.Store.Catalogs[id] = x with { Visible = false };
                return Results.Ok();
            });
        }

        api.MapGet("folders/All/user/{userId}", (string userId, Caller c) =>
            c.Self(userId) ?? Results.Ok(c.Store.Folders.Values.Where(f => f.UsuarioId == userId && f.Visible).OrderBy(f => f.Id).ToList()));

        api.MapPost("folders", (FolderRequest r, Caller c) =>
        {
            var folder = new ApiFolder(c.Store.NextId(), (r.Nombre ?? "").Trim(), c.Id, true);
            c.Store.Folders[folder.Id] = folder;
            return Results.Ok(folder);
        });

        api.MapDelete("folders/{id:int}", (int id, Caller c) =>
        {
            if (c.Folder(id) is { } denied) return denied;
            var folder = c.Store.Folders[id];
            if (folder.Nombre == "Principal") return Errors.Bad("La carpeta Principal no se puede borrar.");
            c.Store.Folders[id] = folder with { Visible = false };
            return Results.Ok();
        });

        // También las lee quien observa una sesión de esa carpeta (staff aceptado del equipo).
        api.MapGet("savedworks/folder/{folderId:int}", (int folderId, Caller c) =>
            (c.Store.Sessions.Values.Any(s => s.FolderId == folderId && c.Team(s.EquipoId, write: false) is null) ? null : c.Folder(folderId)) ?? Results.Ok(c.Store.SavedWorks.Values.Where(w => w.FolderId == folderId)
                .OrderByDescending(w => w.FechaActualizacion).ThenByDescending(w => w.Id).ToList()));

        // El texto se guarda tal cual (tabulaciones incluidas).
        api.MapPost("savedworks", (SavedWorkRequest r, Caller c) =>
        {
            if (c.Folder(r.FolderId) is { } denied) return denied;
            var work = new ApiSavedWork(c.Store.NextId(), r.Nombre ?? "", r.Texto ?? "", r.FolderId, c.Store.Folders[r.FolderId].Nombre, DateTime.Now);
            c.Store.SavedWorks[work.Id] = work;
            return Results.Ok(work);
        });

        api.MapDelete("savedworks/{id:int}", (int id, Caller c) =>
        {
            if (!c.Store.SavedWorks.TryGetValue(id, out var w)) return Errors.NotFound("No existe la serie modelo.");
            if (c.Store.Folders[w.FolderId].UsuarioId != c.Id) return Errors.Forbidden;
            c.Store.SavedWorks.Remove(id);
            return Results.Ok();
        });
    }

    private static ApiCatalogItem ToItem(Catalog x) =>
        new(x.Id, x.Nombre, x.Abreviatura, x.UsuarioId != null, x.Kind == "works" ? x.Nombre : null);
}
