/*
 * Shows one training session's attendance for one team's swimmers, grouped by group, and saves
 * marks through the injected API client. When parameters arrive, OnParametersSetAsync loads data
 * once for each distinct SessionId and TeamId pair. LoadAsync builds groupRows and the attendance
 * map, and BuildRenderTree draws from those two. The per-group and per-athlete buttons call
 * MarkGroup or MarkIndividual, which save first and change the local map only after the API
 * reports success. The shared saving flag disables every button and makes any second save request
 * return early until the first one finishes.
 */
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welrorix.Components.Shared;

public class AttendancePanel : ComponentBase
{
    [Parameter] public int SessionId { get; set; }
    [Parameter] public int TeamId { get; set; }
    [Inject] private WelrorixApiClient Api { get; set; } = default!;

    private readonly List<GroupRow> groupRows = new();
    /// <summary>
    /// Maps an athlete-group relation id to true for present or false for absent; a relation with
    /// no entry has no recorded attendance.
    /// </summary>
    private readonly Dictionary<int, bool> attendance = new();
    /// <summary>
    /// Starts true so the first render shows the loading text; if either id is never positive,
    /// LoadAsync never runs and the loading text stays.
    /// </summary>
    private bool loading = true;
    private bool saving;
    private string? error;
    private string? message;
    /// <summary>
    /// Both start at 0, and ids of 0 or less are rejected before loading, so the first valid pair
    /// always differs and triggers a load.
    /// </summary>
    private int loadedSessionId;
    private int loadedTeamId;

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to match elements between renders, so
    /// they must stay constant for each source position; loop bodies reuse the same numbers on
    /// every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "attendance-panel");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "attendance-panel-heading");
        builder.AddMarkupContent(4, "<div><h6>Asistencia de nadadores</h6>\n            <small>Marca la asistencia por grupo o individualmente.</small></div>");
        if (saving)
            builder.AddMarkupContent(5, "<span class=\"session-loading-label\">Guardando...</span>");
        builder.CloseElement();

