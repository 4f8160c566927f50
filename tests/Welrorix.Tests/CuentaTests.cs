/*
 * Covers registration, login, logout, the back arrow's session prompt and the email confirmation
 * link. The tests render either single pages or the whole Routes tree on top of the in-process
 * backend. Helpers fill forms by input position and open the router at a path. The navigation
 * manager and bunit's recorded JavaScript calls let tests assert where the app went and whether
 * history.back ran. Session values are read straight from SecureStorage, which the base context
 * empties before each test.
 */
extern alias backend;

using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Welrorix.Components;
using Welrorix.Components.Pages;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>Registro, inicio y cierre de sesión, y confirmación del correo.</summary>
public class CuentaTests : AppTestContext
{
    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// Sets the register form's inputs in document order. An empty string still overwrites its
    /// field, which lets callers leave the first input blank.
    /// </summary>
    private static void Fill(IRenderedComponent<Register> page, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            page.FindAll("form input")[i].Change(values[i]);
        }
    }

    /// <summary>
    /// Navigates before rendering so the router starts on the path, then waits for the layout's
    /// content area to show that the route has rendered.
    /// </summary>
    private IRenderedComponent<Routes> Open(string path)
    {
        Navigation.NavigateTo(path);
        var app = Render<Routes>();
        app.WaitForElement(".adminator-content");
        return app;
    }

    private static void SubmitLogin(IRenderedComponent<Routes> app, string user, string password)
    {
        app.WaitForElement(".auth-form");
        // The user field is the only input that is neither a password nor a checkbox. It takes
        // either a user name or an email, and the tests use both.
        app.Find(".auth-form input:not([type=password]):not([type=checkbox])").Change(user);
        app.Find(".auth-form input[type=password]").Change(password);
        app.Find("form").Submit();
    }

    [Fact]
    public async Task Registering_a_swimmer_invited_by_a_coach_shows_the_message_and_stores_the_user()
    {
        var page = Render<Register>();
        page.Find("select").Change("Nadador");
        // The first value is the inviting coach's email, given here for a swimmer account.
        Fill(page, "coach@example.com", "nadia", "nadia@example.com", "Clave123!", "Clave123!");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.Contains("Cuenta creada. Revisa tu correo", page.Find(".alert-success").TextContent));
        // Logging in by email afterwards proves the account was stored, and the role check on the
        // auth state proves the chosen role was kept.
        var (success, _, _) = await Services.GetRequiredService<AuthService>().LoginAsync(new LoginRequest("nadia@example.com", "Clave123!", false));
        Assert.True(success);
        Assert.True((await Services.GetRequiredService<SessionAuthenticationStateProvider>().GetAuthenticationStateAsync()).User.IsInRole("Nadador"));
    }

    [Fact]
    public async Task Registering_refuses_differing_passwords_and_a_taken_user_name()
    {
        await SignInAsync("ana");
        var page = Render<Register>();

        Fill(page, "", "otra", "otra@example.com", "Clave123!", "Clave999!");
        page.Find("form").Submit();
        // Mismatched passwords are caught before any request, so no wait is needed here. The taken
        // name is reported by the backend and needs one.
        Assert.Equal("Las contraseñas no coinciden.", page.Find(".alert-danger").TextContent);

        Fill(page, "", "ana", "ana2@example.com", "Clave123!", "Clave123!");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("El nombre de usuario ya está en uso.", page.Find(".alert-danger").TextContent));
        Assert.Empty(page.FindAll(".alert-success"));
    }

    [Fact]
    public async Task Logging_in_stores_the_session_shows_the_user_and_goes_to_the_profile_until_it_is_completed()
    {
        var auth = Services.GetRequiredService<AuthService>();
        await auth.RegisterAsync(new RegisterRequest("ana", "ana@example.com", "Clave123!", "Entrenador", null));
        var app = Open("/login");

        SubmitLogin(app, "ana@example.com", "Clave123!");

        // A new account has no completed profile, so the login lands on /perfil.
        app.WaitForAssertion(() => Assert.Equal("http://localhost/perfil", Navigation.Uri));
        // For "ana" the avatar is expected to read "AN".
        app.WaitForAssertion(() => Assert.Equal("AN", app.Find(".adminator-avatar").TextContent));
        Assert.Equal("ana", app.Find(".adminator-user-details strong").TextContent);
        Assert.Equal("ana@example.com", app.Find(".adminator-user-details small").TextContent);
        Assert.NotNull(await SecureStorage.Default.GetAsync("welrorix_token"));
        Assert.NotNull(await SecureStorage.Default.GetAsync("welrorix_profile_id"));

        // Completing the profile changes where the next login goes: this time it is the home page.
        await Api.SaveMyProfileAsync(new ApiProfile("", "Ana", "Pérez", "1", new DateOnly(1990, 1, 1), "", 1, "", "F", "", ""));
        await auth.LogoutAsync();
        Navigation.NavigateTo("/login");
        SubmitLogin(app, "ana", "Clave123!");
        app.WaitForAssertion(() => Assert.Equal("http://localhost/", Navigation.Uri));
    }

    [Fact]
    public async Task Logging_in_with_a_wrong_password_or_empty_fields_is_refused()
    {
        await Services.GetRequiredService<AuthService>().RegisterAsync(new RegisterRequest("ana", "ana@example.com", "Clave123!", "Entrenador", null));
        var page = Render<Login>();

        page.Find("form").Submit();
        // Submitting empty fields gives one validation message for each of the two fields.
        Assert.Equal(2, page.FindAll(".validation-message").Count);

        page.Find("input:not([type=password]):not([type=checkbox])").Change("ana");
        page.Find("input[type=password]").Change("otra");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("Usuario o contraseña incorrectos.", page.Find(".alert-danger").TextContent));
        // A refused login must not leave a token behind.
        Assert.Null(await SecureStorage.Default.GetAsync("welrorix_token"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Logging_out_from_the_user_menu_or_the_mobile_button_returns_to_the_login(bool fromUserMenu)
    {
        await SignInAsync("ana");
        var app = Open("/perfil");
        app.WaitForElement(".adminator-avatar");

        if (fromUserMenu)
        {
            app.Find(".adminator-user").Click();
            app.WaitForElement(".adminator-user-dropdown button").Click();
        }
        else
        {
            app.Find(".adminator-mobile-logout").Click();
        }

        // Either path ends with the login link in the layout and the token removed.
        app.WaitForAssertion(() => Assert.NotNull(app.Find(".adminator-login-link")));
        Assert.Equal("http://localhost/login", Navigation.Uri);
        Assert.Null(await SecureStorage.Default.GetAsync("welrorix_token"));
    }

    [Fact]
    public async Task The_back_arrow_after_the_login_asks_to_close_the_session_and_closes_it_on_confirm()
    {
        await Services.GetRequiredService<AuthService>().RegisterAsync(new RegisterRequest("ana", "ana@example.com", "Clave123!", "Entrenador", null));
        var app = Open("/login");
        SubmitLogin(app, "ana", "Clave123!");
        // El perfil ya cargó sus países: la navegación desde el login terminó.
        app.WaitForAssertion(() => Assert.Contains("Chile", app.Find("main select").TextContent));
        // Una página más y vuelta atrás: el navegador regresa a la página del login.
        var afterLogin = Navigation.Uri;
        // Moving on from the post-login page turns the back arrow into a plain history.back call,
        // which bunit's loose JS interop records.
        Navigation.NavigateTo("/estilos");
        app.WaitForAssertion(() => Assert.Contains("Estilos", app.Find("main h1").TextContent));
        app.Find(".adminator-back-button").Click();
        app.WaitForAssertion(() => Assert.Single(JSInterop.Invocations["history.back"]));
        // bunit has no browser history, so the return to the post-login page is simulated by
        // navigating to its URI.
        Navigation.NavigateTo(afterLogin);
        app.WaitForAssertion(() => Assert.Contains("Chile", app.Find("main select").TextContent));

        // Going back from the post-login page would return to the login, so the arrow asks to
        // close the session instead.
        app.Find(".adminator-back-button").Click();
        Assert.Contains("¿Deseas cerrar la sesión antes de volver?", app.WaitForElement(".adminator-dialog").TextContent);
        app.Find(".adminator-dialog .adminator-danger-button").Click();

        app.WaitForAssertion(() => Assert.NotNull(app.Find(".adminator-login-link")));
        Assert.Equal("http://localhost/login", Navigation.Uri);
        // Confirming logs out and goes to /login by itself; history.back still ran only once, from
        // the earlier step.
        Assert.Single(JSInterop.Invocations["history.back"]);
    }

    [Fact]
    public void The_back_arrow_elsewhere_goes_back_in_the_history()
    {
        var app = Open("/register");
        Navigation.NavigateTo("/login");

        // Without a session the back arrow goes straight back and shows no dialog.
        app.Find(".adminator-back-button").Click();

        app.WaitForAssertion(() => Assert.Single(JSInterop.Invocations["history.back"]));
        Assert.Empty(app.FindAll(".adminator-dialog"));
    }

    [Fact]
    public async Task The_confirmation_link_lands_on_the_login_with_the_confirmed_banner()
    {
        var console = new StringWriter();
        var original = Console.Out;
        // The confirmation link is read from what the backend writes to the console during
        // registration. The finally block restores the console for later tests.
        Console.SetOut(console);
        try
        {
            await Services.GetRequiredService<AuthService>().RegisterAsync(new RegisterRequest("ana", "ana@example.com", "Clave123!", "Entrenador", null));
        }
        finally
        {
            Console.SetOut(original);
        }

        var link = new Uri(Regex.Match(console.ToString(), @"http\S+confirm\?user=\S+").Value);
        // Redirects are not followed, so the Location header of each hop can be checked.
        var noRedirect = new WebApplicationFactoryClientOptions { AllowAutoRedirect = false };
        var confirmed = await Backend.CreateClient(noRedirect).GetAsync(link.PathAndQuery);
        Assert.Equal("http://127.0.0.1:5000/email-confirmado", confirmed.Headers.Location!.ToString());

        // The app's own host serves the landing path and redirects it to /login.
        using var appHost = new WebApplicationFactory<App>();
        var landed = await appHost.CreateClient(noRedirect).GetAsync(confirmed.Headers.Location.PathAndQuery);
        Assert.Equal("/login", landed.Headers.Location!.ToString());

        // The banner appears in a separate bunit render and relies on the static confirmation
        // state shared in the process.
        var app = Open("/login");
        Assert.Contains("Correo confirmado.", app.Find(".email-confirmed-app-alert").TextContent);
        app.Find(".email-confirmed-app-alert button").Click();
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".email-confirmed-app-alert")));
    }
}
