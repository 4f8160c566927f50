using System.Net.Http.Json;

namespace Welrorix.Services;

/// <summary>Versión publicada de la app, según el backend.</summary>
public sealed record AppVersionInfo(string LatestVersion, string? ReleaseNotes, string? DownloadUrl, DateTimeOffset PublishedAt);

/// <summary>
/// Consulta la última versión publicada. Una versión nueva se puede posponer
/// tres días desde su publicación; después la actualización es obligatoria.
/// </summary>
public sealed class AppUpdateService
{
    private const int GraceDays = 3;
    private readonly HttpClient _httpClient;

    public AppUpdateService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public AppVersionInfo? VersionInfo { get; private set; }

    public bool IsUpdateAvailable { get; private set; }

    public int GraceDaysRemaining { get; private set; } = GraceDays;

    public bool IsUpdateRequired => IsUpdateAvailable && GraceDaysRemaining == 0;

    public async Task CheckAsync()
    {
        try
        {
            var info = await _httpClient.GetFromJsonAsync<AppVersionInfo>("api/app/version");
            if (info is null || !Version.TryParse(info.LatestVersion, out Version? latest))
            {
                return;
            }

            Version current = typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(0, 0);
            VersionInfo = info;
            IsUpdateAvailable = Normalize(latest) > Normalize(current);
            int elapsedDays = (int)(DateTimeOffset.UtcNow - info.PublishedAt).TotalDays;
            GraceDaysRemaining = Math.Max(0, GraceDays - elapsedDays);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Sin conexión con el backend la app sigue como si no hubiera actualización.
        }
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
