/*
 * Drives the training page's quick-text editor through keys, suggestion lists, caret moves, saving
 * and the parenthesis check, using the simulated textarea from TrainingPageTest. Each case seeds a
 * session, renders the page and opens the session, then compares the mirrored Text, the panel or
 * the stored detail.
 */
namespace Welrorix.Tests;

/// <summary>Reglas del editor de texto rápido: teclas, sugerencias, lectura de las filas y paréntesis.</summary>
public class EntrenamientosEditorTests : TrainingPageTest
{
    /// <summary>
    /// Enter at the end of the second row keeps that row's leading tab. A row ending in x, even
    /// with a trailing space, gets one tab more, so "\t2x " produces "\n\t\t".
    /// </summary>
    [Theory]
    [InlineData("\t4x100 lib", "\n\t")]
    [InlineData("\t2x ", "\n\t\t")]
    public async Task Enter_keeps_the_row_indentation_and_adds_one_after_a_row_ending_in_x(string row, string inserted)
    {
        await SeedAsync("200 lib\n" + row);
        RenderPage();
        await Open();
        Caret = Text.Length;
        await Key(page => page.HandleEditorEnter(Caret));
        Assert.Equal("200 lib\n" + row + inserted, Text);
    }

    [Fact]
    public async Task Tab_inserts_at_the_caret_and_Shift_Tab_takes_one_tab_off_the_start_of_the_row()
    {
        await SeedAsync("2x\n\t\t4x100 lib");
        RenderPage();
        await Open();
        Caret = Text.Length;
        await Key(page => page.HandleEditorTab(Caret, false));
        Assert.Equal("2x\n\t\t4x100 lib\t", Text);
        // Shift+Tab at the end takes one leading tab off the last row. At caret 2 the caret sits
        // in "2x", which has no tab, so the text stays the same.
        await Key(page => page.HandleEditorTab(Text.Length, true));
        await Key(page => page.HandleEditorTab(2, true));
        Assert.Equal("2x\n\t4x100 lib\t", Text);
    }

    [Fact]
    public async Task A_bang_suggests_works_the_choice_opens_an_indented_row_and_Escape_or_Enter_closes_the_list()
    {
        await SeedAsync(string.Empty);
        RenderPage();
        await Open();
        // "!" after a tab opens work suggestions filtered by "prin". Choosing one replaces "!prin"
        // and opens a new row one tab deeper than the chosen row.
        await Type("\t!prin");
        Assert.Equal(["Principal"], Page.FindAll(".training-suggestions button").Select(x => x.TextContent));
        await Press(Page.Find(".training-suggestions button"));
        Assert.Equal("\tPrincipal\n\t\t", Text);

        // With no filter after "!" the list holds four choices. It closes either through
        // CloseEditorSuggestions or when Enter is handled.
        await Type("!");
        Assert.Equal(4, Page.FindAll(".training-suggestions button").Count);
        await Key(page => page.CloseEditorSuggestions());
        Assert.Empty(Page.FindAll(".training-suggestions"));
        await Type("!");
        await Key(page => page.HandleEditorEnter(Caret));
        Assert.Empty(Page.FindAll(".training-suggestions"));
    }

    [Fact]
    public async Task A_blank_line_between_a_row_and_its_parent_keeps_the_parent_in_the_panel()
    {
        // The blank row between "2x" and its child does not break the nesting: 2 × 4 × 100 gives
        // the 800 m shown in the panel.
        await SeedAsync("2x\n\n\t4x100 p1:30");
        RenderPage();
        await Open();
        await CaretAt(Text.Length);
        Assert.Contains(" | 800 m | ", PanelRow);
    }

    [Fact]
    public async Task A_question_mark_suggests_groups_with_their_Pechistas_and_the_rows_under_the_choice_go_to_it()
    {
        await SeedAsync(string.Empty);
        RenderPage();
        await Open();
        // "?" offers groups, and "fon" matches the seeded group and its Pechistas subgroup. Rows
        // typed under the chosen group belong to it, so 4x50 at 1:00 per 100 gives 200 m in 2:00
        // for that group alone.
        await Type("?fon");
        Assert.Equal(["Fondistas", "Fondistas - Pechistas"], Page.FindAll(".training-suggestions button").Select(x => x.TextContent));
        await Press(Page.FindAll(".training-suggestions button")[1]);
        Assert.Equal("Fondistas - Pechistas\n\t", Text);

        await Type("4x50 p1:00 esp");
        Assert.Equal("Calentamiento | Fondistas - Pechistas | Regenerativo | Continua | 200 m | Espalda | - | 1:00 | 2:00", PanelRow);
        Assert.Equal("Fondistas - Pechistas | 200 m | 2:00", Summary);
    }

    /// <summary>
    /// Expected values traced: p140 is 100 s per 100 m, so 4x100 takes 400 s. Inside 2x, 800 m at
    /// 90 s per 100 takes 720 s. c1:50 is 4 × 110 s, or 440 s. "d30" adds 30 s of rest to 180 s,
    /// and "des 1:30" adds 90 s. Text in parentheses counts for nothing.
    /// </summary>
    [Theory]
    [InlineData("4x100 p140 lib pal", 400, 400)]
    [InlineData("2x\n\t4x100 p1:30", 800, 720)]
    [InlineData("4x100 c1:50", 400, 440)]
    [InlineData("200 p130\nd30", 200, 210)]
    [InlineData("200 p130\ndes 1:30", 200, 270)]
    [InlineData("4x100 p140 (antes 8x50 p200)", 400, 400)]
    public async Task Saved_rows_give_the_stand_in_detail_their_metres_and_time(string text, int metres, double seconds)
    {
        await SeedAsync(text);
        RenderPage();
        await Open();
        await Save();
        var detail = (await Api.GetSessionDetailAsync(Session.Id))!;
        Assert.Equal((metres, seconds), (detail.DistanciaTotal, detail.TiempoTotalSegundos));
    }

    /// <summary>
    /// Columns count from one: in "4x100 suave)" the ")" is the twelfth character, and the inner
    /// "(" of the second row is the tenth. When saving is refused, the stored text stays empty.
    /// </summary>
    [Theory]
    [InlineData("4x100 (suave", "hay un paréntesis de apertura sin cierre")]
    [InlineData("4x100 suave)", "cierre sin apertura en la línea 1, columna 12")]
    [InlineData("200\n4x100 (a (b))", "paréntesis anidados en la línea 2, columna 10")]
    public async Task Unbalanced_or_nested_parentheses_refuse_to_save(string text, string message)
    {
        await SeedAsync(string.Empty);
        RenderPage();
        await Open();
        await Type(text);
        await Click("Grabar");
        Assert.Contains(message, Page.Find(".alert-danger").TextContent);
        Assert.Equal(string.Empty, (await Api.GetSessionDetailAsync(Session.Id))!.Escrito);
    }
}
