/*
 * Page at /tipos that renders nothing but a CatalogPage, giving it a fixed Spanish title,
 * description, icon glyph and the endpoint name seriestypes as parameters.
 */
namespace Welrorix.Components.Pages
{
    using Microsoft.AspNetCore.Components;
using Welrorix.Components.Shared;
using Microsoft.AspNetCore.Components.Rendering;

    [Route("/tipos")]
    public class Series : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The constant sequence numbers 0 through 4 let the renderer match each parameter
            // frame between renders.
            __builder.OpenComponent<CatalogPage>(0);
            __builder.AddComponentParameter(1, "Title", "Tipo");
            __builder.AddComponentParameter(2, "Description", "Configura y consulta los tipos de serie de tus entrenamientos.");
            __builder.AddComponentParameter(3, "Icon", "▤");
            __builder.AddComponentParameter(4, "ApiEndpoint", "seriestypes");
            __builder.CloseComponent();
        }
    }
}
