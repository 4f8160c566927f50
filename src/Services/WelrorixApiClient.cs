/*
 * Every endpoint method is a thin wrapper that builds a relative URL and picks one of four
 * helpers, all built on SendAsync. SendAsync first awaits the authentication state provider, then
 * attaches its bearer token and a JSON or raw body. SucceedsAsync reduces the response to its
 * status, FindAsync reads JSON or yields null, and EnsureAsync throws with the response text.
 * RunAsync, ListAsync and BytesAsync build on EnsureAsync. Query and Day turn optional filters
 * into a query string.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Forms;

namespace Welrorix.Services;

/// <summary>
/// Cliente HTTP del API de Welrorix que usan las páginas. Envía el token de la
/// sesión actual y sigue la convención de fallos del contrato: los métodos que
/// devuelven <c>bool</c> responden false, los que devuelven <c>T?</c> responden
/// null, y los demás lanzan <see cref="InvalidOperationException"/> con el texto
/// de la respuesta.
/// </summary>
public sealed class WelrorixApiClient
{
    /// <summary>
    /// Per the registrations in Program.cs, both the client and the provider are scoped. The
    /// provider is the same instance that Blazor receives as its AuthenticationStateProvider.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly SessionAuthenticationStateProvider _state;

    public WelrorixApiClient(HttpClient httpClient, SessionAuthenticationStateProvider state)
    {
        _httpClient = httpClient;
        _state = state;
    }

    public string AthleteTemplateUrl => new Uri(_httpClient.BaseAddress!, "api/athletes/template").ToString();

    // Membresía y estado del API

    public Task<ApiMembershipStatus?> GetMembershipStatusAsync() => FindAsync<ApiMembershipStatus>(HttpMethod.Get, "api/memberships/status");

    /// <summary>
    /// Goes through EnsureAsync, so a failed renewal throws InvalidOperationException with the
    /// response text rather than returning a flag.
    /// </summary>
    public Task RenewTrialMembershipAsync() => RunAsync(HttpMethod.Post, "api/memberships/trial/renew");

    public async Task<bool> CheckConnectionAsync()
    {
        try
        {
            return await SucceedsAsync(HttpMethod.Get, "api/health");
        }
        catch
        {
            // Any exception counts as no connection, including network failures and failures while
            // loading the session, so callers never see one from this method.
            return false;
        }
    }

    // Perfil y países

    public Task<IReadOnlyList<ApiCountry>> GetCountriesAsync() => ListAsync<ApiCountry>("api/countries");

    public Task<ApiProfile?> GetMyProfileAsync() => FindAsync<ApiProfile>(HttpMethod.Get, "api/profiles/me");

    /// <summary>
    /// PUT returns the profile as the server stored it, or null when the status is not a success.
    /// </summary>
    public Task<ApiProfile?> SaveMyProfileAsync(ApiProfile profile) => FindAsync<ApiProfile>(HttpMethod.Put, "api/profiles/me", profile);

    // Catálogos

    public Task<IReadOnlyList<ApiCatalogItem>> GetCatalogAsync(string url) => ListAsync<ApiCatalogItem>(url);

    /// <summary>
    /// The anonymous object is serialized with its runtime type, so these property names become the
    /// JSON fields: nombre, abreviatura and usuarioId.
    /// </summary>
    public Task<ApiCatalogItem?> CreateCatalogItemAsync(string endpoint, string name, string code, string userId) =>
        FindAsync<ApiCatalogItem>(HttpMethod.Post, $"api/{endpoint}", new { nombre = name, abreviatura = code, usuarioId = userId });

    public Task<bool> DeleteCatalogItemAsync(string endpoint, int id) => SucceedsAsync(HttpMethod.Delete, $"api/{endpoint}/{id}");

    public Task<IReadOnlyList<ApiLookupItem>> GetStylesAsync(string userId) => ListAsync<ApiLookupItem>($"api/styles/All/user/{userId}");

    public Task<IReadOnlyList<ApiLookupItem>> GetEquipmentsAsync(string userId) => ListAsync<ApiLookupItem>($"api/equipment/All/user/{userId}");

    public Task<IReadOnlyList<ApiLookupItem>> GetIntensitiesAsync(string userId) => ListAsync<ApiLookupItem>($"api/intensities/All/user/{userId}");

    public Task<IReadOnlyList<ApiLookupItem>> GetSeriesTypesAsync(string userId) => ListAsync<ApiLookupItem>($"api/seriestypes/All/user/{userId}");

    /// <summary>
    /// ListAsync has already thrown on failure, so filtering only sees a successful list. For
    /// example, three works with one not Visible yield two ApiWorkItems carrying only Id and
    /// Detalle.
    /// </summary>
    public async Task<IReadOnlyList<ApiWorkItem>> GetWorksAsync(string userId) =>
        (await ListAsync<ApiWorkCatalogItem>($"api/works/All/user/{userId}"))
            .Where(x => x.Visible)
            .Select(x => new ApiWorkItem(x.Id, x.Detalle))
            .ToList();

    public Task<IReadOnlyList<ApiCourse>> GetCoursesAsync(string userId) => ListAsync<ApiCourse>($"api/courses/All/user/{userId}");

    // Carpetas y series modelo

    public Task<IReadOnlyList<ApiFolder>> GetFoldersAsync(string userId) => ListAsync<ApiFolder>($"api/folders/All/user/{userId}");

    public Task<ApiFolder?> CreateFolderAsync(string name) => FindAsync<ApiFolder>(HttpMethod.Post, "api/folders", new { nombre = name });

    public Task<bool> DeleteFolderAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/folders/{id}");

    public Task<IReadOnlyList<ApiSavedWork>> GetSavedWorksAsync(int folderId) => ListAsync<ApiSavedWork>($"api/savedworks/folder/{folderId}");

    /// <summary>
    /// The folderId shorthand becomes a JSON field named folderId next to nombre and texto.
    /// </summary>
    public Task<ApiSavedWork?> CreateSavedWorkAsync(string name, string text, int folderId) =>
        FindAsync<ApiSavedWork>(HttpMethod.Post, "api/savedworks", new { nombre = name, texto = text, folderId });

    public Task<bool> DeleteSavedWorkAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/savedworks/{id}");

    // Equipos, grupos y deportistas

    public Task<IReadOnlyList<ApiTeam>> GetTeamsAsync(string userId) => ListAsync<ApiTeam>($"api/teams/All/user/{userId}");

    /// <summary>
    /// Id 0 marks a new team and becomes POST api/teams; any other Id updates in place, e.g. Id 7
    /// becomes PUT api/teams/7. Groups, athletes and sessions use the same rule.
    /// </summary>
    public Task<ApiTeam?> SaveTeamAsync(ApiTeam team) =>
        FindAsync<ApiTeam>(team.Id == 0 ? HttpMethod.Post : HttpMethod.Put, team.Id == 0 ? "api/teams" : $"api/teams/{team.Id}", team);

    public Task<bool> DeleteTeamAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/teams/{id}");

    public Task<IReadOnlyList<ApiGroup>> GetGroupsAsync(int teamId) => ListAsync<ApiGroup>($"api/groups/team/{teamId}");

    public Task<ApiGroup?> SaveGroupAsync(ApiGroup group) =>
        FindAsync<ApiGroup>(group.Id == 0 ? HttpMethod.Post : HttpMethod.Put, group.Id == 0 ? "api/groups" : $"api/groups/{group.Id}", group);

    public Task<bool> DeleteGroupAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/groups/{id}");

    public Task<IReadOnlyList<ApiAthleteGroup>> GetAthleteGroupsAsync(int teamId) => ListAsync<ApiAthleteGroup>($"api/athletegroups/team/{teamId}");

    public Task<ApiAthleteGroup?> SaveAthleteGroupAsync(int athleteId, int groupId) =>
        FindAsync<ApiAthleteGroup>(HttpMethod.Post, "api/athletegroups", new { deportistaId = athleteId, grupoId = groupId });

    public Task<bool> DeleteAthleteGroupAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/athletegroups/{id}");

    public Task<IReadOnlyList<ApiPechista>> GetPechistasAsync(int teamId) => ListAsync<ApiPechista>($"api/pechistas/team/{teamId}");

    public Task<ApiPechista?> GetPechistaAsync(int groupId) => FindAsync<ApiPechista>(HttpMethod.Get, $"api/pechistas/group/{groupId}");

    /// <summary>
    /// Sends no body; a null body leaves the request without content.
    /// </summary>
    public Task<ApiPechista?> CreatePechistaAsync(int groupId) => FindAsync<ApiPechista>(HttpMethod.Post, $"api/pechistas/group/{groupId}");

    public Task<bool> DeletePechistaAsync(int groupId) => SucceedsAsync(HttpMethod.Delete, $"api/pechistas/group/{groupId}");

    public Task<IReadOnlyList<ApiPechistaAthlete>> GetPechistaAthletesAsync(int groupId) => ListAsync<ApiPechistaAthlete>($"api/pechistas/group/{groupId}/athletes");

    public Task<bool> AddPechistaAthleteAsync(int pechistaId, int athleteId) => SucceedsAsync(HttpMethod.Post, $"api/pechistas/{pechistaId}/athletes/{athleteId}");

    public Task<bool> RemovePechistaAthleteAsync(int pechistaId, int athleteId) => SucceedsAsync(HttpMethod.Delete, $"api/pechistas/{pechistaId}/athletes/{athleteId}");

    /// <summary>
    /// The group filter is appended only when given: team 4 with group 9 requests
    /// api/athletes/team/4?groupId=9, and with no group it requests api/athletes/team/4.
    /// </summary>
    public Task<IReadOnlyList<ApiAthlete>> GetAthletesAsync(int teamId, int? groupId = null) =>
        ListAsync<ApiAthlete>($"api/athletes/team/{teamId}" + (groupId is null ? string.Empty : $"?groupId={groupId}"));

    public Task<ApiAthlete?> SaveAthleteAsync(ApiAthlete athlete) =>
        FindAsync<ApiAthlete>(athlete.Id == 0 ? HttpMethod.Post : HttpMethod.Put, athlete.Id == 0 ? "api/athletes" : $"api/athletes/{athlete.Id}", athlete);

    public Task<bool> DeleteAthleteAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/athletes/{id}");

    public async Task<ApiAthleteImportResult> ImportAthletesAsync(int teamId, IBrowserFile file)
    {
        using var content = new MultipartFormDataContent();
        // Reading past 10 * 1024 * 1024 = 10,485,760 bytes makes the browser file stream throw, so
        // larger files fail during the upload.
        var stream = new StreamContent(file.OpenReadStream(10 * 1024 * 1024));
        // An empty browser-reported type falls back to the generic binary type so the part always
        // has a Content-Type.
        stream.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
        // The form field is named file and keeps the user's original file name.
        content.Add(stream, "file", file.Name);
        // A rejected import throws InvalidOperationException carrying the server's response text.
        // The response is disposed after its JSON result is read.
        using var response = await EnsureAsync(HttpMethod.Post, $"api/athletes/team/{teamId}/import", content);
        return (await response.Content.ReadFromJsonAsync<ApiAthleteImportResult>())!;
    }

    // Enlaces de nadadores

    public Task<IReadOnlyList<ApiSwimmerAccess>> GetTeamSwimmerLinksAsync(int teamId) => ListAsync<ApiSwimmerAccess>($"api/swimmerlinks/team/{teamId}");

    public Task<IReadOnlyList<ApiSwimmerAccess>> GetPendingSwimmerLinksAsync() => ListAsync<ApiSwimmerAccess>("api/swimmerlinks/pending");

    /// <summary>
    /// Approve, reject and remove return only whether the server accepted the call; no updated link
    /// is read back.
    /// </summary>
    public Task<bool> ApproveSwimmerLinkAsync(int id) => SucceedsAsync(HttpMethod.Post, $"api/swimmerlinks/{id}/approve");

    public Task<bool> RejectSwimmerLinkAsync(int id) => SucceedsAsync(HttpMethod.Post, $"api/swimmerlinks/{id}/reject");

    public Task<bool> RemoveSwimmerLinkAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/swimmerlinks/{id}");

    public Task<IReadOnlyList<ApiSwimmerAccess>> GetAvailableSwimmerLinksAsync() => ListAsync<ApiSwimmerAccess>("api/swimmerlinks/mine");

    // Staff

    public Task<IReadOnlyList<ApiStaffCoach>> SearchStaffCoachesAsync(string search) =>
        ListAsync<ApiStaffCoach>($"api/staff/coaches?search={Uri.EscapeDataString(search)}");

    /// <summary>
    /// The body carries the team id as equipoId plus the email address.
    /// </summary>
    public Task<ApiStaffInvitation?> InviteStaffAsync(int teamId, string email) =>
        FindAsync<ApiStaffInvitation>(HttpMethod.Post, "api/staff/invitations", new { equipoId = teamId, email });

    public Task<IReadOnlyList<ApiStaffInvitation>> GetSentStaffInvitationsAsync() => ListAsync<ApiStaffInvitation>("api/staff/invitations/sent");

    public Task<IReadOnlyList<ApiStaffInvitation>> GetReceivedStaffInvitationsAsync() => ListAsync<ApiStaffInvitation>("api/staff/invitations/received");

    public Task<bool> AcceptStaffInvitationAsync(int id) => SucceedsAsync(HttpMethod.Post, $"api/staff/invitations/{id}/accept");

    public Task<bool> RemoveStaffInvitationAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/staff/invitations/{id}");

    // Sesiones de entrenamiento

    public Task<IReadOnlyList<ApiSession>> GetSessionsAsync(int teamId) => ListAsync<ApiSession>($"api/sessions/team/{teamId}");

    public Task<ApiSessionDetail?> GetSessionDetailAsync(int id) => FindAsync<ApiSessionDetail>(HttpMethod.Get, $"api/sessions/{id}/detail");

    public Task<ApiSession?> SaveSessionAsync(ApiSession session) =>
        FindAsync<ApiSession>(session.Id == 0 ? HttpMethod.Post : HttpMethod.Put, session.Id == 0 ? "api/sessions" : $"api/sessions/{session.Id}", session);

    /// <summary>
    /// The whole series list is sent as one JSON array in a PUT, and any failure throws with the
    /// response text.
    /// </summary>
    public Task ReplaceSeriesAsync(int sessionId, IEnumerable<ApiSeries> series) => RunAsync(HttpMethod.Put, $"api/sessions/{sessionId}/series", series);

    /// <summary>
    /// The new date is sent as a body field named fecha; the copy comes back, or null on failure.
    /// </summary>
    public Task<ApiSession?> CopySessionAsync(int id, DateTime fecha) => FindAsync<ApiSession>(HttpMethod.Post, $"api/sessions/{id}/copy", new { fecha });

    public Task<bool> DeleteSessionAsync(int id) => SucceedsAsync(HttpMethod.Delete, $"api/sessions/{id}");

    /// <summary>
    /// The configuration's Id is placed in the path, and the whole object is sent as the body.
    /// </summary>
    public Task<bool> UpdateConfigurationAsync(ApiConfiguration configuration) =>
        SucceedsAsync(HttpMethod.Put, $"api/configurations/{configuration.Id}", configuration);

    public Task<IReadOnlyList<ApiSession>> GetSwimmerSessionsAsync(int teamId) => ListAsync<ApiSession>($"api/sessions/swimmer/team/{teamId}");

    // Asistencia

    public Task<IReadOnlyList<ApiAttendance>> GetAttendanceByTeamAsync(int sessionId, int teamId) =>
        ListAsync<ApiAttendance>($"api/attendance/session/{sessionId}/team/{teamId}");

    public Task<ApiAttendance?> SaveAttendanceAsync(int athleteGroupId, int sessionId, bool attended) =>
        FindAsync<ApiAttendance>(HttpMethod.Post, "api/attendance", new ApiAttendanceRequest(athleteGroupId, sessionId, attended));

    /// <summary>
    /// The attendance rows for one group and session are sent as one JSON array; the result only
    /// reports success.
    /// </summary>
    public Task<bool> ReplaceGroupAttendanceAsync(int groupId, int sessionId, IEnumerable<ApiAttendanceRequest> items) =>
        SucceedsAsync(HttpMethod.Put, $"api/attendance/session/{sessionId}/group/{groupId}", items);

    // Controles de rendimiento

    public Task<IReadOnlyList<ApiControl>> GetControlsByTeamAsync(int teamId, int? athleteGroupId, DateTime? from, DateTime? to, int? distance, int? styleId) =>
        ListAsync<ApiControl>($"api/controls/team/{teamId}" + Query(
            ("athleteGroupId", athleteGroupId?.ToString()),
            ("from", Day(from)),
            ("to", Day(to)),
            ("distance", distance?.ToString()),
            ("styleId", styleId?.ToString())));

    public Task<ApiControl?> CreateControlAsync(ApiControlRequest request) => FindAsync<ApiControl>(HttpMethod.Post, "api/controls", request);

    /// <summary>
    /// Throws on failure, unlike CreateControlAsync, which returns null.
    /// </summary>
    public Task ReplaceStrokesAsync(int controlId, IReadOnlyList<ApiStrokeRequest> strokes) => RunAsync(HttpMethod.Put, $"api/controls/{controlId}/strokes", strokes);

    public Task<IReadOnlyList<ApiStroke>> GetStrokesAsync(int controlId) => ListAsync<ApiStroke>($"api/controls/{controlId}/strokes");

    // Reportes

    public Task<ApiDashboard?> GetDashboardAsync(DateTime date) => FindAsync<ApiDashboard>(HttpMethod.Get, "api/reports/dashboard" + Query(("date", Day(date))));

    public Task<IReadOnlyList<ApiDailyReport>> GetReportsAsync(string profileId, DateTime from, DateTime to) =>
        ListAsync<ApiDailyReport>($"api/reports/user/{profileId}" + Query(("from", Day(from)), ("to", Day(to))));

    /// <summary>
    /// The format becomes the last path segment. The dates become yyyy-MM-dd query values, and the
    /// raw response bytes are returned for saving.
    /// </summary>
    public Task<byte[]> DownloadReportAsync(string format, string profileId, DateTime from, DateTime to) =>
        BytesAsync($"api/reports/user/{profileId}/{format}" + Query(("from", Day(from)), ("to", Day(to))));

    /// <summary>
    /// A null teamId is dropped from the query, so only from and to are sent.
    /// </summary>
    public Task<IReadOnlyList<ApiSwimmerAttendance>> GetSwimmerAttendanceReportAsync(DateTime from, DateTime to, int? teamId) =>
        ListAsync<ApiSwimmerAttendance>("api/reports/swimmer/attendance" + Query(("from", Day(from)), ("to", Day(to)), ("teamId", teamId?.ToString())));

    public Task<ApiSwimmerMacrocycleReport?> GetSwimmerMacrocycleReportAsync(int teamId, DateTime from, DateTime to) =>
        FindAsync<ApiSwimmerMacrocycleReport>(HttpMethod.Get, "api/reports/swimmer/macrocycle" + Query(("teamId", teamId.ToString()), ("from", Day(from)), ("to", Day(to))));

    public Task<byte[]> DownloadSwimmerMacrocyclePdfAsync(int teamId, DateTime from, DateTime to) =>
        BytesAsync("api/reports/swimmer/macrocycle/pdf" + Query(("teamId", teamId.ToString()), ("from", Day(from)), ("to", Day(to))));

    // Envío de solicitudes

    private static string? Day(DateTime? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Omits pairs whose value is null and escapes values but not names. Query(("from", "x"),
    /// ("teamId", null)) gives "?from=x", and all-null input gives an empty string, so callers can
    /// always append the result.
    /// </summary>
    private static string Query(params (string Name, string? Value)[] values)
    {
        string query = string.Join("&", values
            .Where(x => x.Value is not null)
            .Select(x => $"{x.Name}={Uri.EscapeDataString(x.Value!)}"));
        return query.Length == 0 ? string.Empty : "?" + query;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body)
    {
        // Awaited for its effect on the provider before Token is read on the next lines; the
        // returned state itself is not used.
        await _state.GetAuthenticationStateAsync();
        // Disposing the request also disposes its content, including an HttpContent passed in by
        // the caller, as in ImportAthletesAsync.
        using var request = new HttpRequestMessage(method, url);
        // Without a token the request goes out with no Authorization header, and the server
        // decides the outcome.
        if (_state.Token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _state.Token);
        }

        // A ready HttpContent such as multipart form data is sent unchanged, and null means no
        // content. Anything else is serialized as JSON using its runtime type, so anonymous
        // objects keep all their properties.
        request.Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType()));
        // The response is returned undisposed; each helper below owns it and disposes it.
        return await _httpClient.SendAsync(request);
    }

    private async Task<bool> SucceedsAsync(HttpMethod method, string url, object? body = null)
    {
        using var response = await SendAsync(method, url, body);
        return response.IsSuccessStatusCode;
    }

    private async Task<T?> FindAsync<T>(HttpMethod method, string url, object? body = null) where T : class
    {
        using var response = await SendAsync(method, url, body);
        // A failed status returns null without reading the body. A success whose JSON body is null
        // also returns null, so callers cannot tell the two apart.
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>() : null;
    }

    private async Task<HttpResponseMessage> EnsureAsync(HttpMethod method, string url, object? body = null)
    {
        // Not under using because a successful response is handed to the caller, who disposes it.
        var response = await SendAsync(method, url, body);
        if (!response.IsSuccessStatusCode)
        {
            // The body text becomes the exception message, so the response is read first and then
            // disposed here, since the caller never receives it.
            string text = await response.Content.ReadAsStringAsync();
            response.Dispose();
            throw new InvalidOperationException(text);
        }

        return response;
    }

    private async Task RunAsync(HttpMethod method, string url, object? body = null)
    {
        // Only the success check matters; the body is discarded with the response.
        using var response = await EnsureAsync(method, url, body);
    }

    private async Task<IReadOnlyList<T>> ListAsync<T>(string url)
    {
        using var response = await EnsureAsync(HttpMethod.Get, url);
        // A JSON null body becomes an empty list, so list callers never get null.
        return await response.Content.ReadFromJsonAsync<List<T>>() ?? [];
    }

    private async Task<byte[]> BytesAsync(string url)
    {
        using var response = await EnsureAsync(HttpMethod.Get, url);
        // Reads the whole body into memory before the response is disposed.
        return await response.Content.ReadAsByteArrayAsync();
    }
}
