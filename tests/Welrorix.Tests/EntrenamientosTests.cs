/*
 * Simulates the browser editor script for bUnit tests of the Entrenamientos page, then checks the
 * session list, editor, saving, configuration, model series, graphs and attendance.
 * TrainingPageTest keeps Text, Caret and Selection as the textarea state and answers the
 * trainingEditor calls from them. Every edit must therefore go through Type, CaretAt or the
 * replaceRange answer to stay in step with the page. A test seeds data through the API, calls
 * RenderPage, opens a row with Open, which copies the textarea value into Text, and then sends
 * keys through Key to the component instance that the page passed to trainingEditor.attach.
 */
using System.Globalization;
using System.Reflection;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrorix.Components.Pages;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>Responde una llamada de JS con un valor calculado en el momento (issue 7).</summary>
internal sealed class JsAnswer<T>(string identifier, Func<JSRuntimeInvocation, object?> answer)
    : JSRuntimeInvocationHandlerBase<T>(invocation => invocation.Identifier == identifier, false)
{
    /// <summary>
    /// Computes the value from the invocation when the call arrives, so answers read the current
    /// Text and Caret instead of a preset result. The base call still runs and its task is dropped.
    /// The cast requires answer to return a value of type T.
    /// </summary>
    protected override Task<T> HandleAsync(JSRuntimeInvocation invocation)
    {
        _ = base.HandleAsync(invocation);
        return Task.FromResult((T)answer(invocation)!);
    }
}

/// <summary>
/// Página de entrenamientos con el textarea del editor simulado: el texto, el cursor y la selección
/// viven aquí y responden a trainingEditor.* como lo haría el script del navegador.
/// </summary>
public abstract class TrainingPageTest : AppTestContext
{
    /// <summary>
    /// Mirror of the textarea content. The page reads caret and selection offsets against it, so
    /// the helpers below must keep it equal to what the page holds.
    /// </summary>
    protected string Text = string.Empty;
    protected int Caret;
    /// <summary>
    /// Start and end offsets into Text. getSelection slices Text with them, so both must lie within
    /// Text and Start must not exceed End.
    /// </summary>
    protected (int Start, int End) Selection;
    protected string Coach = string.Empty;
    protected ApiTeam Team = null!;
    protected ApiGroup Fondistas = null!;
    protected ApiSession Session = null!;
    protected IRenderedComponent<Entrenamientos> Page = null!;

    /// <summary>
    /// Registers answers for the editor calls the page makes. Each handler reads the fields at call
    /// time, not at registration.
    /// </summary>
    protected TrainingPageTest()
    {
        Answer<int>("trainingEditor.getCaretPosition", _ => Caret);
        // Argument 1 is a pixel Y, read as 20 pixels per row. For example, ClientY 25 gives row 1,
        // which starts at offset 8 in "200 lib\n...".
        Answer<int>("trainingEditor.getCaretPositionFromY", call => LineStart((int)(double)call.Arguments[1]! / 20));
        Answer<string>("trainingEditor.replaceRange", call =>
        {
            // Arguments 1 to 3 are start, end and the new text. The range is replaced in Text, the
            // caret moves to the end of the inserted text, and the whole new text is returned.
            var (start, end, text) = ((int)call.Arguments[1]!, (int)call.Arguments[2]!, (string)call.Arguments[3]!);
            Text = Text[..start] + text + Text[end..];
            Caret = start + text.Length;
            return Text;
        });
        // EditorSelection es un record privado de la página: su respuesta se registra por reflexión.
        var selection = typeof(Entrenamientos).GetNestedType("EditorSelection", BindingFlags.NonPublic)!;
        // The record is built with start, end and the selected slice of Text. The handler type and
        // AddInvocationHandler are closed over that record type at run time because it cannot be
        // named in code.
        var handler = Activator.CreateInstance(typeof(JsAnswer<>).MakeGenericType(selection), "trainingEditor.getSelection",
            (Func<JSRuntimeInvocation, object?>)(_ => Activator.CreateInstance(selection, Selection.Start, Selection.End, Text[Selection.Start..Selection.End])));
        typeof(BunitJSInterop).GetMethod(nameof(BunitJSInterop.AddInvocationHandler))!.MakeGenericMethod(selection).Invoke(JSInterop, [handler]);
    }

