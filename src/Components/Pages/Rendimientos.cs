/*
 * Blazor page for recording and reviewing swim performances, with its markup built by hand in
 * BuildRenderTree. On start it loads the visible teams, the styles and the visible courses,
 * selects the first team, and then LoadTeam loads that team's athletes, memberships and groups
 * before LoadControls fetches at most 20 controls that match the filters. Every section reads the
 * same private lists, and the event handlers refill those lists before the page renders again. A
 * new performance goes through GenerateLaps, then lap editing, then Save, which creates the
 * control, replaces its strokes and reloads the history.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Components.Pages;

/// <summary>
/// The page answers at /rendimientos and can take an optional athleteId query value.
/// </summary>
[Route("/rendimientos")]
public class Rendimientos : ComponentBase
{
    /// <summary>
    /// Every list on the page is filled through this client.
    /// </summary>
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
    /// <summary>
    /// Defaults to 0 when the query value is absent. When it is positive, LoadTeam uses it to
    /// preselect the athlete's first membership in both the form and the filter.
    /// </summary>
    [SupplyParameterFromQuery(Name = "athleteId")] public int AthleteId { get; set; }

    /// <summary>
    /// These readonly references are never replaced. They are cleared and refilled, so the lambdas
    /// and properties that read them always see the current team's data.
    /// </summary>
    private readonly List<ApiTeam> teams = [];
    private readonly List<ApiAthlete> athletes = [];
    /// <summary>
    /// Membership rows link an athlete to a group. The membership Id, not the athlete Id, is what
    /// the selects carry and what controls store as DeportistaGrupoId.
    /// </summary>
    private readonly List<ApiAthleteGroup> memberships = [];
    private readonly List<ApiGroup> groups = [];
    private readonly List<ApiLookupItem> styles = [];
    private readonly List<ApiCourse> courses = [];
    /// <summary>
    /// Built by GenerateLaps. The lap inputs then edit these entries in place.
    /// </summary>
    private readonly List<LapEntry> laps = [];

    /// <summary>
    /// 0 means no team is selected, and in that case both LoadTeam and LoadControls return without
    /// doing anything.
    /// </summary>
    private int teamId;
    /// <summary>
    /// Membership id for the new performance. Save rejects 0.
    /// </summary>
    private int athleteGroupId;
    /// <summary>
    /// For every filter field, 0 or null means "no filter". LoadControls turns the zeros into null
    /// arguments.
    /// </summary>
    private int filterAthleteGroupId;
    private int filterGroupId;
    private int filterDistance;
    private int filterStyleId;
    private DateTime? filterFrom;
    private DateTime? filterTo;
    /// <summary>
    /// Together with poolType, this sets the number of laps. With the defaults of 50 and 50,
    /// GenerateLaps produces one lap.
    /// </summary>
    private int distance = 50;
    private int styleId;
    /// <summary>
    /// Set by Save from the chosen pool type rather than by any input.
    /// </summary>
    private int courseId;
    private int poolType = 50;
    private string controlType = "Manual";
    /// <summary>
    /// The total is kept in seconds, while each lap is entered in centiseconds. PartialTotalTime
    /// bridges the two units.
    /// </summary>
    private double totalTime;
    private DateTime date = DateTime.Today;
    private string athleteSearch = string.Empty;
    private bool saving;
    /// <summary>
    /// Set only by a failed lap-sum check in Save. GenerateLaps and the next Save clear it.
    /// </summary>
    private bool showTimeMismatch;
    private bool showNewPerformance;
    private string userId = string.Empty;
    /// <summary>
    /// These start as null, and Save resets them to null. Rendering checks them with
    /// IsNullOrWhiteSpace, so null simply hides the alert.
    /// </summary>
    private string error = null!;
    private string message = null!;
    private readonly List<ApiControl> controls = [];
    /// <summary>
    /// Only one history row can be expanded at a time. 0 means none is expanded.
    /// </summary>
    private int expandedControlId;
    private IReadOnlyList<ApiStroke> expandedStrokes = [];

    /// <summary>
    /// Combines the distances of the loaded controls with a fixed list, removes duplicates and
    /// sorts the result. For example, controls at 75 and 50 give 25, 50, 75, 100, 200 and so on.
    /// </summary>
    private IEnumerable<int> DistanceOptions => controls.Select(x => (int)x.Distancia)
        .Concat([25, 50, 100, 200, 400, 800, 1500]).Distinct().OrderBy(x => x);
    /// <summary>
    /// Lap times in centiseconds converted to seconds. For example, laps of 3523 and 3600 sum to
    /// 7123, which gives 71.23.
    /// </summary>
    private double PartialTotalTime => laps.Sum(x => x.TiempoCentisegundos) / 100.0;

    /// <summary>
    /// Keeps the memberships in the selected group (all of them when filterGroupId is 0), joins
    /// them to athletes, and keeps the names that contain the search text in either case. It then
    /// groups by athlete, so an athlete in several groups appears once with the id of the first
    /// membership. Both the filter select and the form select use this list, so the form's search
    /// text also narrows the filter select.
    /// </summary>
    private IEnumerable<AthleteOption> FilteredAthletes => memberships
        .Where(m => filterGroupId == 0 || m.GrupoId == filterGroupId)
        .Join(athletes, m => m.DeportistaId, a => a.Id, (m, a) => new { Membership = m, Athlete = a })
        .Where(x => string.IsNullOrWhiteSpace(athleteSearch) || $"{x.Athlete.Apellido} {x.Athlete.Nombre}".Contains(athleteSearch, StringComparison.OrdinalIgnoreCase))
        .GroupBy(x => x.Athlete.Id)
        .Select(x => { var first = x.First(); return new AthleteOption(first.Membership.Id, $"{first.Athlete.Apellido} {first.Athlete.Nombre}"); })
        .OrderBy(x => x.Name);

    /// <summary>
    /// Renders four parts in order: the header with the new-performance toggle, the filter card,
    /// the form card (whose body appears only while showNewPerformance is set) and the history
    /// table. Sequence numbers are fixed per source position, including inside the loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "adminator-welcome");
        b.AddMarkupContent(2, "<div><h1 class=\"adminator-page-title\">Rendimientos</h1><p class=\"adminator-welcome-text\">Registra la evolución de tus nadadores en torneos y pruebas.</p></div>");
        b.OpenElement(3, "button");
        b.AddAttribute(4, "class", "adminator-primary-button performance-new-button");
        // Flips only the visibility. The form keeps its values when it is hidden.
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNewPerformance));
        b.AddContent(6, showNewPerformance ? "Cancelar" : "Nuevo rendimiento");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "performance-page");

        b.OpenElement(9, "section");
        b.AddAttribute(10, "class", "adminator-card performance-filters-card");
        b.OpenElement(11, "details");
        b.AddAttribute(12, "class", "performance-filters");
        b.AddMarkupContent(13, "<summary><span><i class=\"fa-solid fa-filter\"></i> Filtros de rendimientos</span><small>Equipo, grupo, nadador y periodo</small></summary>");
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "auth-form-grid");

        b.OpenElement(16, "label");
        b.AddContent(17, "Equipo");
        b.OpenElement(18, "select");
        // Two-way binding pattern used throughout: the value is formatted, the onchange binder
        // parses the input and assigns it, and SetUpdatesAttributeName marks value as written by
        // the element.
        b.AddAttribute(19, "value", BindConverter.FormatValue(teamId));
        // Changing the team reloads everything for that team and resets the athlete and group
        // selections. A failure is stored in error, which is only displayed while the form is
        // open.
        b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, async (int v) => { teamId = v; try { await LoadTeam(); } catch (Exception ex) { error = ex.Message; } }, teamId));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(21, "option");
        b.AddAttribute(22, "value", "0");
        b.AddContent(23, "Seleccione un equipo");
        b.CloseElement();
        foreach (var team in teams)
        {
            b.OpenElement(24, "option");
            b.AddAttribute(25, "value", team.Id);
            b.AddContent(26, team.Nombre);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(27, "label");
        b.AddContent(28, "Grupo");
        b.OpenElement(29, "select");
        b.AddAttribute(30, "value", BindConverter.FormatValue(filterGroupId));
        // The group filter reloads the controls immediately. The other filters only take effect
        // when the Filtrar button is pressed.
        b.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, async (int v) => { filterGroupId = v; try { await LoadControls(); } catch (Exception ex) { error = ex.Message; } }, filterGroupId));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(32, "option");
        b.AddAttribute(33, "value", "0");
        b.AddContent(34, "Todos los grupos");
        b.CloseElement();
        foreach (var group in groups)
        {
            b.OpenElement(35, "option");
            b.AddAttribute(36, "value", group.Id);
            b.AddContent(37, group.Nombre);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(38, "label");
        b.AddContent(39, "Nadador");
        b.OpenElement(40, "select");
        b.AddAttribute(41, "value", BindConverter.FormatValue(filterAthleteGroupId));
        // Only stores the membership id. The value is sent to the API on the next LoadControls.
        b.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => filterAthleteGroupId = v, filterAthleteGroupId));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(43, "option");
        b.AddAttribute(44, "value", "0");
        b.AddContent(45, "Todos");
        b.CloseElement();
        // The choices follow FilteredAthletes, so they change with the group filter and with the
        // form's search text.
        foreach (var option in FilteredAthletes)
        {
            b.OpenElement(46, "option");
            b.AddAttribute(47, "value", option.AthleteGroupId);
            b.AddContent(48, option.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(49, "label");
        b.AddContent(50, "Desde");
        b.OpenElement(51, "input");
        b.AddAttribute(52, "type", "date");
        // yyyy-MM-dd with the invariant culture matches the value format of HTML date inputs. An
        // empty input binds to null, which clears the bound.
        b.AddAttribute(53, "value", BindConverter.FormatValue(filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => filterFrom = v, filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(55, "label");
        b.AddContent(56, "Hasta");
        b.OpenElement(57, "input");
        b.AddAttribute(58, "type", "date");
        b.AddAttribute(59, "value", BindConverter.FormatValue(filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => filterTo = v, filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(61, "label");
        b.AddContent(62, "Distancia");
        b.OpenElement(63, "select");
        b.AddAttribute(64, "value", BindConverter.FormatValue(filterDistance));
        b.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => filterDistance = v, filterDistance));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(66, "option");
        b.AddAttribute(67, "value", "0");
        b.AddContent(68, "Todas");
        b.CloseElement();
        // Includes the distances of the currently loaded controls, so the choices can change after
        // filtering.
        foreach (var option in DistanceOptions)
        {
            b.OpenElement(69, "option");
            b.AddAttribute(70, "value", option);
            b.AddContent(71, $"{option} m");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(72, "label");
        b.AddContent(73, "Estilo");
        b.OpenElement(74, "select");
        b.AddAttribute(75, "value", BindConverter.FormatValue(filterStyleId));
        b.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => filterStyleId = v, filterStyleId));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(77, "option");
        b.AddAttribute(78, "value", "0");
        b.AddContent(79, "Todos");
        b.CloseElement();
        foreach (var style in styles)
        {
            b.OpenElement(80, "option");
            b.AddAttribute(81, "value", style.Id);
            b.AddContent(82, style.Nombre);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "catalog-form-actions");
        b.OpenElement(85, "button");
        b.AddAttribute(86, "class", "adminator-primary-button");
        // Applies every filter at once by reloading the controls.
        b.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { try { await LoadControls(); } catch (Exception ex) { error = ex.Message; } }));
        b.AddContent(88, "Filtrar");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(89, "section");
        b.AddAttribute(90, "class", "adminator-card");
        // When the form is hidden, the card stays in the page but is empty.
        if (showNewPerformance)
        {
            b.AddMarkupContent(91, "<div class=\"adminator-card-heading\">Nuevo rendimiento</div>");
            b.OpenElement(92, "div");
            b.AddAttribute(93, "class", "catalog-create-form performance-editor-form");
            b.OpenElement(94, "div");
            b.AddAttribute(95, "class", "auth-form-grid");

            b.OpenElement(96, "label");
            b.AddContent(97, "Buscar deportista");
            b.OpenElement(98, "input");
            b.AddAttribute(99, "placeholder", "Nombre o apellido");
            b.AddAttribute(100, "value", BindConverter.FormatValue(athleteSearch));
            // onchange fires when the text is committed, not on every keystroke. The Deportista
            // select below then re-renders with the narrowed list.
            b.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => athleteSearch = v, athleteSearch));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(102, "label");
            b.AddContent(103, "Deportista");
            b.OpenElement(104, "select");
            b.AddAttribute(105, "value", BindConverter.FormatValue(athleteGroupId));
            // Stores a membership id, which Save sends as the athlete-group link.
            b.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => athleteGroupId = v, athleteGroupId));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(107, "option");
            b.AddAttribute(108, "value", "0");
            b.AddContent(109, "Seleccione un deportista");
            b.CloseElement();
            foreach (var option in FilteredAthletes)
            {
                b.OpenElement(110, "option");
                b.AddAttribute(111, "value", option.AthleteGroupId);
                b.AddContent(112, option.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(113, "label");
            b.AddContent(114, "Fecha");
            b.OpenElement(115, "input");
            b.AddAttribute(116, "type", "date");
            b.AddAttribute(117, "value", BindConverter.FormatValue(date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => date = v, date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(119, "label");
            b.AddContent(120, "Distancia (m)");
            b.OpenElement(121, "input");
            b.AddAttribute(122, "type", "number");
            b.AddAttribute(123, "min", "1");
            b.AddAttribute(124, "value", BindConverter.FormatValue(distance, CultureInfo.InvariantCulture));
            b.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => distance = v, distance, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(126, "label");
            b.AddContent(127, "Estilo");
            b.OpenElement(128, "select");
            b.AddAttribute(129, "value", BindConverter.FormatValue(styleId));
            b.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => styleId = v, styleId));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(131, "option");
            b.AddAttribute(132, "value", "0");
            b.AddContent(133, "Seleccione un estilo");
            b.CloseElement();
            foreach (var style in styles)
            {
                b.OpenElement(134, "option");
                b.AddAttribute(135, "value", style.Id);
                b.AddContent(136, style.Nombre);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            // Only 50 and 25 are offered. The value drives the lap count in GenerateLaps and the
            // course lookup in Save.
            b.OpenElement(137, "label");
            b.AddContent(138, "Tipo de piscina");
            b.OpenElement(139, "select");
            b.AddAttribute(140, "value", BindConverter.FormatValue(poolType));
            b.AddAttribute(141, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => poolType = v, poolType));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(142, "option");
            b.AddAttribute(143, "value", "50");
            b.AddContent(144, "Larga (50 m)");
            b.CloseElement();
            b.OpenElement(145, "option");
            b.AddAttribute(146, "value", "25");
            b.AddContent(147, "Corta (25 m)");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(148, "label");
            b.AddContent(149, "Tipo de control");
            b.OpenElement(150, "select");
            b.AddAttribute(151, "value", BindConverter.FormatValue(controlType));
            b.AddAttribute(152, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => controlType = v, controlType));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(153, "option");
            b.AddAttribute(154, "value", "Manual");
            b.AddContent(155, "Manual");
            b.CloseElement();
            b.OpenElement(156, "option");
            b.AddAttribute(157, "value", "Entrenamiento");
            b.AddContent(158, "Entrenamiento");
            b.CloseElement();
            b.OpenElement(159, "option");
            b.AddAttribute(160, "value", "Competencia");
            b.AddContent(161, "Competencia");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(162, "label");
            b.AddContent(163, "Tiempo total (segundos)");
            b.OpenElement(164, "input");
            b.AddAttribute(165, "type", "number");
            b.AddAttribute(166, "min", "0");
            b.AddAttribute(167, "step", "0.01");
            // The invariant culture keeps '.' as the decimal separator, matching the value format
            // of number inputs.
            b.AddAttribute(168, "value", BindConverter.FormatValue(totalTime, CultureInfo.InvariantCulture));
            b.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => totalTime = v, totalTime, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();

            // Shown after Save finds that the lap sum differs from the total, with both values
            // rounded to two decimals.
            if (showTimeMismatch)
            {
                b.OpenElement(170, "div");
                b.AddAttribute(171, "class", "alert alert-warning performance-time-warning");
                b.AddContent(172, $"Revise los tiempos: la suma de los parciales ({PartialTotalTime.ToString("0.00")}) no coincide con el tiempo total ({totalTime.ToString("0.00")}).");
                b.CloseElement();
            }

            b.OpenElement(173, "div");
            b.AddAttribute(174, "class", "catalog-form-actions performance-form-actions");
            b.OpenElement(175, "button");
            b.AddAttribute(176, "class", "adminator-secondary-button");
            // Rebuilds the lap list from scratch, which discards any strokes and times already
            // entered.
            b.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateLaps));
            b.AddContent(178, "Generar largos");
            b.CloseElement();
            b.CloseElement();

            if (laps.Count > 0)
            {
                b.AddMarkupContent(179, "<div class=\"adminator-card-heading performance-laps-heading\">Detalle por largo</div>");
                b.OpenElement(180, "div");
                b.AddAttribute(181, "class", "performance-laps");
                b.AddMarkupContent(182, "<div class=\"performance-lap-header\"><span>Largo</span><span>Brazadas</span><span>Tiempo (centésimas)</span></div>");
                // Each input binds straight to its LapEntry object, so edits change the laps list
                // without any further copying.
                foreach (var lap in laps)
                {
                    b.OpenElement(183, "div");
                    b.AddAttribute(184, "class", "performance-lap-row");
                    b.OpenElement(185, "strong");
                    b.AddContent(186, lap.Lap);
                    b.CloseElement();
                    b.OpenElement(187, "input");
                    b.AddAttribute(188, "type", "number");
                    b.AddAttribute(189, "min", "0");
                    b.AddAttribute(190, "value", BindConverter.FormatValue(lap.Brazadas, CultureInfo.InvariantCulture));
                    b.AddAttribute(191, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => lap.Brazadas = v, lap.Brazadas, CultureInfo.InvariantCulture));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.OpenElement(192, "input");
                    b.AddAttribute(193, "type", "number");
                    b.AddAttribute(194, "min", "0");
                    b.AddAttribute(195, "step", "1");
                    b.AddAttribute(196, "inputmode", "numeric");
                    // Times are typed as whole centiseconds. The placeholder shows that 3523 means
                    // 35.23 seconds.
                    b.AddAttribute(197, "placeholder", "3523 = 35.23 s");
                    b.AddAttribute(198, "value", BindConverter.FormatValue(lap.TiempoCentisegundos, CultureInfo.InvariantCulture));
                    b.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => lap.TiempoCentisegundos = v, lap.TiempoCentisegundos, CultureInfo.InvariantCulture));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(200, "div");
            b.AddAttribute(201, "class", "catalog-form-actions performance-form-actions");
            b.OpenElement(202, "button");
            b.AddAttribute(203, "class", "adminator-primary-button");
            b.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Disabling the button while saving blocks a second submit until the finally block in
            // Save resets the flag.
            b.AddAttribute(205, "disabled", saving);
            b.AddContent(206, saving ? "Guardando..." : "Guardar rendimiento");
            b.CloseElement();
            b.CloseElement();

            if (!string.IsNullOrWhiteSpace(error))
            {
                b.OpenElement(207, "div");
                b.AddAttribute(208, "class", "alert alert-danger");
                b.AddContent(209, error);
                b.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                b.OpenElement(210, "div");
                b.AddAttribute(211, "class", "alert alert-success");
                b.AddContent(212, message);
                b.CloseElement();
            }
        }
        b.CloseElement();

        b.OpenElement(213, "section");
        b.AddAttribute(214, "class", "adminator-card performance-history");
        b.AddMarkupContent(215, "<div class=\"adminator-card-heading\">Rendimientos registrados</div>");
        if (controls.Count == 0)
        {
            b.AddMarkupContent(216, "<p>No hay rendimientos para los filtros seleccionados.</p>");
        }
        else
        {
            b.OpenElement(217, "div");
            b.AddAttribute(218, "style", "overflow-x:auto");
            b.OpenElement(219, "table");
            b.AddAttribute(220, "class", "adminator-table");
            b.AddMarkupContent(221, "<thead><tr><th>Fecha</th><th>Nadador</th><th>Tipo</th><th>Distancia</th><th>Estilo</th><th>Piscina</th><th>Tiempo total</th><th></th></tr></thead>");
            b.OpenElement(222, "tbody");
            foreach (var control in controls)
            {
                b.OpenElement(223, "tr");
                b.OpenElement(224, "td");
                b.AddContent(225, control.Fecha.ToString("dd/MM/yyyy"));
                b.CloseElement();
                b.OpenElement(226, "td");
                // Names are resolved against the current team's lists, and "-" appears when a
                // lookup fails.
                b.AddContent(227, AthleteName(control.DeportistaGrupoId));
                b.CloseElement();
                b.OpenElement(228, "td");
                b.AddContent(229, control.Tipo);
                b.CloseElement();
                b.OpenElement(230, "td");
                b.AddContent(231, $"{control.Distancia:0} m");
                b.CloseElement();
                b.OpenElement(232, "td");
                b.AddContent(233, StyleName(control.EstiloId));
                b.CloseElement();
                b.OpenElement(234, "td");
                b.AddContent(235, CourseName(control.CursoId));
                b.CloseElement();
                b.OpenElement(236, "td");
                b.AddContent(237, $"{FormatSeconds(control.Tiempo)} s");
                b.CloseElement();
                b.OpenElement(238, "td");
                b.OpenElement(239, "button");
                b.AddAttribute(240, "class", "catalog-more");
                // The foreach variable is fresh on each iteration, so every button toggles its own
                // control.
                b.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleControl(control.Id)));
                b.AddContent(242, expandedControlId == control.Id ? "Ocultar" : "Ver largos");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                // The lap detail is rendered as an extra row directly under its control. Its
                // colspan of 8 matches the eight header columns, including the empty one.
                if (expandedControlId == control.Id)
                {
                    b.OpenElement(243, "tr");
                    b.OpenElement(244, "td");
                    b.AddAttribute(245, "colspan", "8");
                    b.OpenElement(246, "div");
                    b.AddAttribute(247, "class", "performance-history-laps");
                    b.OpenElement(248, "table");
                    b.AddAttribute(249, "class", "adminator-table performance-laps-table");
                    b.AddMarkupContent(250, "<thead><tr><th>Largo</th><th>Brazadas</th><th>Tiempo</th></tr></thead>");
                    b.OpenElement(251, "tbody");
                    // Sorted by lap number whatever order the API returns.
                    foreach (var stroke in expandedStrokes.OrderBy(x => x.Lap))
                    {
                        b.OpenElement(252, "tr");
                        b.OpenElement(253, "td");
                        b.AddContent(254, stroke.Lap);
                        b.CloseElement();
                        b.OpenElement(255, "td");
                        b.AddContent(256, stroke.Brazadas);
                        b.CloseElement();
                        b.OpenElement(257, "td");
                        // Stroke times arrive in seconds, because Save divides the centisecond
                        // entries by 100 before sending them.
                        b.AddContent(258, $"{FormatSeconds(stroke.Tiempo)} s");
                        b.CloseElement();
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Runs its steps in order, and any failure stops the remaining steps and shows the message in
    /// error. When the profile key is missing from secure storage, an empty userId is passed to the
    /// lookups.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            userId = await SecureStorage.Default.GetAsync("welrorix_profile_id") ?? string.Empty;
            teams.AddRange((await Api.GetTeamsAsync(userId)).Where(x => x.Visible));
            styles.AddRange(await Api.GetStylesAsync(userId));
            courses.AddRange((await Api.GetCoursesAsync(userId)).Where(x => x.Visible));
            // With no visible teams, teamId stays 0 and LoadTeam returns at once, which leaves the
            // page empty.
            teamId = teams.FirstOrDefault()?.Id ?? 0;
            await LoadTeam();
        }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Clears the team data and resets every athlete and group selection, so that ids from the
    /// previous team cannot be applied. It then reloads the three lists one after another, applies
    /// the query athlete, and finally loads the controls.
    /// </summary>
    private async Task LoadTeam()
    {
        if (teamId == 0) return;
        athletes.Clear(); memberships.Clear(); groups.Clear();
        athleteGroupId = filterAthleteGroupId = filterGroupId = 0;
        athletes.AddRange(await Api.GetAthletesAsync(teamId));
        memberships.AddRange(await Api.GetAthleteGroupsAsync(teamId));
        groups.AddRange(await Api.GetGroupsAsync(teamId));

        // Checked on every team load, not just the first. It takes effect only when that athlete
        // has a membership in the current team.
        if (AthleteId > 0)
        {
            var membership = memberships.FirstOrDefault(x => x.DeportistaId == AthleteId);
            if (membership != null)
            {
                athleteGroupId = membership.Id;
                filterAthleteGroupId = membership.Id;
            }
        }

        await LoadControls();
    }

    /// <summary>
    /// The athlete, date, distance and style filters are passed to the API, with zeros mapped to
    /// null. The group filter is applied here afterwards through the memberships, because the call
    /// takes no group argument.
    /// </summary>
    private async Task LoadControls()
    {
        if (teamId == 0)
            return;

        controls.Clear();
        var loaded = await Api.GetControlsByTeamAsync(teamId,
            filterAthleteGroupId > 0 ? filterAthleteGroupId : null,
            filterFrom, filterTo,
            filterDistance > 0 ? filterDistance : null,
            filterStyleId > 0 ? filterStyleId : null);
        // Filters by group first and then takes 20. For example, with filterGroupId 3, a control
        // whose DeportistaGrupoId is a membership in group 3 is kept.
        controls.AddRange((filterGroupId > 0
            ? loaded.Where(x => memberships.Any(m => m.Id == x.DeportistaGrupoId && m.GrupoId == filterGroupId))
            : loaded).Take(20));
        // Collapses any expanded row, because its control may no longer be in the list.
        expandedControlId = 0;
        expandedStrokes = Array.Empty<ApiStroke>();
    }

    /// <summary>
    /// Clicking the expanded row again collapses it. Otherwise the strokes are fetched again each
    /// time a row opens, with no cache.
    /// </summary>
    private async Task ToggleControl(int id)
    {
        if (expandedControlId == id)
        {
            expandedControlId = 0;
            expandedStrokes = Array.Empty<ApiStroke>();
            return;
        }

        expandedControlId = id;
        expandedStrokes = await Api.GetStrokesAsync(id);
    }

    /// <summary>
    /// Resolves the name in two steps, membership and then athlete, and falls back to "-" when
    /// either step finds nothing.
    /// </summary>
    private string AthleteName(int athleteGroupId)
    {
        var membership = memberships.FirstOrDefault(x => x.Id == athleteGroupId);
        var athlete = membership == null ? null : athletes.FirstOrDefault(x => x.Id == membership.DeportistaId);
        return athlete == null ? "-" : $"{athlete.Apellido} {athlete.Nombre}";
    }

    private string StyleName(int id) => styles.FirstOrDefault(x => x.Id == id)?.Nombre ?? "-";
    private string CourseName(int id) => courses.FirstOrDefault(x => x.Id == id)?.Nombre ?? "-";
    /// <summary>
    /// Shows at most two decimals and drops trailing zeros. For example, 35.20 becomes "35.2" and
    /// 35 becomes "35".
    /// </summary>
    private static string FormatSeconds(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The lap count is the distance divided by the pool length, rounded up and never below 1. For
    /// example, 100 in a 25 m pool gives 4 laps, and 75 in a 50 m pool gives 2.
    /// </summary>
    private void GenerateLaps()
    {
        // This guard also prevents a division by zero below.
        if (distance <= 0 || poolType <= 0) return;
        showTimeMismatch = false;
        var count = Math.Max(1, (int)Math.Ceiling(distance / (double)poolType));
        laps.Clear();
        for (var i = 1; i <= count; i++) laps.Add(new LapEntry { Lap = i });
    }

    /// <summary>
    /// Runs its steps in order: clear the messages, derive courseId, validate the fields, check the
    /// lap sum, create the control, replace its strokes, and reload the history. Athlete, style,
    /// distance and date stay filled in for the next entry.
    /// </summary>
    private async Task Save()
    {
        error = message = null;
        showTimeMismatch = false;
        // Picks the first visible course whose name contains the pool length as text, such as
        // "25". Failing that it picks the first course, and 0 only when there are no courses,
        // which the next check rejects.
        courseId = courses.FirstOrDefault(x => (x.Nombre ?? string.Empty).Contains(poolType.ToString(), StringComparison.OrdinalIgnoreCase))?.Id ?? courses.FirstOrDefault()?.Id ?? 0;
        if (athleteGroupId == 0 || styleId == 0 || courseId == 0 || distance <= 0 || totalTime <= 0)
        {
            error = "Complete deportista, distancia, estilo, piscina y tiempo total.";
            return;
        }

        // The check runs only when laps exist. The tolerance is half a centisecond. For example,
        // laps of 3523 and 3600 against a total of 71.23 pass, but a total of 71.25 fails.
        if (laps.Count > 0 && Math.Abs(PartialTotalTime - totalTime) > 0.005)
        {
            showTimeMismatch = true;
            error = "Revise los tiempos: la suma de los parciales no coincide con el tiempo total.";
            return;
        }
            
        // The disabled state appears once the first await yields and the page renders.
        saving = true;
        try
        {
            // A null result is turned into an exception, so the catch block reports it like any
            // other failure.
            var control = await Api.CreateControlAsync(new ApiControlRequest(distance,styleId, string.Empty, courseId,totalTime,date,athleteGroupId,controlType))
                ?? throw new InvalidOperationException("No se pudo guardar el rendimiento.");

            // Sends every lap, converted to seconds and tied to the new control id. When no laps
            // were generated, an empty list is sent.
            await Api.ReplaceStrokesAsync(control.Id, laps.Select(x => new ApiStrokeRequest(x.Lap, x.Brazadas, control.Id, x.TiempoCentisegundos / 100.0)).ToList());
            message = "Rendimiento guardado correctamente.";
            await LoadControls();
            // The laps are cleared after the reload, so the next entry needs Generar largos again.
            laps.Clear();
            totalTime = 0;
        }
        catch (Exception ex) { error = ex.Message; }
        finally { saving = false; }
    }

    private void ToggleNewPerformance() => showNewPerformance = !showNewPerformance;

    /// <summary>
    /// A mutable holder so that the lap inputs can write into it. Lap is the 1-based index set by
    /// GenerateLaps, and the time stays in centiseconds until Save converts it.
    /// </summary>
    private sealed class LapEntry
    {
        public int Lap { get; set; }
        public int Brazadas { get; set; }
        public int TiempoCentisegundos { get; set; }
    }

    /// <summary>
    /// One athlete choice: the membership id used as the option value and the "Apellido Nombre"
    /// label.
    /// </summary>
    private sealed record AthleteOption(int AthleteGroupId, string Name);
}
