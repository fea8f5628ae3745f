/*
 * One installment of an AcuerdoPago, linked back by AcuerdoPagoId. It keeps the amount due and the
 * amount paid in separate fields, and Estado starts as "Pendiente".
 */
namespace GarveRia.Data.Entities;

public class AcuerdoPagoCuota
{
    public int AcuerdoPagoCuotaId { get; set; }
    public int AcuerdoPagoId { get; set; }
    public AcuerdoPago AcuerdoPago { get; set; } = null!;
    public int NumeroCuota { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Monto { get; set; }
    public decimal MontoPagado { get; set; }
    public string Estado { get; set; } = "Pendiente";
    public DateTime? FechaUltimaActualizacion { get; set; }
}