    protected void Answer<T>(string identifier, Func<JSRuntimeInvocation, object?> answer) =>
        JSInterop.AddInvocationHandler(new JsAnswer<T>(identifier, answer));

    /// <summary>
    /// Offset of the first character of the given row. Each earlier row adds its length plus one
    /// for its "\n", so row 0 gives 0.
    /// </summary>
    protected int LineStart(int line) => Text.Split('\n').Take(line).Sum(x => x.Length + 1);

    /// <summary>Entrenador con su equipo (grupo Fondistas con Pechistas, una nadadora) y una sesión.</summary>
    protected async Task SeedAsync(string text = "4x100 p140 lib pal")
    {
        // Tests read Coach, Team, Fondistas and Session after seeding. The session uses the first
        // course and the first folder the API returns for the coach.
        Coach = await SignInAsync("coach");
        Team = (await Api.SaveTeamAsync(new ApiTeam(0, "Delfines", Coach, true)))!;
        Fondistas = (await Api.SaveGroupAsync(new ApiGroup(0, "Fondistas", Team.Id, true, false)))!;
        await Api.CreatePechistaAsync(Fondistas.Id);
        var ana = await Api.SaveAthleteAsync(new ApiAthlete(0, 0, Team.Id, true, "Ana", "Ríos", null, new DateOnly(2010, 1, 1), "111", "F"));
        await Api.SaveAthleteGroupAsync(ana!.Id, Fondistas.Id);
        Session = (await Api.SaveSessionAsync(new ApiSession(0, new DateTime(2026, 3, 2, 7, 0, 0), Team.Id,
            (await Api.GetCoursesAsync(Coach))[0].Id, (await Api.GetFoldersAsync(Coach))[0].Id, text, Coach)))!;
    }

