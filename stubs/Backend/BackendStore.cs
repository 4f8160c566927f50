// Sustituto del backend de Welrorix (no es el backend real): almacén en memoria, sin base de datos.
using System.Security.Cryptography;
using System.Text;
using Welrorix.Services;

namespace Welrorix.Backend;

/// <summary>Almacén único en memoria. Cada petición toma <see cref="Gate"/> mientras lo usa.</summary>
public sealed class BackendStore
{
    internal readonly SemaphoreSlim Gate = new(1, 1);
    internal readonly byte[] TokenKey = RandomNumberGenerator.GetBytes(32);
    private int lastId;
    internal int NextId() => ++lastId;

    internal readonly List<User> Users = [];
    internal readonly List<ApiCountry> Countries = [];
    internal readonly Dictionary<int, Catalog> Catalogs = [];
    internal readonly Dictionary<int, ApiFolder> Folders = [];
    internal readonly Dictionary<int, ApiSavedWork> SavedWorks = [];
    internal readonly Dictionary<int, ApiTeam> Teams = [];
    internal readonly Dictionary<int, ApiGroup> Groups = [];
    internal readonly Dictionary<int, ApiAthleteGroup> AthleteGroups = [];
    internal readonly Dictionary<int, ApiPechista> Pechistas = [];
    internal readonly Dictionary<int, ApiPechistaAthlete> PechistaAthletes = [];
    internal readonly Dictionary<int, ApiAthlete> Athletes = [];
    internal readonly Dictionary<int, Link> Links = [];
    internal readonly Dictionary<int, Invitation> Invitations = [];
    internal readonly Dictionary<int, ApiSession> Sessions = [];
    internal readonly Dictionary<int, ApiConfiguration> Configurations = [];
    internal readonly Dictionary<int, ApiSeries> Series = [];
    internal readonly Dictionary<int, ApiAttendance> Attendance = [];
    internal readonly Dictionary<int, ApiControl> Controls = [];
    internal readonly Dictionary<int, ApiStroke> Strokes = [];

    internal static readonly string[] Kinds = ["styles", "equipment", "intensities", "seriestypes", "works", "courses"];

    internal BackendStore()
    {
        // Solo se siembran catálogos; todo lo demás llega por las peticiones.
        Seed("styles", ("Libre", "lib"), ("Espalda", "esp"), ("Pecho", "pec"), ("Mariposa", "mar"), ("Combinado", "com"));
        Seed("equipment", ("Paletas", "pal"), ("Aletas", "ale"), ("Tabla", "tab"), ("Pullbuoy", "pul"));
        Seed("intensities", ("Regenerativo", "reg"), ("Aeróbico", "ae"), ("Umbral", "um"), ("VO2 máx", "vo"), ("Velocidad", "vel"));
        Seed("seriestypes", ("Continua", "con"), ("Intervalos", "int"), ("Progresiva", "pro"), ("Sprint", "spr"));
        Seed("works", ("Calentamiento", ""), ("Técnica", ""), ("Principal", ""), ("Vuelta a la calma", ""));
        Seed("courses", ("Piscina 25 m", ""), ("Piscina 50 m", ""));
        foreach (var (name, code) in new[] { ("Argentina", "AR"), ("Bolivia", "BO"), ("Chile", "CL"), ("Colombia", "CO"),
                     ("Ecuador", "EC"), ("España", "ES"), ("México", "MX"), ("Perú", "PE") })
            Countries.Add(new ApiCountry(Countries.Count + 1, name, code));
    }

    private void Seed(string kind, params (string Name, string Code)[] items)
    {
        foreach (var (name, code) in items)
        {
            var id = NextId();
            Catalogs[id] = new Catalog(id, kind, name, code, null, true);
        }
    }

    /// <summary>Solo para pruebas en proceso: marca la membresía del usuario como activa y VIP.</summary>
    public void ActivateMembershipForTests(string userId)
    {
        Gate.Wait();
        try { (UserById(userId) ?? throw new ArgumentException("Usuario desconocido.", nameof(userId))).Paid = true; }
        finally { Gate.Release(); }
    }

    internal User? UserById(string? id) => Users.FirstOrDefault(u => u.Id == id);
    internal static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    internal bool IsStaff(int teamId, User u) =>
        Invitations.Values.Any(i => i.EquipoId == teamId && i.Aceptada && Same(i.Email, u.Email));

