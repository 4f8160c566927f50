/*
 * Tests for the link-request page and its API. A coach creates a team and its athletes. Swimmers
 * then sign in and save a profile whose identity number matches one of those athletes, and the
 * coach sees, approves, rejects or deletes the requests that result. Each test switches the acting
 * user with SignInAsync or Services.LogInAsync before calling Api, so the order of sign-ins
 * decides whose requests exist and who may act on them. The assertions check the rendered rows and
 * alert texts as well as the link states stored afterwards.
 */
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class PendientesEnlaceTests : AppTestContext
{
    [Fact]
    public async Task A_coach_accepts_rejects_and_deletes_link_requests()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        // The three athletes carry identity numbers 111, 222 and 333, so each swimmer below
        // matches exactly one of them.
        foreach (var (name, dni) in new[] { ("Luis", "111"), ("Eva", "222"), ("Ciro", "333") })
            await Api.SaveAthleteAsync(new(0, 0, team.Id, true, name, "Soto", "", new DateOnly(2012, 1, 1), dni, "M"));
        // Each swimmer signs in with role "Nadador" and the coach's email as the third argument,
        // then saves a profile with a matching identity number. The page is then expected to show
        // one row per swimmer.
        foreach (var (user, dni) in new[] { ("leo", "111"), ("mia", "222"), ("rui", "333") })
        {
            await SignInAsync(user, "Nadador", "ana@example.com");
            await Api.SaveProfileAsync(dni);
        }
        await Services.LogInAsync("ana");

        var page = Render<PendientesEnlace>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("tbody tr").Count));
        // The first row lists team, surname plus name, and identity number, and Luis's request
        // comes first.
        Assert.Equal(["Delfines", "Soto Luis", "111"], page.FindAll("tbody tr:first-child td").Take(3).Select(x => x.TextContent));

        // Each click acts on the first remaining row: Luis is accepted, then Eva is rejected,
        // which leaves Ciro first, as asserted next, and his request is deleted.
        await page.Click("Aceptar");
        Assert.Equal("Solicitud aprobada.", page.Find(".alert-success").TextContent);
        await page.Click("Rechazar");
        Assert.Equal("Solicitud rechazada.", page.Find(".alert-success").TextContent);
        Assert.Equal("Soto Ciro", page.Find("tbody td:nth-child(2)").TextContent);
        await page.Click("Borrar");
        Assert.Equal("Solicitud borrada.", page.Find(".alert-success").TextContent);
        Assert.Contains("No hay solicitudes pendientes", page.Markup);

        // Only the accepted and the rejected link remain for the team, in that order; the deleted
        // request leaves no record.
        Assert.Equal(["ACTIVO", "RECHAZADO"], (await Api.GetTeamSwimmerLinksAsync(team.Id)).Select(x => x.Estado));
    }

    [Fact]
    public async Task Only_an_invited_swimmer_matching_a_visible_athlete_of_that_coach_asks_once()
    {
        // Bob's team also holds an athlete with identity 111, so the test can show that a match in
        // another coach's team produces no request for that coach.
        await SignInAsync("bob");
        var bobs = (await Api.SaveTeamAsync(new(0, "Orcas", null, true)))!;
        await Api.SaveAthleteAsync(new(0, 0, bobs.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M"));
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M"));
        var eva = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Eva", "Soto", "", new DateOnly(2012, 1, 1), "222", "F")))!;
        // Eva is deleted, so mia's identity 222 no longer matches a visible athlete.
        await Api.DeleteAthleteAsync(eva.Id);

        // Of the four users, only leo has role Nadador, an inviting coach and an identity matching
        // a live athlete of ana. Mia matches a deleted athlete, noe has no inviter, and cam signs
        // in as a coach.
        foreach (var (user, role, invitedBy, dni) in new[] { ("leo", "Nadador", "ana@example.com", "111"), ("mia", "Nadador", "ana@example.com", "222"),
                     ("noe", "Nadador", null, "111"), ("cam", "Entrenador", "ana@example.com", "111") })
        {
            await SignInAsync(user, role, invitedBy);
            await Api.SaveProfileAsync(dni);
        }
        await Services.LogInAsync("leo");
        // Saving leo's profile a second time must not add a second request, which the Single
        // assertion below checks.
        await Api.SaveProfileAsync("111");

        var mine = Assert.Single(await Api.GetAvailableSwimmerLinksAsync());
        Assert.Equal(("Delfines", "PENDIENTE"), (mine.Equipo, mine.Estado));
        await Services.LogInAsync("bob");
        // Bob neither sees the request nor can approve it, because it belongs to ana's team.
        Assert.Empty(await Api.GetPendingSwimmerLinksAsync());
        Assert.False(await Api.ApproveSwimmerLinkAsync(mine.Id));
        await Services.LogInAsync("ana");
        Assert.Equal(mine.Id, Assert.Single(await Api.GetPendingSwimmerLinksAsync()).Id);
    }

    [Fact]
    public async Task Accepting_a_request_removed_meanwhile_says_it_could_not_be_updated()
    {
        // The request is removed through the API after the page has loaded its table. Clicking
        // Aceptar then targets a request that no longer exists.
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M"));
        await SignInAsync("leo", "Nadador", "ana@example.com");
        await Api.SaveProfileAsync("111");
        await Services.LogInAsync("ana");
        var page = Render<PendientesEnlace>();
        page.WaitForElement("tbody tr");
        await Api.RemoveSwimmerLinkAsync((await Api.GetPendingSwimmerLinksAsync())[0].Id);

        await page.Click("Aceptar");

        Assert.Equal("No se pudo actualizar la solicitud.", page.Find(".alert-danger").TextContent);
        // The failed acceptance left no link for the team.
        Assert.Empty(await Api.GetTeamSwimmerLinksAsync(team.Id));
    }
}
