/*
 * One installment of a student credit. It keeps capital, interest and late fee due apart from the
 * amount paid of each. CreditoPagoAplicacion rows record which payments went to it.
 */
namespace GarveRia.Data.Entities;

public class CreditoCuota
{
    public int CreditoCuotaId { get; set; }
    public int CreditoEstudiantilId { get; set; }
    public CreditoEstudiantil CreditoEstudiantil { get; set; } = null!;
    public int NumeroCuota { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Capital { get; set; }
    public decimal Interes { get; set; }
    /// <summary>
    /// Stored on its own and not derived here from Capital plus Interes.
    /// </summary>
    public decimal MontoCuota { get; set; }
    public decimal CapitalPagado { get; set; }
    public decimal InteresPagado { get; set; }
    public decimal MoraGenerada { get; set; }
    public decimal MoraPagada { get; set; }
    public string Estado { get; set; } = "Pendiente";
    public DateTime? FechaUltimoPago { get; set; }
    public ICollection<CreditoPagoAplicacion> AplicacionesPago { get; set; } = new List<CreditoPagoAplicacion>();
}
