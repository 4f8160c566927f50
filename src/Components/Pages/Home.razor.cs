/*
 * Shows the home route as a public landing for anonymous visitors and, for signed-in users, a
 * dashboard built from one GetDashboardAsync result holding stat totals, per-day work breakdowns
 * and recent sessions. OnInitializedAsync checks the authentication state and fetches the
 * dashboard for weekPickerDate only when the user is authenticated. The fields dashboard, loading
 * and error are the shared state that RenderDashboard reads on each render. Choosing a date in the
 * week input runs OnWeekPicked and then ReloadDashboardWeek, which refetches for the new date.
 * Each work label gets its colour from its position in the sorted legend, so bars and legend dots
 * match.
 */
using System.Globalization;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Welrorix.Components.Pages;

[Route("/")]
public class Home : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private WelrorixApiClient Api { get; set; } = default!;

    /// <summary>
    /// Stays null until a fetch succeeds; a null result from the API leaves it null and sets error
    /// instead.
    /// </summary>
    private ApiDashboard? dashboard;
    /// <summary>
    /// Starts true so the first render shows the loading message; it also serves as the guard
    /// against overlapping reloads.
    /// </summary>
    private bool loading = true;
    private string? error;
    /// <summary>
    /// The picked day, not the week start, is what gets sent to the API; the week bounds below are
    /// derived from it.
    /// </summary>
    private DateTime weekPickerDate = DateTime.Today;

    /// <summary>
    /// The label is computed here from the picked date, not from anything the API returns.
    /// </summary>
    private DateTime WeekStart => StartOfWeek(weekPickerDate);
    private DateTime WeekEnd => WeekStart.AddDays(6);
    private string WeekLabel => $"Semana del {WeekStart:dd/MM/yyyy} al {WeekEnd:dd/MM/yyyy}";
    private double MonthDistance => dashboard?.MonthlyDistance ?? 0;

    /// <summary>
    /// Labels are de-duplicated case-insensitively (the first casing seen is kept) and then sorted.
    /// The result is rebuilt on every access, and its order fixes each label's colour index in
    /// WorkColorClass.
    /// </summary>
    private IEnumerable<string> WorkLegend =>
        dashboard is null
            ? Enumerable.Empty<string>()
            : dashboard.Days
                .SelectMany(x => x.Works)
                .Select(x => x.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x);

    /// <summary>
    /// AuthorizeView picks the fragment from the current authentication state; both fragments
    /// ignore the state argument and read component fields instead.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => RenderLanding));
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(_ => RenderDashboard));
        builder.CloseComponent();
    }

    private static void RenderLanding(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"public-landing\">" +
            "<img class=\"public-landing-logo\" src=\"images/logochico.png\" alt=\"WelroRix\">\n" +
            "<p class=\"public-landing-tagline\">Entrena con propósito. Mejora con datos.</p>\n" +
            "<div class=\"public-landing-actions\">" +
            "<a class=\"adminator-primary-button\" href=\"login\">Iniciar sesión</a>\n" +
            "<a class=\"public-landing-register\" href=\"register\">Crear una cuenta</a>" +
            "</div></div>");
    }

    /// <summary>
    /// The header always renders. After that, loading, error and a null dashboard are checked in
    /// that order, and each one ends the render early. Sequence numbers are fixed literals per call
    /// site, so loop bodies reuse the same numbers on every iteration.
    /// </summary>
    private void RenderDashboard(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"adminator-welcome\"><div>" +
            "<h1 class=\"adminator-page-title\">Dashboard</h1>\n" +
            "<p class=\"adminator-welcome-text\">Resumen real de tu actividad y rendimiento.</p>" +
            "</div></div>");

        if (loading)
        {
            builder.AddMarkupContent(1, "<div class=\"alert alert-primary\">Cargando datos del Dashboard...</div>");
            return;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-danger");
            // AddContent renders the message as text, so exception details appear verbatim rather
            // than as markup.
            builder.AddContent(4, error);
            builder.CloseElement();
            return;
        }

        // Reached only with no load running and no error, for example an authenticated render
        // before any fetch; only the header is shown.
        if (dashboard is null)
        {
            return;
        }

        // Formatted once and reused by the stat card and the goal: 87.25 gives "87.3", 90 gives
        // "90", using the current culture's decimal separator.
        var attendance = dashboard.AttendancePercent.ToString("0.#");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "adminator-grid");
        RenderStat(builder, 7, "Sesiones del mes", dashboard.SessionsMonth, "Registradas este mes");
        RenderStat(builder, 8, "Alumnos activos", dashboard.ActiveStudents, "En tus equipos");
        RenderStat(builder, 9, "Distancia semanal", FormatMeters(dashboard.WeeklyDistance), "Últimos 7 días");
        RenderStat(builder, 10, "Asistencia", attendance + "%", "Este mes");
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "adminator-row");

        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "adminator-card");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "adminator-card-heading d-flex justify-content-between");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "dashboard-week-heading");
        builder.AddMarkupContent(19, "<span>Actividad semanal</span>\n");
        builder.OpenElement(20, "small");
        builder.AddAttribute(21, "class", "adminator-dashboard-muted");
        builder.AddContent(22, WeekLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "dashboard-week-picker");
        builder.AddMarkupContent(25, "<span>Elegir día</span>\n");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "date");
        // HTML date inputs require yyyy-MM-dd, so the value is formatted with the invariant
        // culture rather than the dd/MM/yyyy format used elsewhere.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(weekPickerDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the input's string back with the same format and passes the DateTime
        // to OnWeekPicked; SetUpdatesAttributeName tells the renderer this handler updates the
        // value attribute.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, OnWeekPicked, weekPickerDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "dashboard-week-chart");
        foreach (var day in dashboard.Days)
        {
            // Clamped to at least 1 so a day with zero meters never divides by zero in the segment
            // heights.
            var dayTotal = Math.Max(day.TotalMeters, 1);

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "dashboard-day-column");
            builder.AddAttribute(34, "title", day.Date.ToString("dd/MM/yyyy"));

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "dashboard-day-total");
            builder.AddContent(37, FormatMeters(day.TotalMeters));
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "dashboard-stacked-bar");
            foreach (var work in day.Works)
            {
                // Each segment's height is its share of the day's total as a percentage, with a
                // floor of 3 so very small works stay visible.
                var height = Math.Max(work.Meters / dayTotal * 100, 3);

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "dashboard-work-segment " + WorkColorClass(work.Label));
                // The invariant culture keeps a dot as the decimal separator, which CSS requires
                // whatever the user's culture.
                builder.AddAttribute(42, "style", "height:" + height.ToString(CultureInfo.InvariantCulture) + "%");
                builder.AddAttribute(43, "title", work.Label);
                builder.OpenElement(44, "span");
                builder.AddContent(45, work.Meters);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(46, "strong");
            // The column shows the abbreviated weekday name in the current culture.
            builder.AddContent(47, day.Date.ToString("ddd", CultureInfo.CurrentCulture));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "dashboard-work-legend");
        // Uses the same sorted list as WorkColorClass, so each dot matches the colour of its bar
        // segments.
        foreach (var label in WorkLegend)
        {
            builder.OpenElement(50, "span");
            builder.OpenElement(51, "i");
            builder.AddAttribute(52, "class", "dashboard-legend-dot " + WorkColorClass(label));
            builder.CloseElement();
            builder.AddContent(53, " " + label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(54, "section");
        builder.AddAttribute(55, "class", "adminator-card");
        builder.AddMarkupContent(56, "<div class=\"adminator-card-heading\">Objetivos del mes</div>\n");
        RenderGoal(builder, 57, "Distancia acumulada", FormatMeters(MonthDistance) + " registrados");
        RenderGoal(builder, 58, "Asistencias", attendance + "% de asistencia");
        RenderGoal(builder, 59, "Sesiones registradas", dashboard.SessionsMonth + " sesiones");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "adminator-card");
        builder.AddMarkupContent(62,
            "<div class=\"adminator-card-heading d-flex justify-content-between\">" +
            "<span>Sesiones recientes</span>\n" +
            "<a class=\"adminator-inline-link\" href=\"entrenamientos\">Ver todas</a>" +
            "</div>\n");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "style", "overflow-x:auto");
        builder.OpenElement(65, "table");
        builder.AddAttribute(66, "class", "adminator-table");
        builder.AddMarkupContent(67, "<thead><tr><th>Equipo</th><th>Distancia</th><th>Fecha</th></tr></thead>\n");
        builder.OpenElement(68, "tbody");
        // An empty list renders just the table header.
        foreach (var session in dashboard.RecentSessions)
        {
            builder.OpenElement(69, "tr");
            builder.OpenElement(70, "td");
            builder.AddContent(71, session.Team);
            builder.CloseElement();
            builder.OpenElement(72, "td");
            builder.AddContent(73, FormatMeters(session.Meters));
            builder.CloseElement();
            builder.OpenElement(74, "td");
            builder.AddContent(75, session.Date.ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space, so its inner numbers 0 to 6 cannot clash
    /// with the caller's. The value is an object so that both counts and preformatted strings can
    /// be passed.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, string label, object? value, string note)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-card adminator-card-padding");
        builder.AddMarkupContent(2, $"<div class=\"adminator-stat-label\">{label}</div>\n");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "adminator-stat-value");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.AddMarkupContent(6, $"\n<small class=\"adminator-dashboard-muted\">{note}</small>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same region pattern as RenderStat. The title goes into the markup string, while the text is
    /// added as text content.
    /// </summary>
    private static void RenderGoal(RenderTreeBuilder builder, int sequence, string title, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-goal");
        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, $"<strong>{title}</strong>\n");
        builder.OpenElement(4, "span");
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // A missing Identity counts as not authenticated.
        var isAuthenticated = state.User.Identity?.IsAuthenticated == true;

        if (!isAuthenticated)
        {
            // Anonymous users skip the API call entirely; the flag is cleared so the state stays
            // consistent if the view later switches.
            loading = false;
            return;
        }

        try
        {
            dashboard = await Api.GetDashboardAsync(weekPickerDate);
            if (dashboard is null)
            {
                error = "No se pudieron cargar los datos del Dashboard.";
            }
        }
        catch (Exception ex)
        {
            error = "No se pudieron cargar los datos del Dashboard. Detalle: " + ex.Message;
        }
        finally
        {
            // Runs on success, null result and exception alike, so the loading message never
            // sticks.
            loading = false;
        }
    }

    /// <summary>
    /// Called by the date input's binder. The new date is stored before reloading, so the label and
    /// the request both use it.
    /// </summary>
    private async Task OnWeekPicked(DateTime value)
    {
        weekPickerDate = value;
        await ReloadDashboardWeek();
    }

    private async Task ReloadDashboardWeek()
    {
        // A pick made while a load is running is stored in weekPickerDate, but no request is made
        // for it.
        if (loading)
        {
            return;
        }

        // While the request is awaited the component re-renders, so the loading message replaces
        // the dashboard; error is cleared so a stale message does not survive a successful reload.
        loading = true;
        error = null;

        try
        {
            dashboard = await Api.GetDashboardAsync(weekPickerDate);
            if (dashboard is null)
            {
                error = "No se pudieron cargar los datos de la semana seleccionada.";
            }
        }
        catch (Exception ex)
        {
            error = "No se pudieron cargar los datos de la semana seleccionada. Detalle: " + ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Monday-based week: Wednesday (3) gives diff (7 + 2) % 7 = 2, Monday gives 0, and Sunday (0)
    /// gives (7 - 1) % 7 = 6. Adding 7 keeps the operand non-negative before the modulo. The time
    /// of day is dropped.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date)
    {
        var diff = (7 + (date.DayOfWeek - DayOfWeek.Monday)) % 7;
        return date.Date.AddDays(-diff);
    }

    /// <summary>
    /// 1500 gives "1.5k m" and 2000 gives "2k m". Below 1000, the value is rounded to whole meters,
    /// so 999.6 prints as "1000 m" without the k suffix.
    /// </summary>
    private static string FormatMeters(double meters) => meters >= 1000 ? $"{meters / 1000:0.#}k m" : $"{meters:0} m";

    private string WorkColorClass(string label)
    {
        // An unknown label gives -1, which Math.Max turns into 0. The index is taken modulo 6, so
        // the seventh sorted label reuses colour 0.
        var index = WorkLegend.ToList().FindIndex(x => string.Equals(x, label, StringComparison.OrdinalIgnoreCase));
        return $"dashboard-work-color-{Math.Max(index, 0) % 6}";
    }
}