        // Every operation clears both error and message before it starts, so after any load or
        // save at most one of the two alerts is shown.
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "alert alert-danger attendance-message");
            builder.AddContent(8, error);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-success attendance-message");
            builder.AddContent(11, message);
            builder.CloseElement();
        }

        // Loading is checked first, so the empty text appears only after a load has finished; a
        // failed first load leaves groupRows empty and shows the empty text under the error.
        if (loading)
        {
            builder.AddMarkupContent(12, "<div class=\"session-report-loading\"><span class=\"session-loading-label\">Cargando nadadores...</span></div>");
        }
        else if (groupRows.Count == 0)
        {
            builder.AddMarkupContent(13, "<div class=\"attendance-empty\">No hay nadadores asignados a grupos en este equipo.</div>");
        }
        else
        {
            foreach (var group in groupRows)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "attendance-group");

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "attendance-group-heading");
                builder.OpenElement(18, "strong");
                builder.AddContent(19, group.Group.Nombre);
                builder.CloseElement();
                builder.AddMarkupContent(20, " ");
                builder.OpenElement(21, "span");
                builder.AddContent(22, group.Members.Count);
                builder.AddContent(23, " nadadores");
                builder.CloseElement();
                builder.AddMarkupContent(24, " ");

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "attendance-group-actions");
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "adminator-primary-button");
                // Each foreach iteration has its own group variable, so every button captures the
                // group of its own row.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkGroup(group, true)));
                builder.AddAttribute(31, "disabled", saving);
                builder.AddContent(32, "Todos presentes");
                builder.CloseElement();
                builder.AddMarkupContent(33, " ");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "adminator-secondary-button");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkGroup(group, false)));
                builder.AddAttribute(38, "disabled", saving);
                builder.AddContent(39, "Todos ausentes");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, " ");

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "attendance-athletes");
                foreach (var member in group.Members)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "attendance-athlete-row");
                    builder.OpenElement(45, "span");
                    builder.AddContent(46, FullName(member.Athlete));
                    builder.CloseElement();
                    builder.AddMarkupContent(47, " ");

                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "attendance-athlete-actions");
                    builder.OpenElement(50, "button");
                    builder.AddAttribute(51, "type", "button");
                    // When a relation has no entry, IsPresent and IsAbsent are both false, so
                    // neither button is highlighted.
                    builder.AddAttribute(52, "class", "attendance-status-button " + (IsPresent(member.Relation.Id) ? "is-selected" : string.Empty));
                    builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkIndividual(member, true)));
                    builder.AddAttribute(54, "disabled", saving);
                    builder.AddContent(55, "Presente");
                    builder.CloseElement();
                    builder.AddMarkupContent(56, " ");
                    builder.OpenElement(57, "button");
                    builder.AddAttribute(58, "type", "button");
                    builder.AddAttribute(59, "class", "attendance-status-button attendance-status-absent " + (IsAbsent(member.Relation.Id) ? "is-selected" : string.Empty));
                    builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkIndividual(member, false)));
                    builder.AddAttribute(61, "disabled", saving);
                    builder.AddContent(62, "Ausente");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (SessionId <= 0 || TeamId <= 0)
            return;

        // Skipping a repeated pair keeps parent re-renders from refetching and replacing
        // attendance marked since the last load.
        if (SessionId == loadedSessionId && TeamId == loadedTeamId)
            return;

        loadedSessionId = SessionId;
        loadedTeamId = TeamId;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        loading = true;
        error = message = null;
        try
        {
            // Only visible groups, ordered by name, and only visible group memberships take part.
            var groups = (await Api.GetGroupsAsync(TeamId)).Where(x => x.Visible).OrderBy(x => x.Nombre).ToList();
            var relations = (await Api.GetAthleteGroupsAsync(TeamId)).Where(x => x.Visible).ToList();
            var athletes = await Api.GetAthletesAsync(TeamId, null);
            var existing = await Api.GetAttendanceByTeamAsync(SessionId, TeamId);
            // ToDictionary throws on a duplicate athlete Id; the catch below turns that into the
            // error text.
            var athletesById = athletes.ToDictionary(x => x.Id);

            // The map and the rows are cleared only after all four fetches succeed, so a failed
            // fetch keeps the previous data on screen.
            attendance.Clear();
            // If two records share a relation id, the later one wins.
            foreach (var item in existing)
                attendance[item.DeportistaGrupoId] = item.Asistio;

            groupRows.Clear();
            foreach (var group in groups)
            {
                // A membership whose athlete is missing from the athlete list is dropped; members
                // are sorted by the same full name that is displayed.
                var members = relations
                    .Where(x => x.GrupoId == group.Id && athletesById.ContainsKey(x.DeportistaId))
                    .Select(x => new MemberRow(x, athletesById[x.DeportistaId]))
                    .OrderBy(x => FullName(x.Athlete))
                    .ToList();
                // Groups left with no members are omitted, so a team whose groups are all empty
                // shows the empty text.
                if (members.Count > 0)
                    groupRows.Add(new GroupRow(group, members));
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    private async Task MarkGroup(GroupRow group, bool attended)
    {
        // Ignores a click that arrives while a save is in flight; the buttons are also disabled
        // for that time.
        if (saving) return;
        saving = true;
        error = message = null;
        try
        {
            // Builds one request per displayed member, keyed by membership id, all carrying the
            // same attended value.
            var items = group.Members
                .Select(x => new ApiAttendanceRequest(x.Relation.Id, SessionId, attended))
                .ToList();
            // A false result is turned into an exception so the catch shows it and the local map
            // stays unchanged.
            if (!await Api.ReplaceGroupAttendanceAsync(group.Group.Id, SessionId, items))
                throw new InvalidOperationException("No se pudo guardar la asistencia del grupo.");

            // The map changes only after the group save is confirmed, so the highlights match what
            // was stored.
            foreach (var member in group.Members)
                attendance[member.Relation.Id] = attended;
            message = attended
                ? $"Todo el grupo {group.Group.Nombre} fue marcado como presente."
                : $"Todo el grupo {group.Group.Nombre} fue marcado como ausente.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    private async Task MarkIndividual(MemberRow member, bool attended)
    {
        if (saving) return;
        saving = true;
        error = message = null;
        try
        {
            // A null result means the save failed and is reported through the same error path as
            // an exception.
            var saved = await Api.SaveAttendanceAsync(member.Relation.Id, SessionId, attended);
            if (saved is null)
                throw new InvalidOperationException("No se pudo guardar la asistencia.");
            // Unlike MarkGroup, this sets no success message; the changed highlight is the only
            // feedback.
            attendance[member.Relation.Id] = attended;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// A relation with no entry counts as neither present nor absent.
    /// </summary>
    private bool IsPresent(int relationId) => attendance.TryGetValue(relationId, out var value) && value;
    private bool IsAbsent(int relationId) => attendance.TryGetValue(relationId, out var value) && !value;

    /// <summary>
    /// Joins Apellido, Materno and Nombre, skipping blank parts; for example "Diaz", "" and "Ana"
    /// give "Diaz Ana". The same text is used as the sort key.
    /// </summary>
    private static string FullName(ApiAthlete x) =>
        string.Join(" ", new[] { x.Apellido, x.Materno, x.Nombre }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Pairs a group with its sorted members, built once per load and captured by the group
    /// buttons.
    /// </summary>
    private sealed record GroupRow(ApiGroup Group, List<MemberRow> Members);
    /// <summary>
    /// Links a membership, whose Id keys the attendance map and the API calls, to the athlete whose
    /// name is displayed.
    /// </summary>
    private sealed record MemberRow(ApiAthleteGroup Relation, ApiAthlete Athlete);
}
