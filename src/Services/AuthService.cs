using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Welrorix.Services;

/// <summary>
/// Servicio HTTP que habla con los endpoints de autenticación del backend
/// (<c>/api/auth/login</c> y <c>/api/auth/register</c>). Es sólo la capa
/// de red/estado: la decisión de navegación queda para las páginas que lo
/// consumen.
/// </summary>
public sealed class AuthService
{
    private readonly HttpClient _httpClient;
    private readonly SessionAuthenticationStateProvider _state;

    public AuthService(HttpClient httpClient, SessionAuthenticationStateProvider state)
    {
        _httpClient = httpClient;
        _state = state;
    }

    /// <summary>
    /// Intenta iniciar sesión contra el API y, si sale bien, registra la
    /// sesión en el estado de autenticación de toda la app.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage, LoginResponse? Session)> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        // The relative path needs a BaseAddress on the injected client; network failures throw
        // instead of returning a failed tuple.
        var response = await _httpClient.PostAsJsonAsync("api/auth/login", request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The raw response body becomes the error text, so it may be empty when the server
            // sends no body.
            var clientMessage = await response.Content.ReadAsStringAsync(cancellationToken);
            return (false, clientMessage, null);
        }

        var session = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken);
        if (session is null)
        {
            return (false, "El API no devolvió una sesión válida.", null);
        }

        // The token is stored before the profile id; if the second write throws, the token stays
        // set.
        await _state.SetTokenAsync(session.Token);
        // Falls back to UserId when ProfileId is null; the key must match the one LogoutAsync
        // removes.
        await SecureStorage.Default.SetAsync("welrorix_profile_id", session.ProfileId ?? session.UserId);

        return (true, string.Empty, session);
    }

    /// <summary>
    /// Intenta crear una cuenta en el backend. Sólo confirma que la solicitud
    /// fue aceptada; no inicia sesión.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage)> RegisterAsync(
        RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync("api/auth/register", request, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return (true, string.Empty);
        }

        var errorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
        return (false, errorMessage);
    }

    /// <summary>
    /// Cierra la sesión local del usuario.
    /// </summary>
    public async Task LogoutAsync()
    {
        SecureStorage.Default.Remove("welrorix_profile_id");
        await _state.ClearAsync();
    }
}
