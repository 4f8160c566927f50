// Sustituto del backend de Welrorix (no es el backend real): reportes, exportaciones e importación de Excel.
using System.Globalization;
using ClosedXML.Excel;
using Welrorix.Services;

namespace Welrorix.Backend;

internal static class ReportRoutes
{
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    private static readonly string[] TemplateHeader = ["Nombre", "Apellido", "Materno", "DNI", "Nacimiento", "Sexo"];
    private static IResult NoPeriod => Errors.Bad("Indica el periodo con from y to (yyyy-MM-dd).");

    public static void Map(RouteGroupBuilder root, RouteGroupBuilder api)
    {
        api.MapGet("reports/dashboard", (string? date, Caller c) => Dashboard(c, Errors.Day(date) ?? DateTime.Today));

        api.MapGet("reports/user/{profileId}", (string profileId, string? from, string? to, Caller c) =>
            c.Self(profileId) ?? (Period(from, to) is (var f, var t) ? Results.Ok(Daily(c.Store, profileId, f, t)) : NoPeriod));

        api.MapGet("reports/user/{profileId}/{format}", (string profileId, string format, string? from, string? to, Caller c) =>
        {
            if (c.Self(profileId) is { } denied) return denied;
            if (Period(from, to) is not (var f, var t)) return NoPeriod;
            var rows = Daily(c.Store, profileId, f, t);
            return format switch
            {
                "pdf" => Results.File(Pdf.Write(new[] { "Reporte de entrenamientos - Welrorix", $"Periodo: {f:dd/MM/yyyy} al {t:dd/MM/yyyy}",
                        $"Sesiones: {rows.Count}   Total: {rows.Sum(r => r.Total):0} m", "" }
                    .Concat(rows.Select(r => $"{r.Date:dd/MM/yyyy HH:mm}  Total {r.Total:0} m  |  Trabajo: {Text(r.Works)}  |  Intensidad: {Text(r.Intensities)}  |  Estilos: {Text(r.Styles)}  |  Equipamiento: {Text(r.Equipment)}  |  Tipo: {Text(r.SeriesTypes)}"))),
                    "application/pdf", "reporte-welrorix.pdf"),
                "excel" => Results.File(ReportWorkbook(rows), Xlsx, "reporte-welrorix.xlsx"),
                _ => Errors.NotFound("Formato desconocido: usa pdf o excel.")
            };
        });

        api.MapGet("reports/swimmer/attendance", (string? from, string? to, string? teamId, Caller c) =>
            Period(from, to) is (var f, var t) ? Results.Ok(SwimmerAttendance(c, f, t, Errors.Int(teamId))) : NoPeriod);

        api.MapGet("reports/swimmer/macrocycle", (string? teamId, string? from, string? to, Caller c) =>
            Period(from, to) is not (var f, var t) ? NoPeriod
            : Macrocycle(c, Errors.Int(teamId) ?? 0, f, t) is { } report ? Results.Ok(report) : NoAthlete);

        api.MapGet("reports/swimmer/macrocycle/pdf", (string? teamId, string? from, string? to, Caller c) =>
        {
            if (Period(from, to) is not (var f, var t)) return NoPeriod;
            if (Macrocycle(c, Errors.Int(teamId) ?? 0, f, t) is not { } r) return NoAthlete;
            var lines = new List<string> { "Reporte de macrociclo - Welrorix", $"Nadador: {r.AthleteName}", $"Equipo: {r.Team}",
                $"Edad: {r.Age}   Categoría: {r.Category}", $"Periodo: {f:dd/MM/yyyy} al {t:dd/MM/yyyy}",
                $"Metros entrenados: {r.TotalMeters:0} m", $"Prueba principal: {(r.MainTest.Length > 0 ? r.MainTest : "-")}", "", "Distribución de intensidad:" };
            var total = Math.Max(1, r.IntensityDistribution.Sum(x => x.Quantity));
            lines.AddRange(r.IntensityDistribution.Select(x => $"  {x.Label}: {x.Quantity:0} m ({x.Quantity * 100 / total:0.#} %)"));
            lines.Add("");
            lines.Add("Volumen semanal:");
            lines.AddRange(r.WeeklyVolumes.Select(w => $"  Semana del {w.Week:dd/MM/yyyy}: {w.Meters:0} m, intensidad dominante {w.DominantIntensity}"));
            lines.Add("");
            lines.Add("Controles:");
            lines.AddRange(r.Controls.Select(x => $"  {x.Date:dd/MM/yyyy}  {x.Type}  {x.Distance} m {x.Style}  {x.Seconds:0.00} s  {x.Pool}"));
            return Results.File(Pdf.Write(lines), "application/pdf", "reporte-macrociclo-nadador.pdf");
        });

        root.MapGet("api/athletes/template", () =>
        {
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet("Nadadores");
            for (var i = 0; i < TemplateHeader.Length; i++) sheet.Cell(1, i + 1).Value = TemplateHeader[i];
            return Results.File(Save(book), Xlsx, "plantilla-nadadores.xlsx");
        });

        api.MapPost("athletes/team/{teamId:int}/import", async (int teamId, HttpRequest request, Caller c) =>
        {
            if (c.Team(teamId) is { } denied) return denied;
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null) return Errors.Bad("Adjunta el archivo Excel (.xlsx) en el campo \"file\".");
            XLWorkbook book;
            try { book = new XLWorkbook(file.OpenReadStream()); }
            catch (Exception) { return Errors.Bad("El archivo no es un Excel (.xlsx) válido."); }
            using (book) return Import(c.Store, teamId, book.Worksheet(1));
        });
    }

    private static IResult NoAthlete => Errors.NotFound("No tienes un nadador enlazado (ACTIVO) en ese equipo.");

    private static (DateTime, DateTime)? Period(string? from, string? to) =>
        Errors.Day(from) is { } f && Errors.Day(to) is { } t ? (f, t) : null;

    private static string Text(IEnumerable<ApiReportMetric> metrics) =>
        string.Join(", ", metrics.Select(m => $"{m.Label} {m.Quantity:0} m").DefaultIfEmpty("-"));

    /// <summary>Metros por nombre de catálogo (se descartan series sin metros y ids desconocidos).</summary>
    private static List<ApiReportMetric> Metrics(BackendStore s, IEnumerable<ApiSeries> series, Func<ApiSeries, IEnumerable<int>?> ids) =>
        series.Where(x => x.Cantidad > 0)
            .SelectMany(x => (ids(x) ?? []).Distinct().Select(id => (Name: s.Name(id), Metres: (double)x.Cantidad)))
            .Where(x => x.Name is not null).GroupBy(x => x.Name!)
            .Select(g => new ApiReportMetric(g.Key, g.Sum(x => x.Metres))).OrderByDescending(m => m.Quantity).ToList();

    private static IEnumerable<ApiSession> OwnSessions(BackendStore s, string userId) => s.Sessions.Values
        .Where(x => s.Teams.TryGetValue(x.EquipoId, out var t) && t.Visible && t.UsuarioId == userId);

    private static DateTime Monday(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    private static ApiDashboard Dashboard(Caller c, DateTime day)
    {
        var s = c.Store;
        var sessions = OwnSessions(s, c.Id).ToList();
        var week = Monday(day);
        var month = new DateTime(day.Year, day.Month, 1);
        var inMonth = sessions.Where(x => x.Fecha.Date >= month && x.Fecha.Date < month.AddMonths(1)).ToList();
        var inWeek = sessions.Where(x => x.Fecha.Date >= week && x.Fecha.Date < week.AddDays(7)).ToList();
        var monthIds = inMonth.Select(x => x.Id).ToHashSet();
        var marked = s.Attendance.Values.Where(a => monthIds.Contains(a.SesionId)).ToList();
        var teamIds = s.Teams.Values.Where(t => t.Visible && t.UsuarioId == c.Id).Select(t => t.Id).ToHashSet();
        var days = Enumerable.Range(0, 7).Select(i => week.AddDays(i)).Select(d =>
        {
            var works = inWeek.Where(x => x.Fecha.Date == d).SelectMany(x => s.SeriesOf(x.Id)).Where(x => x.Cantidad > 0)
                .GroupBy(x => s.Name(x.TrabajoId) ?? "Sin trabajo")
                .Select(g => new ApiDashboardWork(g.Key, g.Sum(x => (double)x.Cantidad))).ToList();
            return new ApiDashboardDay(d, works.Sum(w => w.Meters), works);
        }).ToList();
        var recent = sessions.Where(x => x.Fecha.Date <= day).OrderByDescending(x => x.Fecha).Take(5)
            .Select(x => new ApiDashboardRecentSession(x.Id, s.Teams[x.EquipoId].Nombre, x.Fecha, s.Metres(x.Id))).ToList();
        return new ApiDashboard(inMonth.Count,
            s.Athletes.Values.Count(a => a.Visible && teamIds.Contains(a.EquipoId)),
            inWeek.Sum(x => s.Metres(x.Id)), inMonth.Sum(x => s.Metres(x.Id)),
            marked.Count == 0 ? 0 : Math.Round(marked.Count(a => a.Asistio) * 100.0 / marked.Count, 1),
            days, recent);
    }

    /// <summary>Una fila por sesión de los equipos del usuario en el periodo, de la más antigua a la más reciente.</summary>
    private static List<ApiDailyReport> Daily(BackendStore s, string userId, DateTime from, DateTime to) => OwnSessions(s, userId)
        .Where(x => x.Fecha.Date >= from && x.Fecha.Date <= to).OrderBy(x => x.Fecha).Select(x =>
        {
            var series = s.SeriesOf(x.Id).ToList();
            return new ApiDailyReport(x.Fecha, series.Sum(y => y.Cantidad),
                Metrics(s, series, y => y.EstiloIds), Metrics(s, series, y => y.EquipamientoIds),
                Metrics(s, series, y => [y.IntensidadId]), Metrics(s, series, y => [y.TipoSerieId]), Metrics(s, series, y => [y.TrabajoId]));
        }).ToList();

    private static byte[] ReportWorkbook(List<ApiDailyReport> rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Reporte");
        string[] header = ["Fecha", "Total (m)", "Estilos", "Equipamiento", "Intensidades", "Tipos de serie", "Trabajos"];
        for (var i = 0; i < header.Length; i++) sheet.Cell(1, i + 1).Value = header[i];
        for (var r = 0; r < rows.Count; r++)
        {
            var x = rows[r];
            sheet.Cell(r + 2, 1).Value = x.Date;
            sheet.Cell(r + 2, 1).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            sheet.Cell(r + 2, 2).Value = x.Total;
            sheet.Cell(r + 2, 3).Value = Text(x.Styles);
            sheet.Cell(r + 2, 4).Value = Text(x.Equipment);
            sheet.Cell(r + 2, 5).Value = Text(x.Intensities);
            sheet.Cell(r + 2, 6).Value = Text(x.SeriesTypes);
            sheet.Cell(r + 2, 7).Value = Text(x.Works);
        }
        return Save(book);
    }

    private static byte[] Save(XLWorkbook book)
    {
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Asistencia marcada del nadador por sus enlaces "ACTIVO": una fila por sesión, la más reciente primero.</summary>
    private static List<ApiSwimmerAttendance> SwimmerAttendance(Caller c, DateTime from, DateTime to, int? teamId)
    {
        var s = c.Store;
        return s.Links.Values.Where(l => l.UsuarioId == c.Id && l.Estado == "ACTIVO" && (teamId is null || l.EquipoId == teamId))
            .SelectMany(l =>
            {
                var relations = s.AthleteGroups.Values.Where(r => r.DeportistaId == l.DeportistaId).Select(r => r.Id).ToHashSet();
                return s.Attendance.Values.Where(a => relations.Contains(a.DeportistaGrupoId)
                        && s.Sessions.TryGetValue(a.SesionId, out var x) && x.EquipoId == l.EquipoId && x.Fecha.Date >= from && x.Fecha.Date <= to)
                    .GroupBy(a => a.SesionId)
                    .Select(g => new ApiSwimmerAttendance(g.First().Id, s.Sessions[g.Key].Fecha, g.Key, l.EquipoId,
                        s.Teams[l.EquipoId].Nombre, g.Any(a => a.Asistio)));
            })
            .OrderByDescending(x => x.Fecha).ToList();
    }

    private static ApiSwimmerMacrocycleReport? Macrocycle(Caller c, int teamId, DateTime from, DateTime to)
    {
        var s = c.Store;
        var link = s.Links.Values.FirstOrDefault(l => l.UsuarioId == c.Id && l.EquipoId == teamId && l.Estado == "ACTIVO");
        if (link is null || !s.Athletes.TryGetValue(link.DeportistaId, out var athlete)) return null;
        var relations = s.AthleteGroups.Values.Where(r => r.DeportistaId == athlete.Id).Select(r => r.Id).ToHashSet();
        var attended = s.Sessions.Values.Where(x => x.EquipoId == teamId && x.Fecha.Date >= from && x.Fecha.Date <= to
                && s.Attendance.Values.Any(a => a.SesionId == x.Id && a.Asistio && relations.Contains(a.DeportistaGrupoId)))
            .OrderBy(x => x.Fecha).ToList();
        var series = attended.SelectMany(x => s.SeriesOf(x.Id)).ToList();
        var weeks = attended.GroupBy(x => Monday(x.Fecha)).Select(g =>
        {
            var weekSeries = g.SelectMany(x => s.SeriesOf(x.Id)).ToList();
            var dominant = Metrics(s, weekSeries, y => [y.IntensidadId]).FirstOrDefault()?.Label ?? "-";
            return new ApiSwimmerWeeklyVolume(g.Key, weekSeries.Sum(y => y.Cantidad), dominant);
        }).ToList();
        var controls = s.Controls.Values.Where(x => relations.Contains(x.DeportistaGrupoId) && x.Fecha.Date >= from && x.Fecha.Date <= to)
            .OrderBy(x => x.Fecha).Select(x => new ApiSwimmerControl(x.Fecha, (int)x.Distancia, s.Name(x.EstiloId) ?? "-",
                s.Name(x.CursoId) ?? "-", x.Tiempo, x.Tipo)).ToList();
        var mainTest = controls.GroupBy(x => $"{x.Distance} m {x.Style}")
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(x => x.Date)).FirstOrDefault()?.Key ?? "";
        var birth = athlete.Nacimiento.ToDateTime(TimeOnly.MinValue);
        var age = to.Year - birth.Year - (to < birth.AddYears(to.Year - birth.Year) ? 1 : 0);
        var name = string.Join(" ", new[] { athlete.Nombre, athlete.Apellido, athlete.Materno }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Calentamiento y vuelta a la calma no cuentan en la distribución de intensidades.
        var intensities = Metrics(s, series.Where(x => s.Name(x.TrabajoId) is not ("Calentamiento" or "Vuelta a la calma")), y => [y.IntensidadId]);
        return new ApiSwimmerMacrocycleReport(name, s.Teams[teamId].Nombre, Category(age), age, mainTest, "",
            series.Sum(x => x.Cantidad), intensities, weeks, controls, []);
    }

    /// <summary>Categoría por edad (menores a mayores).</summary>
    private static string Category(int age) => age switch
    {
        <= 10 => "Pre-infantil",
        <= 12 => "Infantil",
        <= 14 => "Juvenil A",
        <= 17 => "Juvenil B",
        _ => "Mayores"
    };

    /// <summary>Primera hoja con la fila de cabecera; un DNI ya presente vuelve a ser visible, los demás se crean.</summary>
    private static IResult Import(BackendStore s, int teamId, IXLWorksheet sheet)
    {
        var columns = sheet.Row(1).CellsUsed().ToDictionary(x => x.GetString().Trim(), x => x.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        if (!columns.ContainsKey("DNI")) return Errors.Bad("El archivo no tiene la columna DNI en la primera fila.");
        string Get(IXLRow row, string column) => columns.TryGetValue(column, out var n) ? row.Cell(n).GetString().Trim() : "";
        var created = new List<ApiAthlete>();
        var existing = new List<ApiAthlete>();
        foreach (var row in sheet.RowsUsed().Where(r => r.RowNumber() > 1))
        {
            var dni = Get(row, "DNI");
            if (dni.Length == 0) continue;
            if (s.Athletes.Values.FirstOrDefault(a => a.EquipoId == teamId && BackendStore.Same(a.Dni, dni)) is { } old)
            {
                existing.Add(s.Athletes[old.Id] = old with { Visible = true });
                continue;
            }
            var birthCell = columns.TryGetValue("Nacimiento", out var bc) ? row.Cell(bc) : null;
            var birth = birthCell is not null && birthCell.TryGetValue<DateTime>(out var d) ? d
                : DateTime.TryParseExact(Get(row, "Nacimiento"), ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p
                : default;
            created.Add(TeamRoutes.AddAthlete(s, new ApiAthlete(0, 0, teamId, true, Get(row, "Nombre"), Get(row, "Apellido"),
                Get(row, "Materno"), DateOnly.FromDateTime(birth), dni, Get(row, "Sexo"))));
        }
        return Results.Ok(new ApiAthleteImportResult(created, existing));
    }
}
