/*
 * A Blazor page that lets the user pick a report period, loads daily report records for the stored
 * profile from the API and shows them as summary cards, bar charts and a detail table. The filter
 * controls write straight into fields. "Consultar" runs LoadReport, which turns the chosen type
 * and dates into a from/to window, checks it and refills the reports list. Every computed property
 * and chart reads that list. The export buttons call Export, which downloads the file for the
 * window of the last query and hands the bytes to ReportFiles. OnInitializedAsync must supply the
 * profile id first, because LoadReport and Export both send it.
 */
using System.Globalization;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;

namespace Welrorix.Components.Pages;

[Route("/reportes")]
public class Reportes : ComponentBase
{
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
    [Inject] private ReportFileService ReportFiles { get; set; } = default!;

    /// <summary>
    /// Holds the daily records of the last accepted query. LoadReport clears and refills it, the
    /// totals and charts are computed from it on each render, and Export refuses to run while it is
    /// empty.
    /// </summary>
    private readonly List<ApiDailyReport> reports = [];
    /// <summary>
    /// Holds one of the option values "diario", "semanal", "mensual" or "rango". Any other value is
    /// treated as daily by both ReportTitle and LoadReport.
    /// </summary>
    private string reportType = "diario";
    /// <summary>
    /// Sets the day used by the daily, weekly and monthly reports. The range fields below are read
    /// only when reportType is "rango", and they keep their values while hidden.
    /// </summary>
    private DateTime selectedDate = DateTime.Today;
    private DateTime rangeFrom = DateTime.Today.AddMonths(-1);
    private DateTime rangeTo = DateTime.Today;
    private bool loading;
    /// <summary>
    /// Separates "nothing queried yet" from "the query returned nothing", so the empty-period
    /// message appears only after the first click on Consultar.
    /// </summary>
    private bool hasSearched;
    /// <summary>
    /// Set in LoadReport before the API call, so it holds the last requested window even when that
    /// call fails.
    /// </summary>
    private (DateTime From, DateTime To) consultedPeriod;
    /// <summary>
    /// Each LoadReport call takes the next number. When its response arrives, it is kept only if
    /// that number is still the latest.
    /// </summary>
    private int reportRequest;
    private string? error;
    private string? exportMessage;
    /// <summary>
    /// While true, all three buttons are disabled. exportFormat picks which export button shows the
    /// progress label.
    /// </summary>
    private bool exporting;
    private string? exportFormat;
    /// <summary>
    /// Stays empty until OnInitializedAsync reads secure storage. While it is empty, LoadReport
    /// stops with an error.
    /// </summary>
    private string profileId = string.Empty;

    private double TotalDistance => reports.Sum(x => x.Total);
    private int SessionCount => reports.Count;
    /// <summary>
    /// Returns zero for an empty list instead of dividing by zero. For example, totals of 1000,
    /// 1500 and 2000 give 4500 / 3 = 1500.
    /// </summary>
    private double AverageDistance => reports.Count == 0 ? 0 : TotalDistance / reports.Count;
    private string ReportTitle => reportType switch
    {
        "semanal" => "semanal",
        "mensual" => "mensual",
        "rango" => "por fechas",
        _ => "diario"
    };
    /// <summary>
    /// Adds up the Quantity of each work label across all days and returns the label with the
    /// largest sum. For example, A with 800 + 400 beats B with 1000. OrderByDescending is stable,
    /// so on a tie the label seen first wins. The result is "-" when no day has works.
    /// </summary>
    private string TopWork => reports.SelectMany(x => x.Works)
        .GroupBy(x => x.Label)
        .OrderByDescending(x => x.Sum(y => y.Quantity))
        .Select(x => x.Key)
        .FirstOrDefault() ?? "-";
    /// <summary>
    /// Makes one bar per record, in date order. Only daily reports show the year in the label,
    /// since the other types span a shorter, known period.
    /// </summary>
    private IEnumerable<ChartPoint> DailyDistance => reports.OrderBy(x => x.Date)
        .Select(x => new ChartPoint(x.Date.ToString(reportType == "diario" ? "dd/MM/yyyy" : "dd/MM"), x.Total));
    /// <summary>
    /// Falls back to 1 when there are no points, so BarPercent never gets a zero max from an empty
    /// list.
    /// </summary>
    private double DailyDistanceMax => DailyDistance.Select(x => x.Value).DefaultIfEmpty(1).Max();

