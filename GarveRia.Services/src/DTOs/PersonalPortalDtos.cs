/*
 * Holds mutable data carriers for a student's personal portal: a dashboard, a career and pensum
 * overview, a semester overview and a finance overview, each with its own row type. Every
 * top-level DTO has a TienePerfil flag, and its text fields default to Spanish placeholder
 * messages, so a newly constructed instance already reads as an empty profile. The dashboard and
 * the semester overview share PersonalMateriaActualDto rows. The career overview holds pensum rows
 * and the finance overview holds movement rows. All list properties start as empty lists rather
 * than null.
 */
namespace GarveRia.Services.DTOs;

public sealed class PersonalDashboardDto
{
    public bool TienePerfil { get; set; }
    /// <summary>
    /// Nullable, so a dashboard can exist without a student id; it stays null unless a caller sets
    /// it.
    /// </summary>
    public int? EstudianteId { get; set; }
    public string Nombre { get; set; } = "Estudiante";
    public string Carrera { get; set; } = "Completa tu perfil";
    public string PeriodoActual { get; set; } = "Sin semestre activo";
    public decimal IndiceAcumulado { get; set; }
    public int MateriasActuales { get; set; }
    public int CreditosActuales { get; set; }
    public int CreditosAprobados { get; set; }
    public int CreditosTotales { get; set; }
    public decimal ProgresoPorcentaje { get; set; }
    public decimal BalancePendiente { get; set; }
    /// <summary>
    /// When this is null, ProximoMonto stays 0 and ProximoConcepto keeps its "no upcoming
    /// commitments" text, so the three fields describe the next payment only as a set.
    /// </summary>
    public DateTime? ProximoVencimiento { get; set; }
    public decimal ProximoMonto { get; set; }
    public string ProximoConcepto { get; set; } = "Sin compromisos próximos";
    /// <summary>
    /// The code starts empty while ProximaMateria holds a prompt text, so an empty code with the
    /// placeholder name is the initial, not-yet-computed state.
    /// </summary>
    public string ProximaMateriaCodigo { get; set; } = string.Empty;
    public string ProximaMateria { get; set; } = "Carga tu pensum completo";
    public string ProximaMateriaMotivo { get; set; } = "GARVERIA analizará tu ruta académica.";
    public int ProximaMateriaCreditos { get; set; }
    public int MateriasDisponibles { get; set; }
    public int MateriasBloqueadas { get; set; }

    public List<PersonalMateriaActualDto> Materias { get; set; } = [];
}

public sealed class PersonalPensumItemDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public int Semestre { get; set; }
    /// <summary>
    /// New rows start as "Pendiente"; the state is a free-form string, not an enum.
    /// </summary>
    public string Estado { get; set; } = "Pendiente";
}

public sealed class PersonalCareerOverviewDto
{
    public bool TienePerfil { get; set; }
    public string Carrera { get; set; } = "Sin carrera";
    public string CodigoCarrera { get; set; } = string.Empty;
    public int CreditosTotales { get; set; }
    public int CreditosAprobados { get; set; }
    /// <summary>
    /// Computed on each read and has no setter. It is clamped at zero: 200 total and 150 approved
    /// gives 50, while 200 total and 210 approved gives 0 instead of -10.
    /// </summary>
    public int CreditosPendientes => Math.Max(0, CreditosTotales - CreditosAprobados);
    public decimal ProgresoPorcentaje { get; set; }
    public int MateriasTotales { get; set; }
    public int MateriasAprobadas { get; set; }

    public List<PersonalPensumItemDto> Materias { get; set; } = [];
}

public sealed class PersonalSemesterItemDto
{
    public int PeriodoAcademicoId { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public int Materias { get; set; }
    public int Creditos { get; set; }
    public decimal Indice { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public sealed class PersonalSemesterOverviewDto
{
    public bool TienePerfil { get; set; }
    public string PeriodoActual { get; set; } = "Sin semestre activo";
    public int MateriasActuales { get; set; }
    public int CreditosActuales { get; set; }

    public List<PersonalSemesterItemDto> Semestres { get; set; } = [];
    public List<PersonalMateriaActualDto> MateriasActualesDetalle { get; set; } = [];
}

public sealed class PersonalFinanceMovementDto
{
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// A movement carries its charge and its credit amount as two separate fields instead of one
    /// signed amount.
    /// </summary>
    public decimal Cargo { get; set; }
    public decimal Abono { get; set; }
}

public sealed class PersonalFinanceOverviewDto
{
    public bool TienePerfil { get; set; }
    public decimal TotalFacturado { get; set; }
    public decimal TotalPagado { get; set; }
    public decimal BeneficiosAplicados { get; set; }
    public decimal BalancePendiente { get; set; }
    public decimal FinanciamientoPendiente { get; set; }
    public int FacturasPendientes { get; set; }
    public DateTime? ProximoVencimiento { get; set; }
    public decimal ProximoMonto { get; set; }
    public string ProximoConcepto { get; set; } = "Sin compromisos próximos";

    public List<PersonalFinanceMovementDto> MovimientosRecientes { get; set; } = [];
}
