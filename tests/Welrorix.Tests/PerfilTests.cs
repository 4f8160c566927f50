/*
 * Tests the profile page. Filling name, surname, identity number and country and then saving
 * stores the profile, navigates to the root and keeps the user id in secure storage, and reopening
 * the page shows the saved values. Saving without a country shows an error and stores nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Welrorix.Components.Pages;

namespace Welrorix.Tests;

public class PerfilTests : AppTestContext
{
    [Fact]
    public async Task Saving_the_profile_with_a_country_stores_it_goes_home_and_shows_it_again()
    {
        var userId = await SignInAsync("ana");
        var page = Render<Perfil>();
        // Waiting until "Chile" appears makes sure the country options have loaded before any
        // field is changed.
        page.WaitForAssertion(() => Assert.Contains("Chile", page.Find("select").TextContent));

        page.FindAll("input")[0].Change("Ana");
        page.FindAll("input")[1].Change("Pérez");
        page.FindAll("input")[2].Change("44556677");
        // Option value "3" is chosen, and the reopened page must show that same value.
        page.FindAll("select")[0].Change("3");
        page.Find(".adminator-primary-button").Click();

        page.WaitForAssertion(() => Assert.Equal("http://localhost/", Services.GetRequiredService<NavigationManager>().Uri));
        // After saving, the profile id key in SecureStorage holds the signed-in user's id.
        Assert.Equal(userId, await SecureStorage.Default.GetAsync("welrorix_profile_id"));
        var reopened = Render<Perfil>();
        reopened.WaitForAssertion(() => Assert.Equal("Pérez", reopened.FindAll("input")[1].GetAttribute("value")));
        Assert.Equal("44556677", reopened.FindAll("input")[2].GetAttribute("value"));
        Assert.Equal("3", reopened.FindAll("select")[0].GetAttribute("value"));
    }

    [Fact]
    public async Task Saving_without_a_country_is_refused()
    {
        await SignInAsync("ana");
        var page = Render<Perfil>();
        page.WaitForAssertion(() => Assert.Contains("Chile", page.Find("select").TextContent));

        page.FindAll("input")[0].Change("Ana");
        page.Find(".adminator-primary-button").Click();

        page.WaitForAssertion(() => Assert.Equal("Selecciona un país.", page.Find(".alert-danger").TextContent));
        // The refused save left the user without a profile.
        Assert.Null(await Api.GetMyProfileAsync());
    }
}