    /// <summary>Muestra la página y espera a que termine de cargar los catálogos (el último es el de trabajos).</summary>
    protected void RenderPage()
    {
        Page = Render<Entrenamientos>();
        // works is private, so it is read by reflection. The wait ends once it holds at least one
        // item.
        var works = typeof(Entrenamientos).GetField("works", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Page.WaitForAssertion(() => Assert.NotEmpty((IEnumerable<ApiWorkItem>)works.GetValue(Page.Instance)!));
    }

    /// <summary>Elige una acción del menú "Quiero" de la fila.</summary>
    protected async Task RowAction(string action, int row = 0)
    {
        // Rows appear only after the sessions load, so this waits for at least row + 1 rows before
        // pressing.
        Page.WaitForAssertion(() => Assert.True(Page.FindAll("tr.session-row").Count > row));
        await Press(Button(Page.FindAll("tr.session-row")[row], action));
    }

    protected async Task Open(string action = "Abrir")
    {
        await RowAction(action);
        Page.WaitForElement("textarea.training-textarea");
        Page.WaitForAssertion(() => Assert.Empty(Page.FindAll(".session-report-loading")));
        // Text is refreshed from the textarea so that later typing and caret offsets match the
        // loaded session. A missing value counts as empty.
        Text = Page.Find("textarea.training-textarea").GetAttribute("value") ?? string.Empty;
    }

    /// <summary>
    /// Matches on trimmed text or on aria-label. First throws when no button matches.
    /// </summary>
    protected static IElement Button(IElement scope, string text) =>
        scope.QuerySelectorAll("button").First(x => x.TextContent.Trim() == text || x.GetAttribute("aria-label") == text);

    protected static Task Set(IElement element, object value) => element.ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>
    /// ClientY lets a click land on a row through the getCaretPositionFromY answer.
    /// </summary>
    protected static Task Press(IElement element, double clientY = 0) => element.ClickAsync(new MouseEventArgs { ClientY = clientY });

    protected Task Click(string text) => Press(Page.FindAll("button").First(x => x.TextContent.Trim() == text || x.GetAttribute("aria-label") == text));

    protected Task Type(string text)
    {
        // Inserts at Caret in the mirror, moves the caret past the insertion, and sends the whole
        // new text as the input event, as a browser textarea would.
        Text = Text[..Caret] + text + Text[Caret..];
        Caret += text.Length;
        return Page.Find("textarea.training-textarea").InputAsync(new ChangeEventArgs { Value = Text });
    }

    protected Task CaretAt(int position)
    {
        // The keyup makes the page call getCaretPosition, which returns the caret set here.
        Caret = position;
        return Page.Find("textarea.training-textarea").KeyUpAsync(new KeyboardEventArgs { Key = "ArrowRight" });
    }

    /// <summary>Llama al componente como lo hace el script al pulsar una tecla del editor.</summary>
    protected Task Key(Func<Entrenamientos, Task> key)
    {
        // Uses the last reference passed to trainingEditor.attach, so the editor must already be
        // open. The call runs on the renderer's dispatcher through Page.InvokeAsync.
        var editor = (DotNetObjectReference<Entrenamientos>)JSInterop.Invocations["trainingEditor.attach"].Last().Arguments[1]!;
        return Page.InvokeAsync(() => key(editor.Value));
    }

    /// <summary>
    /// Panel cells joined with " | ", the format the assertions compare against.
    /// </summary>
    protected string PanelRow => string.Join(" | ", Page.FindAll(".training-report-metrics strong").Select(x => x.TextContent.Trim()));

    protected string Summary => string.Join(" | ", Page.FindAll(".session-group-summary strong").Select(x => x.TextContent.Trim()));

    protected IEnumerable<string> Graph => Page.FindAll(".earning-reports-column").Select(x => x.QuerySelector("strong")!.TextContent + " " + x.QuerySelector("small")!.TextContent);

    protected async Task Save()
    {
        // Waiting for the popup ensures the stored detail is read only after saving has finished.
        await Click("Grabar");
        Page.WaitForElement(".training-save-success-popup");
    }
}

public class EntrenamientosTests : TrainingPageTest
{
    /// <summary>
    /// Only the first team's sessions are listed, oldest first. A from-date filter narrows the list
    /// to one, clearing the filters restores both, and picking the other team shows only its
    /// session.
    /// </summary>
    [Fact]
    public async Task The_first_team_lists_its_sessions_by_date_and_the_date_filters_narrow_them()
    {
        await SeedAsync();
        await Api.SaveSessionAsync(Session with { Id = 0, Fecha = new DateTime(2026, 3, 1, 18, 0, 0), Escrito = "200 lib" });
        var other = await Api.SaveTeamAsync(new ApiTeam(0, "Tiburones", Coach, true));
        await Api.SaveSessionAsync(Session with { Id = 0, EquipoId = other!.Id, Fecha = new DateTime(2026, 5, 1), Escrito = "8x50 esp" });
        RenderPage();

        Assert.Equal(Team.Id.ToString(), Page.Find(".training-team-picker select").GetAttribute("value"));
        Page.WaitForAssertion(() => Assert.Equal(["01/03/2026 18:00", "02/03/2026 07:00"], Page.FindAll("tr.session-row td:first-child").Select(x => x.TextContent)));
        await Click("Filtros");
        await Set(Page.FindAll(".session-list-filters input")[0], "2026-03-02");
        Assert.Equal(["4x100 p140 lib pal"], Page.FindAll("tr.session-row td:nth-child(2)").Select(x => x.TextContent));
        await Click("Limpiar filtros");
        Assert.Equal(2, Page.FindAll("tr.session-row").Count);

        await Set(Page.Find(".training-team-picker select"), other.Id.ToString());
        Page.WaitForAssertion(() => Assert.Equal(["8x50 esp"], Page.FindAll("tr.session-row td:nth-child(2)").Select(x => x.TextContent)));
    }

    [Fact]
    public async Task A_new_session_needs_a_valid_course_and_is_stored_with_its_folder_date_and_time_and_no_series_clearing_the_error()
    {
        await SeedAsync();
        RenderPage();
        await Open();
        await Click("Cerrar");
        await Click("+ Nueva sesión");
        var form = Page.FindAll(".training-editor select");
        // The fourth select is the course. Value "0" is not a valid course, so creating must be
        // refused with a message.
        form[3].ChangeAsync("0");
        await Click("Crear sesión");
        Page.WaitForAssertion(() => Assert.Contains("Seleccione un tipo de piscina válido", Page.Find(".alert-danger").TextContent));

        var courses = await Api.GetCoursesAsync(Coach);
        await Set(Page.FindAll(".training-editor select")[3], courses[1].Id.ToString());
        await Set(Page.Find(".training-editor input[type=date]"), "2026-04-01");
        await Set(Page.Find(".training-editor input[type=time]"), "18:15:00");
        await Click("Crear sesión");
        Page.WaitForElement(".training-save-success-popup");

        // The new session takes the chosen course, date and time plus the seeded session's folder.
        // It stores no series, and the earlier error is gone.
        var created = (await Api.GetSessionsAsync(Team.Id)).Single(x => x.Id != Session.Id);
        Assert.Equal((new DateTime(2026, 4, 1, 18, 15, 0), courses[1].Id, Session.FolderId), (created.Fecha, created.CursoId, created.FolderId));
        Assert.Empty((await Api.GetSessionDetailAsync(created.Id))!.Series);
        Page.WaitForAssertion(() => Assert.Equal(2, Page.FindAll("tr.session-row").Count));
        Assert.Empty(Page.FindAll(".alert-danger"));
    }

