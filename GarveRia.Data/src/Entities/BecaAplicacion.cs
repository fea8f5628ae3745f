/*
 * Records one application of a scholarship assignment to one invoice and the amount applied. The
 * same row has fields for a later reversal: reason, date and user.
 */
namespace GarveRia.Data.Entities;

public class BecaAplicacion
{
    public int BecaAplicacionId { get; set; }
    public int BecaAsignacionId { get; set; }
    public BecaAsignacion BecaAsignacion { get; set; } = null!;
    public int FacturaId { get; set; }
    public Factura Factura { get; set; } = null!;
    public decimal MontoAplicado { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts as "Aplicada", so a newly built row counts as applied until something sets another
    /// state.
    /// </summary>
    public string Estado { get; set; } = "Aplicada";
    public string MotivoReversion { get; set; } = string.Empty;
    public DateTime? FechaReversion { get; set; }
    public int? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public int? UsuarioReversionId { get; set; }
    public Usuario? UsuarioReversion { get; set; }
}
