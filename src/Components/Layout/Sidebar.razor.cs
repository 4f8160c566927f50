/*
 * Renders the brand link, then a nav list of NavLinks that AuthorizeView shows only to an
 * authenticated user. The Authorized fragment gets the authentication state, picks links from two
 * static tables by role on each render, appends the profile link last and sets each link's match
 * mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Welrorix.Components.Layout;

/// <summary>Barra lateral: la marca y un enlace a cada página según el rol del usuario.</summary>
public class Sidebar : ComponentBase
{
    /// <summary>
    /// Shown only to users in the Entrenador role; the empty Href is the app's base address, which
    /// is the dashboard.
    /// </summary>
    private static readonly (string Href, string Label)[] CoachLinks =
    [
        ("", "Dashboard"),
        ("entrenamientos", "Entrenamientos"),
        ("equipos", "Equipos"),
        ("grupos", "Grupos"),
        ("nadadores", "Nadadores"),
        ("rendimientos", "Rendimientos"),
        ("reportes", "Reportes"),
        ("folders", "Folders"),
        ("estilos", "Estilos"),
        ("equipamientos", "Equipamientos"),
        ("intensidades", "Intensidades"),
        ("tipos", "Tipos"),
        ("staff", "Staff"),
        ("pendientes-enlace", "Pendientes de enlace"),
        ("membresias", "Membresías")
    ];

    private static readonly (string Href, string Label)[] SwimmerLinks =
    [
        ("mis-entrenamientos", "Mis entrenamientos"),
        ("mis-registros", "Mis registros")
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<a class=\"adminator-brand\" href=\"\">" +
            "<img class=\"adminator-brand-logo\" src=\"images/logochico.png\" alt=\"Logo de Welrorix\">" +
            "<span>Welrorix</span></a>");
        builder.OpenComponent<AuthorizeView>(1);
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => nav =>
        {
            nav.OpenElement(0, "nav");
            nav.AddAttribute(1, "class", "adminator-nav");
            // A user in both roles sees coach links, then swimmer links; a user in neither role
            // still gets the profile link appended below.
            var links = state.User.IsInRole("Entrenador") ? CoachLinks : [];
            if (state.User.IsInRole("Nadador"))
            {
                links = [.. links, .. SwimmerLinks];
            }

            foreach (var (href, label) in links.Append(("perfil", "Mi perfil")))
            {
                nav.OpenComponent<NavLink>(2);
                // Href is the key, so every href in the final list must be distinct; a duplicate
                // key would make the renderer fail.
                nav.SetKey(href);
                nav.AddAttribute(3, "class", "adminator-nav-link");
                nav.AddAttribute(4, "href", href);
                // The empty dashboard href would prefix-match every address, so it needs exact
                // matching; the others use Prefix so that an address such as equipos/5 keeps
                // Equipos highlighted.
                nav.AddAttribute(5, "Match", href.Length == 0 ? NavLinkMatch.All : NavLinkMatch.Prefix);
                nav.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
                nav.CloseComponent();
            }

            nav.CloseElement();
        }));
        builder.CloseComponent();
    }
}
