/*
 * Serves /membresias as a static placeholder page with no injected services and no state. It shows
 * a heading and a status card saying the section is not yet available.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welrorix.Components.Pages;

[Route("/membresias")]
public class Membresias : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole page is one markup block, so the renderer emits it as a single static frame.
        builder.AddMarkupContent(0,
            "<div class=\"membership-page-scroll\">" +
            "<div class=\"adminator-welcome membership-page-heading\"><div>" +
            "<span class=\"adminator-eyebrow\">WELRORIX</span>\n" +
            "<h1 class=\"adminator-page-title\">Membresías</h1>\n" +
            "<p class=\"adminator-welcome-text\">Esta sección estará disponible próximamente.</p>" +
            "</div></div>\n" +
            "<section class=\"adminator-card membership-coming-soon\" role=\"status\">" +
            "<div class=\"membership-coming-soon-icon\"><i class=\"fa-solid fa-hourglass-half\"></i></div>\n" +
            "<h2>Página en construcción</h2>\n" +
            "<p>Estamos preparando la sección de membresías. Por el momento no se realizarán cobros ni renovaciones desde la aplicación.</p>" +
            "</section></div>");
    }
}
