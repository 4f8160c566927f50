/*
 * Tests the reports page. A coach's sessions are created with TestData, /reportes is opened, a
 * report type and a date or range are chosen, and Consultar shows summary cards, charts and a
 * detail table. PDF and Excel export write files into a temporary folder set under Reports:Folder.
 * The constructor registers that folder before any page renders and Dispose deletes it, so each
 * test instance uses its own folder. Error cases cover invalid ranges, exporting before
 * consulting, and a missing or foreign profile id.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Tests;

public class ReportesTests : AppTestContext
{
    private readonly string folder = Directory.CreateTempSubdirectory("welrorix-reportes").FullName;

    public ReportesTests()
    {
        // The in-memory configuration maps Reports:Folder to this instance's temp folder, which is
        // where the export assertions read the files.
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection([new("Reports:Folder", folder)]).Build());
    }

    /// <summary>
    /// Signs in as the coach, builds the team, and creates one session per day given.
    /// </summary>
    private async Task SessionsAsync(params string[] days)
    {
        var coach = await SignInAsync("coach");
        await TestData.SessionsAsync(Api, coach, (await TestData.TeamAsync(Api)).Team, days);
    }

    [Fact]
    public async Task A_coach_consults_the_monthly_report_and_saves_it_as_pdf_and_excel()
    {
        await SessionsAsync("2025-03-03 18:00", "2025-03-20 18:00");
        var page = this.Open("/reportes");
        await page.Set("Tipo de reporte", "Mensual");
        await page.Set("Fecha", "2025-03-15");
        await page.Click("Consultar");

        page.WaitForAssertion(() => Assert.Contains("Reporte mensual", page.Find(".report-dashboard-card").TextContent));
        // Two sessions of 600 m give 1200 m in total and 600 m on average. Each card's label and
        // value render with no space between them, so TextContent joins them, e.g. "Sesiones2".
        Assert.Equal(["Sesiones2", "Distancia total1200 m", "Distancia promedio600 m", "Trabajo más usadoPrincipal"],
            page.FindAll(".report-summary-cards > div").Select(x => x.TextContent));
        Assert.Equal(["03/03", "20/03"], page.FindAll(".report-daily-bars small").Select(x => x.TextContent));
        var charts = page.FindAll(".report-horizontal-chart").Select(x => x.TextContent).ToList();
        Assert.Equal(4, charts.Count);
        // Each session adds 400 m to Libre, Paletas and Intervalos and 200 m to Calentamiento, so
        // two sessions give 800 m and 400 m.
        Assert.Contains("Libre800 m", charts[0]);
        Assert.Contains("Paletas800 m", charts[1]);
        Assert.Contains("Calentamiento400 m", charts[2]);
        Assert.Contains("Intervalos800 m", charts[3]);
        Assert.Contains("20/03/2025600 m", page.FindAll(".report-details tbody tr")[1].TextContent);

        await page.Click("PDF");
        page.WaitForAssertion(() => Assert.Contains("reporte-welrorix.pdf", page.Find(".alert-success").TextContent));
        // The files are read as Latin1 so each byte maps to one char. A PDF starts with "%PDF",
        // and an xlsx file, being a zip archive, starts with "PK".
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "reporte-welrorix.pdf"), Encoding.Latin1));
        await page.Click("Excel");
        page.WaitForAssertion(() => Assert.Contains("reporte-welrorix.xlsx", page.Find(".alert-success").TextContent));
        Assert.StartsWith("PK", File.ReadAllText(Path.Combine(folder, "reporte-welrorix.xlsx"), Encoding.Latin1));
    }

    [Fact]
    public async Task Each_intensity_keeps_its_legend_colour_on_every_day()
    {
        var coach = await SignInAsync("coach");
        var sessions = await TestData.SessionsAsync(Api, coach, (await TestData.TeamAsync(Api)).Team, "2025-03-03", "2025-03-04");
        var regenerativo = (await Api.GetIntensitiesAsync(coach)).Single(x => x.Nombre == "Regenerativo").Id;
        var work = (await Api.GetWorksAsync(coach)).First().Id;
        var type = (await Api.GetSeriesTypesAsync(coach)).First().Id;
        // The second day keeps a single 200 m Regenerativo series, so that day has no Aeróbico
        // segment.
        await Api.ReplaceSeriesAsync(sessions[1], [new(0, 200, regenerativo, type, 0, sessions[1], "200 esp", work)]);
        var page = this.Open("/reportes");
        await page.Set("Tipo de reporte", "Mensual");
        await page.Set("Fecha", "2025-03-15");
        await page.Click("Consultar");

        // The legend assigns color-0 to Aeróbico and color-1 to Regenerativo. The stacked track is
        // checked by each segment's second class and the intensity name before the colon in its
        // title: two segments for 03/03 and one for 04/03.
        page.WaitForAssertion(() => Assert.Equal(["color-0 Aeróbico", "color-1 Regenerativo"],
            page.FindAll(".report-legend span").Select(x => $"{x.QuerySelector("i")!.ClassName} {x.TextContent}")));
        // 04/03 solo tiene Regenerativo: conserva el color de la leyenda.
        Assert.Equal(["color-0 Aeróbico", "color-1 Regenerativo", "color-1 Regenerativo"], page.FindAll(".report-stacked-track i")
            .Select(x => $"{x.ClassList[1]} {x.GetAttribute("title")!.Split(':')[0]}"));
    }

    [Fact]
    public async Task Under_a_comma_decimal_culture_the_bars_keep_their_fractional_sizes()
    {
        var coach = await SignInAsync("coach");
        var sessions = await TestData.SessionsAsync(Api, coach, (await TestData.TeamAsync(Api)).Team, "2025-03-03", "2025-03-04");
        int Id(IEnumerable<ApiLookupItem> items, string name) => items.Single(x => x.Nombre == name).Id;
        await Api.ReplaceSeriesAsync(sessions[1], [new(0, 50, Id(await Api.GetIntensitiesAsync(coach), "Regenerativo"),
            (await Api.GetSeriesTypesAsync(coach))[0].Id, 0, sessions[1], "50 esp", (await Api.GetWorksAsync(coach))[0].Id, 0,
            [Id(await Api.GetStylesAsync(coach), "Espalda")])]);
        var page = this.Open("/reportes");
        await page.Set("Tipo de reporte", "Mensual");
        await page.Set("Fecha", "2025-03-15");
        // es-ES uses a comma as its decimal separator, and it is set just before Consultar. The
        // regex then requires a dot in at least one style of each bar kind, e.g. the second day's
        // 50 of 600 m is about 8.33%.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        await page.Click("Consultar");

        // 50 de 600 m, 400 de 600 m y 250 de 400 m: el CSS lleva punto decimal.
        page.WaitForElement(".report-dashboard-card");
        foreach (var bars in new[] { ".report-daily-bars i", ".report-stacked-track i", ".report-horizontal-track i" })
            Assert.Contains(page.FindAll(bars), x => Regex.IsMatch(x.GetAttribute("style")!, @"^(height|width):\d+\.\d+%;?$"));
    }

    /// <summary>
    /// 2025-03-09 is a Sunday. Diario counts only that day. Semanal counts 03-03 and 03-09 but not
    /// 03-02 or 03-10, so the week runs Monday to Sunday. Mensual counts the five March sessions.
    /// The range 03-10 to 04-01 counts 03-10, 03-31 and 04-01, both ends included.
    /// </summary>
    [Theory]
    [InlineData("Diario", 1)]
    [InlineData("Semanal", 2)]
    [InlineData("Mensual", 5)]
    [InlineData("Por fechas (macrociclo)", 3)]
    public async Task Each_report_type_consults_and_exports_its_own_period(string type, int sessions)
    {
        await SessionsAsync("2025-03-02", "2025-03-03", "2025-03-09", "2025-03-10", "2025-03-31", "2025-04-01");
        var page = this.Open("/reportes");
        await page.Set("Tipo de reporte", type);
        await page.Set("Fecha", "2025-03-09");
        if (type.StartsWith("Por fechas"))
        {
            await page.Set("Desde", "2025-03-10");
            await page.Set("Hasta", "2025-04-01");
        }

        await page.Click("Consultar");
        page.WaitForAssertion(() => Assert.Equal(sessions, page.FindAll(".report-details tbody tr").Count));
        // Otro tipo elegido después de consultar no cambia el periodo exportado.
        await page.Set("Tipo de reporte", type == "Mensual" ? "Diario" : "Mensual");
        await page.Click("PDF");
        page.WaitForElement(".alert-success");
        // The export must report the count of the consulted period, found in the PDF text as
        // "Sesiones: N ".
        Assert.Contains($"Sesiones: {sessions} ", File.ReadAllText(Path.Combine(folder, "reporte-welrorix.pdf"), Encoding.Latin1));
    }

    /// <summary>
    /// 2025-01-01 to 2025-07-01 is refused, so a span reaching the same day six months later
    /// already counts as too long. In the second pair the end falls before the start.
    /// </summary>
    [Theory]
    [InlineData("2025-01-01", "2025-07-01")]
    [InlineData("2025-03-10", "2025-03-09")]
    public async Task A_range_over_six_months_or_reversed_shows_its_message(string from, string to)
    {
        await SessionsAsync("2025-03-10");
        var page = this.Open("/reportes");
        await page.Set("Tipo de reporte", "Por fechas (macrociclo)");
        await page.Set("Desde", from);
        await page.Set("Hasta", to);
        await page.Click("Consultar");

        page.WaitForAssertion(() => Assert.Equal("El periodo debe ser válido y no superar seis meses.", page.Find(".report-filter-card .alert-danger").TextContent));
        Assert.Empty(page.FindAll(".report-dashboard-card"));
    }

    [Fact]
    public async Task Exporting_before_consulting_asks_for_a_period_and_saves_nothing()
    {
        await SessionsAsync("2025-03-10");
        var page = this.Open("/reportes");
        await page.Click("Excel");

        page.WaitForAssertion(() => Assert.Equal("Primero consulta un periodo con sesiones para poder exportar el reporte.", page.Find(".report-filter-card .alert-danger").TextContent));
        // The refused export wrote nothing into the report folder.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Theory]
    [InlineData("", "No se encontró el perfil del entrenador.")]
    [InlineData("otro-perfil", "No tienes permiso para esta operación.")]
    public async Task Without_the_coachs_own_profile_the_report_shows_why(string profile, string expected)
    {
        await SessionsAsync("2025-03-10");
        // Overwrites the stored profile id after sign-in with an empty value or with an id that is
        // not the coach's own.
        await SecureStorage.Default.SetAsync("welrorix_profile_id", profile);
        var page = this.Open("/reportes");
        await page.Click("Consultar");

        page.WaitForAssertion(() => Assert.Equal(expected, page.Find(".report-filter-card .alert-danger").TextContent));
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first, then the temp folder is removed together with any exported
        // files.
        base.Dispose(disposing);
        Directory.Delete(folder, true);
    }
}
