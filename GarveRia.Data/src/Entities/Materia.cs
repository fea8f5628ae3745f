namespace GarveRia.Data.Entities;

/// <summary>
/// A subject of a career's pensum, with its credits, recommended semester and prerequisites.
/// </summary>
public class Materia
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public int CarreraId { get; set; }
    public Carrera? Carrera { get; set; }
    public int SemestreRecomendado { get; set; }
    public int CupoMaximo { get; set; } = 30;
    public string ColorHex { get; set; } = "#7C3AED";
    public bool Activa { get; set; } = true;
    public ICollection<MateriaPrerrequisito> Prerrequisitos { get; set; } = new List<MateriaPrerrequisito>();
}
