/*
 * An academic program with its code, credit total and active flag. It holds its subjects and its
 * enrolled students, and both lists start empty.
 */
namespace GarveRia.Data.Entities;

public class Carrera
{
    public int CarreraId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public int TotalCreditos { get; set; }
    public bool Activa { get; set; } = true;
    public ICollection<Materia> Materias { get; set; } = new List<Materia>();
    public ICollection<Estudiante> Estudiantes { get; set; } = new List<Estudiante>();
}
