/*
 * Tests the session authentication provider on its own, without the app test context. A JWT built
 * from four claims is set, cleared or preloaded into SecureStorage under welrorix_token. The tests
 * check the resulting user, the AuthenticationStateChanged notification and the stored token. The
 * constructor removes that key so each test starts with no saved session.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Tests;

public class SessionAuthenticationStateProviderTests
{
    public SessionAuthenticationStateProviderTests()
    {
        SecureStorage.Default.Remove("welrorix_token");
    }

    /// <summary>
    /// Builds an unsigned token with id, name, email and role claims, where only the role varies
    /// between calls.
    /// </summary>
    private static string Token(string role) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims:
    [
        new Claim(ClaimTypes.NameIdentifier, "u-1"),
        new Claim(ClaimTypes.Name, "Ana Pérez"),
        new Claim(ClaimTypes.Email, "ana@example.com"),
        new Claim(ClaimTypes.Role, role)
    ]));

    [Fact]
    public async Task A_token_becomes_the_user_with_its_role_and_is_announced()
    {
        var provider = new SessionAuthenticationStateProvider();
        Task<AuthenticationState>? announced = null;
        // The handler keeps the notified state task so the test can await it and compare users.
        provider.AuthenticationStateChanged += state => announced = state;

        await provider.SetTokenAsync(Token("Entrenador"));

        ClaimsPrincipal user = (await provider.GetAuthenticationStateAsync()).User;
        Assert.True(user.Identity?.IsAuthenticated);
        Assert.Equal("Ana Pérez", user.Identity?.Name);
        Assert.True(user.IsInRole("Entrenador"));
        Assert.False(user.IsInRole("Nadador"));
        // The announced state holds the very principal that GetAuthenticationStateAsync returns.
        Assert.Same(user, (await announced!).User);
        Assert.Equal(provider.Token, await SecureStorage.Default.GetAsync("welrorix_token"));
    }

    [Fact]
    public async Task Clearing_signs_out_and_forgets_the_token()
    {
        var provider = new SessionAuthenticationStateProvider();
        await provider.SetTokenAsync(Token("Nadador"));
        // Subscribing after SetTokenAsync means only the notification raised by ClearAsync is
        // captured.
        Task<AuthenticationState>? announced = null;
        provider.AuthenticationStateChanged += state => announced = state;

        await provider.ClearAsync();

        Assert.False((await provider.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
        Assert.False((await announced!).User.Identity?.IsAuthenticated);
        Assert.Null(provider.Token);
        Assert.Null(await SecureStorage.Default.GetAsync("welrorix_token"));
    }

    [Fact]
    public async Task A_stored_token_is_restored_on_start()
    {
        string token = Token("Nadador");
        // The token is stored before the provider is constructed, so the provider must read it
        // from storage.
        await SecureStorage.Default.SetAsync("welrorix_token", token);

        var provider = new SessionAuthenticationStateProvider();
        ClaimsPrincipal user = (await provider.GetAuthenticationStateAsync()).User;

        Assert.True(user.IsInRole("Nadador"));
        Assert.Equal(token, provider.Token);
    }
}
