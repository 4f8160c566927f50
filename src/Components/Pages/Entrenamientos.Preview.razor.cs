/*
 * Turns the tab-indented training text in the editor into preview rows and totals, and manages
 * saved series that can be inserted into or saved from that text. The editor text (writtenText) is
 * the shared state: caret-driven handlers offer '!' work and '?' group suggestions and rebuild the
 * active-series panel and the full row list from it. Indented lines inherit their ancestors' text,
 * so each leaf line becomes one row parsed into quantity, distance, step and catalog matches, with
 * gaps filled from activeConfiguration. Saved series are loaded per folder, stored through Api,
 * and spliced into the editor through JS calls that return the updated text.
 */
using System.Linq;
using System.Net.Http.Json;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Welrorix.Components.Pages;

public partial class Entrenamientos : IAsyncDisposable
{
    /// <summary>
    /// Looks only at the caret's line up to the caret, so a '!' or '?' on an earlier line never
    /// opens a list. The two markers are handled separately, so both lists can be open at once.
    /// </summary>
    private void UpdateWorkSuggestions(int caret)
    {
        if (viewOnly)
        {
            showWorkSuggestions = showGroupSuggestions = false;
            return;
        }

        caret = Math.Clamp(caret, 0, writtenText.Length);
        suggestionCaret = caret;

        // With the caret at 0 the LastIndexOf call is skipped, because a start index of -1 would
        // throw. When no newline precedes the caret, LastIndexOf gives -1 and the +1 makes
        // lineStart 0.
        var lineStart = caret == 0 ? 0 : writtenText.LastIndexOf('\n', caret - 1) + 1;
        var prefix = writtenText[lineStart..caret];

        var marker = prefix.LastIndexOf('!');
        var start = marker < 0 ? -1 : lineStart + marker;

        // lineStart is never negative, so this branch runs only when the line has no '!' and start
        // is -1.
        if (start < lineStart)
        {
            showWorkSuggestions = false;
        }
        else
        {
            suggestionStart = start;

            // Text typed after the last '!' filters work details case-insensitively. An empty
            // query lists the first 8 works.
            var query = writtenText[(start + 1)..caret].Trim();

            workSuggestions = works
                .Where(x =>
                    string.IsNullOrWhiteSpace(query) ||
                    (x.Detalle ?? string.Empty)
                    .Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(8)
                .ToList();

            showWorkSuggestions = workSuggestions.Count > 0;
        }

        var groupMarker = prefix.LastIndexOf('?');
        var groupStart = groupMarker < 0
            ? -1
            : lineStart + groupMarker;
        if (groupStart < lineStart)
        {
            showGroupSuggestions = false;
            return;
        }

        groupSuggestionStart = groupStart;

        var groupQuery = writtenText[(groupStart + 1)..caret].Trim();

        // A group also matches when it has pechistas and the query is part of the word
        // "Pechistas". For example, "pech" lists every such group even if its name doesn't contain
        // it.
        var visibleGroups = groups
            .Where(x => string.IsNullOrWhiteSpace(groupQuery) ||
                        (x.Nombre ?? string.Empty).Contains(groupQuery, StringComparison.OrdinalIgnoreCase) ||
                        pechistas.Any(p => p.GrupoId == x.Id) &&
                        "Pechistas".Contains(groupQuery, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();

        // Plain entries come first, followed by the pechistas variants, and the list is capped at
        // 12. With 8 visible groups of which 5 have pechistas there are 13 candidates, so the last
        // variant is dropped.
        groupSuggestions = visibleGroups
            .Select(x => new GroupSuggestion(x, false, x.Nombre ?? string.Empty))
            .Concat(visibleGroups.Where(x => pechistas.Any(p => p.GrupoId == x.Id))
                .Select(x => new GroupSuggestion(x, true, $"{x.Nombre} - Pechistas")))
            .Take(12)
            .ToList();

        showGroupSuggestions = groupSuggestions.Count > 0;
    }

    private string PreviewWork => JoinPreviewValues(Preview.Select(x => x.Trabajo));

    private string PreviewGroups => JoinPreviewValues(Preview.SelectMany(x =>
        x.GrupoIds.Select(id =>
            (groups.FirstOrDefault(g => g.Id == id)?.Nombre ?? "Todos") +
            (x.IsPechistas ? " - Pechistas" : string.Empty))));

    private string PreviewEquipment => JoinPreviewValues(Preview.Select(x => x.Equipamiento));
    private string PreviewStyles => JoinPreviewValues(Preview.Select(x => x.Estilos));
    private string PreviewIntensities => JoinPreviewValues(Preview.Select(x => x.Intensidad));
    private string PreviewTypes => JoinPreviewValues(Preview.Select(x => x.Tipo));

    /// <summary>
    /// Splits every value on commas, drops blanks and "-", and removes duplicates
    /// case-insensitively, keeping the first spelling. For example, "Libre, Espalda", "libre" and
    /// "-" give "Libre, Espalda", and no values at all give "-".
    /// </summary>
    private static string JoinPreviewValues(IEnumerable<string> values)
    {
        var distinct = values
            .Where(x => !string.IsNullOrWhiteSpace(x) && x != "-")
            .SelectMany(x => x.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return string.Join(", ", distinct.DefaultIfEmpty("-"));
    }

    private int PreviewTotalDistance => Preview.Sum(x => x.IsRest ? 0 : x.Cantidad * x.Distancia);

    /// <summary>
    /// The step is read as minutes times 100 plus seconds, with the sign ignored. For example, 130
    /// gives 1 minute, 60 + 30 = 90 seconds.
    /// </summary>
    private static double StepToSeconds(double paso)
    {
        var absolute = Math.Abs(paso);
        var minutes = (int)(absolute / 100.0);
        return minutes * 60 + absolute % 100.0;
    }

    /// <summary>
    /// A negative step is a time per repetition, while a positive one is a pace per 100 m. For 4 x
    /// 200 at 130 that is 4*200*90/100 = 720 s, and at -130 it is 4*90 = 360 s.
    /// </summary>
    private static double SeriesDurationSeconds(int quantity, int distance, double paso)
        => paso < 0
            ? quantity * StepToSeconds(paso)
            : quantity * distance * StepToSeconds(paso) / 100.0;

    private int GroupDistance(GroupSummary item)
        => item.Metros;

    private double GroupDuration(GroupSummary item)
        => item.Segundos;

    /// <summary>
    /// Rest rows add their RestSeconds, and every other row adds its computed series duration.
    /// </summary>
    private double PreviewTotalSeconds => Preview.Sum(x =>
        x.IsRest
            ? x.RestSeconds
            : SeriesDurationSeconds(x.Cantidad, x.Distancia, x.Paso));

    /// <summary>
    /// The row is the number of newlines before the caret, counted in the text with parenthetical
    /// comments removed, and that text is also the one searched for the row. The whole row list is
    /// rebuilt on each call.
    /// </summary>
    private void ObservarDatosEscritos(int caret)
    {
        var safeCaret = Math.Clamp(caret, 0, writtenText.Length);
        var noteFree = RemoveParentheticalCommentsPreservingLayout(writtenText);
        var row = noteFree[..Math.Min(safeCaret, noteFree.Length)]
            .Count(c => c == '\n');

        var activeText = EncontrarLosEscritosDeLaFila(noteFree, row);
        ActualizarSerieActiva(activeText);
        convertedSeries = ConvertirTextoAreaASeries();
    }

    /// <summary>
    /// Empty row text resets the panel to "-" values. Otherwise the panel shows the parse of the
    /// row joined with its ancestors, and rest rows get zero distance and their rest seconds as
    /// duration.
    /// </summary>
    private void ActualizarSerieActiva(string activeText)
    {
        if (string.IsNullOrWhiteSpace(activeText))
        {
            ResetActiveSeries();
            return;
        }

        var series = Parse(activeText);

        SerieDistancia = series.IsRest ? 0 : series.Cantidad * series.Distancia;
        duracionSerie = series.IsRest ? series.RestSeconds : SeriesDurationSeconds(series.Cantidad, series.Distancia, series.Paso);
        SerieEstilosUsados = string.IsNullOrWhiteSpace(series.Estilos) ? "-" : series.Estilos;
        SerieIntensidad = series.Intensidad;
        SerieEquipamientosUsados = string.IsNullOrWhiteSpace(series.Equipamiento) ? "-" : series.Equipamiento;
        SerieTipo = series.Tipo;
        SeriePaso = series.Paso == 0 ? "-" : FormatSeriesStep(series.Cantidad, series.Distancia, series.Paso);
        SerieGrupos = JoinPreviewValues(series.GrupoIds.Select(id => (groups.FirstOrDefault(x => x.Id == id)?.Nombre ?? "Todos") + (series.IsPechistas ? " - Pechistas" : string.Empty)));
        ListadoGrupos = SerieGrupos;
        SerieTrabajos = series.Trabajo;
        ListadoTrabajos = SerieTrabajos;
        SerieCantidadTrabajo = series.IsRest ? "Descanso" : $"{series.Cantidad} x {series.Distancia}";
        SerieTexto = activeText;
    }

    private void ResetActiveSeries()
    {
        SerieDistancia = 0;
        duracionSerie = 0;
        SerieEstilosUsados = SerieIntensidad = SerieEquipamientosUsados = SerieTipo = SeriePaso = SerieGrupos = "-";
        ListadoGrupos = ListadoTrabajos = SerieTrabajos = SerieCantidadTrabajo = "-";
        SerieTexto = string.Empty;
    }

    /// <summary>
    /// Leading tabs give a line's depth, and context holds the latest line at each depth. A line
    /// followed by a deeper non-blank line is only a header, while every other line emits one row
    /// made of its ancestors plus itself. For example, "A", "\tB", "\tC" yield "A B" and "A C".
    /// </summary>
    private List<PreviewRow> ConvertirTextoAreaASeries()
    {
        var areaLines = RemoveParentheticalCommentsPreservingLayout(writtenText)
            .Replace("\r", string.Empty)
            .Split('\n');
        var context = new string[64];
        var result = new List<PreviewRow>();

        for (var index = 0; index < areaLines.Length; index++)
        {
            var rawLine = areaLines[index];
            var raw = rawLine.TrimStart('\t');
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Depth is capped at 63 so it always indexes context.
            var depth = Math.Min(rawLine.TakeWhile(x => x == '\t').Count(), context.Length - 1);
            context[depth] = line;
            // Clearing deeper levels keeps a previous sibling's children from leaking into later
            // rows. Levels skipped by a jump in depth stay empty and are filtered out when the row
            // is joined.
            for (var i = depth + 1; i < context.Length; i++)
            {
                context[i] = string.Empty;
            }
            // At the last non-blank line FindNextDepth returns -1, so that line is always emitted.
            var nextDepth = FindNextDepth(areaLines, index + 1);
            if (depth < nextDepth)
            {
                continue;
            }
            var combined = string.Join(" ",
                context.Take(depth + 1).Where(x => !string.IsNullOrWhiteSpace(x)));
            result.Add(Parse(combined));
        }

        return result;
    }

    /// <summary>
    /// Walks upward and keeps each non-blank line that is shallower than the last one kept, which
    /// builds the ancestor chain. For example, "A", "\tB", "\t\tC" at row 2 gives "A B C". A row
    /// index outside the lines gives an empty string.
    /// </summary>
    private string EncontrarLosEscritosDeLaFila(string sourceText, int row)
    {
        var lines = sourceText.Replace("\r", string.Empty).Split('\n');
        if (row < 0 || row >= lines.Length)
        {
            return string.Empty;
        }
        var raw = lines[row];
        var depth = raw.TakeWhile(x => x == '\t').Count();
        var chain = new List<string> { raw.Trim() };

        for (var index = row - 1; index >= 0; index--)
        {
            var previous = lines[index];
            var previousDepth = previous.TakeWhile(x => x == '\t').Count();
            if (previousDepth >= depth || string.IsNullOrWhiteSpace(previous))
            {
                continue;
            }

            chain.Add(previous.Trim());
            depth = previousDepth;
        }

        chain.Reverse();
        return string.Join(" ", chain.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Returns the leading-tab count of the first non-blank line from start onward, or -1 when none
    /// remains.
    /// </summary>
    private static int FindNextDepth(string[] lines, int start)
    {
        for (var index = start; index < lines.Length; index++)
        {
            if (!string.IsNullOrWhiteSpace(lines[index].Trim('\t', ' ', '\r')))
            {
                return lines[index].TakeWhile(x => x == '\t').Count();
            }
        }

        return -1;
    }
    
    /// <summary>
    /// Rest lines are checked first and produce a "Descanso" row whose work id falls back to the
    /// active configuration, then the first work, then 0.
    /// </summary>
    private PreviewRow Parse(string line)
    {
        var raw = line.Trim().Replace("\t", " ");
        var normalized = RemoveParentheticalComments(raw);
        var normalizedParts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (TryParseRest(normalizedParts, out var rest))
        {
            var restFallbackWorkId = activeConfiguration?.TipoTrabajoId ?? works.FirstOrDefault()?.Id ?? 0;
            return new PreviewRow(0, 0, 0, raw, "-", "-", "-", "-", "Descanso", 0, 0, restFallbackWorkId,
                [], [], [], false, true, rest);
        }

        var (cantidad, distancia) = BuscarCantidad(normalizedParts);
        var step = BuscarPaso(normalizedParts);
        // Numeric tokens and a standalone "x" are removed before the name lookups, so quantities
        // can't match catalog names.
        var scanParts = normalizedParts.Where(x => !IsNumericPart(x) && !string.Equals(x, "x", StringComparison.OrdinalIgnoreCase)).ToArray();
        var estilos = BuscarEstilo(scanParts);
        var equipos = BuscarEquipamiento(normalized, scanParts);
        var intensidad = BuscarIntensidad(scanParts);
        var tipo = BuscarTipoSerie(scanParts);
        var trabajo = BuscarTrabajo(normalized);
        var hasPechistas = scanParts.Any(IsPechistasText);
        // Pechistas tokens only set the flag and never reach the group lookup.
        var groupNames = scanParts.Where(x => !IsPechistasText(x));
        var grupos = BuscarGrupos(groupNames);
        // Style, intensity, type, work and a zero step fall back to activeConfiguration only when
        // the line gave nothing for them. Equipment and groups have no fallback.
        var styleFallback = activeConfiguration != null && estilos.Count == 0
            ? styles.FirstOrDefault(x => x.Id == activeConfiguration.EstiloId)
            : null;
        var intensityFallback = intensidad == null && activeConfiguration != null
            ? intensities.FirstOrDefault(x => x.Id == activeConfiguration.IntensidadId)
            : intensidad;
        var typeFallback = tipo == null && activeConfiguration != null
            ? seriesTypes.FirstOrDefault(x => x.Id == activeConfiguration.TipoSerieId)
            : tipo;
        var workFallback = trabajo == null && activeConfiguration != null
            ? works.FirstOrDefault(x => x.Id == activeConfiguration.TipoTrabajoId)
            : trabajo;
        var finalStep = step == 0 && activeConfiguration != null
            ? activeConfiguration.Paso
            : step;

        // The stored text is the trimmed line with tabs turned into spaces, taken before comments
        // are removed.
        return new PreviewRow(cantidad, distancia, finalStep, raw,
            estilos.Count > 0
                ? string.Join(", ", estilos.Select(x => x.Nombre))
                : styleFallback?.Nombre ?? "-",
            string.Join(", ", equipos.Select(x => x.Nombre)),
            intensityFallback?.Nombre ?? "-",
            typeFallback?.Nombre ?? "-",
            workFallback?.Detalle ?? "-",
            intensityFallback?.Id ?? 0,
            typeFallback?.Id ?? 0,
            workFallback?.Id ?? 0,
            estilos.Count > 0 ? estilos.Select(x => x.Id).ToList() : styleFallback is null ? [] : [styleFallback.Id],
            equipos.Select(x => x.Id).ToList(),
            grupos.Select(x => x.Id).ToList(),
            hasPechistas,
            false,
            0);
    }

    /// <summary>
    /// Clears the list first, so a folder id of 0 or less leaves it empty. The selection and search
    /// are reset either way.
    /// </summary>
    private async Task LoadSavedWorks()
    {
        savedWorks.Clear();
        if (folderId > 0)
        {
            savedWorks.AddRange(await Api.GetSavedWorksAsync(folderId));
        }
        selectedSavedWorkId = 0;
        modelSeriesSearch = string.Empty;
    }

    /// <summary>
    /// Closing the menu also clears its search text.
    /// </summary>
    private void ToggleModelSeriesMenu()
    {
        showModelSeriesMenu = !showModelSeriesMenu;
        if (!showModelSeriesMenu)
        {
            modelSeriesSearch = string.Empty;
        }
    }

    private void CloseModelSeriesMenu()
    {
        showModelSeriesMenu = false;
        modelSeriesSearch = string.Empty;
    }

    private async Task InsertModelSeries(int id)
    {
        var saved = savedWorks.FirstOrDefault(x => x.Id == id);
        if (saved is null)
        {
            return;
        }

        // The end is clamped to be no smaller than start, so a reversed selection becomes an
        // insertion point.
        var selection = await JS.InvokeAsync<EditorSelection>("trainingEditor.getSelection", editor);
        var start = Math.Clamp(selection.Start, 0, writtenText.Length);
        var end = Math.Clamp(Math.Max(selection.End, start), start, writtenText.Length);
        // Newlines are added only where the text next to the range isn't already a line break.
        // This keeps the inserted series on lines of its own.
        var before = start > 0 && writtenText[start - 1] != '\n'
            ? "\n"
            : string.Empty;
        var after = end < writtenText.Length && writtenText[end] != '\n'
            ? "\n"
            : string.Empty;
        var replacement = before + saved.Texto.TrimEnd('\r') + after;
        writtenText = await JS.InvokeAsync<string>("trainingEditor.replaceRange", editor, start, end, replacement);
        // Passing the caret just after the inserted text makes the panel show the series' last
        // inserted line.
        ObservarDatosEscritos(start + replacement.Length);
        // Only the inserted copy has its trailing '\r' trimmed, while the untrimmed saved text
        // goes to copyText.
        await JS.InvokeVoidAsync("trainingEditor.copyText", saved.Texto);
        await InvokeAsync(StateHasChanged);
        CloseModelSeriesMenu();
    }

    /// <summary>
    /// Needs a folder, a name and a non-empty selection whose parenthetical comments pass
    /// validation. The selected text is stored as it stands, including its tabs.
    /// </summary>
    private async Task SaveSelectedAsModelSeries()
    {
        if (folderId == 0 || string.IsNullOrWhiteSpace(modelSeriesName))
        {
            return;
        }

        var selection = await JS.InvokeAsync<EditorSelection>("trainingEditor.getSelection", editor);
        if (selection.End <= selection.Start || string.IsNullOrWhiteSpace(selection.Text))
        {
            message = "Selecciona primero las líneas de la serie que quieres guardar.";
            return;
        }
        if (!TryValidateParentheticalComments(selection.Text, out var commentError))
        {
            error = commentError;
            return;
        }

        var saved = await Api.CreateSavedWorkAsync(modelSeriesName.Trim(), selection.Text, folderId);
        if (saved is not null)
        {
            // New model series go to the top of the list.
            savedWorks.Insert(0, saved);
            modelSeriesName = string.Empty;
            message = "Serie modelo guardada correctamente, conservando sus tabulaciones.";
        }
    }

    private async Task DeleteModelSeries(int id)
    {
        var saved = savedWorks.FirstOrDefault(x => x.Id == id);
        if (saved is null)
        {
            return;
        }

        // Asks through the browser's confirm dialog, and the local list changes only when the API
        // reports the deletion.
        var confirmed = await JS.InvokeAsync<bool>("confirm", $"¿Deseas eliminar la serie modelo '{saved.Nombre}'?");
        if (!confirmed)
        {
            return;
        }

        var deleted = await Api.DeleteSavedWorkAsync(id);
        if (deleted)
        {
            savedWorks.Remove(saved);
            message = "Serie modelo eliminada.";
        }
    }

    /// <summary>
    /// Lines are joined with " · " and cut to 96 characters plus "…". For example, a 100-character
    /// result keeps its first 96.
    /// </summary>
    private static string ModelSeriesPreview(string text)
    {
        var value = text.Replace("\r", string.Empty).Replace("\n", " · ").Trim();
        return value.Length <= 96 ? value : value[..96] + "…";
    }

    private async Task InsertSavedWork()
    {
        var saved = savedWorks.FirstOrDefault(x => x.Id == selectedSavedWorkId);
        if (saved is null)
        {
            return;
        }

        // The saved text is appended after trimming the editor's trailing whitespace, with a
        // single newline between them.
        writtenText = string.IsNullOrWhiteSpace(writtenText)
            ? saved.Texto
            : writtenText.TrimEnd() + "\n" + saved.Texto;
        convertedSeries = ConvertirTextoAreaASeries();
        // The caret at the end of the text makes the last line the active series.
        ObservarDatosEscritos(writtenText.Length);
        selectedSavedWorkId = 0;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The prompt's name is sent as typed, and the new entry goes to the end of the list.
    /// </summary>
    private async Task SaveCurrentAsWork()
    {
        if (folderId == 0 || string.IsNullOrWhiteSpace(writtenText))
        {
            return;
        }
        if (!TryValidateParentheticalComments(writtenText, out var commentError))
        {
            error = commentError;
            return;
        }

        var name = await JS.InvokeAsync<string?>("prompt", "Nombre del trabajo guardado:");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var saved = await Api.CreateSavedWorkAsync(name, writtenText, folderId);
        if (saved is not null)
        {
            savedWorks.Add(saved);
        }
    }
}
