/*
 * Blazor page component that builds its own render tree to show two separate swimmer reports. The
 * first is an attendance summary over a week, a month or a chosen date range. The second is a
 * macrocycle progress report for one team over at most six months. On start it loads the swimmer's
 * team links and keeps one entry per active team. It preselects the first team for the macrocycle
 * filter and runs the attendance query once. After that, the filter controls only write private
 * fields through onchange binders, and data is fetched only when a button calls LoadReport or
 * LoadMacrocycle. Both loaders and the PDF export report problems through one shared error field.
 */
using System.Globalization;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Welrorix.Components.Pages;

/// <summary>
/// The Route attribute makes this class reachable at /mis-registros, and BuildRenderTree supplies
/// all of its markup.
/// </summary>
[Route("/mis-registros")]
public class MisRegistros : ComponentBase
{
    /// <summary>
    /// Filled in OnInitializedAsync and read by both team selects, so both lists show the same
    /// teams in the same order.
    /// </summary>
    private readonly List<ApiTeam> teams = [];
    /// <summary>
    /// Attendance rows from the latest accepted LoadReport response; they are cleared at the start
    /// of each load that passes validation.
    /// </summary>
    private readonly List<ApiSwimmerAttendance> rows = [];
    /// <summary>
    /// Holds "semanal", "mensual" or "rango", the three values offered by the type select;
    /// LoadReport reads it to decide how to derive the date window.
    /// </summary>
    private string reportType = "semanal";
    /// <summary>
    /// Anchor date for the weekly and monthly modes; in range mode LoadReport ignores it and uses
    /// rangeFrom and rangeTo instead.
    /// </summary>
    private DateTime selectedDate = DateTime.Today;
    /// <summary>
    /// Used only when reportType is "rango"; by default the range runs from one month ago to today.
    /// </summary>
    private DateTime rangeFrom = DateTime.Today.AddMonths(-1);
    private DateTime rangeTo = DateTime.Today;
    /// <summary>
    /// Zero means all teams and is sent to the API as null; any positive value filters by that
    /// team.
    /// </summary>
    private int teamId;
    /// <summary>
    /// Starts true so the first render shows the loading placeholder, and BuildRenderTree stops
    /// right after that placeholder while this is set.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Keeps the attendance summary hidden until LoadReport has run at least once.
    /// </summary>
    private bool hasSearched;
    /// <summary>
    /// Request counter: each LoadReport takes the next number, and a response is used only if its
    /// number is still the latest.
    /// </summary>
    private int reportRequest;
    /// <summary>
    /// Shared by every operation: both loaders reset it before they start, while the PDF export
    /// only sets it when it fails.
    /// </summary>
    private string? error;
    /// <summary>
    /// The default start is six months ago plus one day, so the default window is exactly the
    /// longest span LoadMacrocycle accepts, since from.AddMonths(6).AddDays(-1) comes back to
    /// today.
    /// </summary>
    private DateTime macrocycleFrom = DateTime.Today.AddMonths(-6).AddDays(1);
    private DateTime macrocycleTo = DateTime.Today;
    /// <summary>
    /// Zero stands for the "Seleccione un equipo" placeholder, which LoadMacrocycle rejects;
    /// OnInitializedAsync sets this to the first team.
    /// </summary>
    private int macrocycleTeamId;
    /// <summary>
    /// While true, both macrocycle buttons are disabled and the loading text replaces the report.
    /// </summary>
    private bool macrocycleLoading;
    /// <summary>
    /// Null until a load succeeds, and reset to null when a load throws; a null value disables the
    /// PDF button.
    /// </summary>
    private ApiSwimmerMacrocycleReport? macrocycleReport;
    /// <summary>
    /// Snapshot of the team and dates taken when a macrocycle load starts. The PDF button is
    /// enabled only when a report is shown and nothing is loading, so this snapshot matches the
    /// displayed report whenever an export can run.
    /// </summary>
    private (int TeamId, DateTime From, DateTime To) macrocycleQuery;
    /// <summary>
    /// Suffix for the "Resumen" heading; any value other than the monthly and range keys falls back
    /// to the weekly label.
    /// </summary>
    private string ReportTitle => reportType switch
    {
        "mensual" => "mensual",
        "rango" => "por fechas",
        _ => "semanal"
    };
    /// <summary>
    /// Returns 0 for an empty list so it never divides by zero; for example, 2 present out of 3
    /// gives 66.666…, which the "0.#" format shows as "66.7 %".
    /// </summary>
    private double AttendancePercent => rows.Count == 0 ? 0 : rows.Count(x => x.Asistio) * 100.0 / rows.Count;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders, and
    /// a loop reuses the same numbers on every pass. The attendance filters and the macrocycle card
    /// always render. The error, the loading placeholder and the attendance summary follow in that
    /// order, and the early returns cut off only what comes after them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Mis reportes</h1>\n        <p class=\"adminator-welcome-text\">Consulta tus asistencias, volumen y evolución de rendimiento.</p></div></div>\n\n");

