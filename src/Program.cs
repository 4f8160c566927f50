using Microsoft.AspNetCore.Components.Authorization;
using Welrorix;
using Welrorix.Components;
using Welrorix.Services;

// Anfitrión web de los componentes de la app MAUI Blazor Hybrid: render interactivo
// en el servidor y sin prerenderizado, como en un BlazorWebView.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddWelrorixServices(_ => new HttpClient { BaseAddress = new Uri(builder.Configuration["Api:BaseUrl"]!) });

var app = builder.Build();

// Una dirección sin página muestra la página NotFound dentro del diseño, como el router de la app.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();
app.MapStaticAssets();

// Enlace del correo de confirmación: en MAUI es el enlace de la app.
app.MapGet("/email-confirmado", () =>
{
    EmailConfirmationState.MarkConfirmed();
    return Results.Redirect("/login");
});

app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

namespace Welrorix
{
    public static class WelrorixServices
    {
        /// <summary>Registra los servicios de la app (también lo usan los tests).</summary>
        public static IServiceCollection AddWelrorixServices(this IServiceCollection services, Func<IServiceProvider, HttpClient> httpClient)
        {
            services.AddScoped(httpClient);
            services.AddScoped<SessionAuthenticationStateProvider>();
            services.AddScoped<AuthenticationStateProvider>(provider => provider.GetRequiredService<SessionAuthenticationStateProvider>());
            services.AddScoped<AuthService>();
            services.AddScoped<WelrorixApiClient>();
            services.AddScoped<AppUpdateService>();
            services.AddScoped<ReportFileService>();
            services.AddAuthorizationCore();
            services.AddCascadingAuthenticationState();
            return services;
        }
    }
}
