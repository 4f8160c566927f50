extern alias backend;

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
    protected AppTestContext(params (string Key, string Value)[] backendSettings)
    {
        SecureStorage.Default.Remove("welrorix_token");
        SecureStorage.Default.Remove("welrorix_profile_id");
        EmailConfirmationState.Clear();

        Backend = new WebApplicationFactory<BackendStore>().WithWebHostBuilder(host =>
        {
            foreach (var (key, value) in backendSettings)
            {
                host.UseSetting(key, value);
            }
        });

        // El backend en el proceso tarda en arrancar la primera vez; las esperas de bunit lo toleran.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // bunit deja sus propios servicios de autorización de relleno: la app registra los reales.
        Services.RemoveAll<IAuthorizationService>();
        Services.RemoveAll<IAuthorizationPolicyProvider>();
        Services.AddWelrorixServices(_ => Backend.CreateClient());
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
