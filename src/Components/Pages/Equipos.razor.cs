/*
 * Lists the current profile's training teams in a table and edits them in an inline form, all
 * through the injected WelrorixApiClient. OnInitializedAsync reads the profile id from MAUI secure
 * storage and loads the teams once. NewTeam and EditTeam fill the editor fields and raise the
 * editing flag. SaveTeam then sends those fields to the API and reloads the whole list. Each row's
 * menu can open the editor, delete the team or navigate to its groups page. Every handler sets
 * error or message, and the component re-renders to show the matching alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Components.Pages;

[Route("/equipos")]
public class Equipos : ComponentBase
{
    /// <summary>
    /// Backs the table rows. It is loaded once at start-up, replaced wholesale after each
    /// successful save and shrunk in place on delete; the field is readonly, so it is always
    /// mutated rather than reassigned.
    /// </summary>
    private readonly List<ApiTeam> teams = [];
    /// <summary>
    /// Stays empty when secure storage has no profile id; then no teams are loaded, yet SaveTeam
    /// still sends this value inside every team it saves.
    /// </summary>
    private string profileId = string.Empty;
    private string editName = "";
    /// <summary>
    /// Id of the team being edited; 0 marks a new team, which both picks the "Nuevo equipo" heading
    /// and is the id passed to SaveTeamAsync.
    /// </summary>
    private int editId;
    /// <summary>
    /// Shows the editor section when true; only SaveTeam's success path and Cancel lower it.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Rendered as a red alert only when non-blank; SaveTeam and DeleteTeam clear it, together with
    /// message, before calling the API.
    /// </summary>
    private string? error;
    private string? message;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private WelrorixApiClient Api { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to their source position so the renderer can
        // diff successive trees; inside the foreach, every row reuses the same numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-welcome");
        builder.AddMarkupContent(2, "<div><h1 class=\"adminator-page-title\">Listado de equipos</h1>\r\n        <p class=\"adminator-welcome-text\">Crea y administra los equipos de tus entrenamientos.</p></div>\r\n    ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "adminator-primary-button");
        // Passing this as receiver makes the component re-render after the handler returns, which
        // is how changed flags and alerts reach the screen.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewTeam));
        builder.AddContent(6, "+ Nuevo equipo");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-danger");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, error);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-success");
            builder.AddAttribute(13, "role", "alert");
            builder.AddContent(14, message);
            builder.CloseElement();
        }

        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "adminator-card team-list-card");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "adminator-table-wrap");
        builder.OpenElement(19, "table");
        builder.AddAttribute(20, "class", "adminator-table");
        builder.AddMarkupContent(21, "<thead><tr><th>Equipo</th><th>Tipo</th><th></th></tr></thead>\r\n            ");
        builder.OpenElement(22, "tbody");
        foreach (var team in teams)
        {
            builder.OpenElement(23, "tr");
            builder.OpenElement(24, "td");
            builder.AddContent(25, team.Nombre);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                        ");
            builder.AddMarkupContent(27, "<td>Equipo de entrenamiento</td>\r\n                        ");
            builder.OpenElement(28, "td");
            builder.OpenElement(29, "details");
            builder.AddAttribute(30, "class", "athlete-actions-menu");
            // Details elements that share a name form an exclusive group in HTML, so the browser
            // keeps at most one row's action menu open at a time.
            builder.AddAttribute(31, "name", "row-actions");
            builder.AddMarkupContent(32, "<summary class=\"catalog-more\">Quiero</summary>\r\n                                ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "athlete-actions-menu-panel");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            // The foreach variable is fresh on each iteration, so each row's lambda captures its
            // own team rather than the last one.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTeam(team)));
            builder.AddContent(38, "Editar");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                                    ");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenGroups(team)));
            builder.AddContent(43, "Ver grupos");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                                    ");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTeam(team)));
            builder.AddContent(48, "Borrar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (editing)
        {
            builder.OpenElement(49, "section");
            builder.AddAttribute(50, "class", "adminator-card athlete-editor");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "adminator-card-heading");
            builder.AddContent(53, editId == 0 ? "Nuevo equipo" : "Editar equipo");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n        ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "catalog-create-form");
            builder.OpenElement(57, "label");
            builder.AddMarkupContent(58, "\r\n                Nombre del equipo\r\n                ");
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "maxlength", "100");
            builder.AddAttribute(61, "value", BindConverter.FormatValue(editName));
            // The binder writes the input text into editName on the change event, so a value typed
            // but not yet committed is not seen by SaveTeam.
            builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editName = value, editName));
            // Tells the renderer that the event above updates the value attribute, so it does not
            // overwrite what the user is typing on re-render.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n            ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "catalog-form-actions");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "adminator-secondary-button");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(69, "Cancelar");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                ");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "adminator-primary-button");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTeam));
            builder.AddContent(74, "Guardar");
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
            // A missing key yields null, which is turned into an empty string so the blank check
            // below covers both cases.
            profileId = await SecureStorage.Default.GetAsync("welrorix_profile_id") ?? string.Empty;
            // Returns without an error, leaving an empty table.
            if (string.IsNullOrWhiteSpace(profileId)) return;
            teams.AddRange(await Api.GetTeamsAsync(profileId));
        }
        catch (Exception ex)
        {
            // Any failure in reading storage or calling the API shows up only as the alert text;
            // teams may then be empty.
            error = ex.Message;
        }
    }

    private void NewTeam()
    {
        editId = 0;
        editName = "";
        editing = true;
    }

    private void EditTeam(ApiTeam t)
    {
        editId = t.Id;
        // A null Nombre becomes an empty string, which SaveTeam would then reject.
        editName = t.Nombre ?? "";
        editing = true;
    }

    private async Task SaveTeam()
    {
        // A blank name returns silently with the editor still open and no alert.
        if (string.IsNullOrWhiteSpace(editName)) return;
        error = message = null;
        try
        {
            var saved = await Api.SaveTeamAsync(new ApiTeam(editId, editName, profileId, true));
            // A null reply is turned into an exception so that the catch below reports it like any
            // other failure.
            if (saved is null) throw new InvalidOperationException("No se pudo guardar el equipo.");
            // Reloads the full list so that both a new team and a renamed one appear as the API
            // now stores them.
            var reloaded = await Api.GetTeamsAsync(profileId);
            teams.Clear();
            teams.AddRange(reloaded);
            // If the reload does not include the saved id, the returned team is appended so the
            // user still sees it.
            if (!teams.Any(x => x.Id == saved.Id)) teams.Add(saved);
            editing = false;
            message = "Equipo guardado correctamente.";
        }
        catch (Exception ex)
        {
            // On failure editing stays true, so the form stays open with the typed name for a
            // retry.
            error = ex.Message;
        }
    }

    private async Task DeleteTeam(ApiTeam t)
    {
        error = message = null;
        // The row is removed only when the API reports success; a false result leaves the list as
        // it is and shows no alert.
        if (await Api.DeleteTeamAsync(t.Id))
        {
            teams.Remove(t);
            message = "Equipo eliminado correctamente.";
        }
    }

    /// <summary>
    /// A relative path such as "grupos/7" for team id 7, resolved against the app's base URI.
    /// </summary>
    private void OpenGroups(ApiTeam t) => Navigation.NavigateTo($"grupos/{t.Id}");

    /// <summary>
    /// Only hides the editor; editName and editId keep their values until the next NewTeam or
    /// EditTeam.
    /// </summary>
    private void Cancel() => editing = false;
}
