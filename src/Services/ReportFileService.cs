using Microsoft.Extensions.Configuration;

namespace Welrorix.Services;

/// <summary>
/// Guarda los reportes descargados en la carpeta de descargas del usuario
/// ("Descargas"), o en la carpeta del ajuste <c>Reports:Folder</c> cuando existe.
/// </summary>
public sealed class ReportFileService
{
    private readonly IConfiguration _configuration;

    public ReportFileService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<string> SaveAsync(string fileName, byte[] content, string contentType)
    {
        string folder = _configuration["Reports:Folder"] is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Descargas");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, fileName);
        await File.WriteAllBytesAsync(path, content);
        return path;
    }
}
