/*
 * Lists the swimmers of a selected team, filtered by group, and lets the user create, edit,
 * withdraw, unlink and bulk-import them from a spreadsheet. On initialization it reads the user id
 * from the authentication state, loads the visible teams, selects the first one and calls
 * ChangeTeam, which refills groups, athletes and swimmer links in that order. Handlers change
 * private flags and lists (editing, importing, saving, error, message, athletePendingDeletion,
 * athletes), and BuildRenderTree reads them to decide which sections appear. Every API call made
 * by a handler is wrapped in try/catch, so a failure becomes the text of the error alert instead
 * of escaping the component.
 */
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Welrorix.Components.Pages;

/// <summary>
/// Derives from ComponentBase and overrides BuildRenderTree, so all markup for this route is
/// emitted in code through RenderTreeBuilder calls.
/// </summary>
[Route("/nadadores")]
public class Nadadores : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    /// <summary>
    /// Every data load, save, delete, import and unlink on the page goes through this client.
    /// </summary>
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
    /// <summary>
    /// Table rows for the current team and group filter. LoadAthletes clears and refills it, so
    /// rows from a previous team or group never remain.
    /// </summary>
    private readonly List<ApiAthlete> athletes = new();
    /// <summary>
    /// Filled once during initialization with visible teams only. ChangeTeam looks up the selected
    /// id here to get the display name.
    /// </summary>
    private readonly List<ApiTeam> teams = new();
    /// <summary>
    /// Groups of the current team. They are replaced on each team change and feed the group select.
    /// </summary>
    private readonly List<ApiGroup> groups = new();

    /// <summary>
    /// 0 means no team is selected. Loading, saving and importing all check for 0 before touching
    /// the API.
    /// </summary>
    private int teamId;
    /// <summary>
    /// 0 means all groups. LoadAthletes sends null instead of 0 so the API receives no group
    /// filter.
    /// </summary>
    private int groupId;
    private string teamName = string.Empty;
    /// <summary>
    /// Starts true so the list shows its loading card until OnInitializedAsync's finally block
    /// clears it.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// editing and importing are kept mutually exclusive: NewAthlete and EditAthlete clear
    /// importing, and OpenImport clears editing.
    /// </summary>
    private bool editing;
    private bool importing;
    /// <summary>
    /// Guard flag held during SaveAthlete and ImportFile. While an import runs, SaveAthlete returns
    /// immediately.
    /// </summary>
    private bool saving;
    /// <summary>
    /// 0 marks a new athlete. It picks the editor heading and is sent as the id when saving.
    /// </summary>
    private int editId;
    /// <summary>
    /// error and message feed the two alerts. Each API action sets both to null before it starts,
    /// so an old alert does not outlive the next action.
    /// </summary>
    private string error;
    private string message;
    private string editName = "";
    private string editLastName = "";
    private string editMaternal = "";
    private string editDni = "";
    private string editSex = "";
    /// <summary>
    /// Default birth date is ten years before the day the component is created. NewAthlete applies
    /// the same rule again when the form is reopened.
    /// </summary>
    private DateTime editBirth = DateTime.Today.AddYears(-10);
    /// <summary>
    /// Athletes the last import reported as already in the team. The list stays visible until the
    /// next import clears it.
    /// </summary>
    private readonly List<ApiAthlete> existingAthletes = new();
    /// <summary>
    /// A non-null value makes RenderDeleteDialog show the confirmation for that athlete.
    /// </summary>
    private ApiAthlete? athletePendingDeletion;
    /// <summary>
    /// Link records for the current team. IsLinked and Unlink search them by athlete id and an
    /// ACTIVO state.
    /// </summary>
    private readonly List<ApiSwimmerAccess> swimmerLinks = new();

    /// <summary>
    /// Sections render in this fixed order. Each helper returns early when its flag or data says
    /// the section is hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderHeader(builder);
        RenderFilters(builder);
        RenderAlerts(builder);
        RenderDeleteDialog(builder);
        RenderExistingAthletes(builder);
        RenderAthleteList(builder);
        RenderEditor(builder);
        RenderImport(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-welcome athlete-welcome");
        builder.AddMarkupContent(2, "<div><h1 class=\"adminator-page-title\">Nadadores</h1>\n<p class=\"adminator-welcome-text\">Administra los deportistas de tus equipos.</p></div>\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "athlete-actions");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "adminator-secondary-button");
        // Plain-string onclick, so the browser navigates to the template URL directly without
        // calling a C# handler.
        builder.AddAttribute(7, "onclick", $"window.location.href='{Api.AthleteTemplateUrl}'");
        builder.AddContent(8, "Descargar plantilla Excel");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "adminator-secondary-button");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImport));
        builder.AddContent(13, "Subir Excel");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "adminator-primary-button");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAthlete));
        builder.AddContent(18, "+ Nuevo nadador");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
    }

    /// <summary>
    /// Two selects bound by hand with CreateBinder. A team change goes through ChangeTeam, which
    /// also resets the group, while a group change only reloads athletes.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "adminator-card athlete-filters");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "auth-form-grid");

        builder.OpenElement(4, "label");
        builder.AddContent(5, "Equipo ");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(teamId));
        // The binder parses the chosen option back to int. Exceptions are caught here because
        // ChangeTeam has no try/catch of its own.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            teamId = value;
            try { await ChangeTeam(); }
            catch (Exception ex) { error = ex.Message; }
        }, teamId));
        // Tells the renderer that onchange updates the value attribute, which keeps the DOM select
        // and teamId in sync on later renders.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(9, "option");
        builder.AddAttribute(10, "value", "0");
        builder.AddContent(11, "Seleccione un equipo");
        builder.CloseElement();
        // Option values are team ids. The leading "0" option maps back to the no-team state.
        foreach (var team in teams)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", team.Id);
            builder.AddContent(14, team.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "label");
        builder.AddContent(17, "Grupo ");
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(groupId));
        // Changing the group keeps the team, its groups and its links, and only refetches the
        // athlete list.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            groupId = value;
            try { await LoadAthletes(); }
            catch (Exception ex) { error = ex.Message; }
        }, groupId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "0");
        builder.AddContent(23, "Todos los grupos");
        builder.CloseElement();
        foreach (var group in groups)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", group.Id);
            builder.AddContent(26, group.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both alerts can appear at once. Null, empty or whitespace-only text hides an alert.
    /// </summary>
    private void RenderAlerts(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert alert-danger");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, error);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert alert-success");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, message);
            builder.CloseElement();
        }
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        // No pending athlete means no dialog and no frames are emitted.
        if (athletePendingDeletion is null) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "adminator-dialog-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "adminator-dialog");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddMarkupContent(6, "<h3>Retirar nadador</h3>\n");

        builder.OpenElement(7, "p");
        builder.AddContent(8, "¿Realmente deseas retirar a ");
        builder.OpenElement(9, "strong");
        // FullName joins only the non-blank name parts, so missing surnames leave no extra spaces.
        builder.AddContent(10, FullName(athletePendingDeletion));
        builder.CloseElement();
        builder.AddContent(11, " de este equipo?");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "adminator-dialog-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "adminator-secondary-button");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
        builder.AddContent(18, "Cancelar");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "adminator-danger-button");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(23, "Retirar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the athletes that the latest import found already in the team.
    /// </summary>
    private void RenderExistingAthletes(RenderTreeBuilder builder)
    {
        // An empty list, whether before any import or after a new one cleared it, renders nothing.
        if (existingAthletes.Count == 0) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "adminator-card athlete-import-existing");
        builder.AddMarkupContent(2, "<div class=\"adminator-card-heading\">Ya estaban en el equipo</div>\n");
        builder.AddMarkupContent(3, "<p>Estos deportistas ya existían y fueron reactivados si estaban retirados.</p>\n");
        builder.OpenElement(4, "ul");
        foreach (var athlete in existingAthletes)
        {
            builder.OpenElement(5, "li");
            builder.AddContent(6, FullName(athlete));
            builder.AddContent(7, " — DNI: ");
            builder.AddContent(8, athlete.Dni);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Has three outcomes: a loading card, an empty-state card when no team is selected, or the
    /// table.
    /// </summary>
    private void RenderAthleteList(RenderTreeBuilder builder)
    {
        if (loading)
        {
            builder.AddMarkupContent(0, "<section class=\"adminator-card catalog-loading\">Cargando nadadores...</section>");
            return;
        }
        // teamId stays 0 when no user id was found, the user has no visible teams, or
        // initialization failed before a team was chosen. All three cases show this card.
        if (teamId == 0)
        {
            builder.AddMarkupContent(1, "<section class=\"adminator-card module-empty-card\"><div class=\"module-empty-icon\">♞</div>\n<h2>No hay un equipo disponible</h2>\n<p>Crea primero un equipo para poder registrar nadadores.</p></section>");
            return;
        }

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "adminator-card");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "adminator-card-heading");
        builder.AddContent(6, "Equipo: ");
        builder.AddContent(7, teamName);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "catalog-count");
        // Counts only the rows loaded for the current group filter, not every athlete in the team.
        builder.AddContent(10, athletes.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "adminator-table-wrap");
        builder.OpenElement(14, "table");
        builder.AddAttribute(15, "class", "adminator-table");
        builder.AddMarkupContent(16, "<thead><tr><th>Nombre</th>\n<th>Documento</th>\n<th>Nacimiento</th>\n<th>Sexo</th>\n<th></th></tr></thead>\n");
        builder.OpenElement(17, "tbody");
        foreach (var athlete in athletes)
        {
            RenderAthleteRow(builder, athlete);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAthleteRow(RenderTreeBuilder builder, ApiAthlete athlete)
    {
        // Computed once per row. It decides both the link icon and whether the unlink button
        // appears.
        var linked = IsLinked(athlete);

        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        if (linked)
        {
            builder.AddMarkupContent(2, "<span class=\"athlete-linked-icon\" title=\"Nadador enlazado\" aria-label=\"Nadador enlazado\">🔗</span>");
        }
        // The name cell reads as "Apellido Materno, Nombre". With parts A, B and C it shows "A B,
        // C", and a null part still leaves its separator.
        builder.AddContent(3, athlete.Apellido);
        builder.AddContent(4, " ");
        builder.AddContent(5, athlete.Materno);
        builder.AddContent(6, ", ");
        builder.AddContent(7, athlete.Nombre);
        builder.CloseElement();

        builder.OpenElement(8, "td");
        builder.AddContent(9, athlete.Dni);
        builder.CloseElement();

        builder.OpenElement(10, "td");
        // The "/" in the custom format is replaced by the current culture's date separator.
        builder.AddContent(11, athlete.Nacimiento.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.OpenElement(12, "td");
        builder.AddContent(13, athlete.Sexo);
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.OpenElement(15, "details");
        builder.AddAttribute(16, "class", "athlete-actions-menu");
        // In browsers that support the name attribute on details, opening one row's menu closes
        // the others that share row-actions.
        builder.AddAttribute(17, "name", "row-actions");
        builder.AddMarkupContent(18, "<summary class=\"catalog-more\">Quiero</summary>\n");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "athlete-actions-menu-panel");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        // The foreach variable is a new variable on each iteration, so each row's lambdas capture
        // that row's own athlete.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAthlete(athlete)));
        builder.AddContent(24, "Editar");
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        // This button and the next one both call AskDelete, so either one opens the same
        // confirmation and ends in DeleteAthleteAsync.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDelete(athlete)));
        builder.AddContent(28, "Retirar");
        builder.CloseElement();

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDelete(athlete)));
        builder.AddContent(32, "Borrar (ocultar)");
        builder.CloseElement();

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        // Navigates away with the athlete id in the query string. No local state is changed.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewPerformance(athlete)));
        builder.AddContent(36, "Ver rendimiento");
        builder.CloseElement();

        // The unlink action appears only for athletes that have an ACTIVO link.
        if (linked)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Unlink(athlete)));
            builder.AddContent(40, "Desenlazar");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One form serves both create and edit. editId decides which one the save performs.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder builder)
    {
        if (!editing) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "adminator-card athlete-editor");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "adminator-card-heading");
        builder.AddContent(4, editId == 0 ? "Nuevo nadador" : "Editar nadador");
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "catalog-create-form");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "auth-form-grid");
        builder.OpenElement(10, "label");
        builder.AddContent(11, "Nombre ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(editName));
        // Text inputs bind on change rather than on input, so a value reaches the field when the
        // input fires change (usually on blur or Enter).
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editName = value, editName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "label");
        builder.AddContent(17, "Apellido paterno ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(editLastName));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editLastName = value, editLastName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "auth-form-grid");
        builder.OpenElement(24, "label");
        builder.AddContent(25, "Apellido materno ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(editMaternal));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editMaternal = value, editMaternal));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");
        builder.OpenElement(30, "label");
        builder.AddContent(31, "Documento ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(editDni));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editDni = value, editDni));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "auth-form-grid");
        builder.OpenElement(38, "label");
        builder.AddContent(39, "Nacimiento ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "type", "date");
        // Date inputs exchange values as yyyy-MM-dd. The invariant culture keeps the format and
        // its parsing independent of the user's locale.
        builder.AddAttribute(42, "value", BindConverter.FormatValue(editBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => editBirth = value, editBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");
        builder.OpenElement(45, "label");
        builder.AddContent(46, "Sexo ");
        builder.OpenElement(47, "select");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(editSex));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editSex = value, editSex));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(50, "option");
        // Attribute without a value, so this option's value is the empty string and picking it
        // sets editSex back to "".
        builder.AddAttribute(51, "value");
        builder.AddContent(52, "Seleccione");
        builder.CloseElement();
        builder.OpenElement(53, "option");
        builder.AddAttribute(54, "value", "M");
        builder.AddContent(55, "Masculino");
        builder.CloseElement();
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value", "F");
        builder.AddContent(58, "Femenino");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "catalog-form-actions");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "adminator-secondary-button");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
        builder.AddContent(65, "Cancelar");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "adminator-primary-button");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAthlete));
        builder.AddContent(70, "Guardar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Import panel. It reuses the editor's card style and closes itself only after a successful
    /// import.
    /// </summary>
    private void RenderImport(RenderTreeBuilder builder)
    {
        if (!importing) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "adminator-card athlete-editor");
        builder.AddMarkupContent(2, "<div class=\"adminator-card-heading\">Importar nadadores desde Excel</div>\n");
        builder.AddMarkupContent(3, "<p>Columnas esperadas: Nombre, Apellido, Materno, DNI, Nacimiento y Sexo.</p>\n");

        builder.OpenElement(4, "p");
        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "href", Api.AthleteTemplateUrl);
        builder.AddAttribute(7, "target", "_blank");
        builder.AddContent(8, "Descargar plantilla Excel");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");

        // The .xlsx accept filter only limits the browser's file picker. The file is handed
        // unchanged to ImportFile.
        builder.OpenComponent<InputFile>(10);
        builder.AddComponentParameter(11, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportFile));
        builder.AddComponentParameter(12, "accept", ".xlsx");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "catalog-form-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "adminator-secondary-button");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseImport));
        builder.AddContent(19, "Cerrar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Loading runs in try/finally so loading always ends as false, even on an early return or an
    /// exception, and the page leaves its loading state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // Uses the standard name-identifier claim first and falls back to a raw "sub" claim.
            var userId = state.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                ?? state.User.FindFirst("sub")?.Value;
            // Without a user id nothing is loaded, teamId stays 0, and the no-team card appears
            // once loading clears.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return;
            }
            // Hidden teams are filtered out before anything else uses the list, so they never
            // appear in the select.
            teams.AddRange((await Api.GetTeamsAsync(userId)).Where(x => x.Visible));
            var first = teams.FirstOrDefault();
            if (first is null)
            {
                return;
            }
            teamId = first.Id;
            teamName = first.Nombre ?? "Equipo";
            // ChangeTeam sets teamName again from the list, so the fallback name above only
            // matters until it runs.
            await ChangeTeam();
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally { loading = false; }
    }

    /// <summary>
    /// Switching teams resets the group filter to 0 before loading athletes, so the first list for
    /// a new team always covers all groups.
    /// </summary>
    private async Task ChangeTeam()
    {
        var team = teams.FirstOrDefault(x => x.Id == teamId);
        teamName = team?.Nombre ?? "Equipo";
        groups.Clear();
        groupId = 0;
        // With teamId 0 no group request is made and the group select is left with only its "all
        // groups" option.
        if (teamId > 0) groups.AddRange(await Api.GetGroupsAsync(teamId));
        await LoadAthletes();

        // Links are refilled after the athlete list. If an earlier await throws, execution stops
        // before this point.
        swimmerLinks.Clear();
        if (teamId > 0)
        {
            swimmerLinks.AddRange(await Api.GetTeamSwimmerLinksAsync(teamId));
        }
    }

    private async Task LoadAthletes()
    {
        // Cleared before the request, so a failed load leaves an empty table rather than stale
        // rows.
        athletes.Clear();
        if (teamId > 0)
        {
            athletes.AddRange(await Api.GetAthletesAsync(teamId, groupId > 0 ? groupId : null));
        }
    }

    /// <summary>
    /// Matches ACTIVO with ordinary case-sensitive string equality. Links in any other state do not
    /// count as linked.
    /// </summary>
    private bool IsLinked(ApiAthlete athlete) =>
        swimmerLinks.Any(x => x.DeportistaId == athlete.Id && x.Estado == "ACTIVO");

    private async Task Unlink(ApiAthlete athlete)
    {
        var link = swimmerLinks.FirstOrDefault(x => x.DeportistaId == athlete.Id && x.Estado == "ACTIVO");
        // With no active link found, nothing happens and no alert changes.
        if (link is null) return;

        error = message = null;
        try
        {
            // A false result is turned into an exception so it goes through the same catch and
            // sets error.
            var removed = await Api.RemoveSwimmerLinkAsync(link.Id);
            if (!removed)
            {
                throw new InvalidOperationException("No se pudo desenlazar al nadador.");
            }
            // Removing the local record hides the icon and unlink button on the next render
            // without reloading links.
            swimmerLinks.Remove(link);
            message = "Nadador desenlazado correctamente.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
    }

    private void NewAthlete()
    {
        editId = 0;
        // Clearing all text fields together keeps values from a previous edit out of the new form.
        editName = editLastName = editMaternal = editDni = editSex = "";
        editBirth = DateTime.Today.AddYears(-10);
        editing = true;
        importing = false;
    }

    private void EditAthlete(ApiAthlete a)
    {
        editId = a.Id;
        // Null fields from the API become empty strings because the binders and the save path call
        // Trim on these fields.
        editName = a.Nombre ?? "";
        editLastName = a.Apellido ?? "";
        editMaternal = a.Materno ?? "";
        editDni = a.Dni ?? "";
        editSex = a.Sexo ?? "";
        // DateOnly becomes DateTime at midnight, which is the shape the date input binder expects.
        editBirth = a.Nacimiento.ToDateTime(TimeOnly.MinValue);
        editing = true;
        importing = false;
    }

    private async Task SaveAthlete()
    {
        // Stops a second click from sending another save while the first is still awaiting.
        if (saving) return;
        if (teamId == 0)
        {
            error = "Seleccione un equipo antes de guardar el nadador.";
            return;
        }
        // Only the name and document are required. Surnames and sex may be saved empty.
        if (string.IsNullOrWhiteSpace(editName) || string.IsNullOrWhiteSpace(editDni))
        {
            error = "El nombre y el documento son obligatorios.";
            return;
        }
        saving = true;
        error = message = null;
        try
        {
            // Text fields are trimmed before sending, except sex, which comes straight from the
            // select. DateOnly.FromDateTime drops the time part of the birth date.
            var saved = await Api.SaveAthleteAsync(new ApiAthlete(editId, 0, teamId, true, editName.Trim(), editLastName.Trim(), editMaternal.Trim(), DateOnly.FromDateTime(editBirth), editDni.Trim(), editSex));
            // A null response counts as failure. The editor stays open and the inputs are kept.
            if (saved is null) throw new InvalidOperationException("No se pudo guardar el nadador.");
            // The reload keeps the current group filter, so a saved athlete outside that group
            // does not appear in the table.
            await LoadAthletes();
            editing = false;
            message = "Nadador guardado correctamente.";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { saving = false; }
    }

    private void AskDelete(ApiAthlete athlete) => athletePendingDeletion = athlete;

    private void ViewPerformance(ApiAthlete athlete)
    {
        Navigation.NavigateTo($"/rendimientos?athleteId={athlete.Id}");
    }

    private void CancelDelete() => athletePendingDeletion = null;

    private async Task ConfirmDelete()
    {
        // The pending athlete is cleared before awaiting, so the dialog closes at once and a
        // repeated confirm sees null and returns.
        var athlete = athletePendingDeletion;
        athletePendingDeletion = null;
        if (athlete is null) return;
        error = message = null;
        try
        {
            var ok = await Api.DeleteAthleteAsync(athlete.Id);
            // A false result raises an exception so it is reported like any other failure. The
            // list is reloaded only on success.
            if (!ok) throw new InvalidOperationException("No se pudo retirar el nadador.");
            await LoadAthletes();
            message = "Nadador retirado del equipo.";
        }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Joins the non-blank parts with single spaces. With Nombre "A", Apellido null and Materno "C"
    /// the result is "A C".
    /// </summary>
    private static string FullName(ApiAthlete athlete) =>
        string.Join(" ", new[] { athlete.Nombre, athlete.Apellido, athlete.Materno }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

    private void OpenImport()
    {
        importing = true;
        editing = false;
    }

    private void CloseImport() => importing = false;

    private void CancelEdit() => editing = false;

    private async Task ImportFile(InputFileChangeEventArgs args)
    {
        // The team check comes before the file is read, so choosing a file with no team selected
        // only sets the error.
        if (teamId == 0)
        {
            error = "Seleccione un equipo antes de importar nadadores.";
            return;
        }
        var file = args.File;
        if (file is null) return;
        // While the import request runs, this flag also blocks SaveAthlete.
        saving = true;
        error = message = null;
        try
        {
            // Cleared before the request, so a failed import does not leave the previous import's
            // list showing.
            existingAthletes.Clear();
            var result = await Api.ImportAthletesAsync(teamId, file);
            await LoadAthletes();
            // Filled after the reload. The "already in team" card and the refreshed table appear
            // in the same render.
            existingAthletes.AddRange(result.YaEstabanEnEquipo);
            importing = false;
            message = "Nadadores importados correctamente.";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { saving = false; }
    }
}
