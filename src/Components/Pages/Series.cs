#pragma warning disable 1591

namespace Welrorix.Components.Pages
{
    using global::Microsoft.AspNetCore.Components;
using Welrorix.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

    [Microsoft.AspNetCore.Components.RouteAttribute("/tipos")]
    public class Series : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Welrorix.Components.Shared.CatalogPage>(0);
            __builder.AddComponentParameter(1, "Title", "Tipo");
            __builder.AddComponentParameter(2, "Description", "Configura y consulta los tipos de serie de tus entrenamientos.");
            __builder.AddComponentParameter(3, "Icon", "▤");
            __builder.AddComponentParameter(4, "ApiEndpoint", "seriestypes");
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
