/*
 * Shapes one student's academic route through a career. It holds career totals, the next
 * recommended subject, credit and subject limits, and two lists of subject rows: the full list and
 * the recommended ones. Both lists use the same row type. Each row mixes display strings, such as
 * prerequisite names and unlocked subjects, with an availability flag, a recommendation flag and a
 * numeric priority.
 */
namespace GarveRia.Services.DTOs;

public sealed class RutaAcademicaResumenDto
{
    public bool TienePerfil { get; set; }
    public string Carrera { get; set; } = "Sin carrera";
    public string CodigoCarrera { get; set; } = string.Empty;
    public string ProximaMateria { get; set; } = "Carga tu pensum para comenzar";
    public string ProximaMateriaCodigo { get; set; } = string.Empty;
    public string ProximaMateriaMotivo { get; set; } = "GARVERIA analizará tus prerrequisitos y progreso.";
    public int ProximaMateriaCreditos { get; set; }
    public int TotalMaterias { get; set; }
    public int MateriasAprobadas { get; set; }
    public int MateriasEnCurso { get; set; }
    public int MateriasDisponibles { get; set; }
    public int MateriasBloqueadas { get; set; }
    public int CreditosTotales { get; set; }
    public int CreditosAprobados { get; set; }
    /// <summary>
    /// Read-only and clamped at zero: 180 total and 60 approved gives 120, and approved above the
    /// total gives 0.
    /// </summary>
    public int CreditosPendientes => Math.Max(0, CreditosTotales - CreditosAprobados);
    public decimal ProgresoPorcentaje { get; set; }
    public int LimiteCreditos { get; set; }
    public int LimiteMaterias { get; set; }
    public int CreditosRecomendados { get; set; }
    public List<RutaAcademicaMateriaDto> Materias { get; set; } = [];
    /// <summary>
    /// A separate list that uses the same row type as Materias; EsRecomendada on each row is a
    /// distinct field that is not tied to membership here.
    /// </summary>
    public List<RutaAcademicaMateriaDto> Recomendadas { get; set; } = [];
}

public sealed class RutaAcademicaMateriaDto
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Semestre { get; set; }
    public int Creditos { get; set; }
    public string Estado { get; set; } = "Pendiente";
    /// <summary>
    /// The full prerequisite text defaults to a display message, whereas the pending list starts as
    /// an empty string.
    /// </summary>
    public string Prerrequisitos { get; set; } = "Sin prerrequisitos";
    public string PrerrequisitosPendientes { get; set; } = string.Empty;
    /// <summary>
    /// The count and the text list of unlocked subjects are independent fields; both start at zero
    /// or empty.
    /// </summary>
    public int MateriasQueDesbloquea { get; set; }
    public string MateriasDesbloqueadas { get; set; } = string.Empty;
    public bool EsDisponible { get; set; }
    public bool EsRecomendada { get; set; }
    public int Prioridad { get; set; }
    public string MotivoRecomendacion { get; set; } = string.Empty;
}
