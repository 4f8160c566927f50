using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Maui.Storage;

namespace Welrorix.Services;

/// <summary>
/// Estado de autenticación de la app: guarda el token JWT del API en el
/// almacenamiento seguro del dispositivo y construye el usuario con sus claims.
/// </summary>
public sealed class SessionAuthenticationStateProvider : AuthenticationStateProvider
{
    private const string TokenKey = "welrorix_token";
    private static readonly AuthenticationState Anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));

    private AuthenticationState? current;

    /// <summary>Token de la sesión actual, para las llamadas al API.</summary>
    public string? Token { get; private set; }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Secure storage is read only on the first call; later calls reuse the cached state.
        if (current is null)
        {
            string? stored = await SecureStorage.Default.GetAsync(TokenKey);
            current = string.IsNullOrWhiteSpace(stored) ? Anonymous : FromToken(stored);
        }

        return current;
    }

    public async Task SetTokenAsync(string token)
    {
        // Stored before the state changes, so a failing write leaves the previous session in
        // place.
        await SecureStorage.Default.SetAsync(TokenKey, token);
        current = FromToken(token);
        NotifyAuthenticationStateChanged(Task.FromResult(current));
    }

    public Task ClearAsync()
    {
        SecureStorage.Default.Remove(TokenKey);
        Token = null;
        current = Anonymous;
        NotifyAuthenticationStateChanged(Task.FromResult(current));
        return Task.CompletedTask;
    }

    private AuthenticationState FromToken(string token)
    {
        Token = token;
        JwtSecurityToken jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        // The non-empty authentication type "jwt" makes IsAuthenticated true; Anonymous has none,
        // so it stays false.
        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(jwt.Claims, "jwt")));
    }
}
