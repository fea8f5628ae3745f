namespace GarveRia.Data.Entities;

/// <summary>
/// An audit entry written by the services.
/// </summary>
public class LogSistema
{
    public int LogSistemaId { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Modulo { get; set; } = string.Empty;
    public string Accion { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}