        builder.OpenElement(1, "section");
        builder.AddAttribute(2, "class", "adminator-card report-filter-card");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "catalog-create-form report-filters");

        builder.OpenElement(5, "label");
        builder.AddMarkupContent(6, "Equipo\n            ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(teamId));
        // The binder parses the selected option text back into an int, and SetUpdatesAttributeName
        // tells the renderer that this onchange handler updates "value", so the DOM and the field
        // stay in step.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => teamId = value, teamId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(10, "option");
        // The "0" option maps to teamId 0, which means no team filter.
        builder.AddAttribute(11, "value", "0");
        builder.AddContent(12, "Todos los equipos");
        builder.CloseElement();
        // Options take their values from teams; if the list is empty, only the "all teams" option
        // remains.
        foreach (var team in teams)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", team.Id);
            builder.AddContent(15, team.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "label");
        builder.AddMarkupContent(18, "Tipo de resumen\n            ");
        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(reportType));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => reportType = value, reportType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "semanal");
        builder.AddContent(24, "Semanal");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", "mensual");
        builder.AddContent(28, "Mensual");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                ");
        builder.OpenElement(30, "option");
        builder.AddAttribute(31, "value", "rango");
        builder.AddContent(32, "Por fechas");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenElement(34, "label");
        builder.AddMarkupContent(35, "Fecha\n            ");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "type", "date");
        // HTML date inputs exchange values as yyyy-MM-dd, so both formatting and parsing use that
        // pattern with the invariant culture.
        builder.AddAttribute(38, "value", BindConverter.FormatValue(selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => selectedDate = value, selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Changing the type select triggers a re-render, which shows or hides these two inputs;
        // values entered earlier stay in the fields.
        if (reportType == "rango")
        {
            builder.OpenElement(40, "label");
            builder.AddContent(41, "Desde ");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "date");
            builder.AddAttribute(44, "value", BindConverter.FormatValue(rangeFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => rangeFrom = value, rangeFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n            ");
            builder.OpenElement(47, "label");
            builder.AddContent(48, "Hasta ");
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "date");
            builder.AddAttribute(51, "value", BindConverter.FormatValue(rangeTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => rangeTo = value, rangeTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "catalog-form-actions");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "adminator-primary-button");
        // Nothing disables this button while a query runs, so repeated clicks can overlap;
        // reportRequest decides which response fills the table.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
        builder.AddContent(58, "Consultar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n");

        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "adminator-card swimmer-macrocycle-report-card");
        builder.AddMarkupContent(62, "<div class=\"adminator-card-heading\">Reporte de macrociclo y avances</div>\n    ");
        builder.AddMarkupContent(63, "<p class=\"adminator-welcome-text\">Consulta el volumen, la distribución de intensidades y la evolución de tus controles.</p>\n    ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "catalog-create-form report-filters");

        builder.OpenElement(66, "label");
        builder.AddMarkupContent(67, "Equipo\n            ");
        builder.OpenElement(68, "select");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(macrocycleTeamId));
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => macrocycleTeamId = value, macrocycleTeamId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(71, "option");
        // This placeholder keeps the value 0, which LoadMacrocycle rejects with a message.
        builder.AddAttribute(72, "value", "0");
        builder.AddContent(73, "Seleccione un equipo");
        builder.CloseElement();
        foreach (var team in teams)
        {
            builder.OpenElement(74, "option");
            builder.AddAttribute(75, "value", team.Id);
            builder.AddContent(76, team.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n        ");

        builder.OpenElement(78, "label");
        builder.AddContent(79, "Desde ");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "date");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(macrocycleFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => macrocycleFrom = value, macrocycleFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n        ");

        builder.OpenElement(85, "label");
        builder.AddContent(86, "Hasta ");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "date");
        builder.AddAttribute(89, "value", BindConverter.FormatValue(macrocycleTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => macrocycleTo = value, macrocycleTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n        ");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "catalog-form-actions");
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "class", "adminator-primary-button");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMacrocycle));
        // The macrocycle loader has no request counter, so disabling the button during a load
        // stops overlapping requests from replacing macrocycleReport out of order.
        builder.AddAttribute(97, "disabled", macrocycleLoading);
        builder.AddContent(98, "Consultar avance");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n            ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "adminator-secondary-button");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportMacrocyclePdf));
        // The export needs a report that is already shown, because it downloads using the snapshot
        // saved with that report.
        builder.AddAttribute(103, "disabled", macrocycleReport is null || macrocycleLoading);
        builder.AddContent(104, "Descargar PDF");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The card shows the loading text, the loaded report, or only the filters when there is
        // neither.
        if (macrocycleLoading)
        {
            builder.AddMarkupContent(105, "<div class=\"catalog-loading\">Cargando reporte del macrociclo...</div>");
        }
        else if (macrocycleReport is not null)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "report-summary-grid swimmer-macrocycle-summary");
            builder.OpenElement(108, "div");
            builder.AddMarkupContent(109, "<strong>Volumen total</strong>");
            builder.OpenElement(110, "span");
            // The "0" format rounds the total meters to a whole number.
            builder.AddContent(111, $"{macrocycleReport.TotalMeters:0} m");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n            ");
            builder.OpenElement(114, "div");
            builder.AddMarkupContent(115, "<strong>Prueba principal</strong>");
            builder.OpenElement(116, "span");
            builder.AddContent(117, macrocycleReport.MainTest ?? "-");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n            ");
            builder.OpenElement(119, "div");
            builder.AddMarkupContent(120, "<strong>Objetivo</strong>");
            builder.OpenElement(121, "span");
            builder.AddContent(122, macrocycleReport.Objective ?? "-");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n        ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "swimmer-macrocycle-columns");
            builder.OpenElement(126, "div");
            builder.AddMarkupContent(127, "<h3>Distribución de intensidades</h3>");
            if (macrocycleReport.IntensityDistribution.Count == 0)
            {
                builder.AddMarkupContent(128, "<p>No hay intensidades registradas en el periodo.</p>");
            }
            else
            {
                // The denominator is at least 1, so a distribution whose quantities add up to zero
                // shows 0 % instead of dividing by zero; quantities 3 and 1 give 75 % and 25 %.
                var total = Math.Max(1d, macrocycleReport.IntensityDistribution.Sum(x => x.Quantity));
                foreach (var metric in macrocycleReport.IntensityDistribution)
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "macrocycle-intensity-row");
                    builder.OpenElement(131, "span");
                    builder.AddContent(132, metric.Label);
                    builder.CloseElement();
                    builder.OpenElement(133, "strong");
                    builder.AddContent(134, $"{metric.Quantity * 100d / total:0.#} %");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(136, "<small>Calentamiento y aflojamiento no se consideran en estos porcentajes.</small>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n            ");

            builder.OpenElement(138, "div");
            builder.AddMarkupContent(139, "<h3>Volumen semanal</h3>\n                ");
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "adminator-table-wrap");
            builder.OpenElement(142, "table");
            builder.AddAttribute(143, "class", "adminator-table");
            builder.AddMarkupContent(144, "<thead><tr><th>Semana</th><th>Km</th><th>Intensidad dominante</th></tr></thead>");
            builder.OpenElement(145, "tbody");
            foreach (var week in macrocycleReport.WeeklyVolumes)
            {
                builder.OpenElement(146, "tr");
                builder.OpenElement(147, "td");
                // In a custom format the "/" is replaced by the current culture's date separator.
                builder.AddContent(148, week.Week.ToString("dd/MM/yyyy"));
                builder.CloseElement();
                builder.OpenElement(149, "td");
                // Meters are shown as kilometers with up to two decimals; 12500 becomes "12.5".
                builder.AddContent(150, $"{week.Meters / 1000d:0.##}");
                builder.CloseElement();
                builder.OpenElement(152, "td");
                builder.AddContent(153, week.DominantIntensity ?? "-");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n        ");

            builder.AddMarkupContent(155, "<h3 class=\"performance-laps-heading\">Controles de rendimiento</h3>");
            if (macrocycleReport.Controls.Count == 0)
            {
                builder.AddMarkupContent(156, "<p>No hay controles registrados en el periodo.</p>");
            }
            else
            {
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "adminator-table-wrap");
                builder.OpenElement(159, "table");
                builder.AddAttribute(160, "class", "adminator-table");
                builder.AddMarkupContent(161, "<thead><tr><th>Fecha</th><th>Tipo</th><th>Prueba</th><th>Tiempo</th><th>Piscina</th></tr></thead>");
                builder.OpenElement(162, "tbody");
                foreach (var control in macrocycleReport.Controls)
                {
                    builder.OpenElement(163, "tr");
                    builder.OpenElement(164, "td");
                    builder.AddContent(165, control.Date.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                    builder.OpenElement(166, "td");
                    builder.AddContent(167, control.Type);
                    builder.CloseElement();
                    builder.OpenElement(168, "td");
                    // Distance, the literal " m " and the style are added as separate fragments,
                    // so a 100 distance reads "100 m " followed by the style.
                    builder.AddContent(169, control.Distance);
                    builder.AddContent(170, " m ");
                    builder.AddContent(171, control.Style);
                    builder.CloseElement();
                    builder.OpenElement(172, "td");
                    // Seconds are shown as minutes:seconds using FormatSeconds.
                    builder.AddContent(173, FormatSeconds(control.Seconds));
                    builder.CloseElement();
                    builder.OpenElement(174, "td");
                    builder.AddContent(175, control.Pool ?? "-");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // Closes the macrocycle section, so the shared error appears below it whichever operation
        // set that error.
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "alert alert-danger");
            builder.AddContent(178, error);
            builder.CloseElement();
        }

        // Returning here leaves out the attendance summary while any attendance load is running,
        // including the first one started by OnInitializedAsync.
        if (loading)
        {
            builder.AddMarkupContent(179, "<section class=\"adminator-card catalog-loading\">Cargando asistencias...</section>");
            return;
        }

        // Until the first query runs, nothing is shown below the filters.
        if (!hasSearched) return;

        builder.OpenElement(180, "section");
        builder.AddAttribute(181, "class", "adminator-card");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "adminator-card-heading");
        builder.AddContent(184, "Resumen ");
        builder.AddContent(185, ReportTitle);
        builder.CloseElement();
        builder.AddMarkupContent(186, "\n        ");

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "report-summary-grid");
        builder.OpenElement(189, "div");
        builder.AddMarkupContent(190, "<strong>Sesiones registradas</strong>");
        builder.OpenElement(191, "span");
        builder.AddContent(192, rows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n            ");
        builder.OpenElement(194, "div");
        builder.AddMarkupContent(195, "<strong>Asistencias</strong>");
        builder.OpenElement(196, "span");
        // Present and absent counts are recomputed from rows on every render; together they add up
        // to rows.Count.
        builder.AddContent(197, rows.Count(x => x.Asistio));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(198, "\n            ");
        builder.OpenElement(199, "div");
        builder.AddMarkupContent(200, "<strong>Inasistencias</strong>");
        builder.OpenElement(201, "span");
        builder.AddContent(202, rows.Count(x => !x.Asistio));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, "\n            ");
        builder.OpenElement(204, "div");
        builder.AddMarkupContent(205, "<strong>Porcentaje</strong>");
        builder.OpenElement(206, "span");
        builder.AddContent(207, $"{AttendancePercent:0.#} %");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (rows.Count == 0)
        {
            builder.AddMarkupContent(209, "<p class=\"module-empty-text\">No hay asistencias registradas para el periodo seleccionado.</p>");
        }
        else
        {
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "adminator-table-wrap");
            builder.OpenElement(212, "table");
            builder.AddAttribute(213, "class", "adminator-table");
            builder.AddMarkupContent(214, "<thead><tr><th>Fecha</th><th>Equipo</th><th>Estado</th></tr></thead>\n                    ");
            builder.OpenElement(215, "tbody");
            foreach (var row in rows)
            {
                builder.OpenElement(216, "tr");
                builder.OpenElement(217, "td");
                // This table adds the time of day to the date, unlike the week and control dates
                // shown above.
                builder.AddContent(218, row.Fecha.ToString("dd/MM/yyyy HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(219, "\n                                ");
                builder.OpenElement(220, "td");
                builder.AddContent(221, row.Equipo);
                builder.CloseElement();
                builder.AddMarkupContent(222, "\n                                ");
                builder.OpenElement(223, "td");
                builder.OpenElement(224, "span");
                // The CSS class and the label both come from Asistio, so their colour and text
                // always agree.
                builder.AddAttribute(225, "class", row.Asistio ? "attendance-present" : "attendance-absent");
                builder.AddContent(226, row.Asistio ? "Presente" : "Ausente");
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

    /// <summary>
    /// Active links are grouped by team id, and each group keeps the name from its first link. An
    /// error while fetching links lands in error, and finally clears loading whether or not the
    /// attendance load ran.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var links = await Api.GetAvailableSwimmerLinksAsync();
            teams.AddRange(links.Where(x => x.Estado == "ACTIVO")
                .GroupBy(x => x.EquipoId)
                .Select(x => new ApiTeam(x.Key, x.First().Equipo, string.Empty, true)));
            // With no active links this stays at 0, so the macrocycle filter shows its
            // placeholder.
            macrocycleTeamId = teams.FirstOrDefault()?.Id ?? 0;
            // The first attendance query uses the defaults: weekly mode, today's date and all
            // teams.
            await LoadReport();
        }
        catch (Exception exception) { error = exception.Message; }
        finally { loading = false; }
    }

    [Inject] private WelrorixApiClient Api { get; set; } = null!;
    /// <summary>
    /// Works out a [from, to] window from the mode, checks its order, and then fetches attendance
    /// for that window and the optional team.
    /// </summary>
    private async Task LoadReport()
    {
        error = null; hasSearched = true;
        var from = selectedDate.Date; var to = selectedDate.Date;
        // Weeks run Monday to Sunday: (DayOfWeek + 6) % 7 counts days back to Monday, so Sunday
        // (0) goes back 6 days and Wednesday (3) goes back 2. In monthly mode the window runs from
        // the 1st to from.AddMonths(1).AddDays(-1), the last day of that month.
        if (reportType == "semanal") { from = from.AddDays(-(((int)from.DayOfWeek + 6) % 7)); to = from.AddDays(6); }
        else if (reportType == "mensual") { from = new DateTime(from.Year, from.Month, 1); to = from.AddMonths(1).AddDays(-1); }
        else { from = rangeFrom.Date; to = rangeTo.Date; }
        // Only range mode can fail this check. Returning here keeps the previous rows on screen
        // together with the message, because rows are cleared only after this point.
        if (to < from) { error = "La fecha final debe ser igual o posterior a la fecha inicial."; return; }
        loading = true;
        try
        {
            // Solo la última consulta pedida llena la tabla.
            var request = ++reportRequest;
            rows.Clear();
            // A non-positive team id is sent as null, so the API is not filtered by team.
            var loaded = await Api.GetSwimmerAttendanceReportAsync(from, to, teamId <= 0 ? null : teamId);
            // A response that arrives after a newer request has started is thrown away, so the
            // table always reflects the last click.
            if (request == reportRequest) rows.AddRange(loaded);
        }
        catch (Exception exception) { error = exception.Message; }
        finally { loading = false; }
    }

    /// <summary>
    /// Checks the team and the period, saves the query snapshot, and replaces macrocycleReport with
    /// the result.
    /// </summary>
    private async Task LoadMacrocycle()
    {
        error = null;
        if (macrocycleTeamId == 0) { error = "Seleccione un equipo para consultar el reporte."; return; }
        // The end must not be before the start and must be at most start + 6 months − 1 day; a
        // start on the 1st of a month allows an end up to the day before the 1st six months later.
        if (macrocycleTo < macrocycleFrom || macrocycleTo > macrocycleFrom.AddMonths(6).AddDays(-1))
        { error = "El periodo debe ser válido y no superar seis meses."; return; }
        macrocycleLoading = true;
        // The snapshot is taken before the await, so ExportMacrocyclePdf asks for the same
        // parameters that produced the report now on screen.
        macrocycleQuery = (macrocycleTeamId, macrocycleFrom.Date, macrocycleTo.Date);
        try
        {
            macrocycleReport = await Api.GetSwimmerMacrocycleReportAsync(
                macrocycleTeamId, macrocycleFrom.Date, macrocycleTo.Date);
            // A null result shows a message and keeps the PDF button disabled.
            if (macrocycleReport is null) error = "No se pudo cargar el reporte del macrociclo.";
        }
        catch (Exception exception)
        {
            macrocycleReport = null;
            error = exception.Message;
        }
        finally { macrocycleLoading = false; }
    }

    /// <summary>
    /// Downloads the PDF bytes for the saved query, writes them into the app cache directory, and
    /// opens the platform share sheet for that file; any failure is added to error with a prefix.
    /// </summary>
    private async Task ExportMacrocyclePdf()
    {
        try
        {
            // El PDF es el del reporte mostrado, no el de los filtros cambiados después.
            var bytes = await Api.DownloadSwimmerMacrocyclePdfAsync(
                macrocycleQuery.TeamId, macrocycleQuery.From, macrocycleQuery.To);
            const string file = "reporte-macrociclo-nadador.pdf";
            // The fixed name means each export overwrites the file from the previous one.
            var path = Path.Combine(FileSystem.Current.CacheDirectory, file);
            await File.WriteAllBytesAsync(path, bytes);
            await Share.Default.RequestAsync(new ShareFileRequest(
                file, new ShareFile(path)));
        }
        catch (Exception exception)
        {
            error = "No se pudo exportar el PDF: " + exception.Message;
        }
    }

    /// <summary>
    /// The whole minutes come from the integer part of seconds / 60, and the remainder is printed
    /// with at least two integer digits and up to two decimals. For example, 75.5 gives "1:15.5"
    /// and 62.34 gives "1:02.34". The decimal mark follows the current culture.
    /// </summary>
    private static string FormatSeconds(double seconds) =>
        $"{(int)(seconds / 60)}:{seconds % 60:00.##}";
}
