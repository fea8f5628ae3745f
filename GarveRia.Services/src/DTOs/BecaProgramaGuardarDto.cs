/*
 * Mutable data carrier holding the fields used to save a benefit program, with defaults filled in
 * when an instance is constructed.
 */
namespace GarveRia.Services.DTOs;

public sealed class BecaProgramaGuardarDto
{
    public int BecaDescuentoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string TipoBeneficio { get; set; } = "Beca";
    public string Modalidad { get; set; } = "Porcentaje";
    public decimal Porcentaje { get; set; }
    public decimal MontoFijo { get; set; }
    /// <summary>
    /// Nullable members let "not set" stay distinct from zero, unlike Porcentaje and MontoFijo,
    /// which default to 0.
    /// </summary>
    public decimal? MontoMaximo { get; set; }
    /// <summary>
    /// DateTime.Today is evaluated for each new instance, giving the local date at midnight.
    /// </summary>
    public DateTime FechaInicio { get; set; } = DateTime.Today;
    public DateTime? FechaFin { get; set; }
    public int? PeriodoAcademicoId { get; set; }
    public int? CarreraId { get; set; }
    public int? LimiteBeneficiarios { get; set; }
    public bool RequiereAprobacion { get; set; } = true;
    public int LimiteUsosPorEstudiante { get; set; } = 1;
    public bool Activa { get; set; } = true;
}
