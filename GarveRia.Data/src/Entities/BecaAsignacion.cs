/*
 * Links one BecaDescuento to one student as a request whose Estado starts as "Pendiente". It has
 * separate date and user fields for resolution and cancellation. Aplicaciones lists the
 * BecaAplicacion rows that used this assignment on invoices.
 */
namespace GarveRia.Data.Entities;

public class BecaAsignacion
{
    public int BecaAsignacionId { get; set; }
    public int BecaDescuentoId { get; set; }
    public BecaDescuento BecaDescuento { get; set; } = null!;
    public int EstudianteId { get; set; }
    public Estudiante Estudiante { get; set; } = null!;
    public DateTime FechaSolicitud { get; set; } = DateTime.Now;
    public string Estado { get; set; } = "Pendiente";
    public string MotivoSolicitud { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoResolucion { get; set; } = string.Empty;
    public DateTime? FechaResolucion { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    /// <summary>
    /// Both user ids are nullable, so an assignment can be stored without a recorded requester or
    /// approver.
    /// </summary>
    public int? UsuarioSolicitanteId { get; set; }
    public Usuario? UsuarioSolicitante { get; set; }
    public int? UsuarioAprobadorId { get; set; }
    public Usuario? UsuarioAprobador { get; set; }
    public ICollection<BecaAplicacion> Aplicaciones { get; set; } = new List<BecaAplicacion>();
}
