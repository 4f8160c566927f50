/*
 * Exercises the layout's banners by rendering the whole Routes tree. It covers the
 * expired-membership alert and its renew button, the absence of that alert once membership is
 * active, and the update banner or blocking screen. Which of those two appears depends on how long
 * ago the configured version was published. The update classes pass their settings as key and
 * value pairs to the AppTestContext constructor, with PublishedAt taken relative to the current
 * time.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components;

namespace Welrorix.Tests;

/// <summary>Señales del layout: membresía vencida y actualización de la app.</summary>
public class LayoutTests : AppTestContext
{
    [Fact]
    public async Task An_unpaid_coach_sees_the_expired_membership_and_renewing_leads_to_the_memberships_page()
    {
        await SignInAsync("ana");
        var app = Render<Routes>();

        app.WaitForAssertion(() => Assert.Contains("Tu membresía ha vencido.", app.Find(".membership-expired-alert").TextContent));
        app.Find(".membership-expired-alert button").Click();

        // Renewing must navigate to /membresias, whose placeholder text says it is coming soon,
        // and must not raise a success alert.
        app.WaitForAssertion(() => Assert.Equal("http://localhost/membresias", Services.GetRequiredService<NavigationManager>().Uri));
        app.WaitForAssertion(() => Assert.Contains("próximamente", app.Find("main").TextContent));
        Assert.Empty(app.FindAll(".alert-success"));
    }

    [Fact]
    public async Task An_active_membership_shows_no_banner()
    {
        // Membership is activated for the user who just signed in, before rendering, so the layout
        // sees it on its first load.
        Store.ActivateMembershipForTests(await SignInAsync("ana"));
        var app = Render<Routes>();

        app.WaitForAssertion(() => Assert.Contains("Dashboard", app.Find("main h1").TextContent));
        Assert.Empty(app.FindAll(".membership-expired-alert"));
    }
}

/// <summary>Una versión publicada hace un día: quedan dos días para actualizar.</summary>
public class NewVersionTests() : AppTestContext(
    ("App:LatestVersion", "1.2.0"),
    ("App:ReleaseNotes", "Nuevos reportes."),
    ("App:PublishedAt", DateTimeOffset.UtcNow.AddDays(-1).ToString("O", CultureInfo.InvariantCulture)))
{
    [Fact]
    public void The_banner_shows_the_version_the_notes_and_the_days_left()
    {
        var app = Render<Routes>();

        app.WaitForAssertion(() => Assert.Contains("Versión 1.2.0 disponible.", app.Find(".app-update-banner").TextContent));
        // The version was published one day ago and the block test names a three-day window, so
        // two days remain.
        Assert.Contains("Tienes 2 día(s) para actualizar.", app.Find(".app-update-banner").TextContent);
        Assert.Contains("Nuevos reportes.", app.Find(".app-update-banner").TextContent);
        Assert.Contains("Entrena con propósito", app.Find("main").TextContent);
    }
}

/// <summary>Una versión publicada hace cinco días: el plazo terminó.</summary>
public class RequiredVersionTests() : AppTestContext(
    ("App:LatestVersion", "1.2.0"),
    ("App:PublishedAt", DateTimeOffset.UtcNow.AddDays(-5).ToString("O", CultureInfo.InvariantCulture)))
{
    [Fact]
    public void Once_the_three_days_passed_the_update_block_replaces_the_pages()
    {
        var app = Render<Routes>();

        app.WaitForAssertion(() => Assert.Contains("Debes actualizar Welrorix", app.Find(".app-update-block").TextContent));
        // Past the window the block takes the place of the page content, so the text shown under
        // the banner in the previous test is gone.
        Assert.DoesNotContain("Entrena con propósito", app.Find("main").TextContent);
    }
}
