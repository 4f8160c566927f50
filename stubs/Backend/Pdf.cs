// Sustituto del backend de Welrorix (no es el backend real): PDF mínimo de líneas de texto en Helvetica.
using System.Text;

namespace Welrorix.Backend;

internal static class Pdf
{
    private const int LinesPerPage = 56, Width = 95;

    /// <summary>Escribe las líneas (partidas a lo ancho) en páginas A4 con la fuente estándar Helvetica.</summary>
    public static byte[] Write(IEnumerable<string> lines)
    {
        var pages = lines.SelectMany(Wrap).Chunk(LinesPerPage).ToList();
        if (pages.Count == 0) pages.Add([]);
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            var text = new StringBuilder("BT /F1 10 Tf 13 TL 50 800 Td\n");
            foreach (var line in page) text.Append('(').Append(Escape(line)).Append(") Tj T*\n");
            text.Append("ET");
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";

        // Latin-1 es de un byte por carácter: las posiciones del xref son longitudes de texto.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    private static string Escape(string line) =>
        new string(line.Select(ch => ch > 255 ? '?' : ch).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static IEnumerable<string> Wrap(string line)
    {
        if (line.Length == 0) yield return line;
        while (line.Length > 0)
        {
            var cut = line.Length <= Width ? line.Length : line.LastIndexOf(' ', Width) is > 0 and var space ? space : Width;
            yield return line[..cut];
            line = line[cut..].TrimStart();
        }
    }
}
