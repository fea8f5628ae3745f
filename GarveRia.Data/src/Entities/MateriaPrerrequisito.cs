namespace GarveRia.Data.Entities;

/// <summary>
/// Links a subject to a subject that must be passed before it.
/// </summary>
public class MateriaPrerrequisito
{
    public int MateriaPrerrequisitoId { get; set; }
    public int MateriaId { get; set; }
    public Materia? Materia { get; set; }
    public int PrerrequisitoMateriaId { get; set; }
    public Materia? PrerrequisitoMateria { get; set; }
}
