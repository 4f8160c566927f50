using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class GruposTests : AppTestContext
{
    [Fact]
    public async Task A_coach_manages_the_groups_of_a_team_their_swimmers_and_the_pechistas_subgroup()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M"));
        var page = Render<Grupos>();
        page.WaitForElement("option[value='" + team.Id + "']");

        await page.Click("+ Nuevo grupo");
        Assert.Equal("Seleccione un equipo antes de crear un grupo.", page.Find(".alert-danger").TextContent);
        await page.Find("select").Set(team.Id.ToString());
        Assert.Equal(["Todos"], page.FindAll("tbody strong").Select(x => x.TextContent));
        await page.Click("+ Nuevo grupo");
        await page.Click("Guardar");
        Assert.Equal("Ingrese el nombre del grupo.", page.Find(".alert-danger").TextContent);
        await page.Find(".athlete-editor input").Set("Velocidad");
        await page.Click("Guardar");
        await page.Click("Editar", 1);
        await page.Find(".athlete-editor input").Set("Fondo");
        await page.Click("Guardar");
        Assert.Equal(["Todos", "Fondo"], page.FindAll("tbody strong").Select(x => x.TextContent));

        await page.Click("Ver deportistas", 1);
        // The last option of the swimmer list is picked, which is the seeded swimmer.
        await page.Find(".group-layout select").Set(page.Find(".group-layout option:last-child").GetAttribute("value")!);
        await page.Click("Agregar al grupo");
        Assert.Equal("Rojas Luis", page.Find(".group-athlete-row").TextContent.Replace("Quitar", ""));

        // The subgroup takes the group's swimmer. Removing that swimmer and deleting the subgroup
        // leaves the API with none and the page offering to create it again.
        await page.Click("Crear subgrupo Pechistas");
        await page.Click("Agregar");
        Assert.Single(page.FindAll(".pechista-athlete-row"));
        await page.Click("Quitar", 1);
        Assert.Empty(page.FindAll(".pechista-athlete-row"));
        await page.Click("Eliminar subgrupo");
        Assert.Empty(await Api.GetPechistasAsync(team.Id));
        Assert.Equal("Crear subgrupo Pechistas", page.Find(".group-subgroup > button").TextContent);

        await page.Click("Quitar");
        Assert.Empty(page.FindAll(".group-athlete-row"));
        await page.Click("Borrar", 1);
        Assert.Equal(["Todos"], page.FindAll("tbody strong").Select(x => x.TextContent));
    }

    [Fact]
    public async Task A_swimmer_added_to_a_group_is_not_added_again_to_the_next_group()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        await Api.SaveGroupAsync(new(0, "Fondo", team.Id, true, false));
        await Api.SaveGroupAsync(new(0, "Velocidad", team.Id, true, false));
        var page = Render<Grupos>();
        page.WaitForElement("option[value='" + team.Id + "']");
        await page.Find("select").Set(team.Id.ToString());

        await page.Click("Ver deportistas", 1);
        await page.Find(".group-layout select").Set(luis.Id.ToString());
        await page.Click("Agregar al grupo");
        await page.Click("Ver deportistas", 2);
        await page.Click("Agregar al grupo");

        Assert.Empty(page.FindAll(".group-athlete-row"));
        Assert.Equal(2, (await Api.GetAthleteGroupsAsync(team.Id)).Count);
    }

    [Fact]
    public async Task A_team_deleted_meanwhile_shows_why_when_chosen()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var page = Render<Grupos>();
        page.WaitForElement("option[value='" + team.Id + "']");
        // The team is deleted after the page has listed it, so choosing it reports that it no
        // longer exists.
        await Api.DeleteTeamAsync(team.Id);

        await page.Find("select").Set(team.Id.ToString());
        Assert.Equal("No existe el equipo.", page.Find(".alert-danger").TextContent);
    }

    [Fact]
    public async Task Only_the_owner_writes_a_team_whose_Todos_group_stays_and_relations_are_once_per_pair()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var todos = Assert.Single(await Api.GetGroupsAsync(team.Id));
        Assert.True(todos.Todos);
        Assert.False(await Api.DeleteGroupAsync(todos.Id));
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        var relation = Assert.Single(await Api.GetAthleteGroupsAsync(team.Id));
        Assert.Equal((luis.Id, todos.Id), (relation.DeportistaId, relation.GrupoId));
        Assert.Equal(relation.Id, (await Api.SaveAthleteGroupAsync(luis.Id, todos.Id))!.Id);

        // bob is not the owner, so writes on ana's team return null or false, including adding
        // ana's swimmer to bob's own group. Reading its groups fails with the permission message,
        // and bob sees only his own team.
        var bob = await SignInAsync("bob");
        var other = (await Api.SaveTeamAsync(new(0, "Otros", null, true)))!;
        Assert.Null(await Api.SaveTeamAsync(team with { Nombre = "Mío" }));
        Assert.False(await Api.DeleteTeamAsync(team.Id));
        Assert.Null(await Api.SaveGroupAsync(new(0, "Intruso", team.Id, true, false)));
        Assert.Null(await Api.SaveAthleteGroupAsync(luis.Id, (await Api.GetGroupsAsync(other.Id))[0].Id));
        Assert.Equal("No tienes permiso para esta operación.", (await Assert.ThrowsAsync<InvalidOperationException>(() => Api.GetGroupsAsync(team.Id))).Message);
        Assert.Equal(["Otros"], (await Api.GetTeamsAsync(bob)).Select(t => t.Nombre));
    }

    [Fact]
    public async Task A_pechistas_subgroup_is_one_per_group_takes_swimmers_of_the_team_once_and_goes_with_them()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var other = (await Api.SaveTeamAsync(new(0, "Otros", null, true)))!;
        var group = (await Api.GetGroupsAsync(team.Id))[0];
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        var eva = (await Api.SaveAthleteAsync(new(0, 0, other.Id, true, "Eva", "Soto", "", new DateOnly(2012, 1, 1), "222", "F")))!;

        // A group has no subgroup until one is created, and creating again returns the same one.
        // Adding the same swimmer twice succeeds but lists them once, and a swimmer from another
        // team is refused.
        Assert.Null(await Api.GetPechistaAsync(group.Id));
        var pechista = (await Api.CreatePechistaAsync(group.Id))!;
        Assert.Equal(pechista.Id, (await Api.CreatePechistaAsync(group.Id))!.Id);
        Assert.True(await Api.AddPechistaAthleteAsync(pechista.Id, luis.Id));
        Assert.True(await Api.AddPechistaAthleteAsync(pechista.Id, luis.Id));
        Assert.False(await Api.AddPechistaAthleteAsync(pechista.Id, eva.Id));
        Assert.Equal([luis.Id], (await Api.GetPechistaAthletesAsync(group.Id)).Select(x => x.DeportistaId));

        // Deleting the subgroup takes its swimmers with it, so the new one starts empty.
        Assert.True(await Api.DeletePechistaAsync(group.Id));
        await Api.CreatePechistaAsync(group.Id);
        Assert.Empty(await Api.GetPechistaAthletesAsync(group.Id));
    }

    [Fact]
    public async Task Saving_a_group_of_a_team_deleted_meanwhile_says_it_could_not_be_saved()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        // The page opens with the team preselected through SelectedTeamId, and the team is then
        // deleted. Saving a group fails with the message, and the editor stays open.
        var page = Render<Grupos>(p => p.Add(x => x.SelectedTeamId, team.Id));
        page.WaitForElement("tbody strong");
        await Api.DeleteTeamAsync(team.Id);

        await page.Click("+ Nuevo grupo");
        await page.Find(".athlete-editor input").Set("Fondo");
        await page.Click("Guardar");

        Assert.Equal("No se pudo guardar el grupo. Verifique la conexión y los permisos del equipo.", page.Find(".alert-danger").TextContent);
        Assert.NotNull(page.Find(".athlete-editor"));
    }
}
