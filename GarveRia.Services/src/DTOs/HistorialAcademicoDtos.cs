/*
 * Data shapes for a student's academic record. Per-subject rows and per-period summaries roll up
 * into one student detail. Derived properties compute display text, per-credit points, remaining
 * credits, progress and graduation eligibility from the stored numbers. The grade input and result
 * shapes carry a single grade change and the student's updated totals.
 */
namespace GarveRia.Services.DTOs;

public sealed class HistorialMateriaDto
{
    public int HistorialMateriaId { get; set; }
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public int Intento { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public int PeriodoAcademicoId { get; set; }
    public decimal? Calificacion { get; set; }
    /// <summary>
    /// Formats with two decimals in the current culture, for example 87.5 becomes "87.50". A
    /// missing grade shows a dash.
    /// </summary>
    public string CalificacionVisual => Calificacion.HasValue ? $"{Calificacion.Value:N2}" : "—";
    public string Estado { get; set; } = string.Empty;
    public string Literal { get; set; } = string.Empty;
    public decimal PuntosCalidad { get; set; }
    /// <summary>
    /// Quality points per credit, for example 12 points over 3 credits gives 4. Zero or negative
    /// credits give 0 instead of dividing.
    /// </summary>
    public decimal PuntosIndice => Creditos > 0 ? PuntosCalidad / Creditos : 0m;
    public DateTime? FechaCalificacion { get; set; }
    public string RegistradoPor { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// Exact, case-sensitive match on five states. Any other value, including an empty string,
    /// makes the row not gradable.
    /// </summary>
    public bool PuedeCalificarse => Estado is "Inscrita" or "En curso" or "Incompleta" or "Aprobada" or "Reprobada";
}

public sealed class HistorialPeriodoResumenDto
{
    public int PeriodoAcademicoId { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public int CreditosCursados { get; set; }
    public int CreditosAprobados { get; set; }
    public decimal IndicePeriodo { get; set; }
    public int MateriasAprobadas { get; set; }
    public int MateriasReprobadas { get; set; }
}

public sealed class HistorialEstudianteDetalleDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string EstadoAcademico { get; set; } = string.Empty;
    public decimal IndiceAcumulado { get; set; }
    public int CreditosCursados { get; set; }
    public int CreditosAprobados { get; set; }
    public int TotalCreditosCarrera { get; set; }
    /// <summary>
    /// Clamped at zero, so 160 approved out of 150 required gives 0 rather than -10.
    /// </summary>
    public int CreditosPendientes => Math.Max(0, TotalCreditosCarrera - CreditosAprobados);
    /// <summary>
    /// Percent of required credits approved, rounded to 2 decimals with Math.Round's default
    /// to-even rule and capped at 100. For example, 45 of 180 gives 25.00. A total of zero or less
    /// gives 0, which avoids dividing by zero.
    /// </summary>
    public decimal ProgresoPorcentaje => TotalCreditosCarrera <= 0 ? 0m : Math.Min(100m, Math.Round((decimal)CreditosAprobados * 100m / TotalCreditosCarrera, 2));
    /// <summary>
    /// Requires a positive total, so a career with no credits configured never counts as eligible.
    /// </summary>
    public bool ElegibleGraduacion => TotalCreditosCarrera > 0 && CreditosAprobados >= TotalCreditosCarrera;
    public List<HistorialMateriaDto> Materias { get; set; } = [];
    public List<HistorialPeriodoResumenDto> Periodos { get; set; } = [];
}

public sealed class HistorialResumenGeneralDto
{
    public int EstudiantesConHistorial { get; set; }
    public int CalificacionesPendientes { get; set; }
    public int MateriasAprobadas { get; set; }
    public int MateriasReprobadas { get; set; }
    public decimal IndicePromedio { get; set; }
}

public sealed class CalificacionGuardarDto
{
    public int HistorialMateriaId { get; set; }
    /// <summary>
    /// Nullable so a request can leave the numeric grade unset, for instance when only
    /// EstadoEspecial is supplied.
    /// </summary>
    public decimal? Calificacion { get; set; }
    public string EstadoEspecial { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoCorreccion { get; set; } = string.Empty;
}

public sealed class CalificacionResultadoDto
{
    public int HistorialMateriaId { get; set; }
    public string Estado { get; set; } = string.Empty;
    public decimal? Calificacion { get; set; }
    public string Literal { get; set; } = string.Empty;
    public decimal IndiceAcumulado { get; set; }
    public int CreditosAprobados { get; set; }
}
