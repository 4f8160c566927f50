using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welrorix.Components.Pages;

/// <summary>
/// Lists the sessions of one selected team, among the teams the swimmer has an ACTIVO link with.
/// One session's detail opens in a dialog.
/// </summary>
[Route("/mis-entrenamientos")]
public class MisEntrenamientos : ComponentBase
{
    private readonly List<ApiTeam> teams = [];
    private readonly List<ApiSession> sessions = [];
    /// <summary>
    /// Teams whose trainer has no active membership. Their sessions are never requested, and a
    /// warning replaces the list.
    /// </summary>
    private readonly HashSet<int> blockedTeamIds = [];
    private bool loading = true;
    private int teamId;
    private int sessionsRequest;
    private string? error;
    private ApiSessionDetail? detail;

    [Inject]
    private WelrorixApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Mis entrenamientos</h1><p class=\"adminator-welcome-text\">Consulta los entrenamientos compartidos por tus entrenadores.</p></div></div>");

        // The error alert renders above whatever follows, not instead of it.
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-danger");
            builder.AddContent(3, error);
            builder.CloseElement();
        }

        if (loading)
        {
            builder.AddMarkupContent(4, "<section class=\"adminator-card catalog-loading\">Cargando entrenamientos...</section>");
        }
        else if (teams.Count == 0)
        {
            builder.AddMarkupContent(5, "<section class=\"adminator-card module-empty-card\"><h2>Aún no tienes entrenamientos</h2><p>Solicita enlazarte a un entrenador para comenzar.</p><a class=\"adminator-primary-button\" href=\"enlazar\">Enlazar entrenador</a></section>");
        }
        else
        {
            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "class", "adminator-card athlete-filters");
            builder.OpenElement(8, "label");
            builder.AddContent(9, "Equipo");
            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(teamId));
            // Catching here keeps a failed load inside the error alert instead of letting it
            // escape the event handler.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
            {
                teamId = value;
                error = null;
                try { await LoadSessions(); }
                catch (Exception ex) { error = ex.Message; }
            }, teamId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(13, "option");
            // Value 0 is the placeholder. LoadSessions requests nothing for it, and the list stays
            // empty.
            builder.AddAttribute(14, "value", "0");
            builder.AddContent(15, "Seleccione un equipo");
            builder.CloseElement();
            foreach (var team in teams)
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", team.Id);
                builder.AddContent(18, team.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (blockedTeamIds.Contains(teamId))
            {
                builder.AddMarkupContent(19, "<div class=\"alert alert-warning\">No puedes ver los entrenamientos de este equipo porque el entrenador no tiene una membresía activa.</div>");
            }
            else
            {
                builder.OpenElement(20, "section");
                builder.AddAttribute(21, "class", "adminator-card");
                builder.AddMarkupContent(22, "<div class=\"adminator-card-heading\">Entrenamientos</div>");
                if (sessions.Count == 0)
                {
                    builder.AddMarkupContent(23, "<p class=\"module-empty-text\">No hay entrenamientos para este equipo.</p>");
                }
                else
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "adminator-table-wrap");
                    builder.OpenElement(26, "table");
                    builder.AddAttribute(27, "class", "adminator-table");
                    builder.AddMarkupContent(28, "<thead><tr><th>Fecha</th><th>Equipo</th><th></th></tr></thead>");
                    builder.OpenElement(29, "tbody");
                    foreach (var session in sessions)
                    {
                        builder.OpenElement(30, "tr");
                        builder.OpenElement(31, "td");
                        builder.AddContent(32, session.Fecha.ToString("dd/MM/yyyy HH:mm"));
                        builder.CloseElement();
                        builder.OpenElement(33, "td");
                        // The name comes from the local team list. A session whose team is not in
                        // that list gets an empty cell.
                        builder.AddContent(34, teams.FirstOrDefault(x => x.Id == session.EquipoId)?.Nombre);
                        builder.CloseElement();
                        builder.OpenElement(35, "td");
                        builder.OpenElement(36, "button");
                        builder.AddAttribute(37, "class", "catalog-more");
                        // Each iteration captures its own session, so each button opens its own
                        // row.
                        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(session.Id)));
                        builder.AddContent(39, "Ver entrenamiento");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // The dialog does not depend on the loading or team state. Close clears detail to remove
        // it.
        if (detail is not null)
        {
            builder.OpenElement(40, "section");
            builder.AddAttribute(41, "class", "adminator-dialog-backdrop");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "adminator-dialog adminator-dialog-wide");
            builder.AddAttribute(44, "role", "dialog");
            builder.AddAttribute(45, "aria-modal", "true");
            builder.OpenElement(46, "h2");
            builder.AddContent(47, detail.Fecha.ToString("dd/MM/yyyy"));
            builder.CloseElement();
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "session-written-text");
            builder.AddContent(50, detail.Escrito);
            builder.CloseElement();
            if (detail.Series.Count > 0)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "adminator-table-wrap");
                builder.OpenElement(53, "table");
                builder.AddAttribute(54, "class", "adminator-table");
                builder.AddMarkupContent(55, "<thead><tr><th>Trabajo</th><th>Grupo</th><th>Distancia</th><th>Paso</th><th>Duración</th></tr></thead>");
                builder.OpenElement(56, "tbody");
                foreach (var series in detail.Series)
                {
                    builder.OpenElement(57, "tr");
                    builder.OpenElement(58, "td");
                    builder.AddContent(59, series.Trabajo);
                    builder.CloseElement();
                    builder.OpenElement(60, "td");
                    builder.AddContent(61, string.Join(", ", series.Grupos));
                    builder.CloseElement();
                    builder.OpenElement(62, "td");
                    builder.AddContent(63, series.Cantidad);
                    builder.AddContent(64, " m");
                    builder.CloseElement();
                    builder.OpenElement(65, "td");
                    // Up to two decimals in the current culture, e.g. 1.256 → "1.26".
                    builder.AddContent(66, string.Format("{0:0.##}", series.Paso));
                    builder.CloseElement();
                    builder.OpenElement(67, "td");
                    builder.AddContent(68, FormatDuration(series.TiempoSegundos));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "adminator-dialog-actions");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "adminator-secondary-button");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(74, "Cerrar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only ACTIVO links count. Grouping by EquipoId gives one team per id, named after its
            // first link.
            var links = (await Api.GetAvailableSwimmerLinksAsync()).Where(x => x.Estado == "ACTIVO").ToList();
            teams.AddRange(links.GroupBy(x => x.EquipoId).Select(x => new ApiTeam(x.Key, x.First().Equipo, string.Empty, true)));
            // A team is blocked when any of its active links reports an inactive trainer
            // membership.
            blockedTeamIds.UnionWith(links.Where(x => !x.EntrenadorMembresiaActiva).Select(x => x.EquipoId));
            // The first team is preselected. With no teams this is 0, and no sessions are loaded.
            teamId = teams.FirstOrDefault()?.Id ?? 0;
            if (teamId > 0) await LoadSessions();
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

    private async Task LoadSessions()
    {
        // Solo la última carga pedida llena la lista: un cambio de equipo deja sin efecto la anterior.
        var request = ++sessionsRequest;
        // The list is cleared before the request. A blocked team, the placeholder or a failed
        // request therefore leaves an empty list rather than the previous team's sessions.
        sessions.Clear();
        if (teamId > 0 && !blockedTeamIds.Contains(teamId))
        {
            var loaded = await Api.GetSwimmerSessionsAsync(teamId);
            if (request == sessionsRequest) sessions.AddRange(loaded);
        }
    }

    /// <summary>
    /// Replaces any open detail. A null result leaves the dialog closed.
    /// </summary>
    private async Task Open(int id) => detail = await Api.GetSessionDetailAsync(id);
    private void Close() => detail = null;

    /// <summary>
    /// Negative input shows as zero. The mm:ss pattern holds only the minutes below an hour, so
    /// from 3600 seconds the hour is added: 95 → "01:35", 3725 → "1:02:05". Fractions of a second
    /// are not shown.
    /// </summary>
    private static string FormatDuration(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
}
