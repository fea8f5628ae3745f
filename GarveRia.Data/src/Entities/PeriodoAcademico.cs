namespace GarveRia.Data.Entities;

/// <summary>
/// An academic period. Only one period is kept active at a time.
/// </summary>
public class PeriodoAcademico
{
    public int PeriodoAcademicoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public bool Activo { get; set; }
}
