using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Welrorix.Components;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>Acciones de usuario sobre lo renderizado, comunes a las pruebas de las páginas.</summary>
internal static class Ui
{
    /// <summary>Pulsa el botón con ese texto, una vez que la página lo muestra.</summary>
    public static Task Click<T>(this IRenderedComponent<T> cut, string text, int index = 0) where T : IComponent
    {
        // The button is looked up again on every call because a re-render can replace the element.
        // index picks among buttons with the same text.
        IElement Button() => cut.FindAll("button").Where(b => b.TextContent.Trim() == text).ElementAt(index);
        // ElementAt throws until at least index + 1 matching buttons exist, so this waits for
        // them.
        cut.WaitForAssertion(() => Button());
        // Buscar y disparar en el mismo turno del renderizador: el layout puede volver a renderizar entre medias.
        return cut.InvokeAsync(() => Button().ClickAsync(new MouseEventArgs()));
    }

    public static Task Set(this IElement element, object value) => element.ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>Vuelve a iniciar sesión con una cuenta ya registrada por SignInAsync.</summary>
    public static async Task LogInAsync(this IServiceProvider services, string userName) =>
        Assert.True((await services.GetRequiredService<AuthService>().LoginAsync(new LoginRequest(userName, "Clave123!", false))).Success);

    /// <summary>El nadador guarda su perfil con ese DNI (pide enlace al entrenador que lo invitó).</summary>
    public static Task SaveProfileAsync(this WelrorixApiClient api, string dni) =>
        api.SaveMyProfileAsync(new("", "Leo", "Soto", dni, new DateOnly(2011, 5, 5), "", 1, "", "M", "", ""));

    /// <summary>
    /// Finding the element and computing the value both run inside the renderer turn, so they act
    /// on the current element.
    /// </summary>
    public static Task Set<T>(this IRenderedComponent<T> cut, Func<IElement> find, Func<IElement, object> value) where T : IComponent =>
        cut.InvokeAsync(() => { var e = find(); return e.ChangeAsync(new ChangeEventArgs { Value = value(e) }); });

    public static Task Set<T>(this IRenderedComponent<T> cut, string label, string value, string within = "main") where T : IComponent =>
        cut.Set(() => cut.Field(label, within), e => e.TagName == "SELECT" && !int.TryParse(value, out _) ? e.Option(value) : value);

    /// <summary>El campo cuya etiqueta empieza por el texto dado.</summary>
    public static IElement Field<T>(this IRenderedComponent<T> cut, string label, string within = "main") where T : IComponent =>
        cut.FindAll($"{within} label").First(l => l.TextContent.Trim().StartsWith(label)).QuerySelector("input, select")!;

    public static string Option(this IElement select, string text) =>
        select.QuerySelectorAll("option").First(o => o.TextContent == text).GetAttribute("value")!;

    public static Task Lap<T>(this IRenderedComponent<T> cut, int input, string value) where T : IComponent =>
        cut.Set(() => cut.FindAll(".performance-lap-row input")[input], _ => value);

    public static IRenderedComponent<Routes> Open(this BunitContext context, string url)
    {
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        var page = context.Render<Routes>();
        // Waiting for the page title means callers get the rendered page, not an intermediate
        // state.
        page.WaitForElement("h1.adminator-page-title");
        return page;
    }
}
