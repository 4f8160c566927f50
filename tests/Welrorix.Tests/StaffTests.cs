/*
 * Tests staff invitations between coaches. An owner searches for another coach and invites them to
 * a team, the invitee accepts and gains read-only access, and the owner removes them. Users switch
 * through SignInAsync and Services.LogInAsync, and inviting succeeds only after
 * Store.ActivateMembershipForTests. The UI test renders Routes after navigating and disposes the
 * components before each user switch.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components;

namespace Welrorix.Tests;

public class StaffTests : AppTestContext
{
    [Fact]
    public async Task A_vip_coach_invites_a_coach_who_accepts_observes_the_team_and_is_removed()
    {
        await SignInAsync("bob");
        // Bob's profile supplies the name Roberto Díaz that the search results and banners show.
        await Api.SaveMyProfileAsync(new("", "Roberto", "Díaz", "9", new DateOnly(1990, 1, 1), "", 1, "", "M", "", ""));
        var ana = await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        // The team gets a session so the invitee later has a session row to observe.
        await Api.SaveSessionAsync(new(0, DateTime.Today, team.Id, 0, (await Api.GetFoldersAsync(ana))[0].Id, "4x100 libre", ana));
        var nav = Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/staff");
        var page = Render<Routes>();

        page.WaitForElement(".staff-search-row input");
        // Buscar y escribir en el mismo turno del renderizador: la página puede volver a dibujarse entre medias.
        await page.InvokeAsync(() => page.Find(".staff-search-row input").InputAsync(new ChangeEventArgs { Value = "rober" }));
        await page.Click("Buscar entrenadores");
        Assert.Equal(["Roberto Díaz", "bob", "bob@example.com"], page.FindAll(".staff-table td").Take(3).Select(x => x.TextContent));
        await page.Click("Seleccionar");
        await page.Find(".staff-invite-controls select").Set(team.Id.ToString());
        await page.Click("Invitar");
        // The first invitation fails while ana's membership is inactive, and the same click
        // succeeds after activation.
        Assert.Equal("No se pudo enviar la invitación.", page.Find(".alert-danger:not(.membership-expired-alert)").TextContent);
        Store.ActivateMembershipForTests(ana);
        await page.Click("Invitar");
        Assert.Equal("Invitación enviada correctamente.", page.Find(".alert-success:not(.membership-expired-alert)").TextContent);
        // The first .mt-3 block lists sent invitations, with team, invitee and state.
        Assert.Equal(["Delfines", "Roberto Díaz", "Pendiente"], page.FindAll(".mt-3")[0].QuerySelectorAll("td").Take(3).Select(x => x.TextContent));

        await DisposeComponentsAsync();
        await Services.LogInAsync("bob");
        page = Render<Routes>();
        page.WaitForAssertion(() => Assert.Contains("Te han invitado a colaborar en el equipo Delfines.", page.Find(".staff-invitation-banner").TextContent));
        // For bob the second .mt-3 block lists the invitation received for Delfines.
        page.WaitForAssertion(() => Assert.Equal("Delfines", page.FindAll(".mt-3")[1].QuerySelector("td")?.TextContent));
        await page.Click("Aceptar invitación");
        Assert.EndsWith("/entrenamientos", nav.Uri);
        // After accepting, the only action bob has on the team's session is Observar.
        page.WaitForAssertion(() => Assert.Equal(["Observar"], page.FindAll(".session-row .athlete-actions-menu-panel button").Select(x => x.TextContent)));

        await DisposeComponentsAsync();
        await Services.LogInAsync("ana");
        nav.NavigateTo("/staff");
        page = Render<Routes>();
        page.WaitForAssertion(() => Assert.Contains("Roberto Díaz (bob@example.com) ya forma parte del staff de Delfines.", page.Find(".staff-accepted-banner").TextContent));
        // After Fail("staff/coaches") the search shows "Servicio no disponible.". The following
        // removal still succeeds and replaces that error.
        Fail("staff/coaches");
        await page.Click("Buscar entrenadores");
        Assert.Equal("Servicio no disponible.", page.Find(".alert-danger:not(.membership-expired-alert)").TextContent);
        await page.Click("Eliminar");
        Assert.Equal("El entrenador fue retirado del staff.", page.Find(".alert-success:not(.membership-expired-alert)").TextContent);
        Assert.Empty(page.FindAll(".alert-danger:not(.membership-expired-alert)"));
        Assert.Empty(await Api.GetSentStaffInvitationsAsync());
    }

    /// <summary>
    /// Search matches part of the email, user name or surname regardless of case. The swimmer
    /// bonifacio matches "bo" and "díaz", and the caller boris matches "bo", yet only bob is
    /// returned.
    /// </summary>
    [Theory]
    [InlineData("BOB@EXAMPLE")]
    [InlineData("bo")]
    [InlineData("díaz")]
    public async Task Coaches_are_found_by_email_user_name_or_name_but_not_the_caller_nor_swimmers(string search)
    {
        await SignInAsync("bob");
        await Api.SaveMyProfileAsync(new("", "Roberto", "Díaz", "9", new DateOnly(1990, 1, 1), "", 1, "", "M", "", ""));
        await SignInAsync("bonifacio", "Nadador");
        await Api.SaveMyProfileAsync(new("", "Boni", "Díaz", "8", new DateOnly(1990, 1, 1), "", 1, "", "M", "", ""));
        await SignInAsync("boris");

        Assert.Equal(["bob"], (await Api.SearchStaffCoachesAsync(search)).Select(x => x.UserName));
    }

    [Fact]
    public async Task Only_the_owner_invites_once_only_the_invitee_accepts_and_removing_ends_the_read_only_access()
    {
        var bob = await SignInAsync("bob");
        var ana = await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        Store.ActivateMembershipForTests(ana);
        var invitation = (await Api.InviteStaffAsync(team.Id, "bob@example.com"))!;
        // Inviting the same email again, padded and in a different case, returns the existing
        // invitation instead of a new one.
        Assert.Equal(invitation.Id, (await Api.InviteStaffAsync(team.Id, " BOB@example.com "))!.Id);
        // Ana is signed in, and she cannot accept an invitation addressed to bob.
        Assert.False(await Api.AcceptStaffInvitationAsync(invitation.Id));

        Store.ActivateMembershipForTests(await SignInAsync("cam"));
        // Cam, even with an active membership, cannot invite to a team owned by ana.
        Assert.Null(await Api.InviteStaffAsync(team.Id, "cam@example.com"));

        await Services.LogInAsync("bob");
        Assert.Empty(await Api.GetTeamsAsync(bob));
        // Bob sees no team until he accepts, and afterwards he sees exactly ana's team.
        Assert.True(await Api.AcceptStaffInvitationAsync(invitation.Id));
        Assert.Equal(team, Assert.Single(await Api.GetTeamsAsync(bob)));
        Assert.Empty(await Api.GetSessionsAsync(team.Id));
        // As staff, bob cannot create a group in the team or remove the invitation himself.
        Assert.Null(await Api.SaveGroupAsync(new(0, "Fondo", team.Id, true, false)));
        Assert.False(await Api.RemoveStaffInvitationAsync(invitation.Id));

        await Services.LogInAsync("ana");
        Assert.True(await Api.RemoveStaffInvitationAsync(invitation.Id));
        await Services.LogInAsync("bob");
        Assert.Empty(await Api.GetTeamsAsync(bob));
        // Once removed, bob sees no teams, and reading the team's sessions throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Api.GetSessionsAsync(team.Id));
    }
}
