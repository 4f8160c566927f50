/*
 * Blazor page at /staff that lets the signed-in user search for coaches and invite one to a
 * visible team they own, and that lists invitations they sent and received. On initialization it
 * reads the user id claim and then loads teams and both invitation lists through the API client.
 * Each button handler clears the banners, calls the API, and then either updates its list and sets
 * a success message or stores the exception text as the error. Rendering reads only these fields,
 * so each handler's outcome shows on the next render.
 */
namespace Welrorix.Components.Pages
{
    using System.Security.Claims;
    using Microsoft.AspNetCore.Components;
using Welrorix.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

    [Route("/staff")]
    public class Staff : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Error is drawn above message, and every handler clears both first, so the banners
            // show only the result of the latest action.
            __builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Staff de entrenadores</h1><p class=\"adminator-welcome-text\">Comparte la planificación con entrenadores de apoyo.</p></div></div>");
            if (!string.IsNullOrWhiteSpace(error))
            {
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", "alert alert-danger");
                __builder.AddContent(3, error);
                __builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "alert alert-success");
                __builder.AddContent(6, message);
                __builder.CloseElement();
            }
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "staff-page");
            __builder.OpenElement(9, "section");
            __builder.AddAttribute(10, "class", "adminator-card adminator-card-padding staff-card");
            __builder.AddMarkupContent(11, "<div class=\"adminator-card-heading\">Invitar entrenador al staff</div>\n    ");
            __builder.AddMarkupContent(12, "<p class=\"staff-help-text\">Solo las cuentas con membresía Entrenador VIP pueden enviar invitaciones.</p>\n    ");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "staff-search-row");
            __builder.OpenElement(15, "label");
            __builder.AddContent(16, "Buscar por email, usuario o nombre");
            __builder.OpenElement(17, "input");
            __builder.AddAttribute(18, "placeholder", "entrenador@correo.com");
            __builder.AddAttribute(19, "value", search);
            // Binding on oninput rather than onchange updates search on each keystroke, so the
            // disabled state of the search button follows the box as the user types.
            __builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n        ");
            __builder.OpenElement(22, "button");
            __builder.AddAttribute(23, "class", "adminator-primary-button staff-search-button");
            // The handler is created with this as receiver, so ComponentBase re-renders after
            // SearchCoaches completes and new results show without an explicit StateHasChanged.
            __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchCoaches));
            __builder.AddAttribute(25, "disabled", string.IsNullOrWhiteSpace(search));
            __builder.AddContent(26, "Buscar entrenadores");
            __builder.CloseElement();
            __builder.CloseElement();
            if (results.Count > 0)
            {
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "class", "adminator-table-wrap staff-table-wrap");
                __builder.OpenElement(29, "table");
                __builder.AddAttribute(30, "class", "adminator-table staff-table");
                __builder.AddMarkupContent(31, "<thead><tr><th>Nombre</th><th>Usuario</th><th>Email</th><th></th></tr></thead>");
                __builder.OpenElement(32, "tbody");
                // Each iteration reuses the same sequence numbers, so rows are matched by position
                // when results change. The foreach variable is fresh per iteration, so every
                // Seleccionar button captures its own coach.
                foreach (var coach in results)
                {
                    // Selection is compared by UserId, not by reference, so the highlight still
                    // applies when a new search returns the same coach as a different object.
                    var selected = selectedCoach?.UserId == coach.UserId;
                    __builder.OpenElement(33, "tr");
                    __builder.AddAttribute(34, "class", selected ? "staff-selected-row" : string.Empty);
                    __builder.OpenElement(35, "td");
                    __builder.AddContent(36, coach.Nombre ?? "-");
                    __builder.CloseElement();
                    __builder.OpenElement(37, "td");
                    __builder.AddContent(38, coach.UserName ?? "-");
                    __builder.CloseElement();
                    __builder.OpenElement(39, "td");
                    __builder.AddContent(40, coach.Email ?? "-");
                    __builder.CloseElement();
                    __builder.OpenElement(41, "td");
                    __builder.OpenElement(42, "button");
                    __builder.AddAttribute(43, "class", "adminator-secondary-button");
                    __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCoach(coach)));
                    __builder.AddContent(45, "Seleccionar");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "staff-invite-controls");
            __builder.OpenElement(48, "label");
            __builder.AddContent(49, "Equipo");
            __builder.OpenElement(50, "select");
            // FormatValue turns the initial teamId of 0 into "0", which matches the placeholder
            // option, so the select starts on it. The onchange binder converts the chosen option
            // value back into an int.
            __builder.AddAttribute(51, "value", BindConverter.FormatValue(teamId));
            __builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => teamId = value, teamId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(53, "option");
            __builder.AddAttribute(54, "value", "0");
            __builder.AddContent(55, "Seleccione un equipo");
            __builder.CloseElement();
            // Only teams owned by the current user are offered, because ownedTeams filters the
            // loaded teams by UsuarioId each time it is enumerated.
            foreach (var team in ownedTeams)
            {
                __builder.OpenElement(56, "option");
                __builder.AddAttribute(57, "value", team.Id);
                __builder.AddContent(58, team.Nombre);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n        ");
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "staff-selected-coach");
            // Falls back to UserName when the selected coach has no Nombre.
            __builder.AddContent(62, selectedCoach is null ? "Selecciona un entrenador de la lista" : $"Seleccionado: {selectedCoach.Nombre ?? selectedCoach.UserName}");
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "\n        ");
            __builder.OpenElement(64, "button");
            __builder.AddAttribute(65, "class", "adminator-primary-button");
            __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InviteSelected));
            // Both a team and a coach are required. InviteSelected also skips a coach with an
            // empty email, and then a click does nothing and sets no message.
            __builder.AddAttribute(67, "disabled", teamId == 0 || selectedCoach is null);
            __builder.AddContent(68, "Invitar");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n\n");
            __builder.OpenElement(70, "section");
            __builder.AddAttribute(71, "class", "adminator-card adminator-card-padding mt-3");
            __builder.AddMarkupContent(72, "<div class=\"adminator-card-heading\">Invitaciones enviadas</div>");
            if (sent.Count == 0)
            {
                __builder.AddMarkupContent(73, "<p class=\"text-muted\">No hay invitaciones enviadas.</p>");
            }
            else
            {
                __builder.OpenElement(74, "div");
                __builder.AddAttribute(75, "class", "adminator-table-wrap");
                __builder.OpenElement(76, "table");
                __builder.AddAttribute(77, "class", "adminator-table");
                __builder.AddMarkupContent(78, "<thead><tr><th>Equipo</th><th>Entrenador</th><th>Estado</th></tr></thead>");
                __builder.OpenElement(79, "tbody");
                foreach (var invitation in sent)
                {
                    __builder.OpenElement(80, "tr");
                    __builder.OpenElement(81, "td");
                    __builder.AddContent(82, invitation.Equipo);
                    __builder.CloseElement();
                    __builder.OpenElement(83, "td");
                    // Shows the invited coach's name, or the email when the name is null.
                    __builder.AddContent(84, invitation.Nombre ?? invitation.Email);
                    __builder.CloseElement();
                    __builder.OpenElement(85, "td");
                    __builder.AddContent(86, invitation.Aceptada ? "Aceptada" : "Pendiente");
                    __builder.CloseElement();
                    __builder.OpenElement(87, "td");
                    __builder.OpenElement(88, "button");
                    __builder.AddAttribute(89, "class", "catalog-more");
                    // Each row's button captures that invitation's Id; the row is removed only
                    // after the API confirms.
                    __builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(invitation.Id)));
                    __builder.AddContent(91, "Eliminar");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(92, "\n\n");
            __builder.OpenElement(93, "section");
            __builder.AddAttribute(94, "class", "adminator-card adminator-card-padding mt-3");
            __builder.AddMarkupContent(95, "<div class=\"adminator-card-heading\">Invitaciones recibidas</div>");
            if (received.Count == 0)
            {
                __builder.AddMarkupContent(96, "<p class=\"text-muted\">No tienes invitaciones pendientes.</p>");
            }
            else
            {
                __builder.OpenElement(97, "div");
                __builder.AddAttribute(98, "class", "adminator-table-wrap");
                __builder.OpenElement(99, "table");
                __builder.AddAttribute(100, "class", "adminator-table");
                __builder.AddMarkupContent(101, "<thead><tr><th>Equipo</th><th>Fecha</th><th>Acción</th></tr></thead>");
                __builder.OpenElement(102, "tbody");
                foreach (var invitation in received)
                {
                    __builder.OpenElement(103, "tr");
                    __builder.OpenElement(104, "td");
                    __builder.AddContent(105, invitation.Equipo);
                    __builder.CloseElement();
                    __builder.OpenElement(106, "td");
                    // Rendered as two-digit day and month followed by a four-digit year, separated
                    // by slashes.
                    __builder.AddContent(107, invitation.Fecha.ToString("dd/MM/yyyy"));
                    __builder.CloseElement();
                    __builder.OpenElement(108, "td");
                    // Only pending invitations get an Accept button; accepted ones show plain text
                    // instead.
                    if (!invitation.Aceptada)
                    {
                        __builder.OpenElement(109, "button");
                        __builder.AddAttribute(110, "class", "adminator-primary-button");
                        __builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Accept(invitation.Id)));
                        __builder.AddContent(112, "Aceptar");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(113, "<span>Aceptada</span>");
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject]
    private WelrorixApiClient Api { get; set; } = null!;

    /// <summary>
    /// Evaluated on every access rather than cached, so it reflects userId and teams as they are at
    /// render time; an empty userId matches only teams whose UsuarioId is also empty.
    /// </summary>
    private IEnumerable<ApiTeam> ownedTeams => teams.Where(x => x.UsuarioId == userId);

    /// <summary>
    /// Filled once in OnInitializedAsync and holds only the teams whose Visible flag was set when
    /// they were loaded.
    /// </summary>
    private readonly List<ApiTeam> teams = [];
    private readonly List<ApiStaffInvitation> sent = [];
    private readonly List<ApiStaffInvitation> received = [];
    /// <summary>
    /// Stays empty when the NameIdentifier claim is missing; it is passed to GetTeamsAsync and
    /// compared in ownedTeams.
    /// </summary>
    private string userId = string.Empty;
    /// <summary>
    /// Zero means no team is chosen, matching the placeholder option value, and it keeps the
    /// Invitar button disabled.
    /// </summary>
    private int teamId;
    private string search = string.Empty;
    /// <summary>
    /// Replaced on each search and never modified elsewhere; the results table renders only while
    /// it has entries.
    /// </summary>
    private readonly List<ApiStaffCoach> results = [];
    /// <summary>
    /// A new search does not clear it, so an earlier choice stays selected even when it is missing
    /// from the current results.
    /// </summary>
    private ApiStaffCoach? selectedCoach;
    /// <summary>
    /// error feeds the red banner and message the green one; each handler clears both before it
    /// starts.
    /// </summary>
    private string? error;
    private string? message;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // A missing claim produces an empty userId rather than an exception.
            userId = state.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? string.Empty;
            // The three loads run in sequence inside one try. If loading teams fails, the
            // invitation lists are never requested and stay empty, and only the exception message
            // is shown.
            teams.AddRange((await Api.GetTeamsAsync(userId)).Where(x => x.Visible));
            sent.AddRange(await Api.GetSentStaffInvitationsAsync());
            received.AddRange(await Api.GetReceivedStaffInvitationsAsync());
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
    }

    private async Task SearchCoaches()
    {
        // The chained assignment clears both banners, so a stale outcome from an earlier action is
        // never shown alongside the new one.
        error = message = null;
        try
        {
            // Clearing before the await means a failed search leaves an empty table instead of the
            // previous results.
            results.Clear();
            results.AddRange(await Api.SearchStaffCoachesAsync(search));
            // An empty result is reported through the success banner as information rather than as
            // an error.
            if (results.Count == 0) message = "No se encontraron entrenadores.";
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
    }

    private async Task Invite(string? email)
    {
        error = message = null;
        try
        {
            // The null-forgiving operator depends on InviteSelected having checked the email, and
            // Trim drops surrounding whitespace. A null reply from the API is turned into an
            // exception so the catch below shows it as the error.
            if (await Api.InviteStaffAsync(teamId, email!.Trim()) is null)
                throw new InvalidOperationException("No se pudo enviar la invitación.");
            message = "Invitación enviada correctamente.";
            // Reloads the sent list from the API instead of appending locally, so the table
            // matches what the API now reports.
            sent.Clear(); sent.AddRange(await Api.GetSentStaffInvitationsAsync());
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
    }

    private void SelectCoach(ApiStaffCoach coach)
    {
        selectedCoach = coach;
    }

    private async Task InviteSelected()
    {
        // Returns silently when no coach is selected or the coach has no email, so Invite never
        // receives a null email from this path.
        if (!string.IsNullOrEmpty(selectedCoach?.Email))
            await Invite(selectedCoach!.Email);
    }

    private async Task Remove(int id)
    {
        error = message = null;
        try
        {
            // A false reply throws, so the catch shows the error and the local list is left as it
            // was.
            if (!await Api.RemoveStaffInvitationAsync(id)) throw new InvalidOperationException("No se pudo quitar al entrenador.");
            // Updates locally by Id instead of reloading; RemoveAll drops every entry that has
            // that Id.
            sent.RemoveAll(x => x.Id == id);
            message = "El entrenador fue retirado del staff.";
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
    }

    private async Task Accept(int id)
    {
        error = message = null;
        try
        {
            if (!await Api.AcceptStaffInvitationAsync(id))
                throw new InvalidOperationException("No se pudo aceptar la invitación.");
            message = "Ahora puedes consultar los entrenamientos del equipo.";
            // Reloads the received list rather than editing it in place, so each row shows the
            // state the API now reports.
            received.Clear(); received.AddRange(await Api.GetReceivedStaffInvitationsAsync());
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
    }
    }
}
