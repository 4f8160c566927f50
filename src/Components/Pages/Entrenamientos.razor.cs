/*
 * Turns free-text training lines into structured rows and formats them for display. Tokens are
 * read as a count and distance ("4x100"), an optional pace ("p1:30"), a rest ("d30" or "des
 * 1:30"), and words looked up in the catalog lists held in the fields; paces are kept as
 * minutes×100+seconds. Parenthesised comments are checked with TryValidateParentheticalComments
 * and then stripped, either fully or by blanking them out so that text positions stay aligned. The
 * formatting helpers turn paces, durations and per-group meter totals into display strings, using
 * "-" when there is nothing to show. The lists, summary strings and suggestion positions below
 * hold the page's loaded catalogs and its current preview.
 */
using System.Linq;
using System.Security.Claims;
using System.Text;
using Welrorix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Welrorix.Components.Pages;

[Route("/entrenamientos")]
public partial class Entrenamientos : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns true only for a positive rest. A token such as "d30" is checked first, and the first
    /// one whose value parses decides the result. Only if none does, the token after "des" or
    /// "descanso" is read: "1:30" gives 90 seconds and "2" gives 2×60 = 120.
    /// </summary>
    private static bool TryParseRest(IReadOnlyList<string> parts, out double seconds)
    {
        seconds = 0;
        foreach (var part in parts)
        {
            if (part.Length <= 1)
            {
                continue;
            }

            var start = part[0];
            if ((start == 'd' || start == 'D') && TryParseStepValue(part[1..], out var value))
            {
                seconds = StepToSeconds(value);
                // A zero result still returns here, so later tokens are never checked.
                return seconds > 0;
            }
        }

        var restIndex = -1;
        for (var i = 0; i < parts.Count; i++)
        {
            if (string.Equals(parts[i], "des", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parts[i], "descanso", StringComparison.OrdinalIgnoreCase))
            {
                restIndex = i;
                break;
            }
        }

        if (restIndex < 0 || restIndex + 1 >= parts.Count)
        {
            return false;
        }

        var raw = parts[restIndex + 1].Trim();
        if (raw.Contains(':'))
        {
            var split = raw.Split(':');
            if (split.Length == 2 && double.TryParse(split[0], out var minutes) && double.TryParse(split[1], out var restSeconds))
            {
                seconds = minutes * 60 + restSeconds;
                return seconds > 0;
            }
        }

        if (double.TryParse(raw, out var minutesOnly))
        {
            seconds = minutesOnly * 60;
            return seconds > 0;
        }

        return false;
    }

    /// <summary>
    /// Normalizing first means spacing and punctuation do not matter, so "Pechistas!" still counts.
    /// </summary>
    private static bool IsPechistasText(string text)
    {
        return NormalizeCatalogText(text).Contains("pechistas", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops everything inside parentheses, including nested ones. "4x100 (suave) p1:30" becomes
    /// "4x100  p1:30". A ')' with nothing open is kept, and a '(' that is never closed drops the
    /// rest of the text.
    /// </summary>
    private static string RemoveParentheticalComments(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('('))
        {
            return text;
        }

        var clean = new StringBuilder(text.Length);
        var depth = 0;
        foreach (var character in text)
        {
            if (character == '(')
            {
                depth++;
                continue;
            }

            if (character == ')' && depth > 0)
            {
                depth--;
                continue;
            }

            if (depth == 0)
            {
                clean.Append(character);
            }
        }

        return clean.ToString();
    }

    /// <summary>
    /// Each input character yields exactly one output character, so the result has the same length
    /// as the input. Comment text becomes spaces while line breaks and tabs are kept, so offsets
    /// and line numbers still match the original text.
    /// </summary>
    private static string RemoveParentheticalCommentsPreservingLayout(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('('))
        {
            return text;
        }

        var clean = new StringBuilder(text.Length);
        var depth = 0;
        foreach (var character in text)
        {
            if (character == '(')
            {
                depth++;
                clean.Append(' ');
                continue;
            }

            if (character == ')' && depth > 0)
            {
                depth--;
                clean.Append(' ');
                continue;
            }

            if (depth > 0 && character is not '\r' and not '\n' and not '\t')
            {
                clean.Append(' ');
            }
            else
            {
                clean.Append(character);
            }
        }

        return clean.ToString();
    }

    /// <summary>
    /// Allows only one level of parentheses, so the stripping helpers see well-formed input. Line
    /// and column in the messages are 1-based, and '\r' counts as a column. Null or empty text is
    /// valid.
    /// </summary>
    private static bool TryValidateParentheticalComments(string? text, out string errorMessage)
    {
        var depth = 0;
        var line = 1;
        var column = 0;

        foreach (var character in text ?? string.Empty)
        {
            if (character == '\n')
            {
                line++;
                column = 0;
                continue;
            }

            column++;

            if (character == '(')
            {
                if (depth > 0)
                {
                    errorMessage = $"No se puede guardar el entrenamiento: hay paréntesis anidados en la línea {line}, columna {column}. Los comentarios deben usar un solo par de paréntesis sin anidarlos.";
                    return false;
                }

                depth++;
                continue;
            }

            if (character == ')')
            {
                if (depth == 0)
                {
                    errorMessage = $"No se puede guardar el entrenamiento: hay un paréntesis de cierre sin apertura en la línea {line}, columna {column}.";
                    return false;
                }

                depth--;
            }
        }

        if (depth > 0)
        {
            errorMessage = "No se puede guardar el entrenamiento: hay un paréntesis de apertura sin cierre. Revisa los comentarios entre paréntesis.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// The last number is the distance and the product of the others is the quantity. "2 x 4x100"
    /// yields [2, 4, 100], so quantity 2×4 = 8 and distance 100. A single "400" gives 1×400, and no
    /// numbers gives 1×0.
    /// </summary>
    private (int Quantity, int Distance) BuscarCantidad(IEnumerable<string> parts)
    {
        var values = new List<int>();
        foreach (var part in parts)
        {
            AddNumericParts(part, values);
        }

        var distance = values.LastOrDefault();
        var quantity = values.Count switch
        {
            0 => 1,
            1 => 1,
            _ => values.Take(values.Count - 1).Aggregate(1, (total, value) => total * value)
        };

        return (quantity, distance);
    }

    /// <summary>
    /// The token is lowered only for the test; ParsePaso reads the prefix itself.
    /// </summary>
    private double BuscarPaso(IEnumerable<string> parts)
    {
        return ParsePaso(parts.FirstOrDefault(x => IsStepToken(x.Trim().ToLowerInvariant())));
    }

    private List<ApiLookupItem> BuscarEstilo(IEnumerable<string> tokens) => Find(styles, tokens);

    /// <summary>
    /// An item matches when its normalized abbreviation equals a normalized token, or when its
    /// normalized name appears anywhere in the normalized line. Because &amp;&amp; binds tighter
    /// than ||, each half requires its own non-blank value.
    /// </summary>
    private List<ApiLookupItem> BuscarEquipamiento(string clean, IEnumerable<string> tokens)
    {
        var normalizedLine = NormalizeCatalogText(clean);
        return equipments
            .Where(x =>
            {
                var abbreviation = NormalizeCatalogText(x.Abreviatura);
                var name = NormalizeCatalogText(x.Nombre);
                return !string.IsNullOrWhiteSpace(abbreviation) && tokens.Any(t => string.Equals(NormalizeCatalogText(t), abbreviation, StringComparison.OrdinalIgnoreCase)) ||
                       !string.IsNullOrWhiteSpace(name) && normalizedLine.Contains(name, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
    }

    /// <summary>
    /// Keeps only lower-cased letters and digits, so "Pull-Buoy " becomes "pullbuoy".
    /// </summary>
    private static string NormalizeCatalogText(string? value)
    {
        return new string((value ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    private ApiLookupItem? BuscarIntensidad(IEnumerable<string> tokens) => Find(intensities, tokens).FirstOrDefault();

    private ApiLookupItem? BuscarTipoSerie(IEnumerable<string> tokens) => Find(seriesTypes, tokens).FirstOrDefault();

    /// <summary>
    /// Takes the first work, in catalog order, whose Detalle appears as a substring of the line.
    /// </summary>
    private ApiWorkItem? BuscarTrabajo(string clean)
    {
        return works.FirstOrDefault(x =>
            !string.IsNullOrWhiteSpace(x.Detalle) &&
            clean.Contains(x.Detalle, StringComparison.OrdinalIgnoreCase));
    }

    private List<ApiGroup> BuscarGrupos(IEnumerable<string> tokens)
    {
        var matches = groups.Where(x => tokens.Any(t => !string.IsNullOrWhiteSpace(x.Nombre) && t.Contains(x.Nombre, StringComparison.OrdinalIgnoreCase))).ToList();
        if (matches.Count == 0)
        {
            var all = groups.FirstOrDefault(x => x.Todos);
            if (all is not null)
            {
                matches.Add(all);
            }
        }

        return matches;
    }

    /// <summary>
    /// Step tokens are skipped so a pace is not taken as a count. In "4x100" both sides are added;
    /// in "100x" only 100 is. Rest tokens such as "d30" add nothing because they fail int parsing.
    /// </summary>
    private static void AddNumericParts(string token, List<int> values)
    {
        var clean = token.Trim().ToLowerInvariant();
        if (clean.Length == 0 || IsStepToken(clean))
        {
            return;
        }

        var x = clean.IndexOf('x');
        if (x >= 0)
        {
            if (int.TryParse(clean[..x], out var left)) values.Add(left);
            if (x < clean.Length - 1 && int.TryParse(clean[(x + 1)..], out var right)) values.Add(right);
            return;
        }

        if (int.TryParse(clean, out var value)) values.Add(value);
    }

    /// <summary>
    /// Any token containing 'x' counts, as does an empty one, because All is true on an empty
    /// string.
    /// </summary>
    private static bool IsNumericPart(string token)
    {
        var clean = token.Trim().ToLowerInvariant();
        return IsStepToken(clean) || IsRestToken(clean) || clean == "x" || clean.All(char.IsDigit) || clean.Contains('x');
    }

    /// <summary>
    /// Expects an already lower-cased token.
    /// </summary>
    private static bool IsRestToken(string token)
    {
        return token.Length > 1 && token[0] == 'd' && TryParseStepValue(token[1..], out _);
    }

    /// <summary>
    /// Prefix 'p' or '@' gives a positive pace and 'c' a negative one (see ParsePaso). The prefix
    /// must be lower-case here.
    /// </summary>
    private static bool IsStepToken(string token)
    {
        return token.Length > 1 && (token[0] == 'p' || token[0] == 'c' || token[0] == '@') &&
               TryParseStepValue(token[1..], out _);
    }

    private static double ParsePaso(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return 0;
        }

        var clean = token.Trim();
        if (!TryParseStepValue(clean[1..], out var encoded))
        {
            return 0;
        }

        // The sign carries the prefix. A negative value is later handled by FormatSeriesStep
        // through SeriesDurationSeconds instead of being shown directly.
        return char.ToLowerInvariant(clean[0]) == 'c' ? -encoded : encoded;
    }

    /// <summary>
    /// "1:30" and "1.30" both encode to 1×100+30 = 130. Seconds must be 0–59 and both sides must be
    /// present. Plain digits are kept as they are, so "90" encodes to 90.
    /// </summary>
    private static bool TryParseStepValue(string value, out double encoded)
    {
        encoded = 0;
        var separator = value.IndexOfAny(['.', ':']);
        if (separator > 0 && separator < value.Length - 1 &&
            int.TryParse(value[..separator], out var minutes) &&
            int.TryParse(value[(separator + 1)..], out var seconds) &&
            seconds >= 0 &&
            seconds < 60)
        {
            encoded = minutes * 100 + seconds;
            return true;
        }

        return value.All(char.IsDigit) && double.TryParse(value, out encoded);
    }

    /// <summary>
    /// Splits the encoded value back apart: 130 gives 1 and 30, so "1:30". The sign is dropped.
    /// </summary>
    private static string FormatStep(double paso)
    {
        paso = Math.Abs(paso);
        var minutes = (int)(paso / 100);
        var seconds = (int)(paso % 100);
        return $"{minutes}:{seconds:00}";
    }

    /// <summary>
    /// A positive pace is shown as written. A negative one is converted to time per 100 m from the
    /// series duration: 4×100 lasting 400 s gives 400×100/400 = 100 s, shown as "1:40".
    /// </summary>
    private static string FormatSeriesStep(int quantity, int distance, double paso)
    {
        if (paso > 0)
        {
            return FormatStep(paso);
        }

        if (paso >= 0 || quantity <= 0 || distance <= 0)
        {
            return "-";
        }

        var meters = quantity * distance;
        var totalSeconds = SeriesDurationSeconds(quantity, distance, paso);
        return FormatSeconds(totalSeconds * 100 / meters);
    }

    /// <summary>
    /// Series with extra time are left out of both sums. For example, 800 m in 960 s gives
    /// 960×100/800 = 120, shown as "2:00".
    /// </summary>
    private static string FormatAverageStep(IReadOnlyList<ApiSeriesDetail> series)
    {
        var meters = series.Where(x => x.TiempoExtraSegundos <= 0).Sum(x => x.Cantidad);
        if (meters <= 0)
        {
            return "-";
        }

        var seconds = series.Where(x => x.TiempoExtraSegundos <= 0).Sum(x => x.TiempoSegundos);
        return FormatSeconds(seconds * 100 / meters);
    }

    /// <summary>
    /// Rounds to whole seconds and clamps negatives to zero before formatting.
    /// </summary>
    private static string FormatSeconds(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }

    /// <summary>
    /// Unlike FormatSeconds, it neither rounds nor clamps the value.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var value = TimeSpan.FromSeconds(seconds);
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }

    /// <summary>
    /// Blank entries are dropped, and duplicates are compared without case, so the first spelling
    /// is kept.
    /// </summary>
    private static IEnumerable<string> DistinctValues(IEnumerable<string> values)
    {
        return values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static string JoinSeries(IEnumerable<string> values)
    {
        return string.Join(", ", DistinctValues(values).DefaultIfEmpty("-"));
    }

    private static string GroupTotals(IReadOnlyList<ApiSeriesDetail> series)
    {
        var totals = series
            .SelectMany(x => (x.Grupos.Count == 0 ? ["Todos"] : x.Grupos)
                .Select(name => IsPechistasText(x.LoQueEscribio) ? name + " - Pechistas" : name))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .GroupBy(x => x)
            .Select(g => $"{g.Key}: {series.Where(s => (s.Grupos.Count == 0 ? new[] { "Todos" } : s.Grupos).Select(name => IsPechistasText(s.LoQueEscribio) ? name + " - Pechistas" : name).Contains(g.Key, StringComparer.OrdinalIgnoreCase)).Sum(s => s.Cantidad)} m");
        return string.Join(", ", totals.DefaultIfEmpty("-"));
    }

    /// <summary>
    /// Only whole-token matches on abbreviation or name count, ignoring case. Unlike
    /// BuscarEquipamiento, nothing is normalized here.
    /// </summary>
    private static List<ApiLookupItem> Find(IEnumerable<ApiLookupItem> catalog, IEnumerable<string> tokens)
    {
        return catalog
            .Where(x => tokens.Any(t => string.Equals(t, x.Abreviatura, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(t, x.Nombre, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    [Inject]
    private WelrorixApiClient Api { get; set; } = default!;

    private readonly List<ApiSession> sessions = new();
    private readonly List<ApiTeam> teams = new();
    private readonly List<ApiFolder> folders = new();
    private readonly List<ApiSavedWork> savedWorks = new();
    private string modelSeriesSearch = string.Empty;
    private string modelSeriesName = string.Empty;
    private readonly List<ApiCourse> courses = new();
    private readonly List<ApiLookupItem> styles = new();
    private readonly List<ApiLookupItem> equipments = new();
    private readonly List<ApiLookupItem> intensities = new();
    private readonly List<ApiLookupItem> seriesTypes = new();
    private readonly List<ApiWorkItem> works = new();
    private readonly List<ApiGroup> groups = new();
    private string userId = string.Empty;
    private bool loadingSessions = true;
    private DateTime sessionDay = DateTime.Today;
    private TimeOnly sessionTime = TimeOnly.FromDateTime(DateTime.Now);
    private string writtenText = "";
    private List<PreviewRow> convertedSeries = new();
    private string SerieEstilosUsados = "-";
    private string SerieIntensidad = "-";
    private string SerieEquipamientosUsados = "-";
    private string SerieTipo = "-";
    private string SeriePaso = "-";
    private string SerieGrupos = "-";
    private string ListadoGrupos = "-";
    private string SerieTrabajos = "-";
    private string ListadoTrabajos = "-";
    private string SerieCantidadTrabajo = "-";
    private string SerieTexto = string.Empty;
    private int suggestionStart = -1;
    private int suggestionCaret = -1;
    private IReadOnlyList<ApiWorkItem> workSuggestions = Array.Empty<ApiWorkItem>();
    private int groupSuggestionStart = -1;
    private IReadOnlyList<GroupSuggestion> groupSuggestions = Array.Empty<GroupSuggestion>();
    private readonly List<ApiPechista> pechistas = new();
    private string graphCategory = "intensidad";
    private string sessionActionMode = string.Empty;
    private DateTime sessionActionDateTime = DateTime.Now;

    /// <summary>
    /// Pairs each internal category key with its display label.
    /// </summary>
    private static readonly (string Category, string Name)[] GraphCategories =
    [
        ("trabajo", "Trabajo"),
        ("grupo", "Grupos"),
        ("intensidad", "Intensidad"),
        ("tipo", "Tipo"),
        ("estilo", "Estilos"),
        ("equipamiento", "Equipamiento")
    ];

    /// <summary>
    /// One parsed line of the preview. The Id fields and Id lists carry the catalog matches
    /// alongside their display strings.
    /// </summary>
    private sealed record PreviewRow(
        int Cantidad,
        int Distancia,
        double Paso,
        string Resto,
        string Estilos,
        string Equipamiento,
        string Intensidad,
        string Tipo,
        string Trabajo,
        int IntensidadId,
        int TipoSerieId,
        int TrabajoId,
        IReadOnlyList<int> EstiloIds,
        IReadOnlyList<int> EquipamientoIds,
        IReadOnlyList<int> GrupoIds,
        bool IsPechistas,
        bool IsRest,
        double RestSeconds)
    {
        /// <summary>
        /// Rebuilds a short label from the count, the distance and the leftover text.
        /// </summary>
        public string Text => $"{Cantidad}x{Distancia} {Resto}";
    }
}
