/*
 * A student credit that finances one invoice. It stores the original invoice amount, what was paid
 * before financing, the financed amount, total interest, the monthly installment and running
 * balances. The installment schedule sits in Cuotas and the payment splits in AplicacionesPago.
 * None of these figures is computed in the entity, so the code that creates or updates a credit
 * has to set them together.
 */
namespace GarveRia.Data.Entities;

public class CreditoEstudiantil
{
    public int CreditoEstudiantilId { get; set; }
    public string NumeroCredito { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public Estudiante Estudiante { get; set; } = null!;
    public int FacturaId { get; set; }
    public Factura Factura { get; set; } = null!;
    public DateTime FechaSolicitud { get; set; } = DateTime.Now;
    public DateTime? FechaAprobacion { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    /// <summary>
    /// Evaluated at construction. For example, a credit object built on the 15th of one month
    /// defaults its first installment to the 15th of the next.
    /// </summary>
    public DateTime FechaPrimeraCuota { get; set; } = DateTime.Today.AddMonths(1);
    /// <summary>
    /// Defaults to a 12-month term.
    /// </summary>
    public int PlazoMeses { get; set; } = 12;
    public decimal TasaInteresAnual { get; set; }
    public decimal TasaMoraMensual { get; set; }
    public decimal MontoOriginalFactura { get; set; }
    public decimal AbonadoAntesFinanciar { get; set; }
    public decimal MontoFinanciado { get; set; }
    public decimal InteresTotal { get; set; }
    public decimal MontoTotalCredito { get; set; }
    public decimal CuotaMensual { get; set; }
    public decimal CapitalPendiente { get; set; }
    public decimal SaldoPendiente { get; set; }
    /// <summary>
    /// Starts as "Solicitado". The approval and cancellation dates stay null until assigned.
    /// </summary>
    public string Estado { get; set; } = "Solicitado";
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoRechazo { get; set; } = string.Empty;
    public string MotivoCancelacion { get; set; } = string.Empty;
    public int? UsuarioCreadorId { get; set; }
    public Usuario? UsuarioCreador { get; set; }
    public int? UsuarioAprobadorId { get; set; }
    public Usuario? UsuarioAprobador { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaActualizacion { get; set; }
    public ICollection<CreditoCuota> Cuotas { get; set; } = new List<CreditoCuota>();
    public ICollection<CreditoPagoAplicacion> AplicacionesPago { get; set; } = new List<CreditoPagoAplicacion>();
}
