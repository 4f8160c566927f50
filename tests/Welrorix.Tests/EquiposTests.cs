/*
 * Drives the Equipos page as a coach: creating, renaming and deleting a team, and opening its
 * groups. It also checks how the page reports a save on a team deleted meanwhile and a list that
 * fails to reload. Each case checks the page's markup and, where it matters, the API.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components.Pages;
using Welrorix.Services;

namespace Welrorix.Tests;

public class EquiposTests : AppTestContext
{
    [Fact]
    public async Task A_coach_creates_renames_and_deletes_a_team_and_opens_its_groups()
    {
        // Routes is rendered after NavigateTo, so the page goes through the router. This lets "Ver
        // grupos" be checked as a navigation to /grupos/{id} with the team preselected.
        var ana = await SignInAsync("ana");
        var nav = Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/equipos");
        var page = Render<Welrorix.Components.Routes>();
        page.WaitForElement("h1.adminator-page-title");

        await page.Click("+ Nuevo equipo");
        await page.Find(".athlete-editor input").Set("Delfines");
        await page.Click("Guardar");
        page.WaitForAssertion(() => Assert.Equal("Delfines", page.Find("tbody td").TextContent));

        await page.Click("Editar");
        await page.Find(".athlete-editor input").Set("Tiburones");
        await page.Click("Guardar");
        page.WaitForAssertion(() => Assert.Equal("Tiburones", page.Find("tbody td").TextContent));
        Assert.Contains("Equipo guardado correctamente.", page.Find(".alert-success").TextContent);

        var team = Assert.Single(await Api.GetTeamsAsync(ana));
        await page.Click("Ver grupos");
        page.WaitForAssertion(() => Assert.Equal(team.Id.ToString(), page.Find("main select").GetAttribute("value")));
        Assert.EndsWith($"/grupos/{team.Id}", nav.Uri);

        // After navigating back, the row must render again before Borrar is pressed.
        nav.NavigateTo("/equipos");
        page.WaitForElement("tbody td");
        await page.Click("Borrar");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("tbody tr")));
        Assert.Contains("Equipo eliminado correctamente.", page.Find(".alert-success").TextContent);
    }

    [Fact]
    public async Task Renaming_a_team_deleted_meanwhile_says_it_could_not_be_saved()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var page = Render<Equipos>();
        page.WaitForElement("tbody td");
        // The page still lists the team, but the API no longer has it. The rename fails with a
        // message and the editor stays open, and a later successful save clears the error.
        await Api.DeleteTeamAsync(team.Id);

        await page.Click("Editar");
        await page.Find(".athlete-editor input").Set("Tiburones");
        await page.Click("Guardar");

        Assert.Equal("No se pudo guardar el equipo.", page.Find(".alert-danger").TextContent);
        Assert.NotNull(page.Find(".athlete-editor"));

        await page.Click("+ Nuevo equipo");
        await page.Find(".athlete-editor input").Set("Orcas");
        await page.Click("Guardar");
        Assert.Equal("Equipo guardado correctamente.", page.Find(".alert-success").TextContent);
        Assert.Empty(page.FindAll(".alert-danger"));
    }

    [Fact]
    public async Task A_saved_team_keeps_the_list_when_the_list_fails_to_reload()
    {
        await SignInAsync("ana");
        await Api.SaveTeamAsync(new(0, "Delfines", null, true));
        var page = Render<Equipos>();
        page.WaitForElement("tbody td");
        // After Fail("teams/All") the list reload fails. The page shows the service message and
        // keeps the rows it already had.
        Fail("teams/All");

        await page.Click("+ Nuevo equipo");
        await page.Find(".athlete-editor input").Set("Tiburones");
        await page.Click("Guardar");

        Assert.Equal("Servicio no disponible.", page.Find(".alert-danger").TextContent);
        Assert.Equal(["Delfines"], page.FindAll("tbody tr td:first-child").Select(x => x.TextContent));
    }
}
