/*
 * Renders the styles page by delegating wholly to the shared CatalogPage component and passing it
 * a title, a description, an icon glyph and the API endpoint segment "styles".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Welrorix.Components.Shared;

namespace Welrorix.Components.Pages;

[Route("/estilos")]
public class Estilos : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CatalogPage>(0);
        builder.AddComponentParameter(1, "Title", "Estilos");
        builder.AddComponentParameter(2, "Description", "Administra los estilos de natación que utilizarás.");
        builder.AddComponentParameter(3, "Icon", "◉");
        builder.AddComponentParameter(4, "ApiEndpoint", "styles");
        builder.CloseComponent();
    }
}
