/*
 * Renders no markup of its own: it passes the routed page in Body to AdminatorLayout as that
 * component's Body parameter, so every page appears inside it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welrorix.Components.Layout;

/// <summary>Layout simple: muestra el contenido dentro de <see cref="AdminatorLayout"/>.</summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AdminatorLayout>(0);
        builder.AddComponentParameter(1, nameof(Body), Body);
        builder.CloseComponent();
    }
}
