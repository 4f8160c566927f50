// Sustituto de .NET MAUI Essentials (Microsoft.Maui.Storage.SecureStorage) para ejecutar la app fuera de MAUI:
// guarda los valores en memoria mientras la app corre, como un único dispositivo. No cifra ni persiste nada.
using System.Collections.Concurrent;

namespace Microsoft.Maui.Storage;

public sealed class SecureStorage
{
    private readonly ConcurrentDictionary<string, string> values = new();

    public static SecureStorage Default { get; } = new();

    public Task<string?> GetAsync(string key) =>
        Task.FromResult(values.TryGetValue(key, out string? value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        values[key] = value;
        return Task.CompletedTask;
    }

    public bool Remove(string key) => values.TryRemove(key, out _);
}
