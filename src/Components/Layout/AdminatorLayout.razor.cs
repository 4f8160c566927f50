/*
 * Renders the application shell around every routed page, with a sidebar, a header holding the
 * menu, theme and account controls, update and staff-invitation banners, the page body and a
 * floating back button. All state lives in private fields that the click handlers flip, and Blazor
 * re-renders after each handler. OnInitializedAsync subscribes to navigation and
 * email-confirmation events and loads update, connection and invitation data once; Dispose removes
 * those subscriptions. Navigation events build a stack of earlier locations, which GoBack reads to
 * decide between a plain browser back step and a logout confirmation dialog.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrorix.Services;

namespace Welrorix.Components.Layout;

/// <summary>
/// Layout component written directly as a render tree rather than markup; it implements IDisposable
/// so the event handlers attached in OnInitializedAsync can be detached.
/// </summary>
public class AdminatorLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Theme flag kept only in this component's memory; nothing here stores it, so each new layout
    /// instance starts in light mode.
    /// </summary>
    private bool darkMode = false;
    /// <summary>
    /// Mobile menu state; the sidebar toggle and every navigation set it back to false.
    /// </summary>
    private bool menuOpen = false;
    private bool sidebarHidden = false;
    private bool userMenuOpen = false;
    /// <summary>
    /// Copy of EmailConfirmationState.Pending, refreshed only in OnInitializedAsync and
    /// OnEmailConfirmationChanged.
    /// </summary>
    private bool emailConfirmed = false;
    private bool showLogoutConfirmation = false;
    private string currentLocation = string.Empty;
    /// <summary>
    /// Locations visited before the current one, most recent on top; forward navigations push onto
    /// it and the back arrow pops from it.
    /// </summary>
    private readonly Stack<string> previousLocations = new();
    /// <summary>
    /// Set by GoBack just before history.back so the next LocationChanged pops the stack instead of
    /// pushing onto it.
    /// </summary>
    private bool goingBack = false;
    /// <summary>
    /// Invitations received and not yet accepted, filled once during initialization and shrunk as
    /// each one is accepted.
    /// </summary>
    private readonly List<ApiStaffInvitation> pendingStaffInvitations = [];
    /// <summary>
    /// Sent invitations that the other person has accepted, shown as dismissible notices until the
    /// user closes them.
    /// </summary>
    private readonly List<ApiStaffInvitation> acceptedStaffInvitations = [];

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject] private WelrorixApiClient ApiClient { get; set; } = null!;
    [Inject] private AppUpdateService UpdateService { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are constants tied to each source position, and the diff algorithm relies
    /// on them staying the same between renders; the numbers inside loops repeat on every
    /// iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The three optional classes are joined with fixed spaces, so with only the menu open the
        // value is "adminator-app  adminator-menu-open " and the extra spaces are ignored by the
        // browser.
        __builder.AddAttribute(1, "class", "adminator-app " + (darkMode ? "adminator-dark" : "") + " " + (menuOpen ? "adminator-menu-open" : "") + " " + (sidebarHidden ? "adminator-sidebar-hidden" : ""));
        __builder.OpenElement(2, "aside");
        __builder.AddAttribute(3, "class", "adminator-sidebar");
        __builder.OpenComponent<Sidebar>(4);
        __builder.CloseComponent();
        __builder.CloseElement();
        // The full-screen overlay exists only while the menu is open, so a click outside the menu
        // lands on it and closes the menu.
        if (menuOpen)
        {
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "class", "adminator-menu-overlay");
            __builder.AddAttribute(7, "type", "button");
            __builder.AddAttribute(8, "aria-label", "Cerrar menú");
            __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.CloseElement();
        }
        __builder.OpenElement(10, "section");
        __builder.AddAttribute(11, "class", "adminator-main");
        __builder.OpenElement(12, "header");
        __builder.AddAttribute(13, "class", "adminator-header");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "adminator-header-left");
        __builder.OpenElement(16, "button");
        __builder.AddAttribute(17, "class", "adminator-icon-button adminator-menu-toggle");
        __builder.AddAttribute(18, "type", "button");
        __builder.AddAttribute(19, "aria-label", "Abrir menú");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        __builder.AddMarkupContent(21, "\r\n                    ☰\r\n                ");
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n                ");
        __builder.OpenElement(23, "button");
        __builder.AddAttribute(24, "class", "adminator-icon-button adminator-sidebar-toggle");
        __builder.AddAttribute(25, "type", "button");
        // Label, title and arrow glyph all follow sidebarHidden, so the button always describes
        // the action it will take next.
        __builder.AddAttribute(26, "aria-label", sidebarHidden ? "Mostrar barra lateral" : "Ocultar barra lateral");
        __builder.AddAttribute(27, "title", sidebarHidden ? "Mostrar barra lateral" : "Ocultar barra lateral");
        __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
        __builder.AddContent(29, sidebarHidden ? "▶" : "◀");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\r\n            ");
        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "adminator-header-actions");
        __builder.OpenElement(33, "button");
        __builder.AddAttribute(34, "class", "adminator-icon-button adminator-theme-button");
        __builder.AddAttribute(35, "type", "button");
        __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        __builder.AddAttribute(37, "aria-label", darkMode ? "Usar modo claro" : "Usar modo oscuro");
        __builder.AddAttribute(38, "title", darkMode ? "Modo claro" : "Modo oscuro");
        __builder.AddContent(39, darkMode ? "☀" : "☾");
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n                ");
        __builder.OpenComponent<AuthorizeView>(41);
        // Content for authenticated users; authState comes from AuthorizeView and supplies the
        // name shown both in the avatar initials and in the details.
        __builder.AddAttribute(42, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState authState) => (RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(43, "div");
            __builder2.AddAttribute(44, "class", "adminator-user-menu");
            __builder2.OpenElement(45, "button");
            __builder2.AddAttribute(46, "class", "adminator-user");
            __builder2.AddAttribute(47, "type", "button");
            __builder2.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUserMenu));
            __builder2.AddAttribute(49, "aria-expanded", userMenuOpen);
            __builder2.OpenElement(50, "span");
            __builder2.AddAttribute(51, "class", "adminator-avatar");
            __builder2.AddContent(52, Initials(authState.User.Identity?.Name));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(53, "\r\n                                ");
            __builder2.OpenElement(54, "span");
            __builder2.AddAttribute(55, "class", "adminator-user-details");
            __builder2.OpenElement(56, "strong");
            __builder2.AddContent(57, authState.User.Identity?.Name ?? "Usuario");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(58, "\r\n                                    ");
            __builder2.OpenElement(59, "small");
            // Falls back to a fixed text when the principal carries no email claim.
            __builder2.AddContent(60, authState.User.FindFirst(ClaimTypes.Email)?.Value ?? "Cuenta activa");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(61, "\r\n                                ");
            __builder2.AddMarkupContent(62, "<span class=\"adminator-user-chevron\">⌄</span>");
            __builder2.CloseElement();
            // The dropdown links both navigate by href and close the menu; OnLocationChanged also
            // closes it once the navigation completes.
            if (userMenuOpen)
            {
                __builder2.OpenElement(63, "div");
                __builder2.AddAttribute(64, "class", "adminator-user-dropdown");
                __builder2.OpenElement(65, "a");
                __builder2.AddAttribute(66, "href", "perfil");
                __builder2.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUserMenu));
                __builder2.AddMarkupContent(68, "\r\n                                        Mi perfil\r\n                                    ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(69, "\r\n                                    ");
                __builder2.OpenElement(70, "a");
                __builder2.AddAttribute(71, "href", "cuenta");
                __builder2.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUserMenu));
                __builder2.AddMarkupContent(73, "\r\n                                        Mi inscripción y pagos\r\n                                    ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(74, "\r\n                                    ");
                __builder2.OpenElement(75, "button");
                __builder2.AddAttribute(76, "type", "button");
                __builder2.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
                __builder2.AddMarkupContent(78, "\r\n                                        Cerrar sesión\r\n                                    ");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(79, "\r\n                        ");
            // A second logout button outside the dropdown, which the mobile layout can show
            // directly.
            __builder2.OpenElement(80, "button");
            __builder2.AddAttribute(81, "class", "adminator-mobile-logout");
            __builder2.AddAttribute(82, "type", "button");
            __builder2.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
            __builder2.AddAttribute(84, "aria-label", "Cerrar sesión");
            __builder2.AddMarkupContent(85, "\r\n                            Salir\r\n                        ");
            __builder2.CloseElement();
        }
        ));
        // Unauthenticated users see only the login and registration links in place of the account
        // menu.
        __builder.AddAttribute(86, "NotAuthorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder __builder2) =>
        {
            __builder2.AddMarkupContent(87, "<span class=\"adminator-auth-links adminator-header-auth\"><a class=\"adminator-login-link\" href=\"login\">\r\n                                Iniciar sesión\r\n                            </a>\r\n                            <a class=\"adminator-register-link\" href=\"register\">\r\n                                Regístrate\r\n                            </a></span>");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // The banner needs both the flag and the version details, because it prints LatestVersion
        // and ReleaseNotes from VersionInfo.
        if (UpdateService.IsUpdateAvailable && UpdateService.VersionInfo is not null)
        {
            __builder.OpenElement(88, "div");
            __builder.AddAttribute(89, "class", "app-update-banner " + (UpdateService.IsUpdateRequired ? "app-update-required" : ""));
            __builder.OpenElement(90, "div");
            __builder.OpenElement(91, "strong");
            __builder.AddContent(92, UpdateService.IsUpdateRequired ? "Actualización obligatoria" : "Nueva versión disponible");
            __builder.CloseElement();
            __builder.AddMarkupContent(93, "\r\n                    ");
            __builder.OpenElement(94, "span");
            __builder.AddMarkupContent(95, "\r\n                        Versión ");
            __builder.AddContent(96, UpdateService.VersionInfo.LatestVersion);
            __builder.AddMarkupContent(97, " disponible.\r\n");
            // The remaining grace days matter only while updating is still optional; a required
            // update shows no countdown.
            if (!UpdateService.IsUpdateRequired)
            {
                __builder.AddContent(98, " Tienes ");
                __builder.AddContent(99, UpdateService.GraceDaysRemaining);
                __builder.AddMarkupContent(100, " día(s) para actualizar.");
            }
            __builder.AddContent(101, UpdateService.VersionInfo.ReleaseNotes);
            __builder.CloseElement();
            __builder.CloseElement();
            // The download link is left out when no URL is supplied, so the banner still informs
            // without offering an action.
            if (!string.IsNullOrWhiteSpace(UpdateService.VersionInfo.DownloadUrl))
            {
                __builder.OpenElement(102, "a");
                __builder.AddAttribute(103, "href", UpdateService.VersionInfo.DownloadUrl);
                __builder.AddContent(104, "Actualizar ahora");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        if (pendingStaffInvitations.Count > 0)
        {
            // One banner per pending invitation; each button lambda captures its own loop
            // variable, so it accepts the invitation it is drawn next to.
            foreach (ApiStaffInvitation invitation in pendingStaffInvitations)
            {
                __builder.OpenElement(105, "div");
                __builder.AddAttribute(106, "class", "staff-invitation-banner");
                __builder.AddAttribute(107, "role", "alert");
                __builder.OpenElement(108, "div");
                __builder.AddMarkupContent(109, "<strong>Nueva invitación de staff</strong>");
                __builder.OpenElement(110, "span");
                __builder.AddContent(111, "Te han invitado a colaborar en el equipo ");
                __builder.OpenElement(112, "b");
                __builder.AddContent(113, invitation.Equipo);
                __builder.CloseElement();
                __builder.AddContent(114, ".");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(115, "\r\n                    ");
                __builder.OpenElement(116, "button");
                __builder.AddAttribute(117, "class", "adminator-primary-button");
                __builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptStaffInvitation(invitation)));
                __builder.AddMarkupContent(119, "Aceptar invitación");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        if (acceptedStaffInvitations.Count > 0)
        {
            // Accepted notices are client-side only: Close removes the entry from the list and the
            // re-render that follows the event drops the banner, with no server call.
            foreach (ApiStaffInvitation invitation in acceptedStaffInvitations)
            {
                __builder.OpenElement(120, "div");
                __builder.AddAttribute(121, "class", "staff-accepted-banner");
                __builder.AddAttribute(122, "role", "status");
                __builder.OpenElement(123, "span");
                __builder.AddMarkupContent(124, "<strong>Invitación aceptada.</strong> ");
                __builder.AddContent(125, invitation.Nombre);
                __builder.AddContent(126, " (");
                __builder.AddContent(127, invitation.Email);
                __builder.AddContent(128, ") ya forma parte del staff de ");
                __builder.OpenElement(129, "b");
                __builder.AddContent(130, invitation.Equipo);
                __builder.CloseElement();
                __builder.AddContent(131, ".");
                __builder.CloseElement();
                __builder.OpenElement(132, "button");
                __builder.AddAttribute(133, "type", "button");
                __builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => acceptedStaffInvitations.Remove(invitation)));
                __builder.AddContent(135, "Cerrar");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(136, "main");
        __builder.AddAttribute(137, "class", "adminator-content");
        __builder.AddAttribute(138, "role", "main");
        // A required update takes the place of the page body, the membership alert and the
        // email-confirmation notice, since the else-if and the later check both depend on
        // IsUpdateRequired.
        if (UpdateService.IsUpdateRequired)
        {
            __builder.OpenElement(139, "section");
            __builder.AddAttribute(140, "class", "app-update-block");
            __builder.AddAttribute(141, "role", "alert");
            __builder.AddMarkupContent(142, "<div class=\"app-update-block-icon\">!</div>\r\n                    ");
            __builder.AddMarkupContent(143, "<h1>Debes actualizar Welrorix</h1>\r\n                    ");
            __builder.OpenElement(144, "p");
            __builder.AddMarkupContent(145, "El plazo de tres días para instalar la versión ");
            __builder.AddContent(146, UpdateService.VersionInfo?.LatestVersion);
            __builder.AddMarkupContent(147, " ha terminado. Descarga la nueva versión para continuar usando la aplicación.");
            __builder.CloseElement();
            // VersionInfo is read with null-conditional access here because this branch depends
            // only on IsUpdateRequired and not on VersionInfo being present.
            if (!string.IsNullOrWhiteSpace(UpdateService.VersionInfo?.DownloadUrl))
            {
                __builder.OpenElement(148, "a");
                __builder.AddAttribute(149, "class", "adminator-primary-button");
                __builder.AddAttribute(150, "href", UpdateService.VersionInfo.DownloadUrl);
                __builder.AddMarkupContent(151, "Descargar actualización");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else if (emailConfirmed)
        {
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "alert alert-success email-confirmed-app-alert");
            __builder.AddAttribute(154, "role", "status");
            __builder.AddMarkupContent(155, "<span><strong>Correo confirmado.</strong> Ya puedes iniciar sesión en Welrorix.</span>\r\n                    ");
            __builder.OpenElement(156, "button");
            __builder.AddAttribute(157, "type", "button");
            __builder.AddAttribute(158, "class", "adminator-secondary-button");
            // Dismissing asks EmailConfirmationState to clear; the alert disappears only when that
            // state raises Changed and OnEmailConfirmationChanged copies Pending back into
            // emailConfirmed.
            __builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissEmailConfirmation));
            __builder.AddContent(160, "Cerrar");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (!UpdateService.IsUpdateRequired)
        {
            __builder.OpenComponent<Welrorix.Components.Shared.MembershipAlert>(161);
            __builder.CloseComponent();
            __builder.AddContent(162, Body);
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Modal shown by GoBack when the previous location is a login page, giving the choice
        // between staying signed in and logging out before going back.
        if (showLogoutConfirmation)
        {
            __builder.OpenElement(163, "div");
            __builder.AddAttribute(164, "class", "adminator-dialog-backdrop");
            __builder.AddAttribute(165, "role", "presentation");
            __builder.OpenElement(166, "section");
            __builder.AddAttribute(167, "class", "adminator-dialog");
            __builder.AddAttribute(168, "role", "alertdialog");
            __builder.AddAttribute(169, "aria-modal", "true");
            __builder.AddAttribute(170, "aria-labelledby", "logout-confirmation-title");
            __builder.AddMarkupContent(171, "<h2 id=\"logout-confirmation-title\">Cerrar sesión</h2>\r\n            ");
            __builder.AddMarkupContent(172, "<p>La página anterior es el inicio de sesión. ¿Deseas cerrar la sesión antes de volver?</p>\r\n            ");
            __builder.OpenElement(173, "div");
            __builder.AddAttribute(174, "class", "adminator-dialog-actions");
            __builder.OpenElement(175, "button");
            __builder.AddAttribute(176, "type", "button");
            __builder.AddAttribute(177, "class", "adminator-secondary-button");
            __builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelLogoutConfirmation));
            __builder.AddContent(179, "Cancelar");
            __builder.CloseElement();
            __builder.AddMarkupContent(180, "\r\n                ");
            __builder.OpenElement(181, "button");
            __builder.AddAttribute(182, "type", "button");
            __builder.AddAttribute(183, "class", "adminator-danger-button");
            __builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmLogoutAndReturn));
            __builder.AddMarkupContent(185, "Cerrar sesión");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The back arrow is drawn on every page, signed in or not, and always goes through GoBack.
        __builder.OpenElement(186, "button");
        __builder.AddAttribute(187, "class", "adminator-back-button");
        __builder.AddAttribute(188, "type", "button");
        __builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        __builder.AddAttribute(190, "aria-label", "Volver a la página anterior");
        __builder.AddAttribute(191, "title", "Volver");
        __builder.AddMarkupContent(192, "\r\n    ←\r\n");
        __builder.CloseElement();
    }

    private void ToggleTheme()
    {
        darkMode = !darkMode;
    }

    /// <summary>
    /// Opening the menu also clears sidebarHidden, so the menu never opens onto a collapsed
    /// sidebar.
    /// </summary>
    private void ToggleMenu()
    {
        sidebarHidden = false;
        menuOpen = !menuOpen;
    }

    /// <summary>
    /// Collapsing or restoring the sidebar always closes the mobile menu, so the two states are
    /// never both active.
    /// </summary>
    private void ToggleSidebar()
    {
        sidebarHidden = !sidebarHidden;
        menuOpen = false;
    }

    private void CloseMenu()
    {
        menuOpen = false;
    }

    private void ToggleUserMenu()
    {
        userMenuOpen = !userMenuOpen;
    }

    private void CloseUserMenu()
    {
        userMenuOpen = false;
    }

    /// <summary>
    /// Closes the dropdown, waits for AuthService to finish the logout, then replaces the current
    /// history entry with the login page so the back step does not return to the signed-in page.
    /// </summary>
    private async Task LogoutAsync()
    {
        userMenuOpen = false;
        await Auth.LogoutAsync();
        Navigation.NavigateTo("/login", forceLoad: false, replace: true);
    }

    /// <summary>
    /// If the top of the stack is a login page, no navigation happens; the confirmation dialog
    /// opens instead and the stack is left unchanged.
    /// </summary>
    private async Task GoBack()
    {
        if (previousLocations.TryPeek(out var previousLocation) && IsLoginLocation(previousLocation))
        {
            showLogoutConfirmation = true;
            return;
        }

        // The flag must be set before the JavaScript call, because the LocationChanged it triggers
        // reads it to pop rather than push.
        goingBack = true;
        await JS.InvokeVoidAsync("history.back");
    }

    private void CancelLogoutConfirmation()
    {
        showLogoutConfirmation = false;
    }

    /// <summary>
    /// Hides the dialog, logs out, and replaces the current entry with the login route, which is
    /// given without a leading slash and so is resolved against the app's base URI.
    /// </summary>
    private async Task ConfirmLogoutAndReturn()
    {
        showLogoutConfirmation = false;
        await Auth.LogoutAsync();
        Navigation.NavigateTo("login", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Events are subscribed before any await so that confirmations or navigations happening while
    /// the checks run are not missed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        emailConfirmed = EmailConfirmationState.Pending;
        currentLocation = Navigation.Uri;
        EmailConfirmationState.Changed += OnEmailConfirmationChanged;
        Navigation.LocationChanged += OnLocationChanged;
        // The update check and the connection check run concurrently, and both must finish before
        // the role lookup begins; this call sits outside the try, so only the invitation lookups
        // are covered by the catch.
        await Task.WhenAll(
            UpdateService.CheckAsync(),
            ApiClient.CheckConnectionAsync());
        try
        {
            AuthenticationState state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // Only users in the Entrenador role load invitations; others skip both API calls.
            if (state.User.IsInRole("Entrenador"))
            {
                // Received invitations are filtered to those not yet accepted, while sent ones are
                // filtered to those already accepted, producing the two banner lists.
                pendingStaffInvitations.AddRange(
                    (await ApiClient.GetReceivedStaffInvitationsAsync()).Where(x => !x.Aceptada));
                acceptedStaffInvitations.AddRange(
                    (await ApiClient.GetSentStaffInvitationsAsync()).Where(x => x.Aceptada));
            }
        }
        catch
        {
            // La invitación es una señal adicional; no interrumpe el acceso a la app cuando no hay conexión.
        }
    }

    /// <summary>
    /// When the API reports failure the banner stays and nothing changes; on success the invitation
    /// leaves the pending list and the user is sent to the trainings page.
    /// </summary>
    private async Task AcceptStaffInvitation(ApiStaffInvitation invitation)
    {
        if (!await ApiClient.AcceptStaffInvitationAsync(invitation.Id))
        {
            return;
        }

        pendingStaffInvitations.Remove(invitation);
        Navigation.NavigateTo("entrenamientos");
    }

    /// <summary>
    /// The event may fire outside the renderer's context, so the re-render is queued through
    /// InvokeAsync instead of calling StateHasChanged directly.
    /// </summary>
    private void OnEmailConfirmationChanged()
    {
        emailConfirmed = EmailConfirmationState.Pending;
        InvokeAsync(StateHasChanged);
    }

    private void DismissEmailConfirmation()
    {
        EmailConfirmationState.Clear();
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // previousLocations es el historial antes de la página actual: al volver con la flecha, su última pasa a ser la actual.
        if (goingBack)
        {
            goingBack = false;
            previousLocations.TryPop(out _);
        }
        else
        {
            // Any navigation not started by the arrow, including the browser's own back button,
            // pushes the page being left.
            previousLocations.Push(currentLocation);
        }
        currentLocation = e.Location;
        // Both menus close on every navigation so a new page never opens with a stale dropdown or
        // overlay.
        menuOpen = false;
        userMenuOpen = false;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches both handlers so they stop running on this component after it is disposed.
    /// </summary>
    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
        EmailConfirmationState.Changed -= OnEmailConfirmationChanged;
    }

    /// <summary>
    /// Matches the plain login route and the Identity login page; absolute URIs are reduced to
    /// their path first, so query strings and fragments are ignored.
    /// </summary>
    private static bool IsLoginLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        string path = location;
        if (Uri.TryCreate(location, UriKind.Absolute, out Uri? uri))
        {
            path = uri.AbsolutePath;
        }

        path = path.Trim('/');
        return string.Equals(path, "login", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("Identity/Account/Login", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds avatar text from a display name: "U" when empty, the first two letters of a single
    /// word, or the first letters of the first and last words.
    /// </summary>
    private static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "U";
        // Splitting with RemoveEmptyEntries ignores repeated spaces, so "alpha  beta gamma" yields
        // three parts and the initials "AG", while "x" alone gives "X" because Math.Min caps the
        // slice at the word's length.
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 1
            ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
            : $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }
}