    /// <summary>
    /// Builds the render tree by hand. Each position has a fixed sequence number, so the diff can
    /// match elements between renders even when conditional blocks appear or disappear. After the
    /// filter card, exactly one of three states is shown: loading, results, or the empty-period
    /// message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Reportes</h1><p class=\"adminator-welcome-text\">Consulta la actividad de tus equipos por periodo.</p></div></div>\r\n");
        builder.OpenElement(1, "section");
        builder.AddAttribute(2, "class", "adminator-card report-filter-card");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "catalog-create-form report-filters");
        builder.OpenElement(5, "label");
        builder.AddContent(6, "Tipo de reporte");
        builder.OpenElement(7, "select");
        // The select is bound both ways. The value is formatted from reportType, the change binder
        // writes the choice back, and SetUpdatesAttributeName tells the renderer that this event
        // updates the DOM value.
        builder.AddAttribute(8, "value", BindConverter.FormatValue(reportType));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, value => reportType = value, reportType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "diario");
        builder.AddContent(12, "Diario");
        builder.CloseElement();
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "semanal");
        builder.AddContent(15, "Semanal");
        builder.CloseElement();
        builder.OpenElement(16, "option");
        builder.AddAttribute(17, "value", "mensual");
        builder.AddContent(18, "Mensual");
        builder.CloseElement();
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "rango");
        builder.AddContent(21, "Por fechas (macrociclo)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");
        builder.OpenElement(23, "label");
        builder.AddContent(24, "Fecha ");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "date");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Parses with yyyy-MM-dd and the invariant culture, which is the format a date input sends
        // whatever the device culture is.
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDate = value, selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        // The range inputs are rendered only for "rango". Switching away hides them but keeps
        // rangeFrom and rangeTo.
        if (reportType == "rango")
        {
            builder.OpenElement(29, "label");
            builder.AddContent(30, "Desde ");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "date");
            builder.AddAttribute(33, "value", BindConverter.FormatValue(rangeFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => rangeFrom = value, rangeFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(35, "label");
            builder.AddContent(36, "Hasta ");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "type", "date");
            builder.AddAttribute(39, "value", BindConverter.FormatValue(rangeTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => rangeTo = value, rangeTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "catalog-form-actions report-export-actions");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "adminator-primary-button");
        // The button is disabled during an export but not during a load. The stale-request check
        // in LoadReport handles repeated queries.
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
        builder.AddAttribute(46, "disabled", exporting);
        builder.AddContent(47, "Consultar");
        builder.CloseElement();
        builder.OpenElement(48, "button");
        // Only the button whose format is being exported gets the "is-exporting" class.
        builder.AddAttribute(49, "class", "adminator-secondary-button report-export-button " + (exporting && exportFormat == "pdf" ? "is-exporting" : ""));
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPdf));
        builder.AddAttribute(51, "disabled", exporting);
        builder.AddContent(52, exporting && exportFormat == "pdf" ? "Generando PDF…" : "PDF");
        builder.CloseElement();
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "adminator-secondary-button report-export-button " + (exporting && exportFormat == "excel" ? "is-exporting" : ""));
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddAttribute(56, "disabled", exporting);
        builder.AddContent(57, exporting && exportFormat == "excel" ? "Generando Excel…" : "Excel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The error and success alerts are separate. Export clears one whenever it sets the other.
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "alert alert-danger");
            builder.AddContent(60, error);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(exportMessage))
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "alert alert-success");
            builder.AddContent(63, exportMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Loading wins over results. LoadReport has already cleared the list by the time loading
        // is set.
        if (loading)
        {
            builder.AddMarkupContent(64, "<div class=\"alert alert-primary\">Cargando reporte...</div>");
        }
        else if (reports.Count > 0)
        {
            builder.OpenElement(65, "section");
            builder.AddAttribute(66, "class", "adminator-card report-dashboard-card");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "adminator-card-heading d-flex justify-content-between");
            builder.OpenElement(69, "span");
            builder.AddContent(70, "Reporte ");
            builder.AddContent(71, ReportTitle);
            builder.CloseElement();
            builder.OpenElement(72, "strong");
            builder.AddContent(73, $"{TotalDistance:0} m");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n        ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "report-summary-grid report-summary-cards");
            builder.OpenElement(78, "div");
            builder.AddMarkupContent(79, "<i class=\"fa-regular fa-calendar-check\"></i>");
            builder.AddMarkupContent(80, "<strong>Sesiones</strong>");
            builder.OpenElement(81, "span");
            builder.AddContent(82, SessionCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n            ");
            builder.OpenElement(84, "div");
            builder.AddMarkupContent(85, "<i class=\"fa-solid fa-ruler-horizontal\"></i>");
            builder.AddMarkupContent(86, "<strong>Distancia total</strong>");
            builder.OpenElement(87, "span");
            builder.AddContent(88, $"{TotalDistance:0} m");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n            ");
            builder.OpenElement(91, "div");
            builder.AddMarkupContent(92, "<i class=\"fa-solid fa-chart-line\"></i>");
            builder.AddMarkupContent(93, "<strong>Distancia promedio</strong>");
            builder.OpenElement(94, "span");
            builder.AddContent(95, $"{AverageDistance:0} m");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n            ");
            builder.OpenElement(98, "div");
            builder.AddMarkupContent(99, "<i class=\"fa-solid fa-layer-group\"></i>");
            builder.AddMarkupContent(100, "<strong>Trabajo más usado</strong>");
            builder.OpenElement(101, "span");
            builder.AddContent(102, TopWork);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n\r\n        ");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "report-chart-grid");
            builder.OpenElement(106, "section");
            builder.AddAttribute(107, "class", "report-chart-card report-chart-wide");
            builder.AddMarkupContent(108, "<div class=\"report-chart-title\"><strong>Distancias por día</strong><small>Metros acumulados</small></div>");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "report-bars report-daily-bars");
            // Each bar's height comes from BarPercent relative to the largest day.
            foreach (var point in DailyDistance)
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "report-bar-column");
                builder.AddAttribute(113, "title", $"{point.Label}: {point.Value:0} m");
                builder.OpenElement(114, "span");
                builder.AddContent(115, $"{point.Value:0}");
                builder.CloseElement();
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "report-bar-track");
                builder.OpenElement(119, "i");
                builder.AddAttribute(120, "style", "height:" + BarPercent(point.Value, DailyDistanceMax).ToString(CultureInfo.InvariantCulture) + "%;");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(121, "small");
                builder.AddContent(122, point.Label);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\r\n            ");
            builder.OpenElement(124, "section");
            builder.AddAttribute(125, "class", "report-chart-card report-chart-wide");
            builder.AddMarkupContent(126, "<div class=\"report-chart-title\"><strong>Intensidades por día</strong><small>Distribución de metros por intensidad</small></div>");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "report-bars report-stacked-bars");
            // Collects the distinct intensity labels in the order they first appear across all
            // days. A label's index becomes its color-N class in both the segments and the legend,
            // so one intensity keeps the same color on every day.
            var intensityLabels = reports.SelectMany(x => x.Intensities).Select(x => x.Label).Distinct().ToList();
            foreach (var report in reports.OrderBy(x => x.Date))
            {
                // Uses at least 1 as the divisor, so a day with no intensities, or with all zero,
                // never divides by zero. Each segment height is its quantity's share of that day's
                // intensity sum.
                var total = Math.Max(report.Intensities.Sum(x => x.Quantity), 1);
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "report-bar-column");
                builder.AddAttribute(131, "title", report.Date.ToString("dd/MM"));
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "report-stacked-track");
                foreach (var metric in report.Intensities)
                {
                    builder.OpenElement(134, "i");
                    builder.AddAttribute(135, "class", "report-segment color-" + intensityLabels.IndexOf(metric.Label).ToString());
                    builder.AddAttribute(136, "style", "height:" + (metric.Quantity / total * 100).ToString(CultureInfo.InvariantCulture) + "%");
                    builder.AddAttribute(137, "title", $"{metric.Label}: {metric.Quantity:0} m");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(138, "small");
                builder.AddContent(139, report.Date.ToString("dd/MM"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "report-legend");
            // Pairs each label with its index in the same order as intensityLabels, matching the
            // color classes used by the segments.
            foreach (var (label, index) in intensityLabels.Select((x, i) => (x, i)))
            {
                builder.OpenElement(142, "span");
                builder.OpenElement(143, "i");
                builder.AddAttribute(144, "class", "color-" + index.ToString());
                builder.CloseElement();
                builder.AddContent(145, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(146, "\r\n            ");
            // Each category chart adds up one metric list across all days through Aggregate and
            // renders it with the CategoryChart fragment.
            builder.AddContent(147, CategoryChart("Distancia por estilos", Aggregate(x => x.Styles)));
            builder.AddMarkupContent(148, "\r\n            ");
            builder.AddContent(149, CategoryChart("Distancia por equipamiento", Aggregate(x => x.Equipment)));
            builder.AddMarkupContent(150, "\r\n            ");
            builder.AddContent(151, CategoryChart("Distancia por tipo de trabajo", Aggregate(x => x.Works)));
            builder.AddMarkupContent(152, "\r\n            ");
            builder.AddContent(153, CategoryChart("Distancia por tipo de serie", Aggregate(x => x.SeriesTypes)));
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n\r\n        ");
            builder.OpenElement(155, "details");
            builder.AddAttribute(156, "class", "report-details");
            builder.AddMarkupContent(157, "<summary>Ver detalle diario en tabla</summary>");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "style", "overflow-x:auto");
            builder.OpenElement(160, "table");
            builder.AddAttribute(161, "class", "adminator-table");
            builder.AddMarkupContent(162, "<thead><tr><th>Fecha</th><th>Metros</th><th>Trabajos</th><th>Intensidades</th><th>Estilos</th></tr></thead>");
            builder.OpenElement(163, "tbody");
            // Rows follow the order of the list as loaded, while the charts above sort by date.
            foreach (var report in reports)
            {
                builder.OpenElement(164, "tr");
                builder.OpenElement(165, "td");
                builder.AddContent(166, report.Date.ToString("dd/MM/yyyy"));
                builder.CloseElement();
                builder.OpenElement(167, "td");
                builder.AddContent(168, $"{report.Total:0} m");
                builder.CloseElement();
                builder.OpenElement(170, "td");
                builder.AddContent(171, Metrics(report.Works));
                builder.CloseElement();
                builder.OpenElement(172, "td");
                builder.AddContent(173, Metrics(report.Intensities));
                builder.CloseElement();
                builder.OpenElement(174, "td");
                builder.AddContent(175, Metrics(report.Styles));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (hasSearched)
        {
            // Also appears when LoadReport fails validation, because it sets hasSearched and
            // clears the list before checking.
            builder.AddMarkupContent(176, "<section class=\"adminator-card\"><p>No hay sesiones registradas en el periodo seleccionado.</p></section>");
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // A missing key gives null, which becomes an empty string and blocks queries.
        profileId = await SecureStorage.Default.GetAsync("welrorix_profile_id") ?? string.Empty;
    }

    /// <summary>
    /// Resets the results before validating. A rejected period therefore leaves an empty list, an
    /// error and the empty-period message.
    /// </summary>
    private async Task LoadReport()
    {
        error = null;
        reports.Clear();
        hasSearched = true;
        // A daily report uses the same day for both from and to.
        var from = selectedDate.Date;
        var to = from;
        if (reportType == "semanal")
        {
            // A weekly report runs Monday to Sunday. A Wednesday moves back two days to Monday,
            // and to is six days later, the Sunday.
            from = StartOfWeek(from);
            to = from.AddDays(6);
        }
        else if (reportType == "mensual")
        {
            // A monthly report runs from day 1 to the day before the 1st of the next month.
            // AddMonths handles months of 28 to 31 days.
            from = new DateTime(from.Year, from.Month, 1);
            to = from.AddMonths(1).AddDays(-1);
        }
        else if (reportType == "rango")
        {
            // A range report ignores selectedDate completely.
            from = rangeFrom.Date;
            to = rangeTo.Date;
        }
        if (string.IsNullOrWhiteSpace(profileId))
        {
            error = "No se encontró el perfil del entrenador.";
            return;
        }
        // Rejects a reversed window, and any end on or after the same day six months after the
        // start. Starting on the 1st of a month, the last allowed day is the last day of the fifth
        // month after it. Daily, weekly and monthly windows always pass.
        if (to < from || to > from.AddMonths(6).AddDays(-1))
        {
            error = "El periodo debe ser válido y no superar seis meses.";
            return;
        }

        loading = true;
        consultedPeriod = (from, to);
        // Solo la última consulta pedida llena el reporte.
        var request = ++reportRequest;
        try
        {
            var loaded = await Api.GetReportsAsync(profileId, from, to);
            // A dropped stale response still reaches finally and clears loading.
            if (request == reportRequest) reports.AddRange(loaded);
        }
        catch (Exception exception)
        {
            // The exception text is shown to the user as is.
            error = exception.Message;
        }
        finally
        {
            // Blazor re-renders when the event handler's task completes, so no explicit
            // StateHasChanged is needed here.
            loading = false;
        }
    }

    /// <summary>
    /// The format string picks both the download endpoint and the content type in Export, and the
    /// file name is fixed.
    /// </summary>
    private async Task ExportPdf() => await Export("pdf", "reporte-welrorix.pdf");

    private async Task ExportExcel() => await Export("excel", "reporte-welrorix.xlsx");

    /// <summary>
    /// Guards against overlap and empty results, marks the export as running and renders that
    /// state. It then downloads the bytes for consultedPeriod, saves them and reports either
    /// success or the failure message.
    /// </summary>
    private async Task Export(string format, string name)
    {
        if (exporting)
        {
            return;
        }
        // Because reports only fill after LoadReport has set consultedPeriod, this check also
        // ensures a window exists to export.
        if (!reports.Any())
        {
            error = "Primero consulta un periodo con sesiones para poder exportar el reporte.";
            exportMessage = null;
            return;
        }

        exporting = true;
        exportFormat = format;
        exportMessage = null;
        error = null;
        // Renders in the middle of the handler, so the buttons are disabled and the progress label
        // shows before the download is awaited.
        await InvokeAsync(StateHasChanged);
        try
        {
            // Se exporta el periodo consultado, no el de los filtros cambiados después.
            var (from, to) = consultedPeriod;
            var bytes = await Api.DownloadReportAsync(format, profileId, from, to);
            // Any format other than "pdf" gets the spreadsheet content type.
            var contentType = format == "pdf"
                ? "application/pdf"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            await ReportFiles.SaveAsync(name, bytes, contentType);
            error = null;
            exportMessage = $"Archivo guardado en Descargas: {name}";
        }
        catch (Exception exception)
        {
            error = $"No se pudo descargar el reporte: {exception.Message}";
        }
        finally
        {
            exporting = false;
            exportFormat = null;
            // Re-renders in finally, so the buttons are enabled again even after a failed
            // download.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Returns the Monday of the date's week. Sunday (DayOfWeek 0) goes back 6 days, and any other
    /// day goes back DayOfWeek minus 1, so Monday goes back 0.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date) => date.AddDays(-(date.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)date.DayOfWeek - 1)).Date;

    /// <summary>
    /// Joins every metric as "label: quantity m". An empty list gives an empty cell.
    /// </summary>
    private static string Metrics(IEnumerable<ApiReportMetric> values) => string.Join(", ", values.Select(x => $"{x.Label}: {x.Quantity:0} m"));

    /// <summary>
    /// Adds up quantities per label across all days and sorts them largest first. The query is
    /// lazy, so it runs when CategoryChart renders.
    /// </summary>
    private IEnumerable<ChartPoint> Aggregate(Func<ApiDailyReport, IEnumerable<ApiReportMetric>> selector)
        => reports.SelectMany(selector).GroupBy(x => x.Label)
            .Select(x => new ChartPoint(x.Key, x.Sum(y => y.Quantity)))
            .OrderByDescending(x => x.Value);

    /// <summary>
    /// Gives zero when max is not positive. Otherwise the bar is at least 4% wide, so small values
    /// stay visible: 50 of 1000 gives 5, and 10 of 1000 gives 1, raised to 4.
    /// </summary>
    private static double BarPercent(double value, double max) => max <= 0 ? 0 : Math.Max(4, value / max * 100);

    private RenderFragment CategoryChart(string title, IEnumerable<ChartPoint> items) => builder =>
    {
        // Because Aggregate sorts in descending order, this keeps the eight largest categories,
        // and max is the first of them. It falls back to 1 when there are none.
        var chartItems = items.Take(8).ToList();
        var max = chartItems.Select(x => x.Value).DefaultIfEmpty(1).Max();
        // The sequence numbers start at 0 inside this fragment, because a RenderFragment added as
        // content is rendered in its own region with its own sequence scope.
        var sequence = 0;
        builder.OpenElement(sequence++, "section");
        builder.AddAttribute(sequence++, "class", "report-chart-card report-horizontal-chart");
        builder.OpenElement(sequence++, "div");
        builder.AddAttribute(sequence++, "class", "report-chart-title");
        builder.OpenElement(sequence++, "strong");
        builder.AddContent(sequence++, title);
        builder.CloseElement();
        builder.OpenElement(sequence++, "small");
        builder.AddContent(sequence++, "Metros acumulados");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var item in chartItems)
        {
            builder.OpenElement(sequence++, "div");
            builder.AddAttribute(sequence++, "class", "report-horizontal-row");
            builder.OpenElement(sequence++, "span");
            builder.AddContent(sequence++, item.Label);
            builder.CloseElement();
            builder.OpenElement(sequence++, "div");
            builder.AddAttribute(sequence++, "class", "report-horizontal-track");
            builder.OpenElement(sequence++, "i");
            builder.AddAttribute(sequence++, "style", $"width:{BarPercent(item.Value, max).ToString(CultureInfo.InvariantCulture)}%;");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(sequence++, "b");
            builder.AddContent(sequence++, $"{item.Value:0} m");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// A label and value pair shared by the daily bar chart and the category charts.
    /// </summary>
    private sealed record ChartPoint(string Label, double Value);
}
