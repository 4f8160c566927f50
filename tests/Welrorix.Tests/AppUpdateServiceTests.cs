/*
 * Checks that AppUpdateService reports no update, optional or required, when the backend's latest
 * version is not newer or when the backend cannot be reached. Each test builds the service over an
 * HttpClient whose handler answers every request from a fixed function, so no network is used.
 */
using System.Net;
using System.Text.Json;
using Welrorix.Services;

namespace Welrorix.Tests;

/// <summary>Casos sin actualización; el plazo y la obligación se prueban con el layout (LayoutTests).</summary>
public class AppUpdateServiceTests
{
    /// <summary>
    /// Returns whatever the function yields for every request and ignores the URL. A function that
    /// throws makes the call fail the way a lost connection would.
    /// </summary>
    private sealed class VersionHandler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer());
    }

    private static async Task<AppUpdateService> CheckAsync(string latestVersion, double daysSincePublished)
    {
        // The publish date is set the given number of days in the past, so a 30-day-old release
        // would count as overdue if it were newer.
        string json = JsonSerializer.Serialize(new
        {
            latestVersion,
            releaseNotes = "Mejoras",
            downloadUrl = "https://example.com/welrorix",
            publishedAt = DateTimeOffset.UtcNow.AddDays(-daysSincePublished)
        });
        // The base address lets the service's relative request paths resolve; that host is never
        // contacted.
        var service = new AppUpdateService(new HttpClient(new VersionHandler(() => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        }))
        { BaseAddress = new Uri("http://backend/") });
        await service.CheckAsync();
        return service;
    }

    [Theory]
    [InlineData("1.0.0")]
    [InlineData("0.9.9")]
    public async Task The_same_or_an_older_version_is_no_update_however_old(string latestVersion)
    {
        var service = await CheckAsync(latestVersion, 30);

        Assert.False(service.IsUpdateAvailable);
        Assert.False(service.IsUpdateRequired);
    }

    [Fact]
    public async Task An_unreachable_backend_is_no_update()
    {
        // The test expects CheckAsync to absorb the exception instead of passing it to the caller.
        var service = new AppUpdateService(new HttpClient(new VersionHandler(() => throw new HttpRequestException("sin conexión")))
        { BaseAddress = new Uri("http://backend/") });

        await service.CheckAsync();

        Assert.False(service.IsUpdateAvailable);
        Assert.False(service.IsUpdateRequired);
    }
}
