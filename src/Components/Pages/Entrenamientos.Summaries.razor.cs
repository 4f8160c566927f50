/*
 * Computes per-group training totals for the page and drives its startup load, its render hooks
 * and the reset for a new session. Group totals come from the converted preview rows when there
 * are any, otherwise from the selected session's stored series. Both paths expand the all-group
 * into every other group, add a Pechistas copy for groups that have pechistas, then sum distance
 * and seconds per group and Pechistas flag. Startup reads the user id from claims, loads teams,
 * folders, saved works, courses and the first team's data, then loads the catalogs in parallel.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Welrorix.Services;
using Microsoft.JSInterop;

namespace Welrorix.Components.Pages;

public partial class Entrenamientos : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// A team id with no matching team gives null, which never equals the user id, so the result is
    /// false.
    /// </summary>
    private bool CanManageSelectedTeam => teams.FirstOrDefault(x => x.Id == teamId)?.UsuarioId == userId;

    private List<PreviewRow> Preview => convertedSeries;

    /// <summary>
    /// An empty or whitespace search returns every saved work; otherwise name or text must contain
    /// it, ignoring case.
    /// </summary>
    private IEnumerable<ApiSavedWork> FilteredModelSeries => savedWorks.Where(x =>
        string.IsNullOrWhiteSpace(modelSeriesSearch) ||
        x.Nombre.Contains(modelSeriesSearch, StringComparison.OrdinalIgnoreCase) ||
        x.Texto.Contains(modelSeriesSearch, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Both bounds compare dates only, are inclusive and may each be absent.
    /// </summary>
    private IEnumerable<ApiSession> VisibleSessions => sessions.Where(x => !sessionFilterFrom.HasValue || x.Fecha.Date >= sessionFilterFrom.Value.Date).Where(x => !sessionFilterTo.HasValue || x.Fecha.Date <= sessionFilterTo.Value.Date).OrderBy(x => x.Fecha);
    /// <summary>
    /// Preview rows take priority over the selected session's series; with neither, the list is
    /// empty.
    /// </summary>
    private IReadOnlyList<GroupSummary> GroupSummaries => Preview.Count > 0
        ? BuildGroupSummariesFromPreview()
        : selectedDetail?.Series.Count > 0
            ? BuildGroupSummaries(selectedDetail.Series)
            : [];

    private IReadOnlyList<GroupSummary> BuildGroupSummariesFromPreview()
    {
        int allGroupId = groups.FirstOrDefault(x => x.Todos)?.Id ?? 0;
        var entries = Preview.Where(row => !row.IsRest).SelectMany(row =>
        {
            var ids = row.GrupoIds.Distinct().ToList();

            if (ids.Count == 0 && allGroupId > 0)
                ids.Add(allGroupId);

            ids = ExpandGroupIds(ids, allGroupId).ToList();

            // Each group id gets the row's full distance, e.g. 4 x 100 gives 400 meters.
            return ids.Select(groupId => (groupId, row.IsPechistas, row.TrabajoId, meters: row.Cantidad * row.Distancia, seconds: SeriesDurationSeconds(row.Cantidad, row.Distancia, row.Paso)));
        }).ToList();

        // Cuando una serie está dirigida a un grupo real, también debe contar para Pechistas.
        var pechistasFromGroups = entries
            .Where(x => !x.IsPechistas && pechistas.Any(p => p.GrupoId == x.groupId) && !entries.Any(y => y.IsPechistas && y.groupId == x.groupId && y.TrabajoId == x.TrabajoId))
            .Select(x => (x.groupId, IsPechistas: true, x.TrabajoId, x.meters, x.seconds))
            .ToList();

        // Added only after the copies are built, so the duplicate check above sees just the
        // original entries.
        entries.AddRange(pechistasFromGroups);

        return entries.GroupBy(x => new { x.groupId, x.IsPechistas }).Select(group =>
        {
            var g = groups.FirstOrDefault(x => x.Id == group.Key.groupId);
            return new GroupSummary((g?.Nombre ?? "Todos") + (group.Key.IsPechistas ? " - Pechistas" : string.Empty), group.Sum(x => x.meters), group.Sum(x => x.seconds), g?.Todos ?? false);
        }).OrderBy(x => x.Nombre).ToList();
    }

    /// <summary>
    /// Series with extra time above zero are left out of the totals.
    /// </summary>
    private IReadOnlyList<GroupSummary> BuildGroupSummaries(IReadOnlyList<ApiSeriesDetail> series)
    {
        string allGroupName = groups.FirstOrDefault(x => x.Todos)?.Nombre ?? "Todos";
        var entries = series.Where(item => item.TiempoExtraSegundos <= 0).SelectMany(item =>
        {
            var names = item.Grupos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) names.Add(allGroupName);
            names = ExpandGroupNames(names, allGroupName).ToList();
            // The Pechistas flag comes from the series' written text rather than from a row flag.
            bool isPechistas = IsPechistasText(item.LoQueEscribio);
            // Cantidad and TiempoSegundos fill the same slots that meters and seconds fill in the
            // preview path.
            return names.Select(name => (name, isPechistas, item.Trabajo, item.Cantidad, item.TiempoSegundos));
        }).ToList();

        // Cuando la serie está escrita para un grupo real, también cuentan sus Pechistas.
        var pechistasFromGroups = entries
            .Where(x => !x.isPechistas)
            .SelectMany(x => groups
                .Where(g => string.Equals(g.Nombre, x.name, StringComparison.OrdinalIgnoreCase))
                .Where(g => pechistas.Any(p => p.GrupoId == g.Id) || entries.Any(y => y.isPechistas && string.Equals(y.name, x.name, StringComparison.OrdinalIgnoreCase)))
                .Where(g => !entries.Any(y => y.isPechistas && string.Equals(y.name, x.name, StringComparison.OrdinalIgnoreCase) && string.Equals(y.Trabajo, x.Trabajo, StringComparison.OrdinalIgnoreCase)))
                .Select(g => (name: g.Nombre ?? x.name, isPechistas: true, x.Trabajo, x.Cantidad, x.TiempoSegundos)))
            .ToList();

        // A copy is made for a group that has pechistas or already has a Pechistas entry, and is
        // skipped when the same group and work already have a Pechistas entry.
        entries.AddRange(pechistasFromGroups);

        // The grouping key uses names as written, the label takes the first entry's spelling, and
        // only the non-Pechistas all-group summary is flagged as the all-group.
        return entries.GroupBy(x => new { x.name, x.isPechistas }).Select(group => new GroupSummary(group.First().name + (group.Key.isPechistas ? " - Pechistas" : string.Empty), group.Sum(x => x.Cantidad), group.Sum(x => x.TiempoSegundos), !group.Key.isPechistas && string.Equals(group.Key.name, allGroupName, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.Nombre).ToList();
    }

    /// <summary>
    /// Without the all-group id the ids are only deduplicated; with it, e.g. [1] where 1 is the
    /// all-group and groups 2 and 3 exist, the result is [1, 2, 3].
    /// </summary>
    private IEnumerable<int> ExpandGroupIds(IEnumerable<int> ids, int allGroupId)
    {
        var result = ids.Distinct().ToList();
        if (allGroupId <= 0 || !result.Contains(allGroupId)) return result;
        foreach (var group in groups.Where(x => !x.Todos && x.Id != allGroupId)) if (!result.Contains(group.Id)) result.Add(group.Id);
        return result;
    }

    /// <summary>
    /// Same expansion by name: blank names are dropped and matching ignores case.
    /// </summary>
    private IEnumerable<string> ExpandGroupNames(IEnumerable<string> names, string allGroupName)
    {
        var result = names.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (result.Any(x => string.Equals(x, allGroupName, StringComparison.OrdinalIgnoreCase)))
            foreach (var group in groups.Where(x => !x.Todos && !string.IsNullOrWhiteSpace(x.Nombre)))
                if (!result.Any(x => string.Equals(x, group.Nombre, StringComparison.OrdinalIgnoreCase))) result.Add(group.Nombre);
        return result;
    }

    protected override async Task OnInitializedAsync()
    {
        // Yielding first lets the component render once before any data is loaded.
        await Task.Yield();

        // Any exception stores its message in error, lists already filled stay filled, and the
        // finally clears loadingSessions even on the early return.
        try
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // NameIdentifier is tried before "sub"; with neither the page loads nothing.
            userId = authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? authState.User.FindFirst("sub")?.Value ?? string.Empty;

            if (string.IsNullOrWhiteSpace(userId))
                return;

            // Only visible teams are kept, and the first one is selected, or 0 when none remain.
            teams.AddRange((await Api.GetTeamsAsync(userId)).Where(x => x.Visible));
            teamId = teams.FirstOrDefault()?.Id ?? 0;
            folders.AddRange(await Api.GetFoldersAsync(userId));
            if (folders.Count > 0) folderId = folders[0].Id;
            await LoadSavedWorks();
            courses.AddRange((await Api.GetCoursesAsync(userId)).Where(x => x.Visible));
            courseId = courses.FirstOrDefault()?.Id ?? 0;

            if (teamId > 0)
            {
                sessions.AddRange((await Api.GetSessionsAsync(teamId)).OrderBy(x => x.Fecha));
                // Sessions are shown before the groups and pechistas have finished loading.
                loadingSessions = false; await InvokeAsync(StateHasChanged);
                groups.AddRange(await Api.GetGroupsAsync(teamId));
                pechistas.Clear();
                pechistas.AddRange(await Api.GetPechistasAsync(teamId));
            }

            // The five catalog calls run at once; once WhenAll completes, each await only reads a
            // finished result.
            var stylesTask = Api.GetStylesAsync(userId);
            var equipmentsTask = Api.GetEquipmentsAsync(userId);
            var intensitiesTask = Api.GetIntensitiesAsync(userId);
            var seriesTypesTask = Api.GetSeriesTypesAsync(userId);
            var worksTask = Api.GetWorksAsync(userId);

            await Task.WhenAll(stylesTask, equipmentsTask, intensitiesTask, seriesTypesTask, worksTask);

            styles.AddRange(await stylesTask);
            equipments.AddRange(await equipmentsTask);
            intensities.AddRange(await intensitiesTask);
            seriesTypes.AddRange(await seriesTypesTask);
            works.AddRange(await worksTask);
        }
        catch (Exception ex) { error = ex.Message; }
        finally { loadingSessions = false; }
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference is created once, on the first render, so later renders can hand it to
            // the editor script.
            editorReference = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("trainingActionMenus.initialize");
        }

        // Attach is called on every render while writing mode is on and a session detail is
        // selected.
        if (writingMode && selectedDetail is not null && editorReference is not null)
            await JS.InvokeVoidAsync("trainingEditor.attach", editor, editorReference);
    }

    public ValueTask DisposeAsync()
    {
        // The reference is null if the component is disposed before its first render completes.
        editorReference?.Dispose();
        return ValueTask.CompletedTask;
    }
    /// <summary>
    /// Returns the editor to a blank, editable session with id 0, today's date, the current time
    /// and the first course, clearing the modes, text, series and messages.
    /// </summary>
    private void NewSession()
    {
        viewOnly = false;
        selectedDetail = null;
        activeConfiguration = null;
        showConfigurationEditor = false;
        writingMode = false;
        observingMode = false;
        sessionId = 0;
        editing = true;
        writtenText = string.Empty;
        convertedSeries = new();
        ResetActiveSeries();
        sessionDay = DateTime.Today;
        sessionTime = TimeOnly.FromDateTime(DateTime.Now);
        courseId = courses.FirstOrDefault()?.Id ?? 0;
        showWorkSuggestions = showGroupSuggestions = false;
        showModelSeriesMenu = false;
        modelSeriesName = string.Empty;
        message = error = null;
    }


}
