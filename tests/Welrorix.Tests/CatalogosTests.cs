/*
 * Exercises the catalog pages (styles, equipment, intensities, series types) against the
 * in-process backend. It covers the built-in items, creating and deleting a user's own items, and
 * how codes are normalized and checked for duplicates. The tests drive the rendered page for the
 * UI flow and call WelrorixApiClient directly to confirm what the backend stored.
 */
using Microsoft.AspNetCore.Components;
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class CatalogosTests : AppTestContext
{
    [Fact]
    public async Task A_coach_sees_the_defaults_creates_an_own_style_and_deletes_it()
    {
        var ana = await SignInAsync("ana");
        var page = Render<Estilos>();
        // The list loads asynchronously from the backend, so the test waits until the first card
        // holds the five built-in styles.
        page.WaitForAssertion(() => Assert.Equal(5, page.FindAll(".catalog-card")[0].QuerySelectorAll(".catalog-item").Length));
        Assert.Equal(["lib", "esp", "pec", "mar", "com"], page.FindAll(".catalog-code-default").Select(x => x.TextContent));

        await page.Click("+ Nuevo registro");
        await page.FindAll(".catalog-create-form input")[0].Set("Submarino");
        // The code is expected to be reduced to its letters in lower case, so "Li-b" becomes "lib"
        // and collides with a built-in code.
        await page.FindAll(".catalog-create-form input")[1].Set("Li-b");
        await page.Find("form").SubmitAsync();
        Assert.Equal("La abreviatura “lib” ya está registrada.", page.Find(".alert-danger").TextContent);
        // The space and the digit are dropped and only three letters are kept: " S1ubm" is
        // expected to be stored as "sub".
        await page.FindAll(".catalog-create-form input")[1].Set(" S1ubm");
        await page.Find("form").SubmitAsync();
        Assert.Equal("Submarino", page.Find(".catalog-code-custom").PreviousElementSibling!.TextContent);
        Assert.Equal("sub", page.Find(".catalog-code-custom").TextContent);
        Assert.Empty(page.FindAll(".alert-danger"));

        await page.Find("[aria-label='Eliminar Submarino']").ClickAsync(new());
        // Deleting asks for confirmation in a dialog, and the danger button confirms it.
        await page.Find(".adminator-dialog .adminator-danger-button").ClickAsync(new());
        Assert.Empty(page.FindAll(".catalog-code-custom"));
        // Reads the backend again to confirm that only the five built-in styles remain.
        Assert.Equal(5, (await Api.GetStylesAsync(ana)).Count);
    }

    [Theory]
    [InlineData(typeof(Equipamientos), "equipment", "pal ale tab pul")]
    [InlineData(typeof(Intensidades), "intensities", "reg ae um vo vel")]
    [InlineData(typeof(Series), "seriestypes", "con int pro spr")]
    public async Task Each_catalog_page_shows_and_creates_in_its_own_catalog(Type page, string endpoint, string defaults)
    {
        var ana = await SignInAsync("ana");
        // Builds the component from its Type, because a theory cannot pass a generic argument to
        // Render.
        var cut = Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
        cut.WaitForAssertion(() => Assert.Equal(defaults, string.Join(" ", cut.FindAll(".catalog-code-default").Select(x => x.TextContent))));

        await cut.FindAll("button").First(b => b.TextContent == "+ Nuevo registro").ClickAsync(new());
        await cut.FindAll(".catalog-create-form input")[0].Set("Mío");
        await cut.FindAll(".catalog-create-form input")[1].Set("mio");
        await cut.Find("form").SubmitAsync();

        Assert.Equal("mio", cut.Find(".catalog-code-custom").TextContent);
        // Looks the item up through the endpoint named in the data row, which proves the page
        // wrote to its own catalog and not to another one.
        Assert.Contains(await Api.GetCatalogAsync($"api/{endpoint}/All/user/{ana}"), x => x.Custom && x.Abreviatura == "mio");
    }

    [Fact]
    public async Task Own_items_belong_to_their_user_and_a_code_is_refused_only_where_it_is_visible()
    {
        var ana = await SignInAsync("ana");
        var own = (await Api.CreateCatalogItemAsync("styles", "Submarino", "sub", ana))!;
        // A built-in code is refused, and so is one of the user's own codes typed in another case:
        // "SUB" clashes with "sub".
        Assert.Null(await Api.CreateCatalogItemAsync("styles", "Libre 2", "lib", ana));
        Assert.Null(await Api.CreateCatalogItemAsync("styles", "Sub 2", "SUB", ana));
        // Codes are checked per catalog, so "sub" is still accepted in equipment.
        Assert.NotNull(await Api.CreateCatalogItemAsync("equipment", "Snorkel", "sub", ana));

        var bob = await SignInAsync("bob");
        Assert.DoesNotContain(await Api.GetStylesAsync(bob), x => x.Id == own.Id);
        // Bob cannot see Ana's item, so the same code is free for him.
        Assert.NotNull(await Api.CreateCatalogItemAsync("styles", "Submarino", "sub", bob));
        // While Bob is signed in, he can delete neither Ana's item nor the first style in his own
        // list.
        Assert.False(await Api.DeleteCatalogItemAsync("styles", own.Id));
        Assert.False(await Api.DeleteCatalogItemAsync("styles", (await Api.GetStylesAsync(bob))[0].Id));
        // With Bob's session active, asking for Ana's list throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Api.GetStylesAsync(ana));
    }

    [Fact]
    public async Task A_code_without_letters_creates_nothing()
    {
        await SignInAsync("ana");
        var page = Render<Intensidades>();
        page.WaitForElement(".catalog-code-default");

        await page.Click("+ Nuevo registro");
        await page.FindAll(".catalog-create-form input")[0].Set("Zona 2");
        await page.FindAll(".catalog-create-form input")[1].Set("2-3");
        await page.Find("form").SubmitAsync();

        // A code without letters leaves nothing to store, so no item is created and the form stays
        // open.
        Assert.Empty(page.FindAll(".catalog-code-custom"));
        Assert.NotNull(page.Find("form"));
    }
}
