/*
 * Checks the coach dashboard for one chosen week: the figure cards, the seven day columns with
 * their metres and work segments, and the recent-sessions table. It ends by checking that a
 * failing dashboard request shows an error alert.
 */
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class HomeTests : AppTestContext
{
    [Fact]
    public async Task A_coach_sees_the_figures_bars_and_recent_sessions_of_the_week_and_can_choose_another_day()
    {
        var userId = await SignInAsync("ana");
        var (team, _, _) = await TestData.TeamAsync(Api);
        await TestData.SessionsAsync(Api, userId, team, "2026-11-16 18:00", "2026-11-17 07:30", "2026-11-23 18:00");

        var page = Render<Home>();
        page.WaitForElement(".adminator-stat-value");
        // 18 Nov 2026 is a Wednesday, so the first column is Monday 16 Nov; the sessions of 16 and
        // 17 Nov count, and the one on 23 Nov does not.
        page.Find(".dashboard-week-picker input").Change("2026-11-18");

        page.WaitForAssertion(() => Assert.Equal(
            ["3", "1", "1.2k m", "0%"],
            page.FindAll(".adminator-stat-value").Select(x => x.TextContent)));
        var days = page.FindAll(".dashboard-day-column");
        Assert.Equal(7, days.Count);
        Assert.Equal(["600 m", "600 m", "0 m"], days.Take(3).Select(x => x.QuerySelector(".dashboard-day-total")!.TextContent));
        // Order() keeps the check from depending on the order in which the segments render.
        Assert.Equal(["Calentamiento", "Principal"], days[0].QuerySelectorAll(".dashboard-work-segment").Select(x => x.GetAttribute("title")).Order());
        Assert.Equal(["17/11/2026 07:30", "16/11/2026 18:00"], page.FindAll(".adminator-table tbody tr td:nth-child(3)").Select(x => x.TextContent));

        Fail("reports/dashboard");
        page.Find(".dashboard-week-picker input").Change("2026-11-25");
        page.WaitForAssertion(() => Assert.Equal("No se pudieron cargar los datos de la semana seleccionada.", page.Find(".alert-danger").TextContent));
    }
}
