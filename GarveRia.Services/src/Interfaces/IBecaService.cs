/*
 * Declares scholarship program management and the lifecycle of an assignment. An assignment is
 * created and then approved, rejected or cancelled; rejecting or cancelling takes a reason.
 * Eligible invoices are listed for an assignment, and the assignment is applied to one of them. An
 * application has its own id, distinct from the assignment id, and reverting one uses that id.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IBecaService
{
    Task<List<BecaProgramaListaDto>> BuscarProgramasAsync(
        string? filtro = null,
        string? estado = null);

    Task<BecaResumenDto> ObtenerResumenAsync();

    Task<BecaProgramaListaDto> GuardarProgramaAsync(BecaProgramaGuardarDto programa);

    Task CambiarEstadoProgramaAsync(int programaId, bool activa);

    Task<List<BecaEstudianteDto>> BuscarEstudiantesAsync(
        string? filtro = null,
        int? programaId = null);

    Task<BecaAsignacionListaDto> CrearAsignacionAsync(BecaAsignacionCrearDto solicitud);

    Task<List<BecaAsignacionListaDto>> BuscarAsignacionesAsync(
        string? filtro = null,
        string? estado = null);

    /// <summary>
    /// Nullable result: the detail for an assignment id may be absent.
    /// </summary>
    Task<BecaDetalleDto?> ObtenerDetalleAsync(int asignacionId);

    Task AprobarAsync(int asignacionId);

    Task RechazarAsync(int asignacionId, string motivo);

    Task CancelarAsync(int asignacionId, string motivo);

    /// <summary>
    /// Supplies the invoice ids that AplicarAsync takes together with the same assignment id.
    /// </summary>
    Task<List<BecaFacturaElegibleDto>> ObtenerFacturasElegiblesAsync(int asignacionId);

    Task<BecaAplicacionResultadoDto> AplicarAsync(int asignacionId, int facturaId);

    Task RevertirAplicacionAsync(int aplicacionId, string motivo);
}
