// Sustituto de .NET MAUI Essentials (Microsoft.Maui.ApplicationModel.DataTransfer.Share) para ejecutar la app fuera de MAUI:
// no abre la hoja de compartir del sistema; escribe en la consola una línea con el archivo recibido.
namespace Microsoft.Maui.ApplicationModel.DataTransfer;

public sealed record ShareFile(string FullPath);

public sealed record ShareFileRequest(string Title, ShareFile File);

public sealed class Share
{
    public static Share Default { get; } = new();

    public Task RequestAsync(ShareFileRequest request)
    {
        Console.WriteLine($"Compartir \"{request.Title}\": {request.File.FullPath}");
        return Task.CompletedTask;
    }
}
