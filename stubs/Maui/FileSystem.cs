// Sustituto de .NET MAUI Essentials (Microsoft.Maui.Storage.FileSystem) para ejecutar la app fuera de MAUI:
// la carpeta de caché es una carpeta bajo la carpeta temporal del sistema.
namespace Microsoft.Maui.Storage;

public sealed class FileSystem
{
    public static FileSystem Current { get; } = new();

    public string CacheDirectory =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welrorix-cache")).FullName;
}
