/*
 * Holds one invoice row with its student, an optional enrolment and its money columns, plus
 * collections of what is attached to it: payments, student credits, benefit applications,
 * collection contacts and payment agreements.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// An invoice to a student, usually billed from an enrolment. BalancePendiente falls as payments,
/// credits and benefits are applied.
/// </summary>
public class Factura
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public Estudiante? Estudiante { get; set; }
    /// <summary>
    /// Nullable, so an invoice can exist with no enrolment behind it.
    /// </summary>
    public int? InscripcionId { get; set; }
    public Inscripcion? Inscripcion { get; set; }
    /// <summary>
    /// Defaults to local DateTime.Now when the object is constructed, not UTC.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;
    public DateTime FechaVencimiento { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Mora { get; set; }
    public decimal Total { get; set; }
    public decimal BalancePendiente { get; set; }
    /// <summary>
    /// Held as free text; nothing here limits it to a fixed set of values.
    /// </summary>
    public string Estado { get; set; } = "Pendiente";
    public ICollection<Pago> Pagos { get; set; } = new List<Pago>();
    public ICollection<CreditoEstudiantil> CreditosEstudiantiles { get; set; } = new List<CreditoEstudiantil>();
    public ICollection<BecaAplicacion> AplicacionesBeneficios { get; set; } = new List<BecaAplicacion>();
    public ICollection<GestionCobranza> GestionesCobranza { get; set; } = new List<GestionCobranza>();
    public ICollection<AcuerdoPago> AcuerdosPago { get; set; } = new List<AcuerdoPago>();
}
