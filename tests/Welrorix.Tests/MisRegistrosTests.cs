/*
 * Tests a linked swimmer's records page: attendance summaries by month, week or date range, and
 * the macrocycle report with its PDF export. SwimmerAsync builds the shared scenario as the coach
 * and leaves the swimmer signed in. OpenMine opens the page once the linked teams are listed, and
 * each test then drives the form or calls the report API directly. Hold and Fail delay or break
 * single requests to check late and failed loads.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Tests;

public class MisRegistrosTests : AppTestContext
{
    private Task LogInAsync(string user) =>
        Services.GetRequiredService<AuthService>().LoginAsync(new LoginRequest(user, "Clave123!", false));

    /// <summary>
    /// Nadadora enlazada (ACTIVO) al equipo del entrenador, con su asistencia marcada en esas sesiones
    /// ("-" delante de la fecha: ausente) y un control de 100 m libre el día del primer presente; queda con la sesión iniciada.
    /// </summary>
    private async Task<(int Team, int Todos, string Coach)> SwimmerAsync(params string[] days)
    {
        var coach = await SignInAsync("coach");
        var (team, _, todos) = await TestData.TeamAsync(Api);
        // The swimmer signs up naming the coach's email, which leaves exactly one pending link
        // request for the coach to approve.
        await SignInAsync("ana", "Nadador", "coach@example.com");
        await Api.SaveMyProfileAsync(new("", "Ana", "Pérez", "111", new DateOnly(2012, 3, 1), "", 1, "", "F", "", ""));
        await LogInAsync("coach");
        Assert.True(await Api.ApproveSwimmerLinkAsync(Assert.Single(await Api.GetPendingSwimmerLinksAsync()).Id));
        // The '-' marker is stripped so the sessions are created in the given order. It is then
        // read again, so sessions[i] gets attendance false when days[i] was marked absent.
        var sessions = await TestData.SessionsAsync(Api, coach, team, days.Select(d => d.TrimStart('-')).ToArray());
        for (var i = 0; i < days.Length; i++) await Api.SaveAttendanceAsync(todos, sessions[i], !days[i].StartsWith('-'));
        var libre = (await Api.GetStylesAsync(coach)).Single(s => s.Nombre == "Libre").Id;
        var course = (await Api.GetCoursesAsync(coach)).First().Id;
        // The 100 m Libre control of 65.3 s is dated on the first day not marked absent; in the
        // case of 23, 24, -25 and 27 Feb, that is 23 Feb.
        await Api.CreateControlAsync(new(100, libre, "", course, 65.3, DateTime.Parse(days.First(d => d[0] != '-')), todos, "Competencia"));
        await LogInAsync("ana");
        return (team, todos, coach);
    }

    /// <summary>
    /// Scopes field lookups to the macrocycle card, because a Desde label also appears in the
    /// attendance form.
    /// </summary>
    private const string Card = ".swimmer-macrocycle-report-card";

    /// <summary>Abre la página cuando ya cargó los equipos enlazados.</summary>
    private IRenderedComponent<Welrorix.Components.Routes> OpenMine()
    {
        var page = this.Open("/mis-registros");
        // Waiting for Delfines in the card's team field means the linked teams have loaded before
        // any test touches the form.
        page.WaitForAssertion(() => Assert.Contains("Delfines", page.Field("Equipo", Card).TextContent));
        return page;
    }

    [Fact]
    public async Task A_linked_swimmer_sees_her_monthly_attendance_and_her_macrocycle_and_shares_its_pdf()
    {
        var day = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        // Four sessions fall in the previous month, the second one absent, so the expected summary
        // is 4 sessions, 3 attended, 1 absent and 75 %.
        await SwimmerAsync($"{day:yyyy-MM-dd}", $"-{day.AddDays(1):yyyy-MM-dd}", $"{day.AddDays(7):yyyy-MM-dd}", $"{day.AddDays(8):yyyy-MM-dd}");
        var page = OpenMine();
        await page.Set("Tipo de resumen", "Mensual");
        await page.Set("Fecha", $"{day:yyyy-MM-dd}");
        await page.Click("Consultar");

        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".adminator-card tbody tr").Count));
        Assert.Equal(["Sesiones registradas4", "Asistencias3", "Inasistencias1", "Porcentaje75 %"],
            page.FindAll(".report-summary-grid:not(.swimmer-macrocycle-summary) > div").Select(x => x.TextContent));

        await page.Click("Consultar avance");
        // Only the three attended sessions add volume, 3 x 600 m = 1800 m; the absent one does
        // not.
        page.WaitForAssertion(() => Assert.Equal(["Volumen total1800 m", "Prueba principal100 m Libre", "Objetivo"],
            page.FindAll(".swimmer-macrocycle-summary > div").Select(x => x.TextContent)));
        var report = page.Find(Card).TextContent;
        Assert.Contains("Aeróbico100 %", report);
        Assert.DoesNotContain("Regenerativo", report);
        // Formatting 0.6 in the current culture makes the expected decimal separator match the
        // page's.
        Assert.Contains($"{0.6:0.##}Aeróbico", report);
        // The control row joins the date, the event type, 100 m Libre, 65.3 s shown as 1:05.3, and
        // the course.
        Assert.Contains($"{day:dd/MM/yyyy}Competencia100 m Libre1:05.3Piscina 25 m", report);

        // El PDF es el del reporte mostrado aunque después se cambie el periodo.
        await page.Set("Desde", $"{DateTime.Today.AddMonths(-7):yyyy-MM-dd}", Card);
        var pdf = Path.Combine(FileSystem.Current.CacheDirectory, "reporte-macrociclo-nadador.pdf");
        // Deleting the file first means the later read can only find a PDF written by this click.
        File.Delete(pdf);
        var console = Console.Out;
        var shared = new StringWriter();
        // Sharing writes its message to the console, so the output is captured here and restored
        // in finally even if the click throws.
        Console.SetOut(shared);
        try { await page.Click("Descargar PDF"); }
        finally { Console.SetOut(console); }
        // Latin1 maps each byte to one character, so text in the PDF bytes can be searched
        // directly.
        Assert.Contains("Reporte de macrociclo - Welrorix", File.ReadAllText(pdf, Encoding.Latin1));
        // The expected period is the default shown before Desde was changed, running from today
        // minus six months plus one day up to today.
        Assert.Contains($"Periodo: {DateTime.Today.AddMonths(-6).AddDays(1):dd/MM/yyyy} al {DateTime.Today:dd/MM/yyyy}", File.ReadAllText(pdf, Encoding.Latin1));
        Assert.Contains($"Compartir \"reporte-macrociclo-nadador.pdf\": {pdf}", shared.ToString());
    }

    [Theory]
    [InlineData("Semanal", "2025-03-09", "Sesiones registradas2Asistencias1Inasistencias1Porcentaje50 %")]
    [InlineData("Por fechas", "2025-03-10|2025-04-30", "Sesiones registradas3Asistencias3Inasistencias0Porcentaje100 %")]
    [InlineData("Por fechas", "2025-04-30|2025-03-10", "La fecha final debe ser igual o posterior a la fecha inicial.")]
    public async Task The_attendance_summary_covers_the_week_or_the_range_and_refuses_a_reversed_range(string type, string dates, string expected)
    {
        // 3 March 2025 is a Monday, so the week of 9 March covers 3 and 5 March (one absent, 50
        // %). The range from 10 March to 30 April covers 12 and 19 March and 2 April, all
        // attended.
        await SwimmerAsync("2025-03-03", "-2025-03-05", "2025-03-12", "2025-03-19", "2025-04-02");
        var page = OpenMine();
        await page.Set("Tipo de resumen", type);
        var days = dates.Split('|');
        await page.Set(days.Length == 1 ? "Fecha" : "Desde", days[0]);
        if (days.Length == 2) await page.Set("Hasta", days[1]);
        await page.Click("Consultar");

        // Error alerts and summary cells are concatenated, so a single expected string covers both
        // a summary and a refusal.
        page.WaitForAssertion(() => Assert.Contains(expected,
            string.Concat(page.FindAll(".alert-danger, .report-summary-grid:not(.swimmer-macrocycle-summary) > div").Select(x => x.TextContent))));
    }

    [Fact]
    public async Task Querying_again_while_the_first_query_loads_counts_each_session_once()
    {
        await SwimmerAsync("2025-03-03", "-2025-03-05");
        var page = OpenMine();
        await page.Set("Fecha", "2025-03-05");
        // The attendance response is held, so the second query starts before the first one ends.
        // After release, the table must list the two sessions once, not four rows.
        var slow = Hold("swimmer/attendance");
        var first = page.Click("Consultar");
        await page.Click("Consultar");
        slow.SetResult();
        await first;

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".adminator-card tbody tr").Count));
        Assert.Contains("Porcentaje50 %", page.Find(".report-summary-grid").TextContent);
    }

    [Fact]
    public async Task A_macrocycle_that_could_not_be_loaded_says_so()
    {
        await SwimmerAsync($"{DateTime.Today.AddDays(-3):yyyy-MM-dd}");
        var page = OpenMine();
        // Only the macrocycle request is made to fail, and only after the page has loaded its
        // teams.
        Fail("swimmer/macrocycle");
        await page.Click("Consultar avance");

        page.WaitForAssertion(() => Assert.Equal("No se pudo cargar el reporte del macrociclo.", page.Find(".alert-danger").TextContent));
    }

    [Theory]
    [InlineData("Desde", "El periodo debe ser válido y no superar seis meses.")]
    [InlineData("Equipo", "Seleccione un equipo para consultar el reporte.")]
    public async Task The_macrocycle_refuses_a_period_over_six_months_or_no_team(string field, string expected)
    {
        await SwimmerAsync($"{DateTime.Today.AddDays(-3):yyyy-MM-dd}");
        var page = OpenMine();
        // Today minus six months is one day earlier than the default start, so the period is one
        // day too long; a team value of 0 counts as no team selected.
        await page.Set(field, field == "Equipo" ? "0" : $"{DateTime.Today.AddMonths(-6):yyyy-MM-dd}", Card);
        await page.Click("Consultar avance");

        page.WaitForAssertion(() => Assert.Equal(expected, page.Find(".alert-danger").TextContent));
        Assert.Empty(page.FindAll(".swimmer-macrocycle-summary"));
    }

    [Fact]
    public async Task The_macrocycle_counts_attended_sessions_by_monday_week_takes_the_most_frequent_test_and_the_age_at_its_end()
    {
        // 23 Feb 2025 is a Sunday, so its session falls in the week starting Monday 17 Feb (600
        // m). The sessions of 24 and 27 Feb make up the week of 24 Feb (1200 m), and 25 Feb is
        // absent.
        var (team, todos, coach) = await SwimmerAsync("2025-02-23", "2025-02-24", "-2025-02-25", "2025-02-27");
        await LogInAsync("coach");
        var espalda = (await Api.GetStylesAsync(coach)).Single(s => s.Nombre == "Espalda").Id;
        // Two 50 m Espalda controls against the single 100 m Libre one make 50 m Espalda the most
        // frequent test, with three controls in all.
        foreach (var day in new[] { 24, 27 }) await Api.CreateControlAsync(new(50, espalda, "", 0, 33, new DateTime(2025, 2, day), todos));
        await LogInAsync("ana");

        var report = (await Api.GetSwimmerMacrocycleReportAsync(team, new DateTime(2025, 2, 1), new DateTime(2025, 3, 1)))!;

        Assert.Equal(("Ana Pérez Ruiz", "50 m Espalda", 1800.0), (report.AthleteName, report.MainTest, report.TotalMeters));
        Assert.Equal([(new DateTime(2025, 2, 17), 600.0, "Aeróbico"), (new DateTime(2025, 2, 24), 1200.0, "Aeróbico")],
            report.WeeklyVolumes.Select(w => (w.Week, w.Meters, w.DominantIntensity)));
        Assert.Equal(3, report.Controls.Count);
        // Nacida el 01/03/2012: el 01/03/2025 cumple 13.
        Assert.Equal((13, "Juvenil A"), (report.Age, report.Category));
    }

    [Fact]
    public async Task The_macrocycle_intensities_leave_out_warm_up_and_cool_down_but_its_volume_counts_them()
    {
        var (team, _, coach) = await SwimmerAsync("2025-02-24");
        await LogInAsync("coach");
        var session = Assert.Single(await Api.GetSessionsAsync(team)).Id;
        var intensity = (await Api.GetIntensitiesAsync(coach)).ToDictionary(x => x.Nombre, x => x.Id);
        var work = (await Api.GetWorksAsync(coach)).ToDictionary(x => x.Detalle, x => x.Id);
        var type = (await Api.GetSeriesTypesAsync(coach)).First().Id;
        // Replaces the session's series with a 400 m warm-up, 600 m main set, 100 m technique set
        // and 200 m cool-down.
        await Api.ReplaceSeriesAsync(session, [
            new(0, 400, intensity["Regenerativo"], type, 0, session, "400", work["Calentamiento"]),
            new(0, 600, intensity["Aeróbico"], type, 0, session, "600", work["Principal"]),
            new(0, 100, intensity["Velocidad"], type, 0, session, "100", work["Técnica"]),
            new(0, 200, intensity["Regenerativo"], type, 0, session, "200", work["Vuelta a la calma"])]);
        await LogInAsync("ana");

        var report = (await Api.GetSwimmerMacrocycleReportAsync(team, new DateTime(2025, 2, 1), new DateTime(2025, 3, 1)))!;

        // Volume counts all four series, 400 + 600 + 100 + 200 = 1300 m. The distribution drops
        // the warm-up and cool-down, leaving 600 m Aeróbico and 100 m Velocidad, so Regenerativo
        // disappears.
        Assert.Equal(1300, report.TotalMeters);
        Assert.Equal([("Aeróbico", 600.0), ("Velocidad", 100.0)], report.IntensityDistribution.Select(x => (x.Label, x.Quantity)));
    }
}