    [Fact]
    public async Task The_written_row_shows_in_the_panel_and_Grabar_stores_the_same_metres_and_time()
    {
        await SeedAsync(string.Empty);
        RenderPage();
        await Open();
        // Two rows: 4x100 at 1:40 per 100, then a 30 s rest. Caret 5 lies in the first row, so the
        // panel shows 400 m and 6:40 for it. A row with no group counts for every group, as the
        // summary shows.
        await Type("4x100 p140 lib pal\nd30");
        await CaretAt(5);

        Assert.Equal("Calentamiento | Todos | Regenerativo | Continua | 400 m | Libre | Paletas | 1:40 | 6:40", PanelRow);
        Assert.Equal("Fondistas | 400 m | 6:40 | Fondistas - Pechistas | 400 m | 6:40 | Todos | 400 m | 6:40", Summary);
        await Save();

        var detail = (await Api.GetSessionDetailAsync(Session.Id))!;
        Assert.Equal("4x100 p140 lib pal\nd30", detail.Escrito);
        // 400 s of swimming plus the 30 s rest gives 430. "pal" is stored as the Paletas
        // equipment.
        Assert.Equal((400, 430.0), (detail.DistanciaTotal, detail.TiempoTotalSegundos));
        Assert.Equal(["Paletas"], detail.Series[0].Equipamientos);
    }

    [Fact]
    public async Task Ver_is_read_only_and_a_staff_member_observes_the_row_under_the_pointer()
    {
        await SeedAsync("200 lib\n4x100 p140 esp");
        RenderPage();
        await Open("Ver");
        // Ver opens read-only: there is no Grabar button, and Enter makes no replaceRange call.
        Assert.True(Page.Find("textarea").HasAttribute("readonly"));
        Assert.Empty(Page.FindAll("button[aria-label=Grabar]"));
        await Key(page => page.HandleEditorEnter(0));
        JSInterop.VerifyNotInvoke("trainingEditor.replaceRange");

        // The coach's membership is activated before inviting. The invited staff member accepts
        // and is offered only Observar.
        Store.ActivateMembershipForTests(Coach);
        await Api.InviteStaffAsync(Team.Id, "bea@example.com");
        await SignInAsync("bea");
        await Api.AcceptStaffInvitationAsync((await Api.GetReceivedStaffInvitationsAsync())[0].Id);
        RenderPage();
        Assert.Equal(["Observar"], Page.FindAll("tr.session-row .athlete-actions-menu-panel button").Select(x => x.TextContent));
        await Open("Observar");
        Assert.Contains("Solo lectura", Page.Find(".training-readonly-badge").TextContent);
        Assert.True(Page.Find("textarea").HasAttribute("readonly"));

        // ClientY 25 maps to row 1, which starts at offset 8. The page sets the caret there, and
        // the panel shows the Espalda row.
        await Press(Page.Find("textarea"), 25);
        Assert.StartsWith("Calentamiento | Todos | Regenerativo | Continua | 400 m | Espalda", PanelRow);
        Assert.Equal(8, JSInterop.VerifyInvoke("trainingEditor.setCaretPosition").Arguments[1]);
    }

