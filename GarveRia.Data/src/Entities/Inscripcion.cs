/*
 * Ties one student to one academic period, holding the enrolled subjects as detail rows beside a
 * stored credit total.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// A student's enrolment in a period, with the subjects taken.
/// </summary>
public class Inscripcion
{
    public int InscripcionId { get; set; }
    public int EstudianteId { get; set; }
    public Estudiante Estudiante { get; set; } = null!;
    public int PeriodoAcademicoId { get; set; }
    public PeriodoAcademico PeriodoAcademico { get; set; } = null!;
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Estado { get; set; } = "Confirmada";
    /// <summary>
    /// Stored rather than computed from Detalles here, so nothing in this class keeps the two in
    /// step.
    /// </summary>
    public int TotalCreditos { get; set; }
    public ICollection<InscripcionDetalle> Detalles { get; set; } = new List<InscripcionDetalle>();
}
