namespace GarveRia.Data.Entities;

/// <summary>
/// The voiding of a payment, with its reason and user.
/// </summary>
public class PagoAnulacion
{
    public int PagoAnulacionId { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Motivo { get; set; } = string.Empty;
    public int PagoId { get; set; }
    public Pago Pago { get; set; } = null!;
    public int? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
}
