/*
 * Records a payment on an invoice, with an optional voiding record and the cash movements and
 * credit applications that reference it.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// A payment received against an invoice, with its receipt number.
/// </summary>
public class Pago
{
    public int PagoId { get; set; }
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; } = DateTime.Now;
    public decimal Monto { get; set; }
    public string TipoPago { get; set; } = "Efectivo";
    public string Observacion { get; set; } = string.Empty;
    /// <summary>
    /// Null while no PagoAnulacion is attached to this payment.
    /// </summary>
    public PagoAnulacion? Anulacion { get; set; }
    public ICollection<MovimientoCaja> MovimientosCaja { get; set; } = new List<MovimientoCaja>();
    public ICollection<CreditoPagoAplicacion> AplicacionesCredito { get; set; } = new List<CreditoPagoAplicacion>();
}
