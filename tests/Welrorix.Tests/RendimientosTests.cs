/*
 * Shared setup helpers plus tests for the performance-control page. TestData builds a coach's team
 * with one swimmer placed in a group, and sessions with two series each, resolving catalogue ids
 * by name from the coach's lookups. The tests open /rendimientos, fill the editor and filter forms
 * through page helpers, and check the history table, the lap table and the error messages. They
 * also check through the API what was or was not stored.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>Datos de partida comunes: un equipo con un nadador y sesiones con sus series.</summary>
internal static class TestData
{
    /// <summary>Equipo del entrenador con un nadador (en "Todos" y en un grupo "Velocidad").</summary>
    public static async Task<(int Team, int Athlete, int Todos)> TeamAsync(WelrorixApiClient api, string dni = "111")
    {
        // The team is saved first because the athlete and the group both need its id.
        var team = (await api.SaveTeamAsync(new(0, "Delfines", null, true)))!;
        var athlete = (await api.SaveAthleteAsync(new(0, 0, team.Id, true, "Ana", "Pérez", "Ruiz", new DateOnly(2012, 3, 1), dni, "F")))!;
        var group = (await api.SaveGroupAsync(new(0, "Velocidad", team.Id, true, false)))!;
        await api.SaveAthleteGroupAsync(athlete.Id, group.Id);
        var todos = (await api.GetAthleteGroupsAsync(team.Id)).First(x => x.DeportistaId == athlete.Id && x.GrupoId != group.Id);
        return (team.Id, athlete.Id, todos.Id);
    }

    /// <summary>Sesiones del entrenador en esas fechas, cada una con una serie de 400 m y otra de 200 m.</summary>
    public static async Task<List<int>> SessionsAsync(WelrorixApiClient api, string coach, int team, params string[] days)
    {
        // The first folder and the first course of the coach are used for every session.
        var folderId = (await api.GetFoldersAsync(coach)).First().Id;
        var course = (await api.GetCoursesAsync(coach)).First().Id;
        // Id resolves a name to its id with Single, so it throws if a lookup lacks the name or
        // holds it twice.
        int Id(IEnumerable<(int Id, string Name)> items, string name) => items.Single(x => x.Name == name).Id;
        var styles = (await api.GetStylesAsync(coach)).Select(x => (x.Id, x.Nombre));
        var gear = (await api.GetEquipmentsAsync(coach)).Select(x => (x.Id, x.Nombre));
        var intensities = (await api.GetIntensitiesAsync(coach)).Select(x => (x.Id, x.Nombre));
        var types = (await api.GetSeriesTypesAsync(coach)).Select(x => (x.Id, x.Nombre));
        var works = (await api.GetWorksAsync(coach)).Select(x => (x.Id, x.Detalle));
        var ids = new List<int>();
        foreach (var day in days)
        {
            var session = (await api.SaveSessionAsync(new(0, DateTime.Parse(day), team, course, folderId, "4x100 lib", coach)))!;
            // Each session gets a 400 m Aeróbico interval series, freestyle with paddles, and a
            // 200 m Regenerativo continuous backstroke warm-up. The report tests' figures, such as
            // 600 m per session, come from these values.
            await api.ReplaceSeriesAsync(session.Id, [
                new(0, 400, Id(intensities, "Aeróbico"), Id(types, "Intervalos"), 0, session.Id, "4x100 lib", Id(works, "Principal"), 0,
                    [Id(styles, "Libre")], [Id(gear, "Paletas")]),
                new(0, 200, Id(intensities, "Regenerativo"), Id(types, "Continua"), 0, session.Id, "200 esp", Id(works, "Calentamiento"), 0,
                    [Id(styles, "Espalda")])]);
            // The ids are returned in the order of the days passed, so callers can index them,
            // e.g. sessions[1] for the second day.
            ids.Add(session.Id);
        }
        return ids;
    }
}

public class RendimientosTests : AppTestContext
{
    [Fact]
    public async Task A_coach_records_a_control_with_its_laps_and_opens_it_in_the_list()
    {
        await SignInAsync("coach");
        var (_, athlete, todos) = await TestData.TeamAsync(Api);
        // The athleteId query preselects the swimmer, and the Grupo field lists Velocidad once
        // that swimmer's data has loaded.
        var page = this.Open($"/rendimientos?athleteId={athlete}");
        page.WaitForAssertion(() => Assert.Contains("Velocidad", page.Field("Grupo").TextContent));

        await page.Click("Nuevo rendimiento");
        const string form = ".performance-editor-form";
        Assert.Equal(todos.ToString(), page.Field("Deportista", form).GetAttribute("value"));
        await page.Set("Distancia", "100", form);
        await page.Set("Estilo", "Espalda", form);
        // A 100 m control in a 25 m pool has four lengths, and Generar largos creates two inputs
        // per length, giving eight.
        await page.Set("Tipo de piscina", "25", form);
        await page.Set("Tiempo total", "61.5", form);
        await page.Set("Tipo de control", "Competencia", form);
        await page.Click("Generar largos");
        Assert.Equal(8, page.FindAll(".performance-lap-row input").Count);
        // Each pair holds a stroke count and a split in hundredths of a second, so 1450 reads as
        // 14.5 s. The four splits add to 14.5 + 15.5 + 15 + 16.5 = 61.5 s, matching the total, so
        // the sum check passes.
        string[] laps = ["15", "1450", "16", "1550", "16", "1500", "17", "1650"];
        for (var i = 0; i < laps.Length; i++) await page.Lap(i, laps[i]);
        await page.Click("Guardar rendimiento");

        page.WaitForAssertion(() => Assert.Contains("Rendimiento guardado correctamente.", page.Find(".alert-success").TextContent));
        // The expected date is today because the test never sets a date.
        Assert.Equal($"{DateTime.Today:dd/MM/yyyy}|Pérez Ana|Competencia|100 m|Espalda|Piscina 25 m|61.5 s|Ver largos",
            string.Join("|", page.Find(".performance-history tbody tr").Children.Select(c => c.TextContent)));
        await page.Click("Ver largos");
        page.WaitForAssertion(() => Assert.Equal(["1|15|14.5 s", "2|16|15.5 s", "3|16|15 s", "4|17|16.5 s"],
            page.FindAll(".performance-laps-table tbody tr").Select(r => string.Join("|", r.Children.Select(c => c.TextContent)))));
    }
}

public class RendimientosRulesTests : AppTestContext
{
    /// <summary>
    /// Each case leaves one fault. "incompleto" sets no total time and no distance. "parciales"
    /// fills only two split inputs, at indexes 1 and 3, so the splits sum to 10.00 + 30.00 = 40.00
    /// against 60.50. "sin equipo" deletes the team before saving.
    /// </summary>
    [Theory]
    [InlineData("incompleto", "Complete deportista, distancia, estilo, piscina y tiempo total.")]
    [InlineData("parciales", "Revise los tiempos: la suma de los parciales (40.00) no coincide con el tiempo total (60.50).")]
    [InlineData("sin equipo", "No se pudo guardar el rendimiento.")]
    public async Task An_incomplete_or_mismatched_or_refused_control_shows_its_message_and_saves_nothing(string fault, string expected)
    {
        await SignInAsync("coach");
        var (team, athlete, _) = await TestData.TeamAsync(Api);
        var page = this.Open($"/rendimientos?athleteId={athlete}");
        await page.Click("Nuevo rendimiento");
        const string form = ".performance-editor-form";
        // A non-zero Deportista value shows that the preselected swimmer has loaded before any
        // field is set.
        page.WaitForAssertion(() => Assert.NotEqual("0", page.Field("Deportista", form).GetAttribute("value")));
        await page.Set("Estilo", "Libre", form);
        if (fault != "incompleto") await page.Set("Tiempo total", "60.5", form);
        if (fault == "parciales")
        {
            await page.Set("Distancia", "100", form);
            await page.Click("Generar largos");
            await page.Lap(1, "1000");
            await page.Lap(3, "3000");
        }
        // El equipo se borra mientras la página sigue abierta: el backend rechaza el control.
        if (fault == "sin equipo") await Api.DeleteTeamAsync(team);

        await page.Click("Guardar rendimiento");

        page.WaitForAssertion(() => Assert.Contains(expected, page.Find("main").TextContent));
        Assert.Empty(page.FindAll(".alert-success"));
        // Stored controls are checked only while the team still exists.
        if (fault != "sin equipo") Assert.Empty(await Api.GetControlsByTeamAsync(team, null, null, null, null, null));
    }

    [Theory]
    [InlineData("Grupo", "Velocidad", "Beto")]
    [InlineData("Nadador", "Pérez Ana", "Ana")]
    [InlineData("Distancia", "50 m", "Beto")]
    [InlineData("Estilo", "Libre", "Ana")]
    [InlineData("Desde", "2025-03-02", "Beto")]
    [InlineData("Hasta", "2025-03-01", "Ana")]
    public async Task The_list_keeps_only_the_controls_that_match_each_filter(string filter, string value, string shown)
    {
        var coach = await SignInAsync("coach");
        var (team, _, ana) = await TestData.TeamAsync(Api);
        var beto = (await Api.SaveAthleteAsync(new(0, 0, team, true, "Beto", "Soto", "", new DateOnly(2011, 5, 5), "222", "M")))!;
        var velocidad = (await Api.GetGroupsAsync(team)).Single(g => g.Nombre == "Velocidad");
        // Beto is added only to Velocidad, and this membership id is the one his control is
        // recorded under.
        var betoFast = (await Api.SaveAthleteGroupAsync(beto.Id, velocidad.Id))!;
        var styles = await Api.GetStylesAsync(coach);
        int Style(string name) => styles.Single(s => s.Nombre == name).Id;
        await Api.CreateControlAsync(new(100, Style("Libre"), "", 0, 65, new DateTime(2025, 3, 1), ana));
        await Api.CreateControlAsync(new(50, Style("Espalda"), "", 0, 35, new DateTime(2025, 3, 2), betoFast.Id));
        var page = this.Open("/rendimientos");
        // Both controls must be listed before a filter is applied, so the single row afterwards
        // comes from the filter.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".performance-history tbody tr").Count));

        await page.Set(filter, value, ".performance-filters");
        await page.Click("Filtrar");

        page.WaitForAssertion(() => Assert.Contains(shown, Assert.Single(page.FindAll(".performance-history tbody tr")).TextContent));
    }

    [Fact]
    public async Task A_team_deleted_meanwhile_shows_why_when_chosen()
    {
        await SignInAsync("coach");
        await TestData.TeamAsync(Api);
        var other = (await Api.SaveTeamAsync(new(0, "Tiburones", null, true)))!;
        var page = this.Open("/rendimientos");
        await page.Click("Nuevo rendimiento");
        // The team list is loaded while Tiburones still exists, and the team is then deleted
        // through the API. Choosing it from that list shows the backend's message, and the
        // selector leaves out alerts with the membership-expired class.
        page.WaitForAssertion(() => Assert.Contains("Tiburones", page.Field("Equipo", ".performance-filters").TextContent));
        await Api.DeleteTeamAsync(other.Id);

        await page.Set("Equipo", "Tiburones", ".performance-filters");
        page.WaitForAssertion(() => Assert.Equal("No existe el equipo.", page.Find(".alert-danger:not(.membership-expired-alert)").TextContent));
    }

    [Fact]
    public async Task Another_team_lists_its_own_controls_and_keeps_no_swimmer_of_the_previous_one()
    {
        var coach = await SignInAsync("coach");
        var (team, ana, _) = await TestData.TeamAsync(Api);
        var other = (await Api.SaveTeamAsync(new(0, "Tiburones", null, true)))!;
        await Api.SaveAthleteAsync(new(0, 0, other.Id, true, "Ciro", "López", "", new DateOnly(2012, 1, 1), "333", "M"));
        // Ciro is the only membership of the new team, so Single yields his id for the control.
        var ciro = (await Api.GetAthleteGroupsAsync(other.Id)).Single().Id;
        await Api.CreateControlAsync(new(100, (await Api.GetStylesAsync(coach))[0].Id, "", 0, 65, new DateTime(2025, 3, 1), ciro));
        var page = this.Open($"/rendimientos?athleteId={ana}");
        await page.Click("Nuevo rendimiento");
        const string form = ".performance-editor-form";
        page.WaitForAssertion(() => Assert.NotEqual("0", page.Field("Deportista", form).GetAttribute("value")));

        // Switching to Tiburones lists only Ciro's control and leaves no swimmer selected. Saving
        // with style and time alone therefore fails with the completeness message, and Ana's team
        // still has no controls.
        await page.Set("Equipo", "Tiburones", ".performance-filters");
        page.WaitForAssertion(() => Assert.Contains("López Ciro", Assert.Single(page.FindAll(".performance-history tbody tr")).TextContent));
        await page.Set("Estilo", "Libre", form);
        await page.Set("Tiempo total", "60.5", form);
        await page.Click("Guardar rendimiento");

        page.WaitForAssertion(() => Assert.Contains("Complete deportista", page.Find("main").TextContent));
        Assert.Empty(await Api.GetControlsByTeamAsync(team, null, null, null, null, null));
    }
}