    [Fact]
    public async Task Changing_the_date_copying_and_deleting_each_confirm_in_a_dialog_and_update_the_list()
    {
        await SeedAsync();
        // A series is stored first so the copy carries the distance as well as the text.
        await Api.ReplaceSeriesAsync(Session.Id, [new ApiSeries(0, 400, 0, 0, 140, Session.Id, "4x100 4x100 p140 lib pal", 0)]);
        RenderPage();
        await RowAction("Modificar fecha");
        await Set(Page.Find(".adminator-dialog input"), "2026-03-09T08:30:00");
        await Click("Confirmar");
        Page.WaitForAssertion(() => Assert.Equal("09/03/2026 08:30", Page.Find("tr.session-row td").TextContent));

        // The copy is placed one day after the original. The delete dialog names the original's
        // date, and the remaining copy keeps the text and the 400 m.
        await RowAction("Hacer una copia");
        await Click("Confirmar");
        Page.WaitForAssertion(() => Assert.Equal(["09/03/2026 08:30", "10/03/2026 08:30"], Page.FindAll("tr.session-row td:first-child").Select(x => x.TextContent)));

        await RowAction("Borrar");
        Assert.Contains("09/03/2026 08:30", Page.Find(".adminator-dialog").TextContent);
        await Click("Borrar entrenamiento");
        Page.WaitForAssertion(() => Assert.Equal(["10/03/2026 08:30"], Page.FindAll("tr.session-row td:first-child").Select(x => x.TextContent)));
        var left = Assert.Single(await Api.GetSessionsAsync(Team.Id));
        Assert.Equal("4x100 p140 lib pal", left.Escrito);
        Assert.Equal(400, (await Api.GetSessionDetailAsync(left.Id))!.DistanciaTotal);
    }

    [Fact]
    public async Task The_configuration_gives_its_intensity_pace_and_style_to_rows_without_their_own()
    {
        // Row "200" has no intensity, pace or style of its own, so it takes Umbral, Espalda and
        // 130, read as 1:30 per 100: 200 m in 3:00. The second row keeps its own Velocidad, Libre
        // and 1:40.
        await SeedAsync("200\n4x100 p140 vel lib");
        RenderPage();
        await Open();
        await Click("Configuración");
        var intensities = await Api.GetIntensitiesAsync(Coach);
        var styles = await Api.GetStylesAsync(Coach);
        Assert.Equal(intensities[0].Id.ToString(), Page.Find(".session-configuration-editor select").GetAttribute("value"));
        await Set(Page.FindAll(".session-configuration-editor select")[0], intensities.Single(x => x.Nombre == "Umbral").Id.ToString());
        await Set(Page.FindAll(".session-configuration-editor select")[2], styles.Single(x => x.Nombre == "Espalda").Id.ToString());
        await Set(Page.Find(".session-configuration-editor input"), "130");
        await Click("Guardar configuración");
        Page.WaitForAssertion(() => Assert.Empty(Page.FindAll(".session-configuration-editor")));

        // Caret 1 falls in row "200". Caret 6 falls in the second row, which starts at offset 4.
        await CaretAt(1);
        Assert.Equal("Calentamiento | Todos | Umbral | Continua | 200 m | Espalda | - | 1:30 | 3:00", PanelRow);
        await CaretAt(6);
        Assert.Equal("Calentamiento | Todos | Velocidad | Continua | 400 m | Libre | - | 1:40 | 6:40", PanelRow);
        await Save();
        var detail = (await Api.GetSessionDetailAsync(Session.Id))!;
        Assert.Equal(["Umbral", "Velocidad"], detail.Series.Select(x => x.Intensidad));
        Assert.Equal(130, detail.Configuracion.Paso);
    }

    [Fact]
    public async Task Model_series_are_saved_from_the_selection_inserted_at_the_caret_and_deleted_after_confirm()
    {
        await SeedAsync("2x\n\t4x100 lib\n200 esp");
        RenderPage();
        await Open();
        await Click("Series modelo");
        // Offsets 0 to 13 cover "2x\n\t4x100 lib": 2 + 1 + 1 + 9 characters.
        Selection = (0, 13);
        Page.Find(".model-series-save input").Input("Bloque");
        await Click("Guardar selección");
        Page.WaitForAssertion(() => Assert.Contains("Serie modelo guardada", Page.Find(".alert-success").TextContent));
        Assert.Equal("2x\n\t4x100 lib", Assert.Single(await Api.GetSavedWorksAsync(Session.FolderId)).Texto);

        // An empty selection at the end inserts the model series on a new row after "200 esp". The
        // text is also copied through trainingEditor.copyText.
        Selection = (Text.Length, Text.Length);
        await Press(Page.Find(".model-series-insert"));
        Assert.Equal("2x\n\t4x100 lib\n200 esp\n2x\n\t4x100 lib", Text);
        JSInterop.VerifyInvoke("trainingEditor.copyText");

        await Click("Series modelo");
        var confirmed = false;
        // The confirm answer reads confirmed at call time: false leaves the model series in place,
        // and true deletes it.
        Answer<bool>("confirm", _ => confirmed);
        await Press(Page.Find(".model-series-delete"));
        Assert.Single(await Api.GetSavedWorksAsync(Session.FolderId));
        confirmed = true;
        await Press(Page.Find(".model-series-delete"));
        Page.WaitForElement(".model-series-empty");
        Assert.Empty(await Api.GetSavedWorksAsync(Session.FolderId));
    }

