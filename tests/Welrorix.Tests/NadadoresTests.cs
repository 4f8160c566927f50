/*
 * Tests the coach's swimmer list: creating, editing and retiring a swimmer in the chosen team,
 * choosing a team deleted meanwhile, and the linked-swimmer icon under a group filter. It also
 * covers unlinking, the performance link, importing swimmers from the Excel template, refusing a
 * document repeated within a team, and the errors for a bad upload. Data is set up through the API
 * as coach ana before the page is rendered, and the assertions read both the table and the API.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class NadadoresTests : AppTestContext
{
    [Fact]
    public async Task A_coach_creates_edits_and_retires_a_swimmer_of_the_chosen_team()
    {
        await SignInAsync("ana");
        var other = (await Api.SaveTeamAsync(new(0, "Otros", null, true)))!;
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var page = Render<Nadadores>();
        page.WaitForElement("tbody");

        await page.Find("select").Set(team.Id.ToString());
        await page.Click("+ Nuevo nadador");
        // Saving the empty editor shows the message that name and document are required.
        await page.Click("Guardar");
        Assert.Equal("El nombre y el documento son obligatorios.", page.Find(".alert-danger").TextContent);
        // The editor inputs are used by position: 0 takes Luis, 1 takes Rojas, 2 takes the second
        // surname Paz, and 3 takes the document.
        await page.FindAll(".athlete-editor input")[0].Set("Luis");
        await page.FindAll(".athlete-editor input")[1].Set("Rojas");
        await page.FindAll(".athlete-editor input")[3].Set("111");
        await page.Click("Guardar");
        // With no second surname the list shows "Rojas , Luis", where the empty part leaves a
        // space before the comma.
        Assert.Contains("Rojas , Luis", page.Find("tbody td").TextContent);
        await page.Click("Editar");
        await page.FindAll(".athlete-editor input")[2].Set("Paz");
        await page.Click("Guardar");
        Assert.Equal("Rojas Paz, Luis", page.Find("tbody td").TextContent);
        // This empty save leaves an error alert, which the successful retire must clear, as the
        // last assertion checks.
        await page.Click("+ Nuevo nadador");
        await page.Click("Guardar");

        await page.Click("Retirar");
        // The confirmation dialog names the swimmer with the first name first, unlike the list.
        Assert.Contains("Luis Rojas Paz", page.Find(".adminator-dialog").TextContent);
        await page.Find(".adminator-dialog .adminator-danger-button").ClickAsync(new());
        Assert.Empty(page.FindAll("tbody tr"));
        Assert.Equal("Nadador retirado del equipo.", page.Find(".alert-success").TextContent);
        Assert.Empty(page.FindAll(".alert-danger"));
    }

    [Fact]
    public async Task A_team_deleted_meanwhile_shows_why_when_chosen()
    {
        await SignInAsync("ana");
        await Api.SaveTeamAsync(new(0, "Delfines", null, true));
        var other = (await Api.SaveTeamAsync(new(0, "Otros", null, true)))!;
        var page = Render<Nadadores>();
        page.WaitForElement("tbody");
        // The team is deleted after the page listed it, so its option is still there when chosen.
        await Api.DeleteTeamAsync(other.Id);

        await page.Find("select").Set(other.Id.ToString());
        Assert.Equal("No existe el equipo.", page.Find(".alert-danger").TextContent);
    }

    [Fact]
    public async Task A_linked_swimmer_shows_its_icon_in_its_group_until_unlinked_and_opens_its_performance()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Eva", "Soto", "", new DateOnly(2012, 1, 1), "222", "F"));
        var group = (await Api.SaveGroupAsync(new(0, "Fondo", team.Id, true, false)))!;
        await Api.SaveAthleteGroupAsync(luis.Id, group.Id);
        // A swimmer account signs up naming ana's email and saves document 111, the same as Luis,
        // so approving the single pending request links Luis.
        await SignInAsync("leo", "Nadador", "ana@example.com");
        await Api.SaveProfileAsync("111");
        await Services.LogInAsync("ana");
        await Api.ApproveSwimmerLinkAsync(Assert.Single(await Api.GetPendingSwimmerLinksAsync()).Id);

        var page = Render<Nadadores>();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        // The second select filters by group, and only Luis belongs to Fondo.
        await page.FindAll("select")[1].Set(group.Id.ToString());
        var row = Assert.Single(page.FindAll("tbody tr"));
        Assert.NotNull(row.QuerySelector(".athlete-linked-icon"));

        await page.Click("Desenlazar");
        Assert.Equal("Nadador desenlazado correctamente.", page.Find(".alert-success").TextContent);
        Assert.Null(page.Find("tbody tr").QuerySelector(".athlete-linked-icon"));
        // Unlinking removes the icon and leaves the team with no links in the API.
        Assert.Empty(await Api.GetTeamSwimmerLinksAsync(team.Id));

        await page.Click("Ver rendimiento");
        // Ver rendimiento navigates to the performance page with Luis's id in the query.
        Assert.EndsWith($"/rendimientos?athleteId={luis.Id}", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task The_downloaded_template_filled_in_imports_new_swimmers_and_lists_the_repeated_ones()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        // Luis is retired before the import while Ana stays active.
        await Api.DeleteAthleteAsync(luis.Id);
        await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Ana", "Paz", "", new DateOnly(2012, 1, 1), "333", "F"));
        var page = Render<Nadadores>();
        page.WaitForElement("tbody");

        // The template button is a plain onclick navigation, so the test downloads the same URL
        // itself from the test backend.
        var onclick = page.Find("button.adminator-secondary-button").GetAttribute("onclick")!;
        Assert.Equal($"window.location.href='{Api.AthleteTemplateUrl}'", onclick);
        using var book = new XLWorkbook(new MemoryStream(await Backend.CreateClient().GetByteArrayAsync(Api.AthleteTemplateUrl)));
        var sheet = book.Worksheet(1);
        // Row 2 is a new swimmer with document 222 and a birth date; row 3 repeats the retired
        // Luis by name and document only.
        sheet.Cell(2, 1).Value = "Eva"; sheet.Cell(2, 2).Value = "Soto"; sheet.Cell(2, 4).Value = "222"; sheet.Cell(2, 5).Value = new DateTime(2011, 3, 4);
        sheet.Cell(3, 1).Value = "Luis"; sheet.Cell(3, 4).Value = "111";
        var filled = new MemoryStream();
        book.SaveAs(filled);

        await page.Click("Subir Excel");
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(filled.ToArray(), "nadadores.xlsx"));
        page.WaitForAssertion(() => Assert.Equal("Nadadores importados correctamente.", page.Find(".alert-success").TextContent));
        // Luis shows in the table again and is also reported as already existing. His surname
        // comes from the stored record, since row 3 left it blank.
        Assert.Equal(["Paz , Ana", "Rojas , Luis", "Soto , Eva"], page.FindAll("tbody tr td:first-child").Select(x => x.TextContent));
        // The date from column 5 of the sheet appears as Eva's birth date in the third cell.
        Assert.Equal("04/03/2011", page.FindAll("tbody tr")[2].QuerySelectorAll("td")[2].TextContent);
        Assert.Contains("Luis Rojas — DNI: 111", page.Find(".athlete-import-existing li").TextContent);
        Assert.Equal(["Paz", "Rojas", "Soto"], (await Api.GetAthletesAsync(team.Id)).Select(x => x.Apellido));
    }

    [Fact]
    public async Task A_dni_already_in_the_team_is_refused_even_retired_but_not_in_another_team()
    {
        await SignInAsync("ana");
        var team = (await Api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var other = (await Api.SaveTeamAsync(new(0, "Otros", null, true)))!;
        var luis = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Luis", "Rojas", "", new DateOnly(2012, 1, 1), "111", "M")))!;
        var eva = (await Api.SaveAthleteAsync(new(0, 0, team.Id, true, "Eva", "Soto", "", new DateOnly(2012, 1, 1), "222", "F")))!;
        // The same athlete is accepted in another team.
        Assert.NotNull(await Api.SaveAthleteAsync(luis with { Id = 0, EquipoId = other.Id }));
        // Giving Eva Luis's document with surrounding spaces is refused, so the document is
        // compared after trimming.
        Assert.Null(await Api.SaveAthleteAsync(eva with { Dni = " 111 " }));
        Assert.True(await Api.DeleteAthleteAsync(luis.Id));
        // A retired athlete's document still blocks a new athlete in the same team.
        Assert.Null(await Api.SaveAthleteAsync(luis with { Id = 0 }));

        var page = Render<Nadadores>();
        page.WaitForElement("tbody tr");
        await page.Click("+ Nuevo nadador");
        await page.FindAll(".athlete-editor input")[0].Set("Ana");
        await page.FindAll(".athlete-editor input")[3].Set("222");
        await page.Click("Guardar");
        // Through the page, a repeated document gets only the general save error, and the list
        // stays unchanged.
        Assert.Equal("No se pudo guardar el nadador.", page.Find(".alert-danger").TextContent);
        Assert.Equal(["Soto , Eva"], page.FindAll("tbody tr td:first-child").Select(x => x.TextContent));
    }

    [Theory]
    [InlineData("Nombre,Documento", "El archivo no tiene la columna DNI en la primera fila.")]
    [InlineData(null, "El archivo no es un Excel (.xlsx) válido.")]
    public async Task An_excel_without_a_dni_column_or_not_an_excel_shows_why(string? header, string reason)
    {
        await SignInAsync("ana");
        await Api.SaveTeamAsync(new(0, "Delfines", null, true));
        var file = new MemoryStream();
        // Plain semicolon-separated text under an .xlsx name must be rejected as not a valid
        // workbook.
        if (header is null) file.Write("Nombre;DNI\nEva;222"u8);
        else
        {
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet();
            // Writes each header name into row 1, one column per comma-separated name.
            foreach (var (name, i) in header.Split(',').Select((x, i) => (x, i))) sheet.Cell(1, i + 1).Value = name;
            book.SaveAs(file);
        }
        var page = Render<Nadadores>();
        page.WaitForElement("tbody");

        await page.Click("Subir Excel");
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(file.ToArray(), "nadadores.xlsx"));

        page.WaitForAssertion(() => Assert.Equal(reason, page.Find(".alert-danger").TextContent));
        // The file input is still there after the error, so another upload can be tried.
        Assert.NotNull(page.Find("input[type=file]"));
    }
}
