/*
 * Records one grade row that ties a student, a subject and a period together by id, with grade,
 * quality points, credits and audit fields.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// One attempt of a student at a subject in a period, with its grade and state.
/// </summary>
public class HistorialMateria
{
    public int HistorialMateriaId { get; set; }
    public int EstudianteId { get; set; }
    public Estudiante? Estudiante { get; set; }
    public int MateriaId { get; set; }
    public Materia? Materia { get; set; }
    public int PeriodoAcademicoId { get; set; }
    public PeriodoAcademico? PeriodoAcademico { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without a numeric grade.
    /// </summary>
    public decimal? Calificacion { get; set; }
    public string CalificacionLiteral { get; set; } = string.Empty;
    public decimal PuntosCalidad { get; set; }
    public int Creditos { get; set; }
    /// <summary>
    /// Starts at 1; nothing in this class raises it for a repeated subject.
    /// </summary>
    public int Intento { get; set; } = 1;
    public string Estado { get; set; } = "Inscrita";
    public string Observaciones { get; set; } = string.Empty;
    public string RegistradoPor { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaCalificacion { get; set; }
    public DateTime? FechaActualizacion { get; set; }
}
