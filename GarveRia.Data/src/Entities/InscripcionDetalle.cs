/*
 * Joins an enrolment to one subject by id, with a free-text schedule string that defaults to
 * empty.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// One subject of an enrolment.
/// </summary>
public class InscripcionDetalle
{
    public int InscripcionDetalleId { get; set; }
    public int InscripcionId { get; set; }
    public Inscripcion? Inscripcion { get; set; }
    public int MateriaId { get; set; }
    public Materia? Materia { get; set; }
    public string Horario { get; set; } = string.Empty;
}
