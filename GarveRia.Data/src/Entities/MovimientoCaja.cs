/*
 * Records one cash-desk movement inside a session, optionally tied to a payment and to a user.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// A movement of a cash-desk session. Reversals carry a negative amount.
/// </summary>
public class MovimientoCaja
{
    public int MovimientoCajaId { get; set; }
    public int CajaSesionId { get; set; }
    /// <summary>
    /// Declared non-nullable with null! so code can use the session without null checks, although
    /// it stays null until assigned.
    /// </summary>
    public CajaSesion CajaSesion { get; set; } = null!;
    public int? PagoId { get; set; }
    public Pago? Pago { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Tipo { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string Referencia { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public int? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
}
