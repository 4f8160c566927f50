/*
 * Tests the swimmer's own sessions page. A swimmer whose link to a coach's team has been approved
 * sees that team's sessions only while the coach's membership is active, and can open a session's
 * series detail. The list must follow only the latest team chosen, even when an earlier request
 * answers late. Both tests build their data through the API as the coach, then switch to the
 * swimmer account before rendering.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components.Pages;
using Welrorix.Services;

namespace Welrorix.Tests;

public class MisEntrenamientosTests : AppTestContext
{
    [Fact]
    public async Task A_linked_swimmer_sees_its_coach_s_sessions_only_while_the_coach_s_membership_is_active()
    {
        var coach = await SignInAsync("coach");
        var team = await Api.SaveTeamAsync(new ApiTeam(0, "Delfines", coach, true));
        await Api.SaveAthleteAsync(new ApiAthlete(0, 0, team!.Id, true, "Sol", "Paz", null, new DateOnly(2011, 5, 4), "222", "F"));
        var session = await Api.SaveSessionAsync(new ApiSession(0, new DateTime(2026, 3, 2, 7, 0, 0), team.Id,
            (await Api.GetCoursesAsync(coach))[0].Id, (await Api.GetFoldersAsync(coach))[0].Id, "4x100 p140 lib", coach));
        await Api.ReplaceSeriesAsync(session!.Id, [new ApiSeries(0, 400, 0, 0, 140, session.Id, "4x100 4x100 p140 lib", 0),
            new ApiSeries(0, 4000, 0, 0, 140, session.Id, "40x100 p140 lib", 0)]);

        // The swimmer signs up naming the coach's email and saves a profile with the same document
        // and birth date as the athlete Sol Paz. The coach then approves the first pending link
        // request.
        var swimmer = await SignInAsync("sol", "Nadador", "coach@example.com");
        await Api.SaveMyProfileAsync(new ApiProfile(swimmer, "Sol", "Paz", "222", new DateOnly(2011, 5, 4), "", 1, swimmer, "F", "", ""));
        await Services.GetRequiredService<AuthService>().LoginAsync(new LoginRequest("coach", "Clave123!", false));
        await Api.ApproveSwimmerLinkAsync((await Api.GetPendingSwimmerLinksAsync())[0].Id);
        await Services.GetRequiredService<AuthService>().LoginAsync(new LoginRequest("sol", "Clave123!", false));

        var page = Render<MisEntrenamientos>();
        page.WaitForAssertion(() => Assert.Contains("el entrenador no tiene una membresía activa", page.Find(".alert-warning").TextContent));
        Assert.Equal("Delfines", page.Find("select option[selected]").TextContent);

        Store.ActivateMembershipForTests(coach);
        // A fresh render is needed because the first instance already loaded the warning state.
        page = Render<MisEntrenamientos>();
        page.WaitForAssertion(() => Assert.Equal("02/03/2026 07:00", page.Find("tbody td").TextContent));
        await page.Find("tbody button").ClickAsync(new MouseEventArgs());
        page.WaitForAssertion(() => Assert.Equal("4x100 p140 lib", page.Find(".adminator-dialog .session-written-text").TextContent));
        var rows = page.FindAll(".adminator-dialog tbody tr");
        // The time column gives 06:40 for 400 m and 1:06:40 for 4000 m, that is 100 s per 100 m,
        // which matches reading 140 as 1:40. Once the time passes an hour, the format gains an
        // hours field.
        Assert.Equal(["400 m", "140", "06:40"], rows[0].Children.Skip(2).Select(x => x.TextContent));
        Assert.Equal("1:06:40", rows[1].Children.Last().TextContent);
    }

    [Fact]
    public async Task Only_the_last_chosen_team_fills_the_list_and_a_failed_load_shows_why()
    {
        var coach = await SignInAsync("coach");
        Store.ActivateMembershipForTests(coach);
        var (course, folder) = ((await Api.GetCoursesAsync(coach))[0].Id, (await Api.GetFoldersAsync(coach))[0].Id);
        var teams = new List<ApiTeam>();
        foreach (var (name, day) in new[] { ("Delfines", 2), ("Tiburones", 3) })
        {
            teams.Add((await Api.SaveTeamAsync(new ApiTeam(0, name, coach, true)))!);
            await Api.SaveAthleteAsync(new ApiAthlete(0, 0, teams[^1].Id, true, "Sol", "Paz", null, new DateOnly(2011, 5, 4), "222", "F"));
            await Api.SaveSessionAsync(new ApiSession(0, new DateTime(2026, 3, day, 7, 0, 0), teams[^1].Id, course, folder, "200 lib", coach));
        }
        await SignInAsync("sol", "Nadador", "coach@example.com");
        // Document 222 matches Sol Paz in both teams, and every pending link request is approved
        // below.
        await Api.SaveProfileAsync("222");
        await Services.LogInAsync("coach");
        foreach (var link in await Api.GetPendingSwimmerLinksAsync()) await Api.ApproveSwimmerLinkAsync(link.Id);
        await Services.LogInAsync("sol");
        var page = Render<MisEntrenamientos>();
        page.WaitForAssertion(() => Assert.Equal("02/03/2026 07:00", page.Find("tbody td").TextContent));

        // Tiburones tarda en responder y, mientras, se vuelve a elegir Delfines.
        var slow = Hold($"team/{teams[1].Id}");
        // This first Set is not awaited, because its response is held. The second Set completes
        // first, and after the held reply is released the table must still show only the Delfines
        // session of 2 March.
        var first = page.Find("select").Set(teams[1].Id.ToString());
        await page.Find("select").Set(teams[0].Id.ToString());
        slow.SetResult();
        await first;
        Assert.Equal(["02/03/2026 07:00"], page.FindAll("tbody tr td:first-child").Select(x => x.TextContent));

        // While the swimmer sessions request fails, the page shows the service error instead of a
        // list.
        Fail("sessions/swimmer");
        await page.Find("select").Set(teams[1].Id.ToString());
        Assert.Equal("Servicio no disponible.", page.Find(".alert-danger").TextContent);
    }
}
