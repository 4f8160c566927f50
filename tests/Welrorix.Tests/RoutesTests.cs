/*
 * Renders the app's Routes at the start address without signing in, and checks that the layout,
 * sidebar brand, header login link and visitor landing text all appear.
 */
using Welrorix.Components;

namespace Welrorix.Tests;

public class RoutesTests : AppTestContext
{
    [Fact]
    public void The_root_shows_the_layout_the_sidebar_and_the_visitors_landing()
    {
        var routes = Render<Routes>();

        routes.WaitForAssertion(() =>
        {
            Assert.NotNull(routes.Find(".adminator-app .adminator-sidebar .adminator-brand"));
            Assert.NotNull(routes.Find(".adminator-header .adminator-login-link"));
            Assert.Contains("Entrena con propósito", routes.Find("main").TextContent);
        });
    }
}
