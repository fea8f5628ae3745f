/*
 * Plain entity for a payment agreement that ties one student and one invoice to a schedule of
 * installments held in Cuotas. It has no logic, so every amount, balance and status change comes
 * from the code that uses it. Estado starts as "Activo" and Frecuencia as "Mensual".
 */
namespace GarveRia.Data.Entities;

public class AcuerdoPago
{
    public int AcuerdoPagoId { get; set; }
    public string NumeroAcuerdo { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public Estudiante Estudiante { get; set; } = null!;
    public int FacturaId { get; set; }
    public Factura Factura { get; set; } = null!;
    /// <summary>
    /// Gets the local time when the object is constructed. A row that is loaded afterwards gets its
    /// stored value in place of this default.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime FechaPrimeraCuota { get; set; }
    public int CantidadCuotas { get; set; }
    public decimal MontoAcordado { get; set; }
    public decimal BalanceFacturaAlCrear { get; set; }
    public decimal SaldoPendiente { get; set; }
    public string Frecuencia { get; set; } = "Mensual";
    public string Estado { get; set; } = "Activo";
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoCancelacion { get; set; } = string.Empty;
    public DateTime? FechaCancelacion { get; set; }
    public int? UsuarioCreadorId { get; set; }
    public Usuario? UsuarioCreador { get; set; }
    public int? UsuarioCanceladorId { get; set; }
    public Usuario? UsuarioCancelador { get; set; }
    public ICollection<AcuerdoPagoCuota> Cuotas { get; set; } = new List<AcuerdoPagoCuota>();
}