    internal bool OwnerPaid(int teamId) =>
        Teams.TryGetValue(teamId, out var t) && UserById(t.UsuarioId)?.Paid == true;

    internal string? Name(int id) => Catalogs.TryGetValue(id, out var c) ? c.Nombre : null;

    internal IEnumerable<Catalog> VisibleCatalog(string kind, string userId) =>
        Catalogs.Values.Where(c => c.Kind == kind && c.Visible && (c.UsuarioId is null || c.UsuarioId == userId)).OrderBy(c => c.Id);

    internal ApiGroup? TodosGroup(int teamId) => Groups.Values.FirstOrDefault(g => g.EquipoId == teamId && g.Todos);

    /// <summary>Vínculos deportista-grupo (visibles) de los grupos visibles de un equipo.</summary>
    internal IEnumerable<ApiAthleteGroup> TeamRelations(int teamId) => AthleteGroups.Values
        .Where(r => r.Visible && Groups.TryGetValue(r.GrupoId, out var g) && g.EquipoId == teamId && g.Visible);

    /// <summary>Equipo del vínculo deportista-grupo (incluso si ya no es visible).</summary>
    internal int TeamOfRelation(int relationId) =>
        AthleteGroups.TryGetValue(relationId, out var r) && Groups.TryGetValue(r.GrupoId, out var g) ? g.EquipoId : 0;

    internal ApiSwimmerAccess ToAccess(Link l)
    {
        Athletes.TryGetValue(l.DeportistaId, out var a);
        Teams.TryGetValue(l.EquipoId, out var t);
        return new ApiSwimmerAccess(l.Id, l.EquipoId, l.DeportistaId, l.Estado, l.UsuarioId, t?.Nombre,
            a?.Nombre, a?.Apellido, a?.Materno, a?.Dni, OwnerPaid(l.EquipoId));
    }

    internal ApiStaffInvitation ToInvitation(Invitation i)
    {
        var invited = Users.FirstOrDefault(u => Same(u.Email, i.Email));
        return new ApiStaffInvitation(i.Id, i.EquipoId, Teams.TryGetValue(i.EquipoId, out var t) ? t.Nombre : "",
            i.Email, invited?.FullName ?? invited?.UserName ?? i.Email, i.Fecha, i.Aceptada, true);
    }

    internal IEnumerable<ApiSeries> SeriesOf(int sessionId) => Series.Values.Where(x => x.SesionId == sessionId).OrderBy(x => x.Id);
    internal double Metres(int sessionId) => SeriesOf(sessionId).Sum(x => x.Cantidad);

    /// <summary>Crea la sesión y su configuración (primeros elementos de los catálogos, Paso 0).</summary>
    internal ApiSession AddSession(ApiSession s, ApiConfiguration? copyFrom)
    {
        var session = s with { Id = NextId() };
        Sessions[session.Id] = session;
        int First(string kind) => VisibleCatalog(kind, s.UsuarioId).FirstOrDefault()?.Id ?? 0;
        var config = copyFrom ?? new ApiConfiguration(0, First("intensities"), First("seriestypes"), 0, First("styles"), First("works"), 0, 0, 0);
        config = config with { Id = NextId(), SesionId = session.Id, CursoId = session.CursoId, FolderId = session.FolderId };
        Configurations[config.Id] = config;
        return session;
    }

    /// <summary>Segundos de un Paso leído como mmss (140 = 1:40 = 100 s).</summary>
    internal static double StepSeconds(double paso)
    {
        var abs = Math.Abs(paso);
        return Math.Floor(abs / 100) * 60 + abs % 100;
    }

    internal static double SeriesSeconds(ApiSeries x)
    {
        if (x.TiempoExtraSegundos > 0) return x.TiempoExtraSegundos;
        if (x.Paso > 0) return x.Cantidad * StepSeconds(x.Paso) / 100;
        if (x.Paso < 0)
        {
            var text = (x.LoQueEscribio ?? "").Trim();
            var cut = text.IndexOfAny(['x', 'X']);
            var reps = cut > 0 && int.TryParse(text[..cut], out var n) ? n : 1;
            return reps * StepSeconds(x.Paso);
        }
        return 0;
    }

