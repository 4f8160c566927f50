/*
 * Maps the /equipamientos route to the shared CatalogPage, passing a fixed title, description,
 * icon and the "equipment" endpoint as parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Welrorix.Components.Shared;

namespace Welrorix.Components.Pages;

[Route("/equipamientos")]
public class Equipamientos : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers stay fixed literals so Blazor's diff can match frames across renders.
        builder.OpenComponent<CatalogPage>(0);
        builder.AddComponentParameter(1, "Title", "Equipamientos");
        builder.AddComponentParameter(2, "Description", "Gestiona el material y equipamiento deportivo.");
        builder.AddComponentParameter(3, "Icon", "◆");
        builder.AddComponentParameter(4, "ApiEndpoint", "equipment");
        builder.CloseComponent();
    }
}
