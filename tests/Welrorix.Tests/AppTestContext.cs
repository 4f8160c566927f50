extern alias backend;

using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Storage;
using Welrorix.Services;
using BackendStore = backend::Welrorix.Backend.BackendStore;

namespace Welrorix.Tests;

/// <summary>
/// Contexto de bunit con los servicios de la app registrados como en Program.cs,
/// sobre un dispositivo limpio (sin sesión guardada), y el sustituto del backend
/// alojado en el proceso con su almacén vacío.
/// </summary>
public abstract class AppTestContext : BunitContext
{
    /// <summary>
    /// Each test starts signed out. The stored session keys and the email confirmation state are
    /// static device state, so they would otherwise carry over from earlier tests.
    /// </summary>
    protected AppTestContext(params (string Key, string Value)[] backendSettings)
    {
        SecureStorage.Default.Remove("welrorix_token");
        SecureStorage.Default.Remove("welrorix_profile_id");
        EmailConfirmationState.Clear();

        // Each context gets its own in-process host, so the store starts empty for every test. The
        // settings are applied before the host starts.
        Backend = new WebApplicationFactory<BackendStore>().WithWebHostBuilder(host =>
        {
            foreach (var (key, value) in backendSettings)
            {
                host.UseSetting(key, value);
            }
        });

        // El backend en el proceso tarda en arrancar la primera vez; las esperas de bunit lo toleran.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        // Loose mode lets JS calls that were not set up return default values instead of failing
        // the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // bunit deja sus propios servicios de autorización de relleno: la app registra los reales.
        Services.RemoveAll<IAuthorizationService>();
        Services.RemoveAll<IAuthorizationPolicyProvider>();
        // Every HttpClient the app asks for is sent through the interceptor to the in-process
        // backend.
        Services.AddWelrorixServices(_ => Backend.CreateDefaultClient(new Interceptor(this)));
    }

    /// <summary>Si no es nula, recibe cada petición de la app con la respuesta del backend y da la que llega a la app.</summary>
    private Func<HttpRequestMessage, HttpResponseMessage, Task<HttpResponseMessage>>? intercept;

    /// <summary>Retiene la próxima respuesta cuya ruta contiene el texto hasta que la prueba complete la tarea devuelta.</summary>
    protected TaskCompletionSource Hold(string path)
    {
        var release = new TaskCompletionSource();
        // Only the first matching response is held. The interceptor is cleared before waiting, so
        // later requests pass straight through. If the test never completes the returned task,
        // that app request never finishes.
        intercept = async (request, response) =>
        {
            if (!request.RequestUri!.PathAndQuery.Contains(path)) return response;
            intercept = null;
            await release.Task;
            return response;
        };
        return release;
    }

    /// <summary>Las peticiones cuya ruta contiene el texto fallan como un servidor caído (500).</summary>
    protected void Fail(string path) => intercept = (request, response) => Task.FromResult(
        request.RequestUri!.PathAndQuery.Contains(path) ? new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("Servicio no disponible.") } : response);

    private sealed class Interceptor(AppTestContext context) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request always reaches the backend first. A held or failed response therefore
            // still has its effect applied in the store.
            var response = await base.SendAsync(request, cancellationToken);
            return context.intercept is { } intercept ? await intercept(request, response) : response;
        }
    }

    protected WebApplicationFactory<BackendStore> Backend { get; }

    protected BackendStore Store => Backend.Services.GetRequiredService<BackendStore>();

    protected WelrorixApiClient Api => Services.GetRequiredService<WelrorixApiClient>();

    /// <summary>Registra una cuenta en el backend e inicia sesión con ella en la app; devuelve su id.</summary>
    protected async Task<string> SignInAsync(string userName, string role = "Entrenador", string? invitedBy = null)
    {
        var auth = Services.GetRequiredService<AuthService>();
        var password = "Clave123!";
        var (registered, error) = await auth.RegisterAsync(new RegisterRequest(userName, $"{userName}@example.com", password, role, invitedBy));
        Assert.True(registered, error);
        var (success, message, session) = await auth.LoginAsync(new LoginRequest(userName, password, false));
        Assert.True(success, message);
        return session!.UserId;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Backend.Dispose();
        }

        base.Dispose(disposing);
    }
}
