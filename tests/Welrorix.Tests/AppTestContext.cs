using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>
/// Contexto de bunit con los servicios de la app registrados como en Program.cs,
/// sobre un dispositivo limpio (sin sesión guardada).
/// </summary>
public abstract class AppTestContext : BunitContext
{
    protected AppTestContext(Func<HttpClient> httpClient)
    {
        SecureStorage.Default.Remove("welrorix_token");
        SecureStorage.Default.Remove("welrorix_profile_id");
        EmailConfirmationState.Clear();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // bunit deja sus propios servicios de autorización de relleno: la app registra los reales.
        Services.RemoveAll<IAuthorizationService>();
        Services.RemoveAll<IAuthorizationPolicyProvider>();
        Services.AddWelrorixServices(_ => httpClient());
    }
}
