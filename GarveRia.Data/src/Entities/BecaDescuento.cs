/*
 * Defines a scholarship or discount offer and its limits: an optional period, career, end date,
 * cap and beneficiary count. It stores both a percentage and a fixed amount next to a Modalidad
 * that defaults to "Porcentaje". Which value applies is not decided in this entity.
 */
namespace GarveRia.Data.Entities;

public class BecaDescuento
{
    public int BecaDescuentoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string TipoBeneficio { get; set; } = "Beca";
    public string Modalidad { get; set; } = "Porcentaje";
    public decimal Porcentaje { get; set; }
    public decimal MontoFijo { get; set; }
    public decimal? MontoMaximo { get; set; }
    /// <summary>
    /// Defaults to today's date at midnight, while FechaCreacion defaults to the current time
    /// including the clock part.
    /// </summary>
    public DateTime FechaInicio { get; set; } = DateTime.Today;
    public DateTime? FechaFin { get; set; }
    public int? PeriodoAcademicoId { get; set; }
    public PeriodoAcademico? PeriodoAcademico { get; set; }
    public int? CarreraId { get; set; }
    public Carrera? Carrera { get; set; }
    public bool RequiereAprobacion { get; set; } = true;
    /// <summary>
    /// The per-student limit starts at 1. LimiteBeneficiarios is nullable and starts as null.
    /// </summary>
    public int LimiteUsosPorEstudiante { get; set; } = 1;
    public int? LimiteBeneficiarios { get; set; }
    public bool Activa { get; set; } = true;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public int? UsuarioCreadorId { get; set; }
    public Usuario? UsuarioCreador { get; set; }
    public DateTime? FechaActualizacion { get; set; }
    public ICollection<BecaAsignacion> Asignaciones { get; set; } = new List<BecaAsignacion>();
}
