/*
 * Stores one row per contact. Each nullable id beside its navigation property marks that link as
 * optional, while the non-nullable EstudianteId makes the student link required.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// A collection contact with a student, optionally about one invoice, with any payment promise.
/// </summary>
public class GestionCobranza
{
    public int GestionCobranzaId { get; set; }
    public int EstudianteId { get; set; }
    public Estudiante Estudiante { get; set; } = null!;
    public int? FacturaId { get; set; }
    public Factura? Factura { get; set; }
    /// <summary>
    /// Defaults to the local clock at construction, so a record saved without setting it is stamped
    /// with that moment.
    /// </summary>
    public DateTime FechaGestion { get; set; } = DateTime.Now;
    public string TipoContacto { get; set; } = "Llamada";
    public string Resultado { get; set; } = "Contactado";
    public DateTime? FechaCompromisoPago { get; set; }
    public decimal? MontoCompromisoPago { get; set; }
    public DateTime? ProximaGestionFecha { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public int? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
}
