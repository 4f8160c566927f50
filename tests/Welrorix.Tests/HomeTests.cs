using Welrorix.Components.Pages;
using Welrorix.Services;

namespace Welrorix.Tests;

public class HomeTests : AppTestContext
{
    /// <summary>Guarda una sesión con una serie de los metros dados y el trabajo indicado.</summary>
    private async Task SaveSessionAsync(string userId, ApiTeam team, DateTime date, int metres, string work)
    {
        var workId = (await Api.GetWorksAsync(userId)).Single(x => x.Detalle == work).Id;
        var courseId = (await Api.GetCoursesAsync(userId)).First().Id;
        var folderId = (await Api.GetFoldersAsync(userId)).First().Id;
        var session = await Api.SaveSessionAsync(new ApiSession(0, date, team.Id, courseId, folderId, $"1x{metres}", userId));
        await Api.ReplaceSeriesAsync(session!.Id, [new ApiSeries(0, metres, 0, 0, 0, session.Id, $"1x{metres}", workId)]);
    }

    [Fact]
    public async Task A_coach_sees_the_figures_bars_and_recent_sessions_of_the_week_and_can_choose_another_day()
    {
        var userId = await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new ApiTeam(0, "Delfines", userId, true)))!;
        await Api.SaveAthleteAsync(new ApiAthlete(0, 0, team.Id, true, "Luis", "Soto", "", new DateOnly(2010, 5, 1), "111", "M"));
        var monday = new DateTime(2026, 11, 16, 18, 0, 0);
        await SaveSessionAsync(userId, team, monday, 1500, "Principal");
        await SaveSessionAsync(userId, team, monday.AddDays(1), 800, "Calentamiento");
        await SaveSessionAsync(userId, team, monday.AddDays(7), 2000, "Principal");

        var page = Render<Home>();
        page.WaitForElement(".adminator-stat-value");
        page.Find(".dashboard-week-picker input").Change("2026-11-18");

        page.WaitForAssertion(() => Assert.Equal(
            ["3", "1", "2.3k m", "0%"],
            page.FindAll(".adminator-stat-value").Select(x => x.TextContent)));
        var days = page.FindAll(".dashboard-day-column");
        Assert.Equal(7, days.Count);
        Assert.Equal("1.5k m", days[0].QuerySelector(".dashboard-day-total")!.TextContent);
        Assert.Equal("Principal", days[0].QuerySelector(".dashboard-work-segment")!.GetAttribute("title"));
        Assert.Equal("Calentamiento", days[1].QuerySelector(".dashboard-work-segment")!.GetAttribute("title"));
        Assert.Equal(["800 m", "1.5k m"], page.FindAll(".adminator-table tbody tr td:nth-child(2)").Select(x => x.TextContent));
    }
}
