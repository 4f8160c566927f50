/*
 * Checks folder rules through the Folders page and the API. The Principal folder cannot be
 * deleted, new folders belong to the signed-in user with their names trimmed, and another user can
 * neither delete nor list them.
 */
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class FoldersTests : AppTestContext
{
    [Fact]
    public async Task A_coach_creates_and_deletes_folders_but_not_the_main_one()
    {
        await SignInAsync("ana");
        var page = Render<Folders>();
        page.WaitForAssertion(() => Assert.Equal("Principal", page.Find(".catalog-item-name").TextContent));

        await page.Click("+ Nueva carpeta");
        await page.Find("form input").Set("Competencia");
        await page.Find("form").SubmitAsync();
        Assert.Equal(["Principal", "Competencia"], page.FindAll(".catalog-item-name").Select(x => x.TextContent));

        // "×" with index 1 deletes the second folder. "×" on Principal then leaves it in place.
        await page.Click("×", 1);
        await page.Click("×");
        Assert.Equal(["Principal"], page.FindAll(".catalog-item-name").Select(x => x.TextContent));
    }

    [Fact]
    public async Task Principal_and_other_users_folders_cannot_be_deleted_nor_listed()
    {
        var ana = await SignInAsync("ana");
        var principal = Assert.Single(await Api.GetFoldersAsync(ana));
        var own = (await Api.CreateFolderAsync(" Competencia "))!;
        Assert.Equal(("Competencia", ana), (own.Nombre, own.UsuarioId));
        Assert.False(await Api.DeleteFolderAsync(principal.Id));

        // Signed in as bob, ana's folders can be neither deleted nor read. Signing back in as ana
        // shows both.
        await SignInAsync("bob");
        Assert.False(await Api.DeleteFolderAsync(own.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Api.GetFoldersAsync(ana));
        await Services.LogInAsync("ana");
        Assert.Equal(["Principal", "Competencia"], (await Api.GetFoldersAsync(ana)).Select(x => x.Nombre));
    }
}
