using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

/// <summary>
/// Reads a pensum from Excel (.xlsx, .xlsm) or CSV with the columns Semestre, Código, Materia,
/// Créditos and Prerrequisitos, found by their header names; a PDF goes to the PDF reader. Every
/// row is validated as the PDF reader does, and an empty result is returned as is.
/// </summary>
public sealed class PensumImportService : IPensumImportService
{
    private static readonly string[] Columnas = ["Semestre", "Código", "Materia", "Créditos", "Prerrequisitos"];
    private readonly IPensumPdfImportService _pdfImportService;

    public PensumImportService(IPensumPdfImportService pdfImportService)
    {
        _pdfImportService = pdfImportService;
    }

    public Task<IReadOnlyList<PensumImportItemDto>> LeerYValidarAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("La ruta del archivo no es válida.", nameof(filePath));
        if (!File.Exists(filePath))
            throw new FileNotFoundException("No se encontró el archivo del pensum.", filePath);

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".pdf") return _pdfImportService.LeerYValidarAsync(filePath);

        var rows = extension switch
        {
            ".xlsx" or ".xlsm" => LeerExcel(filePath),
            ".csv" => LeerCsv(filePath),
            _ => throw new InvalidOperationException("Formato no compatible. Utiliza Excel (.xlsx, .xlsm), CSV o PDF.")
        };
        return Task.FromResult<IReadOnlyList<PensumImportItemDto>>(CrearItems(rows));
    }

    public Task CrearPlantillaExcelAsync(string filePath)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Pensum");
        for (var i = 0; i < Columnas.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = Columnas[i];
            sheet.Column(i + 1).Width = i == 2 ? 40 : 18;
        }

        sheet.Row(1).Style.Font.Bold = true;
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }

    private static List<string[]> LeerExcel(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        var sheet = workbook.Worksheets.First();
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        return sheet.RowsUsed()
            .Select(row => Enumerable.Range(1, lastColumn).Select(c => row.Cell(c).Value.ToString(CultureInfo.InvariantCulture)).ToArray())
            .ToList();
    }

    private static List<string[]> LeerCsv(string filePath)
    {
        var lines = File.ReadAllLines(filePath, Encoding.UTF8).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (lines.Count == 0) return [];
        // A spreadsheet saved with a Spanish locale separates with ';', otherwise ',' is used.
        var separator = lines[0].Count(x => x == ';') > lines[0].Count(x => x == ',') ? ';' : ',';
        return lines.Select(x => SplitCsvLine(x, separator)).ToList();
    }

    private static string[] SplitCsvLine(string line, char separator)
    {
        // Quoted fields may hold the separator ("MAT-101, FIS-101") and doubled quotes.
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
            else if (ch == '"') quoted = !quoted;
            else if (ch == separator && !quoted) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }

        fields.Add(current.ToString());
        return fields.ToArray();
    }

    private static List<PensumImportItemDto> CrearItems(List<string[]> rows)
    {
        if (rows.Count == 0) return [];

        // The first row is the header; columns are matched without accents or case, so
        // "CODIGO" and "Créditos" are found as well as the template's own names.
        var header = rows[0].Select(PensumPdfImportService.NormalizeText).ToList();
        int Find(string name) => header.FindIndex(x => x.StartsWith(name, StringComparison.Ordinal));
        var semestre = Find("SEMESTRE");
        var codigo = Find("CODIGO");
        var materia = Find("MATERIA");
        var creditos = Find("CREDITO");
        var prerrequisito = Find("PRERREQUISITO");
        if (semestre < 0 || codigo < 0 || materia < 0 || creditos < 0)
            throw new InvalidOperationException("El archivo debe incluir las columnas Semestre, Código, Materia, Créditos y, opcionalmente, Prerrequisitos.");

        var result = new List<PensumImportItemDto>();
        foreach (var row in rows.Skip(1).Where(r => r.Any(x => !string.IsNullOrWhiteSpace(x))))
        {
            string Cell(int index) => index >= 0 && index < row.Length ? row[index].Trim() : string.Empty;
            // A missing or non-integer number stays 0, which Validate reports as out of range.
            var item = new PensumImportItemDto
            {
                Semestre = int.TryParse(Cell(semestre), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0,
                Codigo = Cell(codigo),
                Materia = Cell(materia),
                Creditos = int.TryParse(Cell(creditos), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 0,
                Prerrequisito = Cell(prerrequisito)
            };
            PensumPdfImportService.Validate(item);
            result.Add(item);
        }

        return result;
    }
}
