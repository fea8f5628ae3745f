/*
 * A cash-register session with opening, expected and counted amounts and a stored Diferencia.
 * Nothing here computes Diferencia from the other amounts, so it stays 0 until assigned. Estado
 * starts as "Abierta".
 */
namespace GarveRia.Data.Entities;

public class CajaSesion
{
    public int CajaSesionId { get; set; }
    public DateTime FechaApertura { get; set; } = DateTime.Now;
    public DateTime? FechaCierre { get; set; }
    public decimal MontoInicial { get; set; }
    public decimal MontoEsperado { get; set; }
    /// <summary>
    /// Nullable, so a count not yet entered is kept apart from a count of zero.
    /// </summary>
    public decimal? MontoContado { get; set; }
    public decimal Diferencia { get; set; }
    public int? UsuarioAperturaId { get; set; }
    public Usuario? UsuarioApertura { get; set; }
    public int? UsuarioCierreId { get; set; }
    public Usuario? UsuarioCierre { get; set; }
    public string Estado { get; set; } = "Abierta";
    public string ObservacionApertura { get; set; } = string.Empty;
    public string ObservacionCierre { get; set; } = string.Empty;
    public ICollection<MovimientoCaja> Movimientos { get; set; } = new List<MovimientoCaja>();
}
