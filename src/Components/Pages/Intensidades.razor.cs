/*
 * Serves /intensidades by rendering the shared CatalogPage with this catalogue's title,
 * description, icon and the "intensities" API endpoint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Welrorix.Components.Shared;

namespace Welrorix.Components.Pages;

[Route("/intensidades")]
public class Intensidades : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CatalogPage>(0);
        builder.AddAttribute(1, "Title", "Intensidades");
        builder.AddAttribute(2, "Description", "Define zonas, ritmos e intensidades de trabajo.");
        builder.AddAttribute(3, "Icon", "▥");
        builder.AddAttribute(4, "ApiEndpoint", "intensities");
        builder.CloseComponent();
    }
}