    internal ApiSessionDetail Detail(ApiSession s)
    {
        var series = SeriesOf(s.Id).Select(x => new ApiSeriesDetail(
            x.Id, x.Cantidad, x.Paso, SeriesSeconds(x), x.TiempoExtraSegundos, x.LoQueEscribio,
            Name(x.IntensidadId)!, Catalogs.TryGetValue(x.IntensidadId, out var i) ? i.Abreviatura : null!,
            Name(x.TipoSerieId)!, Catalogs.TryGetValue(x.TipoSerieId, out var t) ? t.Abreviatura : null!,
            Name(x.TrabajoId)!,
            (x.EstiloIds ?? []).Select(Name).OfType<string>().ToList(),
            (x.EquipamientoIds ?? []).Select(Name).OfType<string>().ToList(),
            (x.GrupoIds ?? []).Select(g => Groups.TryGetValue(g, out var grp) ? grp.Nombre : null).OfType<string>().ToList(),
            [])).ToList();
        Teams.TryGetValue(s.EquipoId, out var team);
        Folders.TryGetValue(s.FolderId, out var folder);
        var config = Configurations.Values.FirstOrDefault(c => c.SesionId == s.Id);
        return new ApiSessionDetail(s.Id, s.Fecha, s.EquipoId, team?.Nombre ?? "", s.CursoId, Name(s.CursoId) ?? "",
            s.FolderId, folder?.Nombre ?? "", s.Escrito, s.UsuarioId, series, series.Sum(x => x.Cantidad),
            series.Sum(x => x.TiempoSegundos), config!);
    }

    internal static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
}

/// <summary>Usuario registrado: su id es también el id de su perfil.</summary>
internal sealed class User
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string UserName { get; init; }
    public required string Email { get; init; }
    public required string Role { get; init; }
    public string? InvitadoPor { get; init; }
    public required byte[] Salt { get; init; }
    public required byte[] PasswordHash { get; init; }
    public bool Confirmed { get; set; }
    public bool Paid { get; set; }
    public ApiProfile? Profile { get; set; }
    public string? FullName => Profile is null ? null : $"{Profile.Nombre} {Profile.Apellidos}".Trim();
}

internal sealed record Catalog(int Id, string Kind, string Nombre, string Abreviatura, string? UsuarioId, bool Visible);
internal sealed record Link(int Id, int EquipoId, int DeportistaId, string UsuarioId, string Estado);
internal sealed record Invitation(int Id, int EquipoId, string Email, DateOnly Fecha, bool Aceptada);

/// <summary>Quien llama (por su token) y el almacén; da los controles de propiedad.</summary>
internal sealed class Caller(BackendStore store)
{
    public BackendStore Store { get; } = store;
    public User User { get; set; } = null!;
    public string Id => User.Id;

    /// <summary>Solo el propio usuario puede consultar lo que cuelga de su id.</summary>
    public IResult? Self(string userId) => userId == User.Id ? null : Errors.Forbidden;

    /// <summary>Equipo visible: escribir exige ser el dueño; leer admite al staff aceptado.</summary>
    public IResult? Team(int teamId, bool write = true)
    {
        if (!Store.Teams.TryGetValue(teamId, out var t) || !t.Visible) return Errors.NotFound("No existe el equipo.");
        return t.UsuarioId == User.Id || (!write && Store.IsStaff(teamId, User)) ? null : Errors.Forbidden;
    }

    public IResult? Group(int groupId, bool write = true) =>
        Store.Groups.TryGetValue(groupId, out var g) && g.Visible ? Team(g.EquipoId, write) : Errors.NotFound("No existe el grupo.");

    public IResult? Folder(int folderId) =>
        !Store.Folders.TryGetValue(folderId, out var f) || !f.Visible ? Errors.NotFound("No existe la carpeta.")
        : f.UsuarioId == User.Id ? null : Errors.Forbidden;
}

/// <summary>Errores como texto plano en español (el cliente de la app los muestra tal cual).</summary>
internal static class Errors
{
    public static IResult Text(int status, string message) => Results.Text(message, "text/plain", Encoding.UTF8, status);
    public static IResult NotFound(string message) => Text(404, message);
    public static IResult Bad(string message) => Text(400, message);
    public static IResult Forbidden => Text(403, "No tienes permiso para esta operación.");

    // Filtros de consulta: un valor vacío (p. ej. "?groupId=") cuenta como ausente.
    public static int? Int(string? value) => int.TryParse(value, out var n) ? n : null;
    public static DateTime? Day(string? value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;
}
