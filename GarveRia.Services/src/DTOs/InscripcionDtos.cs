/*
 * Immutable init-only data shapes for the enrollment workflow. The create request lists the chosen
 * subjects. The preparation view pairs a student and period with each subject's availability and a
 * go/no-go flag. The result and detail shapes carry the invoice and subject receipt lines. Listing
 * and summary shapes feed the overview screens. All logic here is derived display values or flags
 * computed from the stored fields.
 */
namespace GarveRia.Services.DTOs;

public sealed class InscripcionCrearDto
{
    public int EstudianteId { get; init; }
    public int PeriodoAcademicoId { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset request holds zero subjects rather than null.
    /// </summary>
    public IReadOnlyCollection<int> MateriaIds { get; init; } = Array.Empty<int>();
}

public sealed class InscripcionEstudianteDto
{
    public int EstudianteId { get; init; }
    public string Matricula { get; init; } = string.Empty;
    public string NombreCompleto { get; init; } = string.Empty;
    public int CarreraId { get; init; }
    public string Carrera { get; init; } = string.Empty;
    public string EstadoAcademico { get; init; } = string.Empty;
    public decimal IndiceAcademico { get; init; }
    public bool TieneInscripcionPeriodoActivo { get; init; }
    /// <summary>
    /// Text form of TieneInscripcionPeriodoActivo, for display in student pickers.
    /// </summary>
    public string Disponibilidad => TieneInscripcionPeriodoActivo ? "Ya inscrito" : "Disponible";
}

public sealed class InscripcionMateriaDisponibleDto
{
    public int MateriaId { get; init; }
    public string Codigo { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public int Creditos { get; init; }
    public int Semestre { get; init; }
    public int CupoMaximo { get; init; }
    public int Ocupados { get; init; }
    /// <summary>
    /// Never negative: with a capacity of 30 and 32 seats taken, this gives 0 rather than -2.
    /// </summary>
    public int CuposDisponibles => Math.Max(0, CupoMaximo - Ocupados);
    public string Prerrequisitos { get; init; } = "Sin prerrequisitos";
    public bool PrerrequisitosCumplidos { get; init; }
    public bool YaAprobada { get; init; }
    /// <summary>
    /// Stored as given, not computed here from CuposDisponibles, PrerrequisitosCumplidos or
    /// YaAprobada. Whoever builds the row decides how those combine.
    /// </summary>
    public bool PuedeInscribir { get; init; }
    /// <summary>
    /// Free text set by the builder to explain the availability state next to PuedeInscribir.
    /// </summary>
    public string EstadoDisponibilidad { get; init; } = string.Empty;
}

public sealed class InscripcionPreparacionDto
{
    public int EstudianteId { get; init; }
    public string Matricula { get; init; } = string.Empty;
    public string Estudiante { get; init; } = string.Empty;
    public int CarreraId { get; init; }
    public string Carrera { get; init; } = string.Empty;
    public decimal IndiceAcademico { get; init; }
    public int PeriodoAcademicoId { get; init; }
    public string Periodo { get; init; } = string.Empty;
    public DateTime PeriodoInicio { get; init; }
    public DateTime PeriodoFin { get; init; }
    public int CreditosMaximos { get; init; }
    public decimal CostoPorCredito { get; init; }
    /// <summary>
    /// When false, MensajeBloqueo is the field meant to carry the reason the enrollment cannot be
    /// created.
    /// </summary>
    public bool PuedeCrear { get; init; }
    public string MensajeBloqueo { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a preparation with no subjects can still be enumerated.
    /// </summary>
    public IReadOnlyList<InscripcionMateriaDisponibleDto> Materias { get; init; } = Array.Empty<InscripcionMateriaDisponibleDto>();
}

public sealed class InscripcionResultadoDto
{
    public int InscripcionId { get; init; }
    public int FacturaId { get; init; }
    public string NumeroFactura { get; init; } = string.Empty;
    public DateTime Fecha { get; init; }
    public string Matricula { get; init; } = string.Empty;
    public string Estudiante { get; init; } = string.Empty;
    public string Carrera { get; init; } = string.Empty;
    public string Periodo { get; init; } = string.Empty;
    public int TotalCreditos { get; init; }
    public decimal CostoPorCredito { get; init; }
    public decimal Total { get; init; }
    public IReadOnlyList<InscripcionMateriaComprobanteDto> Materias { get; init; } = Array.Empty<InscripcionMateriaComprobanteDto>();
}

public sealed class InscripcionListaDto
{
    public int InscripcionId { get; init; }
    public DateTime Fecha { get; init; }
    public string Matricula { get; init; } = string.Empty;
    public string Estudiante { get; init; } = string.Empty;
    public string Carrera { get; init; } = string.Empty;
    public string Periodo { get; init; } = string.Empty;
    public int TotalMaterias { get; init; }
    public int TotalCreditos { get; init; }
    public decimal TotalFacturado { get; init; }
    public decimal BalancePendiente { get; init; }
    public string Estado { get; init; } = string.Empty;
    public string NumeroFactura { get; init; } = string.Empty;
    public bool PoseeDocumento { get; init; }
}

public sealed class InscripcionResumenProfesionalDto
{
    public int InscripcionesActivas { get; init; }
    public int EstudiantesInscritos { get; init; }
    public int CreditosInscritos { get; init; }
    public decimal TotalFacturado { get; init; }
    /// <summary>
    /// Default label and a null end date describe the case where no period is active.
    /// </summary>
    public string PeriodoActivo { get; init; } = "Sin período activo";
    public DateTime? FechaFinPeriodo { get; init; }
    public int TotalesInscripciones { get; init; }
    public int Anuladas { get; init; }
    public int Procesadas { get; init; }
    public int Pendientes { get; init; }
    public decimal TotalPagadoAplicado { get; init; }
}

public sealed class InscripcionDetalleProfesionalDto
{
    public int InscripcionId { get; init; }
    public DateTime Fecha { get; init; }
    public string Matricula { get; init; } = string.Empty;
    public string Estudiante { get; init; } = string.Empty;
    public string Documento { get; init; } = string.Empty;
    public string Carrera { get; init; } = string.Empty;
    public string Periodo { get; init; } = string.Empty;
    public DateTime PeriodoInicio { get; init; }
    public DateTime PeriodoFin { get; init; }
    public string Estado { get; init; } = string.Empty;
    public int TotalMaterias { get; init; }
    public int TotalCreditos { get; init; }
    public int FacturaId { get; init; }
    public string NumeroFactura { get; init; } = string.Empty;
    public decimal Subtotal { get; init; }
    public decimal Descuento { get; init; }
    public decimal Total { get; init; }
    public decimal BalancePendiente { get; init; }
    public bool TienePagos { get; init; }
    /// <summary>
    /// Cancellation needs both a state other than "Anulada" and no recorded payments. The state
    /// check ignores case, so "ANULADA" also blocks it. For example, "Activa" with TienePagos false
    /// gives true, and the same state with payments gives false.
    /// </summary>
    public bool PuedeAnular => !Estado.Equals("Anulada", StringComparison.OrdinalIgnoreCase) && !TienePagos;
    public IReadOnlyList<InscripcionMateriaComprobanteDto> Materias { get; init; } = Array.Empty<InscripcionMateriaComprobanteDto>();
    public IReadOnlyList<InscripcionComprobanteFacturaDto> Facturas { get; init; } = Array.Empty<InscripcionComprobanteFacturaDto>();
}
