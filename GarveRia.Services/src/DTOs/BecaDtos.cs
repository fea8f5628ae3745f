/*
 * Carries scholarship and discount data to the screens: programme rows, a summary, eligible
 * students, assignments and their detail with applications, invoices a benefit could reduce, and
 * the result of applying one. Only BecaProgramaListaDto computes anything, formatting its value
 * and validity period for display; the other types are plain data filled in by the service layer,
 * including totals, counts and estimates.
 */
namespace GarveRia.Services.DTOs;

public sealed class BecaProgramaListaDto
{
    public int BecaDescuentoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string TipoBeneficio { get; set; } = string.Empty;
    public string Modalidad { get; set; } = string.Empty;
    /// <summary>
    /// The percentage or the fixed amount, whichever the modality uses.
    /// </summary>
    public decimal Valor { get; set; }
    /// <summary>
    /// Optional cap; null means no maximum is carried.
    /// </summary>
    public decimal? MontoMaximo { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    /// <summary>
    /// Optional period and career ids, each paired with a display name string that defaults to
    /// empty.
    /// </summary>
    public int? PeriodoAcademicoId { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public int? CarreraId { get; set; }
    public string Carrera { get; set; } = string.Empty;
    public bool RequiereAprobacion { get; set; }
    /// <summary>
    /// Null when no cap on beneficiaries is set, unlike the per-student limit, which is always a
    /// number.
    /// </summary>
    public int? LimiteBeneficiarios { get; set; }
    public int LimiteUsosPorEstudiante { get; set; }
    public bool Activa { get; set; }
    /// <summary>
    /// Vigente is separate from Activa and is supplied by the caller; nothing here derives it from
    /// the dates.
    /// </summary>
    public bool Vigente { get; set; }
    public int AsignacionesAprobadas { get; set; }
    public decimal TotalAplicado { get; set; }

    /// <summary>
    /// Only the exact text "Monto fijo" formats as money; any other modality prints a percentage,
    /// e.g. Valor 15 gives "15.00%", while Monto fijo with 2500 gives "RD$ 2,500.00" under an en-US
    /// style culture.
    /// </summary>
    public string ValorVisual => Modalidad == "Monto fijo" ? $"RD$ {Valor:N2}" : $"{Valor:N2}%";
    /// <summary>
    /// Without FechaFin the text reads "Desde" plus the start date; with it, both dates are joined
    /// by " - ", each formatted dd/MM/yyyy.
    /// </summary>
    public string VigenciaVisual => FechaFin.HasValue ? $"{FechaInicio:dd/MM/yyyy} - {FechaFin.Value:dd/MM/yyyy}" : $"Desde {FechaInicio:dd/MM/yyyy}";
}

public sealed class BecaResumenDto
{
    public int ProgramasActivos { get; set; }
    public int SolicitudesPendientes { get; set; }
    public int BeneficiariosAprobados { get; set; }
    public int AplicacionesActivas { get; set; }
    public decimal TotalOtorgado { get; set; }
}

public sealed class BecaEstudianteDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public int CarreraId { get; set; }
    public string Carrera { get; set; } = string.Empty;
    public string EstadoAcademico { get; set; } = string.Empty;
    public decimal IndiceAcademico { get; set; }
}

public sealed class BecaAsignacionCrearDto
{
    public int BecaDescuentoId { get; set; }
    public int EstudianteId { get; set; }
    /// <summary>
    /// Both texts are nullable here, unlike in the detail DTO, where they default to empty.
    /// </summary>
    public string? MotivoSolicitud { get; set; }
    public string? Observaciones { get; set; }
}

public sealed class BecaAsignacionListaDto
{
    public int BecaAsignacionId { get; set; }
    public int BecaDescuentoId { get; set; }
    public string CodigoBeneficio { get; set; } = string.Empty;
    public string Beneficio { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public DateTime FechaSolicitud { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Modalidad { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    /// <summary>
    /// Count and sum of the assignment's applications, supplied by the caller.
    /// </summary>
    public int UsosAplicados { get; set; }
    public decimal TotalAplicado { get; set; }
}

public sealed class BecaDetalleDto
{
    public int BecaAsignacionId { get; set; }
    public string CodigoBeneficio { get; set; } = string.Empty;
    public string Beneficio { get; set; } = string.Empty;
    public string TipoBeneficio { get; set; } = string.Empty;
    public string Modalidad { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public decimal? MontoMaximo { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaSolicitud { get; set; }
    public string MotivoSolicitud { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoResolucion { get; set; } = string.Empty;
    public string UsuarioSolicitante { get; set; } = string.Empty;
    public string UsuarioAprobador { get; set; } = string.Empty;
    public DateTime? FechaResolucion { get; set; }
    public int LimiteUsos { get; set; }
    /// <summary>
    /// Starts as an empty list, so the detail view can bind without a null check.
    /// </summary>
    public List<BecaAplicacionDto> Aplicaciones { get; set; } = new();
}

public sealed class BecaAplicacionDto
{
    public int BecaAplicacionId { get; set; }
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal MontoAplicado { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Nullable reversal date, alongside a reason string that defaults to empty.
    /// </summary>
    public DateTime? FechaReversion { get; set; }
    public string MotivoReversion { get; set; } = string.Empty;
}

public sealed class BecaFacturaElegibleDto
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal DescuentoActual { get; set; }
    public decimal Total { get; set; }
    public decimal BalancePendiente { get; set; }
    /// <summary>
    /// Estimate supplied by the caller for display; it is not computed here from Subtotal or Valor.
    /// </summary>
    public decimal BeneficioEstimado { get; set; }
}

public sealed class BecaAplicacionResultadoDto
{
    public int BecaAplicacionId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public decimal MontoAplicado { get; set; }
    /// <summary>
    /// Invoice total and balance after the benefit, as reported back to the screen.
    /// </summary>
    public decimal NuevoTotalFactura { get; set; }
    public decimal NuevoBalance { get; set; }
}
