/*
 * Drives the training-session side of the page: it loads a team's sessions, groups and pechistas,
 * opens a session into a browser text editor, edits its configuration, copies, redates, deletes
 * and saves sessions, and builds chart totals from the loaded detail. Mode flags (writingMode,
 * observingMode, viewOnly, editing), selectedDetail and the suggestion markers are shared state
 * that each entry and exit method resets together. The editor is reached through JS interop
 * functions under trainingEditor; edits made from code (tabs, Enter, chosen suggestions) go
 * through InsertEditorText, which lets the script replace a range and copies the returned text
 * into writtenText. Caret positions that come from the script are clamped with NormalizeCaret
 * before they index writtenText.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrorix.Services;

namespace Welrorix.Components.Pages;

public partial class Entrenamientos : IAsyncDisposable
{
    /// <summary>
    /// A teamId of 0 returns at once and leaves the current lists as they are. Otherwise every list
    /// and mode is cleared before the first await, so the previous team's data is not shown while
    /// loading. The three calls run one after another; if a later one throws, lists filled earlier
    /// stay filled (for example sessions loaded but groups empty) and only error is set.
    /// </summary>
    private async Task ChangeTrainingTeam()
    {
        if (teamId == 0)
        {
            return;
        }

        loadingSessions = true;
        selectedDetail = null;
        writingMode = false;
        observingMode = false;
        editing = false;
        sessionId = 0;
        sessions.Clear();
        groups.Clear();
        pechistas.Clear();
        showWorkSuggestions = showGroupSuggestions = false;
        showModelSeriesMenu = false;
        ResetActiveSeries();
        try
        {
            sessions.AddRange((await Api.GetSessionsAsync(teamId)).OrderBy(x => x.Fecha));
            groups.AddRange(await Api.GetGroupsAsync(teamId));
            pechistas.AddRange(await Api.GetPechistasAsync(teamId));
            error = null;
        }
        catch (Exception ex)
        {
            error = $"No se pudo cargar el equipo seleccionado. Detalle: {ex.Message}";
        }
        finally
        {
            loadingSessions = false;
        }
    }

    /// <summary>
    /// Switches to form editing for an existing session without fetching its detail. Fecha is split
    /// in two: a Fecha at 18:30 gives sessionDay at midnight and sessionTime 18:30, which
    /// SaveSession joins back together.
    /// </summary>
    private void EditSession(ApiSession s)
    {
        viewOnly = false;
        selectedDetail = null;
        writingMode = false;
        observingMode = false;
        sessionId = s.Id;
        editing = true;
        teamId = s.EquipoId;
        courseId = s.CursoId;
        sessionDay = s.Fecha.Date;
        sessionTime = TimeOnly.FromDateTime(s.Fecha);
        folderId = s.FolderId;
        writtenText = s.Escrito ?? string.Empty;
        showWorkSuggestions = showGroupSuggestions = false;
        showModelSeriesMenu = false;
    }

    /// <summary>
    /// Clicking the session that is already open closes it. Otherwise users who can manage the team
    /// open it for writing, and everyone else opens it read-only in observing mode.
    /// </summary>
    private async Task ToggleSession(ApiSession session)
    {
        if (selectedDetail?.Id == session.Id)
        {
            selectedDetail = null;
            return;
        }

        if (CanManageSelectedTeam)
        {
            await OpenSession(session);
        }
        else
        {
            await ObserveSession(session);
        }
    }

    /// <summary>
    /// Opening runs in two phases. It first builds a placeholder detail and editor state from the
    /// list row, then fetches the full detail and replaces them. A null detail leaves nothing
    /// selected and writing off. On an exception the placeholder stays on screen with the error
    /// set.
    /// </summary>
    private async Task OpenSession(ApiSession session, bool readOnly = false)
    {
        viewOnly = readOnly;
        showConfigurationEditor = false;
        showWorkSuggestions = showGroupSuggestions = false;
        loadingDetail = true;
        writingMode = true;
        observingMode = false;
        sessionId = session.Id;
        // Abrir debe ser visualmente inmediato: no se espera la API antes de
        // mostrar el panel del entrenamiento seleccionado.
        selectedDetail = new ApiSessionDetail(session.Id, session.Fecha, session.EquipoId, null, session.CursoId, null, session.FolderId, null, session.Escrito, session.UsuarioId, Array.Empty<ApiSeriesDetail>(), 0, 0, null);
        activeConfiguration = null;
        error = null;
        showModelSeriesMenu = false;
        modelSeriesName = string.Empty;
        writtenText = session.Escrito ?? string.Empty;
        teamId = session.EquipoId;
        courseId = session.CursoId;
        folderId = session.FolderId;
        // The saved works are awaited before the editor is first analysed, so suggestions for the
        // placeholder text can use them.
        await LoadSavedWorks();
        sessionDay = session.Fecha.Date;
        sessionTime = TimeOnly.FromDateTime(session.Fecha);
        convertedSeries = ConvertirTextoAreaASeries();
        // The caret is treated as being at the end of the text, because the editor has not
        // reported a position yet.
        ObservarDatosEscritos(writtenText.Length);

        try
        {
            var detail = await Api.GetSessionDetailAsync(session.Id);
            if (detail is null)
            {
                writingMode = false;
                selectedDetail = null;
                return;
            }

            selectedDetail = detail;
            activeConfiguration = detail.Configuracion;
            LoadConfigurationFields();
            // The text from the full detail replaces the list row's text, so the series are
            // converted and analysed again.
            writtenText = detail.Escrito ?? string.Empty;
            convertedSeries = ConvertirTextoAreaASeries();
            ObservarDatosEscritos(writtenText.Length);
            activeReportView = null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            loadingDetail = false;
            // The finally block requests a render through InvokeAsync, because the method can
            // resume after awaits that did not start from a UI event.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ObserveSession(ApiSession session)
    {
        await OpenSession(session, true);
        // The observing flags are set only after OpenSession has finished, so during the load the
        // page behaves as read-only writing; the extra render then shows the observing layout.
        observingMode = true;
        showConfigurationEditor = false;
        showModelSeriesMenu = false;
        await InvokeAsync(StateHasChanged);
    }

    private void CloseDetail() => BackToSessions();

    /// <summary>
    /// Leaves editing, sessionId and the form fields untouched; only the detail panel and its
    /// overlays are closed.
    /// </summary>
    private void BackToSessions()
    {
        viewOnly = false;
        writingMode = false;
        observingMode = false;
        selectedDetail = null;
        showWorkSuggestions = showGroupSuggestions = false;
        activeReportView = null;
        showConfigurationEditor = false;
    }

    /// <summary>
    /// Does nothing without a loaded configuration. Each time the editor opens, the fields are
    /// reloaded from activeConfiguration, so values that were changed but not saved are thrown
    /// away.
    /// </summary>
    private void ToggleConfigurationEditor()
    {
        if (activeConfiguration is null)
        {
            return;
        }

        if (!showConfigurationEditor)
        {
            LoadConfigurationFields();
        }

        showConfigurationEditor = !showConfigurationEditor;
    }

    private void ToggleTrainingFont() => useDefaultTrainingFont = !useDefaultTrainingFont;

    private void LoadConfigurationFields()
    {
        if (activeConfiguration is null)
        {
            return;
        }

        configurationIntensityId = activeConfiguration.IntensidadId;
        configurationTypeId = activeConfiguration.TipoSerieId;
        configurationStep = activeConfiguration.Paso;
        configurationStyleId = activeConfiguration.EstiloId;
        configurationWorkId = activeConfiguration.TipoTrabajoId;
    }

    /// <summary>
    /// The savingConfiguration flag blocks a second save while one is running. The record copy is
    /// made active only when the API reports success. A false result is turned into an exception,
    /// so both failure paths end in the same error handling.
    /// </summary>
    private async Task SaveConfiguration()
    {
        if (activeConfiguration is null || savingConfiguration)
        {
            return;
        }

        savingConfiguration = true;
        try
        {
            var updated = activeConfiguration with
            {
                IntensidadId = configurationIntensityId,
                TipoSerieId = configurationTypeId,
                Paso = configurationStep,
                EstiloId = configurationStyleId,
                TipoTrabajoId = configurationWorkId
            };
            if (!await Api.UpdateConfigurationAsync(updated))
            {
                throw new InvalidOperationException("No se pudo guardar la configuración.");
            }

            activeConfiguration = updated;
            showConfigurationEditor = false;
            // The analysis is run again with the caret at the end of the text, because the saved
            // configuration can change what the written data means.
            ObservarDatosEscritos(writtenText.Length);
            message = "Configuración guardada correctamente.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            savingConfiguration = false;
        }
    }

    private async Task AddTab()
    {
        if (!writingMode)
        {
            return;
        }
        // The caret comes from the script and is clamped before use, because writtenText may be
        // shorter than the editor content at that moment.
        var caret = NormalizeCaret(await JS.InvokeAsync<int>("trainingEditor.getCaretPosition", editor));
        await InsertEditorText(caret, caret, "\t");
    }

    /// <summary>
    /// Opening the "graficos" report always resets the chart to the intensity category.
    /// </summary>
    private void ShowReport(string report)
    {
        activeReportView = report;
        if (report == "graficos")
        {
            graphCategory = "intensidad";
        }
    }

    private void SelectGraphCategory(string category)
    {
        graphCategory = category;
    }

    /// <summary>
    /// Sums Cantidad per label for the current graphCategory; any unknown category falls back to
    /// intensity. Labels are grouped without regard to case, and each group takes the spelling of
    /// its first item. A series with several groups, styles or equipment counts its full Cantidad
    /// under each one. For example, 400 with groups A and B adds 400 to A and 400 to B, so the
    /// chart totals can be larger than the session total.
    /// </summary>
    private IReadOnlyList<GraphItem> GraphItems
    {
        get
        {
            if (selectedDetail is null)
            {
                return Array.Empty<GraphItem>();
            }

            IEnumerable<(string Name, int Cantidad)> items = graphCategory switch
            {
                "trabajo" => selectedDetail.Series.Select(x => (x.Trabajo ?? "Sin trabajo", x.Cantidad)),
                "grupo" => selectedDetail.Series.SelectMany(x => (x.Grupos.Count > 0 ? x.Grupos : new[] { "Todos" })
                    .Select(name =>
                    {
                        // Series whose written text counts as pechistas are charted under a
                        // separate "- Pechistas" label for each group.
                        var nombre = IsPechistasText(x.LoQueEscribio) ? $"{name ?? "Sin grupo"} - Pechistas" : name ?? "Sin grupo";
                        return (nombre, x.Cantidad);
                    })),
                "tipo" => selectedDetail.Series.Select(x => (x.Tipo ?? "Sin tipo", x.Cantidad)),
                "estilo" => selectedDetail.Series.SelectMany(x => (x.Estilos.Count > 0 ? x.Estilos : new[] { "Sin estilo" })
                    .Select(name => (name ?? "Sin estilo", x.Cantidad))),
                "equipamiento" => selectedDetail.Series.SelectMany(x => (x.Equipamientos.Count > 0 ? x.Equipamientos : new[] { "Sin equipamiento" })
                    .Select(name => (name ?? "Sin equipamiento", x.Cantidad))),
                _ => selectedDetail.Series.Select(x => (x.Intensidad ?? "Sin intensidad", x.Cantidad))
            };
            return items
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => new GraphItem(x.First().Name, x.Sum(v => v.Cantidad)))
                .OrderByDescending(x => x.Metros)
                .ToList();
        }
    }
    /// <summary>
    /// Leaves writingMode and selectedDetail as they are, so an open detail panel stays open.
    /// </summary>
    private void Cancel()
    {
        editing = false;
        observingMode = false;
        showWorkSuggestions = showGroupSuggestions = false;
    }

    private void ToggleSessionFilters() => showSessionFilters = !showSessionFilters;

    private void ClearSessionFilters()
    {
        sessionFilterFrom = null;
        sessionFilterTo = null;
    }

    private void CloseSaveSuccessPopup() => showSaveSuccessPopup = false;

    private void AskDeleteSession(ApiSession session) => sessionPendingDeletion = session;

    private void AskChangeDate(ApiSession session)
    {
        sessionActionTarget = session;
        sessionActionMode = "date";
        sessionActionDateTime = session.Fecha;
    }

    /// <summary>
    /// A copy is proposed for the same time on the next day; ConfirmSessionAction reads
    /// sessionActionMode to tell a copy from a date change.
    /// </summary>
    private void AskCopySession(ApiSession session)
    {
        sessionActionTarget = session;
        sessionActionMode = "copy";
        sessionActionDateTime = session.Fecha.AddDays(1);
    }

    private void CancelSessionAction() => sessionActionTarget = null;

    /// <summary>
    /// The target is cleared before any await, so the dialog closes even when the API call fails. A
    /// null result from either API call is turned into an exception and shown as the error.
    /// </summary>
    private async Task ConfirmSessionAction()
    {
        var source = sessionActionTarget;
        sessionActionTarget = null;
        if (source is null)
        {
            return;
        }

        saving = true;
        try
        {
            if (sessionActionMode == "copy")
            {
                var copy = await Api.CopySessionAsync(source.Id, sessionActionDateTime) ?? throw new InvalidOperationException("No se pudo crear la copia.");
                sessions.Add(copy);
                // The list is sorted again so the copy appears in date order.
                sessions.Sort((left, right) => left.Fecha.CompareTo(right.Fecha));
                message = "Copia creada correctamente.";
                return;
            }

            var updated = await Api.SaveSessionAsync(source with { Fecha = sessionActionDateTime }) ?? throw new InvalidOperationException("No se pudo modificar la fecha.");
            // After a date change the entry is replaced in place and the list is not sorted again.
            // If the session is not in the list, only the server copy changes.
            var index = sessions.FindIndex(x => x.Id == source.Id);
            if (index >= 0)
            {
                sessions[index] = updated;
            }
            message = "Fecha modificada correctamente.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    private void CancelDeleteSession() => sessionPendingDeletion = null;

    /// <summary>
    /// The session is removed locally only when the API returns true. A false result closes the
    /// prompt without any error message, and exceptions are not caught here.
    /// </summary>
    private async Task ConfirmDeleteSession()
    {
        var session = sessionPendingDeletion;
        sessionPendingDeletion = null;
        if (session is null)
        {
            return;
        }
        if (await Api.DeleteSessionAsync(session.Id))
        {
            sessions.Remove(session);
            message = "Entrenamiento eliminado correctamente.";
        }
    }

    /// <summary>
    /// Checks run in this order: read-only mode, a save already running or no team or folder (these
    /// return silently), then the parenthesis check and the course check (these set error). The
    /// session is saved first and its returned Id is used to replace its series. If replacing the
    /// series fails, the session itself stays saved and only the error is shown.
    /// </summary>
    private async Task SaveSession()
    {
        if (viewOnly)
        {
            return;
        }
        if (saving || teamId == 0 || folderId == 0)
        {
            return;
        }

        if (!TryValidateParentheticalComments(writtenText, out var parenthesesError))
        {
            error = parenthesesError;
            return;
        }

        // The course must appear in the loaded courses list, not just be nonzero.
        if (courseId == 0 || !courses.Any(x => x.Id == courseId))
        {
            error = "Seleccione un tipo de piscina válido antes de guardar la sesión.";
            return;
        }

        saving = true;
        try
        {
            var fecha = sessionDay.Date.Add(sessionTime.ToTimeSpan());
            var session = await Api.SaveSessionAsync(new ApiSession(sessionId, fecha, teamId, courseId, folderId, writtenText,userId)) ?? throw new InvalidOperationException("No se pudo guardar la sesión.");
            // Each preview line becomes a new series with Id 0, and its metres are Cantidad times
            // Distancia: 4 x 100 gives 400.
            var series = Preview.Select(x => new ApiSeries(0, x.Cantidad * x.Distancia, x.IntensidadId, x.TipoSerieId, x.Paso, session.Id,x.Text, x.TrabajoId, x.RestSeconds, x.EstiloIds, x.EquipamientoIds, x.GrupoIds));
            await Api.ReplaceSeriesAsync(session.Id, series);
            // La vista de sesiones debe mostrar exactamente el estado devuelto por
            // la API tras guardar; no se mantienen datos locales anteriores.
            sessions.Clear();
            sessions.AddRange((await Api.GetSessionsAsync(teamId)).OrderBy(x => x.Fecha));
            editing = false;
            showWorkSuggestions = showGroupSuggestions = false;
            showSaveSuccessPopup = true;
            // Runs after the popup flag is set and before message and error are cleared, so the
            // success popup is the only feedback left.
            BackToSessions();
            activeConfiguration = null;
            message = error = null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// The text comes from the change event and the caret from the script afterwards. Suggestions
    /// and the line analysis both use that caret. Failures are shown through ShowEditorError
    /// instead of being thrown to the renderer.
    /// </summary>
    private async Task OnEditorInput(ChangeEventArgs args)
    {
        if (viewOnly)
        {
            return;
        }
        try
        {
            writtenText = args.Value?.ToString() ?? string.Empty;
            var caret = await JS.InvokeAsync<int>("trainingEditor.getCaretPosition", editor);
            UpdateWorkSuggestions(caret);
            ObservarDatosEscritos(caret);
        }
        catch (Exception ex)
        {
            ShowEditorError(ex, "al procesar el texto escrito");
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OnEditorClick(MouseEventArgs args)
    {
        try
        {
            // In observing mode the caret is taken from the vertical click position and then set
            // back into the editor, so the editor and the analysed line match.
            var caret = observingMode
                ? await JS.InvokeAsync<int>("trainingEditor.getCaretPositionFromY", editor, args.ClientY)
                : await JS.InvokeAsync<int>("trainingEditor.getCaretPosition", editor);
            if (observingMode)
            {
                await JS.InvokeVoidAsync("trainingEditor.setCaretPosition", editor, caret);
            }
            UpdateWorkSuggestions(caret);
            ObservarDatosEscritos(caret);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            ShowEditorError(ex, "al seleccionar una línea");
            await InvokeAsync(StateHasChanged);
        }
    }
    private void OnEditorKeyDown(KeyboardEventArgs args) { }

    private async Task OnEditorKeyUp(KeyboardEventArgs args)
    {
        try
        {
            var caret = await JS.InvokeAsync<int>("trainingEditor.getCaretPosition", editor);
            UpdateWorkSuggestions(caret);
            ObservarDatosEscritos(caret);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            ShowEditorError(ex, "al actualizar la línea activa");
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Shows the innermost exception's message and type name to the user and writes the full
    /// exception to standard error.
    /// </summary>
    private void ShowEditorError(Exception exception, string operation)
    {
        var root = exception.GetBaseException();
        error = $"No se pudo {operation}. Detalle: {root.Message} ({root.GetType().Name}).";
        Console.Error.WriteLine($"Entrenamientos: error {operation}: {exception}");
    }

    /// <summary>
    /// Called from the script when Enter is pressed. The new line keeps the current line's leading
    /// tabs, and adds one more when the text before the caret ends in "x". For example, "\t4x" with
    /// the caret at the end inserts a newline and two tabs.
    /// </summary>
    [JSInvokable]
    public async Task HandleEditorEnter(int caret)
    {
        if (viewOnly)
        {
            return;
        }
        caret = NormalizeCaret(caret);
        // The search starts at caret - 1, so a newline sitting exactly at the caret (the end of
        // the current line) is not taken as this line's start. The +1 turns "not found" (-1) into
        // 0.
        var lineStart = writtenText.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        var current = writtenText[lineStart..Math.Min(caret, writtenText.Length)];
        var indent = current.TakeWhile(x => x == '\t').Count();
        var currentTrimmed = current.TrimEnd();
        var completeSeries = currentTrimmed.EndsWith("x", StringComparison.OrdinalIgnoreCase);
        showWorkSuggestions = showGroupSuggestions = false;
        await InsertEditorText(caret, caret, "\n" + new string('\t', indent + (completeSeries ? 1 : 0)));
    }

    [JSInvokable]
    public async Task HandleEditorTab(int caret, bool shift)
    {
        if (viewOnly)
        {
            return;
        }
        caret = NormalizeCaret(caret);
        if (shift)
        {
            var lineStart = writtenText.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
            // Checking caret > lineStart also keeps writtenText[lineStart] in range, because the
            // caret is at most the text length.
            if (caret > lineStart && writtenText[lineStart] == '\t')
            {
                await InsertEditorText(lineStart, lineStart + 1, string.Empty);
            }
        }
        else
        {
            await InsertEditorText(caret, caret, "\t");
        }
    }

    [JSInvokable]
    public Task CloseEditorSuggestions()
    {
        showWorkSuggestions = showGroupSuggestions = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Replaces the typed text from suggestionStart up to the caret with the work's Detalle. It
    /// then starts a new line one tab deeper than the work's line: at one tab of indent, the next
    /// line gets two. The end is clamped so that at least one character after the start is
    /// replaced. Both markers go back to -1, which marks that no suggestion is active.
    /// </summary>
    private async Task SelectWork(ApiWorkItem work)
    {
        if (suggestionStart < 0)
        {
            return;
        }
        var lineStart = writtenText.LastIndexOf('\n', Math.Max(0, suggestionStart - 1)) + 1;
        var indent = writtenText[lineStart..suggestionStart].TakeWhile(x => x == '\t').Count();
        var end = Math.Clamp(suggestionCaret, suggestionStart + 1, writtenText.Length);
        await InsertEditorText(suggestionStart, end, work.Detalle + "\n" + new string('\t', indent + 1));
        showWorkSuggestions = false;
        suggestionStart = suggestionCaret = -1;
    }

    /// <summary>
    /// Works like SelectWork, but starts at groupSuggestionStart and adds " - Pechistas" to the
    /// group name when the suggestion is of that kind. suggestionCaret is shared with the work
    /// suggestions and is reset here too.
    /// </summary>
    private async Task SelectGroup(GroupSuggestion suggestion)
    {
        if (groupSuggestionStart < 0)
        {
            return;
        }
        var lineStart = writtenText.LastIndexOf('\n', Math.Max(0, groupSuggestionStart - 1)) + 1;
        var indent = writtenText[lineStart..groupSuggestionStart].TakeWhile(x => x == '\t').Count();
        var end = Math.Clamp(suggestionCaret, groupSuggestionStart + 1, writtenText.Length);
        var replacement = suggestion.IsPechistas
            ? $"{suggestion.Group.Nombre} - Pechistas\n{new string('\t', indent + 1)}"
            : $"{suggestion.Group.Nombre}\n{new string('\t', indent + 1)}";
        await InsertEditorText(groupSuggestionStart, end, replacement);
        showGroupSuggestions = false;
        groupSuggestionStart = suggestionCaret = -1;
    }

    /// <summary>
    /// The start is clamped to the text, and the end to the range from start to the text length.
    /// The script does the replacement and returns the full text, which becomes writtenText. The
    /// analysis then uses the position just after the inserted text: inserting "\t" at 5 analyses
    /// at 6.
    /// </summary>
    private async Task InsertEditorText(int start, int end, string replacement)
    {
        start = NormalizeCaret(start);
        end = Math.Clamp(end, start, writtenText.Length);
        writtenText = await JS.InvokeAsync<string>("trainingEditor.replaceRange", editor, start, end, replacement);
        ObservarDatosEscritos(start + replacement.Length);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clamps a position into 0 to writtenText.Length: -3 becomes 0, and 50 on a 40-character text
    /// becomes 40.
    /// </summary>
    private int NormalizeCaret(int caret) => Math.Clamp(caret, 0, writtenText.Length);
}
