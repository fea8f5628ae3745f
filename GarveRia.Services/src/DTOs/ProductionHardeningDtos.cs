/*
 * Holds a production diagnostics report: a list of checked areas, each with a status text, plus
 * counts derived from those texts.
 */
namespace GarveRia.Services.DTOs;

public sealed class ProductionDiagnosticItemDto
{
    public string Area { get; set; } = string.Empty;
    public string Status { get; set; } = "Correcto";
    public string Detail { get; set; } = string.Empty;
    public bool IsCritical { get; set; }
}

public sealed class ProductionDiagnosticsReportDto
{
    public List<ProductionDiagnosticItemDto> Items { get; set; } = [];
    public DateTime GeneratedUtc { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Counts match the exact strings "Error" and "Advertencia". The default "Correcto", or any
    /// other spelling or casing, counts toward neither.
    /// </summary>
    public int ErrorCount => Items.Count(x => x.Status == "Error");
    public int WarningCount => Items.Count(x => x.Status == "Advertencia");
    /// <summary>
    /// Readiness depends only on ErrorCount; warnings and IsCritical do not affect it. For example,
    /// 0 errors and 3 warnings gives true.
    /// </summary>
    public bool IsProductionReady => ErrorCount == 0;
}
