/*
 * Reads a curriculum PDF page by page and turns its text lines into subject rows, then checks each
 * row. LeerYValidarAsync splits each page into normalized lines and tracks the current semester
 * from section headings. It skips column headers and total lines, and holds partial rows in a
 * pending buffer until one of three row patterns matches. TryParseSubject prefers patterns that
 * carry their own semester and falls back to the heading's semester. Validate marks each row valid
 * or not instead of throwing, and the work runs synchronously inside an already completed task.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class PensumPdfImportService : IPensumPdfImportService
{
    private static readonly Regex SemesterHeadingRegex = new(
        @"^(?:SEMESTRE|CUATRIMESTRE|TRIMESTRE|NIVEL|CICLO)\s*(?:N[ÚU]MERO\s*)?(?<semester>\d{1,2}|I{1,3}|IV|V|VI{0,3}|IX|X|XI|XII)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so an ordinal plus a section keyword anywhere in the line counts as a heading,
    /// with or without accents.
    /// </summary>
    private static readonly Regex OrdinalSemesterRegex = new(
        @"\b(?<ordinal>PRIMER(?:O)?|SEGUNDO|TERCER(?:O)?|CUARTO|QUINTO|SEXTO|S[ÉE]PTIMO|OCTAVO|NOVENO|D[ÉE]CIMO)\s+(?:SEMESTRE|CUATRIMESTRE|TRIMESTRE|NIVEL|CICLO)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive, unlike the row patterns. The lookahead needs at least one letter, so "12"
    /// cannot start a row but "MAT101" can.
    /// </summary>
    private static readonly Regex SubjectStartRegex = new(
        @"^(?=[A-Z0-9._-]*[A-Z])(?<code>[A-Z0-9][A-Z0-9._-]{1,29})\b",
        RegexOptions.Compiled);

    // Un sola línea.
    private static readonly Regex SemesterFirstRegex = new(
        @"^(?<semester>\d{1,2})\s+(?=[A-Z0-9._-]*[A-Z])(?<code>[A-Z0-9][A-Z0-9._-]{1,29})\s+(?<name>.+)\s+(?<credits>\d{1,2})(?:\s+(?<prerequisite>.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Because the name group is greedy, the rightmost pair of numbers before the optional
    /// prerequisite becomes credits and semester.
    /// </summary>
    private static readonly Regex CodeFirstWithSemesterRegex = new(
        @"^(?=[A-Z0-9._-]*[A-Z])(?<code>[A-Z0-9][A-Z0-9._-]{1,29})\s+(?<name>.+)\s+(?<credits>\d{1,2})\s+(?<semester>\d{1,2})(?:\s+(?<prerequisite>.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Formato universitario habitual: Código + Nombre + Créditos + Prerrequisitos.
    // El semestre no es obligatorio, porque el encabezado del semestre aplica estas filas.
    private static readonly Regex CodeFirstCurrentSemesterRegex = new(
        @"^(?=[A-Z0-9._-]*[A-Z])(?<code>[A-Z0-9][A-Z0-9._-]{1,29})\s+(?<name>.+)\s+(?<credits>\d{1,2})(?:\s+(?<prerequisite>(?:[A-Z0-9._-]+(?:\s*[,;+|/]\s*)?)+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Path checks run before the PDF is opened. Both the semester and the pending buffer persist
    /// across lines, and the semester also persists across pages.
    /// </summary>
    public Task<IReadOnlyList<PensumImportItemDto>> LeerYValidarAsync(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath))
            throw new ArgumentException("La ruta del PDF no es válida.", nameof(pdfPath));
        if (!File.Exists(pdfPath))
            throw new FileNotFoundException("No se encontró el archivo PDF.", pdfPath);

        var result = new List<PensumImportItemDto>();
        // Stays null until a heading is seen, so rows without their own semester number cannot be
        // parsed before then.
        int? currentSemester = null;
        // Holds the text of a row that has started but does not yet match any row pattern.
        string? pending = null;

        using var document = PdfDocument.Open(pdfPath);
        foreach (var page in document.GetPages())
        {
            // Page.Text has no line breaks; the content-order extractor puts one between lines.
            foreach (var raw in ContentOrderTextExtractor.GetText(page)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeLine)
                .Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                // Headings are tested before anything else and drop any unfinished pending row, so
                // that row is never emitted.
                if (TryResolveSemester(raw, out var sectionSemester))
                {
                    currentSemester = sectionSemester;
                    pending = null;
                    continue;
                }

                if (IsHeaderOrSummary(raw)) continue;

                // Joins the buffered start to this line so that a row wrapped over several lines
                // can match as one.
                var combined = pending is null ? raw : NormalizeLine($"{pending} {raw}");
                if (TryParseSubject(combined, currentSemester, out var item) && item is not null)
                {
                    Validate(item);
                    result.Add(item);
                    pending = null;
                    continue;
                }

                // Inicia candidato cuando parece inicio de fila.
                if (SubjectStartRegex.IsMatch(raw))
                {
                    pending = raw;
                    continue;
                }

                // Une líneas rotas simples si todavía no es una fila válida.
                if (pending is not null && pending.Length + raw.Length < 700)
                    pending = combined;
            }

            // Flushes the last pending row of the page. Pending is then cleared, so rows never
            // span pages.
            if (pending is not null && TryParseSubject(pending, currentSemester, out var last) && last is not null)
            {
                Validate(last);
                result.Add(last);
            }

            pending = null;
        }

        // An empty result throws rather than returning an empty list.
        if (result.Count == 0)
            throw new InvalidOperationException("No se detectaron materias en el PDF. Para una importación exacta utiliza la plantilla Excel de GARVERIA o un CSV con las columnas Semestre, Código, Materia, Créditos y Prerrequisitos.");

        return Task.FromResult<IReadOnlyList<PensumImportItemDto>>(result);
    }

    /// <summary>
    /// Explicit-semester patterns win even under a heading. "ALG2 Algebra 2 4" yields credits 2 and
    /// semester 4.
    /// </summary>
    private static bool TryParseSubject(string line, int? currentSemester, [NotNullWhen(true)] out PensumImportItemDto? item)
    {
        item = null;

        foreach (var regex in new[] { SemesterFirstRegex, CodeFirstWithSemesterRegex })
        {
            var match = regex.Match(line);
            if (!match.Success) continue;
            item = CreateItem(match, ParseSemester(match.Groups["semester"].Value));
            return true;
        }

        // Without a known heading semester, only lines that state their semester can succeed.
        if (currentSemester is null) return false;
        var currentMatch = CodeFirstCurrentSemesterRegex.Match(line);
        if (!currentMatch.Success) return false;

        item = CreateItem(currentMatch, currentSemester.Value);
        return true;
    }

    /// <summary>
    /// Credits fall back to 0 and an unmatched prerequisite becomes empty. Validate then flags 0
    /// credits.
    /// </summary>
    private static PensumImportItemDto CreateItem(Match match, int semester) => new()
    {
        Codigo = match.Groups["code"].Value.Trim(),
        Materia = CleanSubjectName(match.Groups["name"].Value),
        Creditos = int.TryParse(match.Groups["credits"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 0,
        Semestre = semester,
        Prerrequisito = match.Groups["prerequisite"].Success ? match.Groups["prerequisite"].Value.Trim() : string.Empty
    };

    /// <summary>
    /// Heading numbers outside 1–20 return false, so "SEMESTRE 25" is treated as ordinary row text.
    /// </summary>
    private static bool TryResolveSemester(string line, out int semester)
    {
        var heading = SemesterHeadingRegex.Match(line);
        if (heading.Success)
        {
            semester = ParseSemester(heading.Groups["semester"].Value);
            return semester is >= 1 and <= 20;
        }

        var ordinal = OrdinalSemesterRegex.Match(line);
        if (ordinal.Success)
        {
            semester = NormalizeOrdinal(ordinal.Groups["ordinal"].Value);
            return semester > 0;
        }

        semester = 0;
        return false;
    }

    /// <summary>
    /// Digits are tried first ("01" gives 1), then Roman numerals up to XII. Anything else gives 0,
    /// which Validate rejects.
    /// </summary>
    private static int ParseSemester(string value)
    {
        var normalized = NormalizeText(value);
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
        return normalized switch { "I" => 1, "II" => 2, "III" => 3, "IV" => 4, "V" => 5, "VI" => 6, "VII" => 7, "VIII" => 8, "IX" => 9, "X" => 10, "XI" => 11, "XII" => 12, _ => 0 };
    }

    /// <summary>
    /// Input passes through NormalizeText, so "Séptimo" and "SÉPTIMO" both reach "SEPTIMO".
    /// </summary>
    private static int NormalizeOrdinal(string value) => NormalizeText(value) switch
    {
        "PRIMER" or "PRIMERO" => 1,
        "SEGUNDO" => 2,
        "TERCER" or "TERCERO" => 3,
        "CUARTO" => 4,
        "QUINTO" => 5,
        "SEXTO" => 6,
        "SEPTIMO" => 7,
        "OCTAVO" => 8,
        "NOVENO" => 9,
        "DECIMO" => 10,
        _ => 0
    };

    /// <summary>
    /// Compares accent-free uppercase text, so "Código … Créditos" column headers match. The
    /// trailing space means "TOTALES" is not skipped.
    /// </summary>
    private static bool IsHeaderOrSummary(string line)
    {
        var n = NormalizeText(line);
        if (n.Length == 0) return true;
        return (n.Contains("CODIGO") && n.Contains("CREDITO"))
            || n.StartsWith("TOTAL ", StringComparison.Ordinal)
            || n.StartsWith("SUBTOTAL ", StringComparison.Ordinal)
            || n is "TOTAL" or "SUBTOTAL"
            || n.Contains("PLAN DE ESTUDIO")
            || n.Contains("PENSUM ACADEMICO");
    }

    private static string CleanSubjectName(string value) => Regex.Replace(value.Trim(), @"\s{2,}", " ");

    /// <summary>
    /// Collapses every whitespace run, including tabs, to one space, so the regexes only ever see
    /// single spaces.
    /// </summary>
    private static string NormalizeLine(string? value) => Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>
    /// Decomposes to FormD, drops combining marks and recomposes. "Física" becomes "FISICA" and "Ñ"
    /// becomes "N".
    /// </summary>
    internal static string NormalizeText(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Mutates the item in place, uppercasing the code and prerequisites, and collects every failed
    /// rule. For credits 0 and semester 0, Observacion is "Créditos inválidos, Semestre inválido"
    /// and EsValido is false.
    /// </summary>
    internal static void Validate(PensumImportItemDto item)
    {
        item.Codigo = item.Codigo.Trim().ToUpperInvariant();
        item.Materia = item.Materia.Trim();
        item.Prerrequisito = item.Prerrequisito.Trim().ToUpperInvariant();
        var errors = new List<string>();
        if (item.Codigo.Length is < 2 or > 30) errors.Add("Código inválido");
        if (item.Materia.Length is < 3 or > 160) errors.Add("Materia inválida");
        if (item.Creditos is < 1 or > 12) errors.Add("Créditos inválidos");
        if (item.Semestre is < 1 or > 20) errors.Add("Semestre inválido");
        item.EsValido = errors.Count == 0;
        item.Observacion = errors.Count == 0 ? "Correcto" : string.Join(", ", errors);
    }
}