    [Fact]
    public async Task The_new_session_form_inserts_a_model_series_and_saves_its_text_as_one()
    {
        await SeedAsync();
        await Api.CreateSavedWorkAsync("Base", "8x50 esp", Session.FolderId);
        RenderPage();
        await Click("+ Nueva sesión");
        var saved = (await Api.GetSavedWorksAsync(Session.FolderId))[0];
        // The third select lists model series. The prompt answer names the new one "Copia", and
        // the option count excludes the first option.
        await Set(Page.FindAll(".training-editor select")[2], saved.Id.ToString());
        await Click("Insertar serie");
        JSInterop.Setup<string?>("prompt", _ => true).SetResult("Copia");
        await Click("Guardar serie modelo");
        Page.WaitForAssertion(() => Assert.Equal(2, Page.FindAll(".training-editor select")[2].QuerySelectorAll("option").Length - 1));
        await Click("Crear sesión");
        Page.WaitForElement(".training-save-success-popup");

        var created = (await Api.GetSessionsAsync(Team.Id)).Single(x => x.Id != Session.Id);
        Assert.Equal(("8x50 esp", 400), (created.Escrito, (await Api.GetSessionDetailAsync(created.Id))!.DistanciaTotal));
        Assert.Equal(["Copia", "Base"], (await Api.GetSavedWorksAsync(Session.FolderId)).Select(x => x.Nombre));
    }

    [Fact]
    public async Task Graphs_show_the_metres_by_category_and_attendance_marks_are_kept_after_reopening()
    {
        // 7 × 100 + 6 × 50 = 1000 m, split into 700 Libre and 300 Espalda.
        await SeedAsync("7x100 lib\n6x50 esp pal");
        RenderPage();
        await Open();
        await Save();
        await Open("Ver");
        // Con coma decimal en la cultura, la altura de la barra sigue siendo CSS válido.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        await Click("Ver gráficos");
        Assert.Equal("1000 m", Page.Find(".earning-reports-total").TextContent);
        await Press(Button(Page.Find(".earning-reports-tabs"), "Estilos"));
        Assert.Equal(["700 Libre", "300 Espalda"], Graph);
        // Bars scale to the largest category: 300 / 700 gives 42.857…%, written with a dot even
        // under the Spanish culture.
        Assert.Matches(@"^height:42\.857\d*%$", Page.FindAll(".earning-reports-bar")[1].GetAttribute("style"));
        await Press(Button(Page.Find(".earning-reports-tabs"), "Equipamiento"));
        Assert.Equal(["700 Sin equipamiento", "300 Paletas"], Graph);

        await Click("Asistencias");
        Page.WaitForElement(".attendance-group");
        // Marks are stored: after switching to tables and back, the choices show again. The API
        // returns present for Fondistas and absent for the second group.
        await Press(Button(Page.FindAll(".attendance-group")[0], "Todos presentes"));
        Page.WaitForAssertion(() => Assert.Contains("Fondistas fue marcado como presente", Page.Find(".attendance-message").TextContent));
        await Press(Button(Page.FindAll(".attendance-group")[1], "Ausente"));
        await Click("Ver tablas");
        await Click("Asistencias");
        Page.WaitForAssertion(() => Assert.Equal(["Presente", "Ausente"], Page.FindAll(".is-selected").Select(x => x.TextContent)));
        Assert.Equal([true, false], (await Api.GetAttendanceByTeamAsync(Session.Id, Team.Id)).Select(x => x.Asistio));
    }
}
