/*
 * Renders a fixed "Not Found" heading and apology paragraph at /not-found inside MainLayout, with
 * no state, parameters or event handling.
 */
using Welrorix.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Welrorix.Components.Pages;
[Route("/not-found")]
[Layout(typeof(MainLayout))]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Not Found</h3>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
